/*
 * Tests call the NWScriptJIT entry points through GCHandle pointers, as a native host would. xUnit
 * builds a new instance for each test, so every test starts with its own globals (counter 0) and
 * an empty resumed list. MakeProgram builds a script that adds its parameter to the counter and
 * saves a state. Run passes one UTF-8 parameter, and RunAndSave runs with "5" and then takes the
 * saved state. The tests cover version matching, default codes, the lifetime of an abort, one-shot
 * saving, deep copies, a push/pop round trip and the release of handles.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using NWScript;
using Xunit;

public unsafe class NWScriptJITTests {
    /// <summary>
    /// Passed as the program's globals and changed in place by the script, so the runs within one
    /// test add up: "5" then "7" gives 5, then 12.
    /// </summary>
    private object[] globals = { 0, "global" };
    /// <summary>
    /// Filled by the resume method; tests compare the whole list, so its order is the order of the
    /// resumes.
    /// </summary>
    private List<string> resumed = new List<string>();

    //
    // Make a program whose script adds its parameter to a global counter,
    // saves its state with two locals and returns the new total. Its resume
    // method records its first local, ObjectSelf and the saved total.
    //

    private void* MakeProgram()
    {
        return Handle(new NWScriptProgram(
            (Program, VMStack, ObjectSelf, Params, DefaultReturnCode) =>
            {
                globals[0] = (int)globals[0] + int.Parse(Params[0]);
                // Id 0 picks the only resume method. PC 3 and the two locals come back from the
                // push as (0, 3, 2, 2, 100).
                Program.SaveState(0, 3, ObjectSelf, new object[] { "local", 2 });
                return (int)globals[0];
            },
            new Action<NWScriptSavedState, uint>[] {
                (State, ObjectSelf) => resumed.Add($"{State.Locals[0]} {ObjectSelf} {State.Globals[0]}")
            },
            globals));
    }

    //
    // Make a handle as the host gets it.
    //

    private static void* Handle(
            object Target
        )
    {
        // A normal GCHandle keeps the target alive until it is freed; its IntPtr is the opaque
        // handle that the entry points take.
        return GCHandle.ToIntPtr(GCHandle.Alloc(Target)).ToPointer();
    }

    //
    // Run a program with one parameter, ObjectSelf 100 and default code -1.
    //

    private static int Run(
            void* Program,
            string Param
        )
    {
        // A fresh, empty stack for each run, so no values carry over from earlier runs.
        INWScriptStack stack = new INWScriptStack();
        byte[] bytes = Encoding.UTF8.GetBytes(Param);

        fixed (byte* text = bytes)
        {
            NWScriptParamString param = new NWScriptParamString { String = text, Len = (nuint)bytes.Length };

            // ObjectSelf 100, one parameter, default code -1 and flags 0.
            return NWScriptJIT.NWScriptExecuteScript(Program, &stack, 100, &param, 1, -1, 0);
        }
    }

    //
    // Run a program once and take its saved state.
    //

    private void* RunAndSave(
            void* Program
        )
    {
        void* state = null;

        Run(Program, "5");
        // 1 means a state saved during the run was ready and written to state.
        Assert.Equal(1, NWScriptJIT.NWScriptSaveState(Program, &state));
        return state;
    }

    [Fact]
    public void ValidatesCodeGenParamsBySize()
    {
        // Size 24 passes and 20 fails; a null block also passes.
        _NWSCRIPT_JIT_PARAMS block = new _NWSCRIPT_JIT_PARAMS { Size = 24 };

        Assert.True(NWScriptJIT.IsValidCodeGenParams(null));
        Assert.True(NWScriptJIT.IsValidCodeGenParams(&block));
        block.Size = 20;
        Assert.False(NWScriptJIT.IsValidCodeGenParams(&block));
    }

    [Fact]
    public void SizesActionTypes()
    {
        Assert.Equal(0, NWScriptJIT.GetActionTypeSize(_NWACTION_TYPE.ACTIONTYPE_VOID));
        Assert.Equal(12, NWScriptJIT.GetActionTypeSize(_NWACTION_TYPE.ACTIONTYPE_VECTOR));
        Assert.Equal(4, NWScriptJIT.GetActionTypeSize(_NWACTION_TYPE.ACTIONTYPE_STRING));
    }

    [Fact]
    public void ChecksExactVersions()
    {
        uint[] expected = { 1, 20, 84, 12, 24, 8, 4 };

        for (int i = 0; i < expected.Length; i += 1)
        {
            Assert.Equal(1, NWScriptJIT.NWScriptCheckVersion((_NWSCRIPT_JIT_VERSION)i, expected[i]));
            // Only an exact match gives 1, and one more than the expected value gives 0.
            Assert.Equal(0, NWScriptJIT.NWScriptCheckVersion((_NWSCRIPT_JIT_VERSION)i, expected[i] + 1));
        }
        // 7 is past the last member of _NWSCRIPT_JIT_VERSION and is rejected.
        Assert.Equal(0, NWScriptJIT.NWScriptCheckVersion((_NWSCRIPT_JIT_VERSION)7, 1));
    }

    [Fact]
    public void RunsScriptOrGivesDefaultCode()
    {
        void* program = MakeProgram();

        Assert.Equal(5, Run(program, "5"));
        Assert.Equal(12, Run(program, "7"));
        // int.Parse throws on "x" before the counter changes, and the run gives the default code
        // -1.
        Assert.Equal(-1, Run(program, "x"));
        Assert.Equal(-1, Run(null, "5"));
    }

    [Fact]
    public void AbortEndsRunAndClearsAfterIt()
    {
        void* program = null;

        // The lambda captures the variable, so when it runs it reads the handle assigned here.
        program = Handle(new NWScriptProgram(
            (Program, VMStack, ObjectSelf, Params, DefaultReturnCode) =>
            {
                NWScriptJIT.NWScriptAbortScript(program);
                // During the run the request is seen, so the script returns 1.
                return NWScriptJIT.NWScriptIsScriptAborted(program) == 1 ? 1 : 2;
            },
            null,
            null));

        Assert.Equal(1, Run(program, "0"));
        // After the run the flag has been cleared again by the finally in ExecuteScript.
        Assert.Equal(0, NWScriptJIT.NWScriptIsScriptAborted(program));
    }

    [Fact]
    public void SavesStateOnceAndResumesWithSavedValues()
    {
        void* program = MakeProgram();
        void* state = RunAndSave(program);
        void* kept = state;

        // The saved state was handed out once, so a second save gives 0 and leaves state as it
        // was.
        Assert.Equal(0, NWScriptJIT.NWScriptSaveState(program, &state));
        Assert.True(state == kept);
        // This run makes the counter 12 and saves a new state. The kept state holds a clone of
        // globals taken when the total was 5, so the resume reports "local 200 5".
        Run(program, "7");
        Assert.Equal(1, NWScriptJIT.NWScriptExecuteScriptSituation(state, 200));
        Assert.Equal(new[] { "local 200 5" }, resumed);
    }

    [Fact]
    public void CopyOfStateHasItsOwnValues()
    {
        void* state = RunAndSave(MakeProgram());
        void* copy = null;

        Assert.Equal(1, NWScriptJIT.NWScriptDuplicateScriptSituation(state, &copy));
        // Reach the copy's object through its handle, to change its arrays directly.
        NWScriptSavedState copied = (NWScriptSavedState)GCHandle.FromIntPtr(new IntPtr(copy)).Target;
        copied.Globals[0] = 9;
        copied.Locals[0] = "changed";
        NWScriptJIT.NWScriptExecuteScriptSituation(state, 200);
        NWScriptJIT.NWScriptExecuteScriptSituation(copy, 200);
        // The original keeps its values, which shows the copy's globals and locals are separate
        // arrays.
        Assert.Equal(new[] { "local 200 5", "changed 200 9" }, resumed);
    }

    [Fact]
    public void PushedStatePopsBackAndEmptyStackFails()
    {
        void* program = MakeProgram();
        void* state = RunAndSave(program);
        void* popped = null;
        INWScriptStack stack = new INWScriptStack();
        uint id, pc, globalCount, localCount, self;

        Assert.Equal(1, NWScriptJIT.NWScriptPushScriptSituation(state, &stack, &id, &pc, &globalCount, &localCount, &self));
        Assert.Equal((0u, 3u, 2u, 2u, 100u), (id, pc, globalCount, localCount, self));
        Assert.Equal(1, NWScriptJIT.NWScriptPopScriptSituation(program, &stack, id, pc, globalCount, localCount, self, &popped));
        NWScriptSavedState back = (NWScriptSavedState)GCHandle.FromIntPtr(new IntPtr(popped)).Target;
        Assert.Equal((0u, 3u, 100u), (back.ResumeMethodId, back.ResumeMethodPC, back.ObjectSelf));
        // The pop gives back values in their pushed order, the globals first, even though the
        // locals sit on top.
        Assert.Equal(new object[] { 5, "global" }, back.Globals);
        Assert.Equal(new object[] { "local", 2 }, back.Locals);

        popped = null;
        // The stack is now empty, so Pop throws; the call gives 0 and popped stays null.
        Assert.Equal(0, NWScriptJIT.NWScriptPopScriptSituation(program, &stack, id, pc, globalCount, localCount, self, &popped));
        Assert.True(popped == null);
    }

    [Fact]
    public void ReleasesLiveHandlesOnly()
    {
        void* program = MakeProgram();

        Assert.Equal(1, NWScriptJIT.NWScriptDeleteSavedState(RunAndSave(program)));
        Assert.Equal(1, NWScriptJIT.NWScriptDeleteProgram(program));
        Assert.Equal(1, NWScriptJIT.NWScriptDeleteManagedSupport(Handle(new object())));
        // A null handle gives 0 for every release call.
        Assert.Equal(0, NWScriptJIT.NWScriptDeleteSavedState(null));
        Assert.Equal(0, NWScriptJIT.NWScriptDeleteProgram(null));
        Assert.Equal(0, NWScriptJIT.NWScriptDeleteManagedSupport(null));
    }
}
