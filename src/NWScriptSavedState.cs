namespace NWScript;

//
// A saved script situation: the program and resume method to run it
// with, and the globals and locals that it works on.
//

internal class NWScriptSavedState {
    private NWScriptProgram program;
    internal uint ResumeMethodId;
    internal uint ResumeMethodPC;
    internal uint ObjectSelf;
    internal object[] Globals;
    internal object[] Locals;

    //
    // Make a saved state of a program.
    //

    internal NWScriptSavedState(
            NWScriptProgram Program,
            uint ResumeMethodId,
            uint ResumeMethodPC,
            uint ObjectSelf,
            object[] Globals,
            object[] Locals
        )
    {
        program = Program;
        this.ResumeMethodId = ResumeMethodId;
        this.ResumeMethodPC = ResumeMethodPC;
        this.ObjectSelf = ObjectSelf;
        this.Globals = Globals;
        this.Locals = Locals;
    }

    //
    // Return the program that the state belongs to.
    //

    internal NWScriptProgram GetProgram()
    {
        return program;
    }
}
