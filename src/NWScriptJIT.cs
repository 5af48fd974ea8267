/*
 * Entry points that let native code drive managed script programs through opaque pointers, each of
 * which is a GCHandle converted to an IntPtr. Programs and saved states are reached by turning
 * such a pointer back into a handle and casting its Target. NWScriptSaveState,
 * NWScriptDuplicateScriptSituation and NWScriptPopScriptSituation each allocate a new handle that
 * the caller must later release through NWScriptDeleteSavedState. Most calls catch every exception
 * and report failure as 0 rather than letting it cross back to the native caller, and success as
 * 1.
 */
using System;
using System.Runtime.InteropServices;

internal unsafe class NWScriptJIT {

    //
    // Validate the size of a caller supplied code generation parameter
    // block. A null block selects the defaults.
    //

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsValidCodeGenParams(
            _NWSCRIPT_JIT_PARAMS* CodeGenParams
        )
    {
        // A null block means the caller wants defaults, so there is no size field to check.
        if (CodeGenParams == null)
        {
            return true;
        }

        // Sizes 12 and 24 match the values NWScriptCheckVersion accepts for the compatible and
        // full parameter block sizes; any other size, including zero, is rejected.
        switch (CodeGenParams->Size)
        {
        case 12:
        case 16:
        case 24:
            return true;
        }

        return false;
    }

    //
    // Return the stack size, in bytes, of a value of the given type.
    //

    internal static int GetActionTypeSize(
            _NWACTION_TYPE Type
        )
    {
        // For example, ACTIONTYPE_VECTOR yields 12 bytes, while ACTIONTYPE_VOID and
        // ACTIONTYPE_ACTION occupy no stack space.
        switch (Type)
        {
        case _NWACTION_TYPE.ACTIONTYPE_VOID:
        case _NWACTION_TYPE.ACTIONTYPE_ACTION:
            return 0;
        case _NWACTION_TYPE.ACTIONTYPE_VECTOR:
            return 12;
        }

        // Every type not named above, including values outside the enum, is taken to be 4 bytes.
        return 4;
    }

    //
    // Release a generated program.
    //

