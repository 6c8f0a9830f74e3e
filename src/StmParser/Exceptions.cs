/*
 * Errors of the statement parser; each builds its full message in the base constructor from its
 * arguments.
 */
using System;

namespace StmParser
{
    public class ConstExprExpectedException : Exception { public ConstExprExpectedException(string s, object expr) : base($"Constant expected instead of {s}") { } }
    /// <summary>
    /// need is the number of parameters required; the statement is shown rebuilt from par joined
    /// with single spaces.
    /// </summary>
    public class InsufficientStmParamCount : Exception { public InsufficientStmParamCount(Script scr, int need, string[] par) : base($"Too few parameters in \"{string.Join(" ", par)}\": {need} needed") { } }
    public class InvalidVarTypeException : Exception { public InvalidVarTypeException(object context, string t) : base($"Invalid variable type {t}") { } }
    public class InvalidUseOfConstDefException : Exception { public InvalidUseOfConstDefException(object context) : base("Invalid constant definition") { } }
    public class VarDefOtherTException : Exception { public VarDefOtherTException(object context) : base("Value of another type than the variable is declared with") { } }
    public class InvalidVarAccessTypeException : Exception { public InvalidVarAccessTypeException(object context, string s) : base($"Invalid variable access type {s}") { } }
    public class InvalidSleepLengthException : Exception { public InvalidSleepLengthException(object context, int l) : base($"Invalid sleep length {l}") { } }
    /// <summary>
    /// id is the index that was asked for, and count is the number of blocks.
    /// </summary>
    public class InvalidStmBlIdException : Exception { public InvalidStmBlIdException(int id, int count) : base($"Invalid block index {id} of {count}") { } }
    public class InvalidBlRefTException : Exception { public InvalidBlRefTException(byte t) : base($"Invalid block reference type {t}") { } }
    /// <summary>
    /// t is a statement type tag, such as the 0 that ExprStm writes or the 2 that directives write.
    /// </summary>
    public class InvalidStmTException : Exception { public InvalidStmTException(byte t) : base($"Invalid statement type {t}") { } }
    public class InvalidOpCodeException : Exception { public InvalidOpCodeException(byte code) : base($"Invalid operator code {code}") { } }
    public class UnknownOperatorException : Exception { public UnknownOperatorException(string name) : base($"Unknown operator {name}") { } }
    /// <summary>
    /// The name is shown as written, since DrctStmBase passes par[0] before lowering its case.
    /// </summary>
    public class UnknownDirectiveException : Exception { public UnknownDirectiveException(string name) : base($"Unknown directive {name}") { } }
    public class UnknownLabelException : Exception { public UnknownLabelException(string lbl) : base($"Unknown label {lbl}") { } }
    /// <summary>
    /// vname is the variable, and why is the reason, shown after a colon.
    /// </summary>
    public class CannotOverrideVarException : Exception { public CannotOverrideVarException(string vname, string why) : base($"Can't assign {vname}: {why}") { } }
    /// <summary>
    /// The same message covers both a clash with a constant and a clash of types.
    /// </summary>
    public class SngDefClashException : Exception { public SngDefClashException(string vname) : base($"Variable {vname} is already declared as a constant or with another type") { } }
}
