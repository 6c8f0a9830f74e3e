/*
 * Exceptions the expression parser and evaluator throw; each builds its whole message in the base
 * constructor from its arguments.
 */
using System;

namespace ExprParser
{
    /// <summary>
    /// The message quotes the whole input s, not only the failing part, and then gives the reason.
    /// </summary>
    public class ExprParseException : Exception { public ExprParseException(string s, string why) : base($"Can't parse \"{s}\": {why}") { } }
    public class UnexpectedNegativePow : Exception { public UnexpectedNegativePow(Expr e) : base("A power can't have a divided part") { } }
    public class CannotPowStringException : Exception { public CannotPowStringException(object e) : base("Can't raise a string to a power") { } }
    public class UnknownFunctionNameException : Exception { public UnknownFunctionNameException(Expr e, string name) : base($"Unknown function {name}") { } }
    public class InvalidVarException : Exception { public InvalidVarException(string name, string why) : base($"{why}: {name}") { } }
    public class UnexpectedExprTypeException : Exception { public UnexpectedExprTypeException(Expr e, Type t) : base($"Unexpected expression type {t}") { } }
    /// <summary>
    /// FormattableString.Invariant formats n with the invariant culture, so a double 2.5 shows as
    /// 2.5 whatever the current culture is.
    /// </summary>
    public class CannotConvertToIntException : Exception { public CannotConvertToIntException(object context, object n) : base(FormattableString.Invariant($"Can't convert {n} to an integer")) { } }
    public class FuncParamCountException : Exception { public FuncParamCountException(string name, int need, int got) : base($"Function {name} takes {need} parameters, not {got}") { } }
    /// <summary>
    /// what is shown through its ToString: a node gives its code text, and Calc passes text such as
    /// x="abc".
    /// </summary>
    public class NumExpectedException : Exception { public NumExpectedException(object what) : base($"Number expected instead of {what}") { } }
    public class StrExpectedException : Exception { public StrExpectedException(object what) : base($"String expected instead of {what}") { } }
    public class InvalidStrOperationException : Exception { public InvalidStrOperationException(string text) : base(text) { } }
    public class UnknownKeyException : Exception { public UnknownKeyException(string name) : base($"Unknown key name {name}") { } }
}