    internal static byte NWScriptDeleteProgram(
            void* GeneratedProgram
        )
    {
        try
        {
            // Converting the raw pointer back into a handle fails with an exception for a zero
            // pointer; that exception lands in the catch and yields 0.
            GCHandle programHandle = (GCHandle)new IntPtr(GeneratedProgram);

            // After Free the pointer must not be passed to any other entry point, since it no
            // longer identifies the program.
            programHandle.Free();
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    //
    // Capture the saved state of a generated program.
    //

    internal static byte NWScriptSaveState(
            void* GeneratedProgram,
            void** ResumeState
        )
    {
        try
        {
            GCHandle programHandle = (GCHandle)new IntPtr(GeneratedProgram);
            NWScript.NWScriptProgram program = (NWScript.NWScriptProgram)programHandle.Target;
            // The new handle keeps the saved state reachable until NWScriptDeleteSavedState frees
            // it, independently of the program's own handle.
            GCHandle stateHandle = GCHandle.Alloc(program.GetSavedState());

            *ResumeState = GCHandle.ToIntPtr(stateHandle).ToPointer();
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    //
    // Release a saved state.
    //

    internal static byte NWScriptDeleteSavedState(
            void* ResumeState
        )
    {
        try
        {
            GCHandle stateHandle = (GCHandle)new IntPtr(ResumeState);

            stateHandle.Free();
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    //
    // Run a generated program. The default return code is handed back if
    // the script could not be run.
    //

    internal static int NWScriptExecuteScript(
            void* GeneratedProgram,
            INWScriptStack* VMStack,
            uint ObjectSelf,
            NWScriptParamString* Params,
            uint ParamCount,
            int DefaultReturnCode,
            uint Flags
        )
    {
        try
        {
            GCHandle programHandle = (GCHandle)new IntPtr(GeneratedProgram);

            // The program's own ExecuteScript result is returned unchanged when no exception
            // escapes.
            return ((NWScript.NWScriptProgram)programHandle.Target).ExecuteScript(
                VMStack,
                ObjectSelf,
                Params,
                ParamCount,
                DefaultReturnCode,
                Flags);
        }
        catch (Exception)
        {
            // On any failure, such as a bad pointer or a Target that is not a program, the caller
            // gets back its own default code.
            return DefaultReturnCode;
        }
    }

    //
    // Resume a saved script situation.
    //

    internal static byte NWScriptExecuteScriptSituation(
            void* ResumeState,
            uint ObjectSelf
        )
    {
        try
        {
            GCHandle stateHandle = (GCHandle)new IntPtr(ResumeState);
            // A saved state carries its program, so resuming needs no separate program pointer.
            NWScript.NWScriptSavedState state = (NWScript.NWScriptSavedState)stateHandle.Target;

            state.GetProgram().ExecuteScriptSituation(state, ObjectSelf);
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    //
    // Request that a running program stop.
    //

    internal static byte NWScriptAbortScript(
            void* GeneratedProgram
        )
    {
        try
        {
            // Only the abort request is made here; the call returns 1 once AbortScript returns
            // without an exception.
            GCHandle programHandle = (GCHandle)new IntPtr(GeneratedProgram);

            ((NWScript.NWScriptProgram)programHandle.Target).AbortScript();
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    //
    // Check whether a program has been aborted.
    //

    internal static byte NWScriptIsScriptAborted(
            void* GeneratedProgram
        )
    {
        try
        {
            GCHandle programHandle = (GCHandle)new IntPtr(GeneratedProgram);

            if (((NWScript.NWScriptProgram)programHandle.Target).IsScriptAborted())
            {
                return 1;
            }

            // A 0 result covers both a program that is not aborted and a failure in the catch, so
            // callers cannot tell these apart.
            return 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    //
    // Check an interface version value supplied by the caller.
    //

    internal static byte NWScriptCheckVersion(
            _NWSCRIPT_JIT_VERSION Version,
            uint VersionValue
        )
    {
        // Each version kind is accepted for exactly one value; for example,
        // NWScriptJITVersion_StackSize passes only with 84.
        switch (Version)
        {
        case _NWSCRIPT_JIT_VERSION.NWScriptJITVersion_Api:
            return (byte)(VersionValue == 1 ? 1 : 0);
        case _NWSCRIPT_JIT_VERSION.NWScriptJITVersion_ActionDefinitionSize:
            return (byte)(VersionValue == 20 ? 1 : 0);
        case _NWSCRIPT_JIT_VERSION.NWScriptJITVersion_StackSize:
            return (byte)(VersionValue == 84 ? 1 : 0);
        case _NWSCRIPT_JIT_VERSION.NWScriptJITVersion_CompatParamsSize:
            return (byte)(VersionValue == 12 ? 1 : 0);
        case _NWSCRIPT_JIT_VERSION.NWScriptJITVersion_ParamsSize:
            return (byte)(VersionValue == 24 ? 1 : 0);
        case _NWSCRIPT_JIT_VERSION.NWScriptJITVersion_ParamStringSize:
            return (byte)(VersionValue == 8 ? 1 : 0);
        case _NWSCRIPT_JIT_VERSION.NWScriptJITVersion_ObjectIdSize:
            return (byte)(VersionValue == 4 ? 1 : 0);
        }

        // Version kinds not listed above are always reported as unsupported.
        return 0;
    }

    //
    // Copy a saved script situation.
    //

    internal static byte NWScriptDuplicateScriptSituation(
            void* SourceState,
            void** ResumeState
        )
    {
        try
        {
            GCHandle sourceHandle = (GCHandle)new IntPtr(SourceState);
            NWScript.NWScriptSavedState state = (NWScript.NWScriptSavedState)sourceHandle.Target;
            // The copy gets its own handle, so the source and the duplicate must each be freed
            // through NWScriptDeleteSavedState.
            GCHandle stateHandle = GCHandle.Alloc(state.GetProgram().DuplicateSavedState(state));

            *ResumeState = GCHandle.ToIntPtr(stateHandle).ToPointer();
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    //
    // Push a saved script situation onto a VM stack.
    //

    internal static byte NWScriptPushScriptSituation(
            void* SourceState,
            INWScriptStack* VMStack,
            uint* ResumeMethodId,
            uint* ResumeMethodPC,
            uint* SaveGlobalCount,
            uint* SaveLocalCount,
            uint* ObjectSelf
        )
    {
        try
        {
            GCHandle stateHandle = (GCHandle)new IntPtr(SourceState);
            NWScript.NWScriptSavedState state = (NWScript.NWScriptSavedState)stateHandle.Target;

            // The five output pointers are passed straight to PushSavedState; a 1 result means
            // only that it returned without an exception.
            state.GetProgram().PushSavedState(
                state,
                VMStack,
                ResumeMethodId,
                ResumeMethodPC,
                SaveGlobalCount,
                SaveLocalCount,
                ObjectSelf);
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    //
    // Build a saved script situation from the contents of a VM stack.
    //

    internal static byte NWScriptPopScriptSituation(
            void* GeneratedProgram,
            INWScriptStack* VMStack,
            uint ResumeMethodId,
            uint ResumeMethodPC,
            uint SaveGlobalCount,
            uint SaveLocalCount,
            uint ObjectSelf,
            void** ResumeState
        )
    {
        try
        {
            GCHandle programHandle = (GCHandle)new IntPtr(GeneratedProgram);
            NWScript.NWScriptProgram program = (NWScript.NWScriptProgram)programHandle.Target;
            // If PopSavedState or Alloc throws, *ResumeState is never written, so the caller's
            // output is left as it was.
            GCHandle stateHandle = GCHandle.Alloc(program.PopSavedState(
                VMStack,
                ResumeMethodId,
                ResumeMethodPC,
                SaveGlobalCount,
                SaveLocalCount,
                ObjectSelf));

            *ResumeState = GCHandle.ToIntPtr(stateHandle).ToPointer();
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    //
    // Release generated managed support.
    //

    internal static byte NWScriptDeleteManagedSupport(
            void* GeneratedManagedSupport
        )
    {
        try
        {
            // This follows the same pattern as NWScriptDeleteProgram, freeing the handle without
            // touching the object it referred to.
            GCHandle supportHandle = (GCHandle)new IntPtr(GeneratedManagedSupport);

            supportHandle.Free();
            return 1;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
