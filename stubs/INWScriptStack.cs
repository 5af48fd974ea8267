//
// Stand-in for the host's VM stack, which the native script VM hands in.
// It only pushes and pops values (int, float, string, object id), kept in a
// managed stack.
//

using System.Collections.Generic;

internal struct INWScriptStack {
    private Stack<object> values;

    //
    // Push a value onto the stack.
    //

    internal void Push(
            object Value
        )
    {
        (values ??= new Stack<object>()).Push(Value);
    }

    //
    // Pop the value on top of the stack.
    //

    internal object Pop()
    {
        return values.Pop();
    }
}
