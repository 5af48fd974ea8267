//
// The caller's code generation parameter block. Only its size is read.
//

internal struct _NWSCRIPT_JIT_PARAMS {
    public uint Size;
}

//
// The value types of an action.
//

internal enum _NWACTION_TYPE {
    ACTIONTYPE_VOID,
    ACTIONTYPE_INT,
    ACTIONTYPE_FLOAT,
    ACTIONTYPE_STRING,
    ACTIONTYPE_OBJECT,
    ACTIONTYPE_VECTOR,
    ACTIONTYPE_ACTION
}

//
// The interface values that the caller may check.
//

internal enum _NWSCRIPT_JIT_VERSION {
    NWScriptJITVersion_Api,
    NWScriptJITVersion_ActionDefinitionSize,
    NWScriptJITVersion_StackSize,
    NWScriptJITVersion_CompatParamsSize,
    NWScriptJITVersion_ParamsSize,
    NWScriptJITVersion_ParamStringSize,
    NWScriptJITVersion_ObjectIdSize
}

//
// A counted string parameter. It need not end in a zero byte.
//

internal unsafe struct NWScriptParamString {
    public byte* String;
    public nuint Len;
}
