//
// A generated program. The code generator that turns a compiled script into
// managed code is not part of this library: a program is made from its code
// given as managed methods instead, an entry point, the resume methods of its
// script situations (indexed by resume method id) and its global variables.
//

using System;
using System.Linq;
using System.Text;

namespace NWScript;

internal unsafe class NWScriptProgram {

    //
    // The script's entry point. VMStack is the stack for the script's
    // calls to the host.
    //

    internal delegate int EntryPoint(
            NWScriptProgram Program,
            INWScriptStack* VMStack,
            uint ObjectSelf,
            string[] Params,
            int DefaultReturnCode
        );

    private EntryPoint entryPoint;
    private Action<NWScriptSavedState, uint>[] resumeMethods;
    private object[] globals;
    private NWScriptSavedState savedState;
    private bool aborted;

    //
    // Make a program from its entry point, resume methods and globals.
    //

    internal NWScriptProgram(
            EntryPoint EntryPoint,
            Action<NWScriptSavedState, uint>[] ResumeMethods,
            object[] Globals
        )
    {
        entryPoint = EntryPoint;
        resumeMethods = ResumeMethods;
        globals = Globals;
    }

    //
    // Run the entry point with the UTF-8 strings of the parameters and
    // return its result.
    //

    internal int ExecuteScript(
            INWScriptStack* VMStack,
            uint ObjectSelf,
            NWScriptParamString* Params,
            uint ParamCount,
            int DefaultReturnCode,
            uint Flags
        )
    {
        string[] parameters = new string[ParamCount];

        for (uint i = 0; i < ParamCount; i += 1)
        {
            parameters[i] = Encoding.UTF8.GetString(Params[i].String, (int)Params[i].Len);
        }

        try
        {
            return entryPoint(this, VMStack, ObjectSelf, parameters, DefaultReturnCode);
        }
        finally
        {
            // An abort request holds only until the run in progress ends.
            aborted = false;
        }
    }

    //
    // Called by script code at the point that it wants run again later.
    // The state keeps the locals and a copy of the globals as they are now.
    //

    internal void SaveState(
            uint ResumeMethodId,
            uint ResumeMethodPC,
            uint ObjectSelf,
            object[] Locals
        )
    {
        savedState = new NWScriptSavedState(
            this,
            ResumeMethodId,
            ResumeMethodPC,
            ObjectSelf,
            (object[])globals.Clone(),
            Locals);
    }

    //
    // Hand out the state that script code saved last, once.
    //

    internal NWScriptSavedState GetSavedState()
    {
        NWScriptSavedState state = savedState ?? throw new InvalidOperationException("No saved state is ready.");

        savedState = null;
        return state;
    }

    //
    // Run the resume method of a saved state.
    //

    internal void ExecuteScriptSituation(
            NWScriptSavedState State,
            uint ObjectSelf
        )
    {
        try
        {
            resumeMethods[State.ResumeMethodId](State, ObjectSelf);
        }
        finally
        {
            aborted = false;
        }
    }

    //
    // Request that the running program stop.
    //

    internal void AbortScript()
    {
        aborted = true;
    }

    //
    // Check whether the running program has been asked to stop.
    //

    internal bool IsScriptAborted()
    {
        return aborted;
    }

    //
    // Copy a saved state, with its own globals and locals.
    //

    internal NWScriptSavedState DuplicateSavedState(
            NWScriptSavedState State
        )
    {
        return new NWScriptSavedState(
            this,
            State.ResumeMethodId,
            State.ResumeMethodPC,
            State.ObjectSelf,
            (object[])State.Globals.Clone(),
            (object[])State.Locals.Clone());
    }

    //
    // Push the globals, then the locals, of a saved state onto a VM stack
    // and hand back the values needed to pop it again.
    //

    internal void PushSavedState(
            NWScriptSavedState State,
            INWScriptStack* VMStack,
            uint* ResumeMethodId,
            uint* ResumeMethodPC,
            uint* SaveGlobalCount,
            uint* SaveLocalCount,
            uint* ObjectSelf
        )
    {
        foreach (object value in State.Globals.Concat(State.Locals))
        {
            VMStack->Push(value);
        }

        *ResumeMethodId = State.ResumeMethodId;
        *ResumeMethodPC = State.ResumeMethodPC;
        *SaveGlobalCount = (uint)State.Globals.Length;
        *SaveLocalCount = (uint)State.Locals.Length;
        *ObjectSelf = State.ObjectSelf;
    }

    //
    // Build a saved state from the values that PushSavedState left on a
    // VM stack, the locals on top.
    //

    internal NWScriptSavedState PopSavedState(
            INWScriptStack* VMStack,
            uint ResumeMethodId,
            uint ResumeMethodPC,
            uint SaveGlobalCount,
            uint SaveLocalCount,
            uint ObjectSelf
        )
    {
        object[] locals = PopValues(VMStack, SaveLocalCount);

        return new NWScriptSavedState(
            this,
            ResumeMethodId,
            ResumeMethodPC,
            ObjectSelf,
            PopValues(VMStack, SaveGlobalCount),
            locals);
    }

    //
    // Pop Count values off a VM stack, in the order they were pushed.
    //

    private static object[] PopValues(
            INWScriptStack* VMStack,
            uint Count
        )
    {
        object[] values = new object[Count];

        for (int i = values.Length - 1; i >= 0; i -= 1)
        {
            values[i] = VMStack->Pop();
        }

        return values;
    }
}
