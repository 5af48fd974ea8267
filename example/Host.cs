//
// The host's part, done by this program: a native script VM calls these
// functions with handles.
//

using System;
using System.Runtime.InteropServices;
using System.Text;
using NWScript;

internal static unsafe class Host {

    //
    // Check the interface versions, run the script once per argument, then
    // save, copy, push, pop, resume, abort and release.
    //

    private static void Main(
            string[] Args
        )
    {
        // Each value is paired by index with the _NWSCRIPT_JIT_VERSION member of that number, so
        // the order must follow the enum's declaration order.
        uint[] versionValues = { 1, 20, 84, 12, 24, 8, 4 };

        for (int i = 0; i < versionValues.Length; i += 1)
        {
            Console.WriteLine($"{(_NWSCRIPT_JIT_VERSION)i}: {NWScriptJIT.NWScriptCheckVersion((_NWSCRIPT_JIT_VERSION)i, versionValues[i])}");
        }

        // A one-element array shared with the program. Each run adds its argument to element 0,
        // and SaveState clones the array, so a saved state keeps the total from its own run.
        object[] globals = { 0 };
        NWScriptProgram program = new NWScriptProgram(
            (Program, VMStack, ObjectSelf, Params, DefaultReturnCode) =>
            {
                // A non-numeric argument makes int.Parse throw here; the tests expect the run to
                // give the default code then.
                globals[0] = (int)globals[0] + int.Parse(Params[0]);
                // Each run saves a state, and it replaces any state saved before it.
                Program.SaveState(0, 1, ObjectSelf, new object[] { "local" });
                return (int)globals[0];
            },
            new Action<NWScriptSavedState, uint>[] {
                (State, ObjectSelf) => Console.WriteLine($"resumed: {State.Locals[0]}, self {ObjectSelf}, total {State.Globals[0]}")
            },
            globals);
        // The GCHandle keeps program alive while only its pointer is held.
        void* programHandle = GCHandle.ToIntPtr(GCHandle.Alloc(program)).ToPointer();
        // The stack lives in this local, and its address is passed to the calls that push and pop.
        INWScriptStack stack = new INWScriptStack();

        // With no arguments, the script runs twice, with "5" then "7" (totals 5, then 12).
        foreach (string argument in Args.Length != 0 ? Args : new[] { "5", "7" })
        {
            byte[] bytes = Encoding.UTF8.GetBytes(argument);

            // fixed pins the bytes for the call. Len counts bytes, and no zero byte ends them.
            fixed (byte* text = bytes)
            {
                NWScriptParamString param = new NWScriptParamString { String = text, Len = (nuint)bytes.Length };

                Console.WriteLine($"run {argument}: {NWScriptJIT.NWScriptExecuteScript(programHandle, &stack, 100, &param, 1, -1, 0)}");
            }
        }

        void* saved = null, copy = null, popped = null;
        uint id = 0, pc = 0, globalCount = 0, localCount = 0, self = 0;

        Console.WriteLine($"save: {NWScriptJIT.NWScriptSaveState(programHandle, &saved)}");
        Console.WriteLine($"copy: {NWScriptJIT.NWScriptDuplicateScriptSituation(saved, &copy)}");
        Console.WriteLine($"push: {NWScriptJIT.NWScriptPushScriptSituation(copy, &stack, &id, &pc, &globalCount, &localCount, &self)}");
        // Pop rebuilds the state from the values that the push left on stack, using the same id,
        // PC, counts and self.
        Console.WriteLine($"id {id}, PC {pc}, globals {globalCount}, locals {localCount}, self {self}, pop: {NWScriptJIT.NWScriptPopScriptSituation(programHandle, &stack, id, pc, globalCount, localCount, self, &popped)}");
        // Each resume prints its first local, the ObjectSelf passed here (200 or 300) and its
        // saved total.
        Console.WriteLine($"resume: {NWScriptJIT.NWScriptExecuteScriptSituation(saved, 200)} {NWScriptJIT.NWScriptExecuteScriptSituation(popped, 300)}");
        Console.WriteLine($"abort: {NWScriptJIT.NWScriptAbortScript(programHandle)}, aborted: {NWScriptJIT.NWScriptIsScriptAborted(programHandle)}");
        Console.WriteLine($"release: {NWScriptJIT.NWScriptDeleteSavedState(copy)} {NWScriptJIT.NWScriptDeleteSavedState(popped)} {NWScriptJIT.NWScriptDeleteSavedState(saved)} {NWScriptJIT.NWScriptDeleteProgram(programHandle)}");
    }
}
