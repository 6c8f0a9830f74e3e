/*
 * Turns a parsed Expr tree into optimized expression objects through recursive dispatch in
 * GetOptExpr, which has one converter method per node kind, and each converter calls back into
 * GetOptExpr for its children. During conversion, every variable reference that is not a reserved
 * name is appended to the instance list var_names, so one converter keeps collecting names across
 * calls. GetOptExprWrapper runs the conversion, binds the collected names to a new object-valued
 * slot array and wraps the result according to its value kind. Function calls are built from a
 * static table that maps names to constructors and is filled by the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExprParser
{
    public sealed class OptConverter
    {
        /// <summary>
        /// Keys are lowercase because GetOptFuncExpr lowercases the call name before lookup; each
        /// entry builds a function node from arguments that are already converted.
        /// </summary>
        internal static Dictionary<string, Func<OptExprBase[], IOptFuncExpr>> FuncTypes = new Dictionary<string, Func<OptExprBase[], IOptFuncExpr>>();
        /// <summary>
        /// Grows on every GetOptVarExpr call and is never cleared here, so a name used twice is
        /// listed twice, and a reused converter keeps the names from earlier expressions.
        /// </summary>
        internal List<string> var_names = new List<string>();

        internal OptNLiteralExpr GetOptLiteralExpr(NLiteralExpr e) =>
            new OptNLiteralExpr(e.val);

        internal OptSLiteralExpr GetOptLiteralExpr(SLiteralExpr e) =>
            new OptSLiteralExpr(e.val);

        /// <summary>
        /// Converts the positive and negative operand lists element by element, keeping their
        /// order, into an object-typed sum node.
        /// </summary>
        internal IOptPlusExpr GetOptPlusExpr(PlusExpr e)
        {
            var res = new OptOPlusExpr();
            res.Positive = e.Positive.ConvertAll(a => GetOptExpr(a) as OptExprBase);
            res.Negative = e.Negative.ConvertAll(a => GetOptExpr(a) as OptExprBase);
            return res;
        }

        /// <summary>
        /// Same shape as GetOptPlusExpr, but it builds an object-typed product from the positive
        /// and negative factor lists.
        /// </summary>
        internal IOptMltExpr GetOptMltExpr(MltExpr e)
        {
            var res = new OptOMltExpr();
            res.Positive = e.Positive.ConvertAll(a => GetOptExpr(a) as OptExprBase);
            res.Negative = e.Negative.ConvertAll(a => GetOptExpr(a) as OptExprBase);
            return res;
        }

        internal IOptPowExpr GetOptPowExpr(PowExpr e)
        {
            // Power nodes accept only positive operands, and any negative entry throws before
            // conversion starts.
            if (e.Negative.Any())
                throw new UnexpectedNegativePow(e);

            var res = new OptNPowExpr();
            // Each operand goes through AsDefinitelyNumExpr, so the result is an OptNPowExpr over
            // numeric nodes; the fallback passed in throws CannotPowStringException instead of
            // returning a value.
            res.Positive = e.Positive.ConvertAll(a => OptExprBase.AsDefinitelyNumExpr(GetOptExpr(a) as OptExprBase, () => { throw new CannotPowStringException(null); }));
            return res;
        }

        internal IOptFuncExpr GetOptFuncExpr(FuncExpr e)
        {
            // Lowercasing makes lookup case-insensitive, so Floor(x) and FLOOR(x) both reach the
            // floor entry, while the error still reports the name as written.
            var fname = e.name.ToLower();
            if (!FuncTypes.ContainsKey(fname))
                throw new UnknownFunctionNameException(e, e.name);
            var parConstr = FuncTypes[fname];
            // Arguments are converted left to right, so their variables enter var_names in that
            // order.
            return parConstr(Array.ConvertAll(e.par, a => GetOptExpr(a) as OptExprBase));
        }

        internal IOptExpr GetOptVarExpr(VarExpr e)
        {
            // null, nan and inf, in any letter case, become literals and are never added to
            // var_names.
            if (e.name.ToLower() == "null")
                return new OptNullLiteralExpr();
            else if (e.name.ToLower() == "nan")
                return new OptNLiteralExpr(double.NaN);
            else if (e.name.ToLower() == "inf")
                return new OptNLiteralExpr(double.PositiveInfinity);

            var un_expr = new UnOptVarExpr(e.name);
            IOptExpr res = un_expr;
            // A name containing '[' is treated as indexing; if it has brackets but no '..', the
            // result stays a plain variable whose name still includes the brackets.
            if (e.name.Contains("["))
            {
                var open_ind = StrUtils.FindNext(e.name, 1, '[');
                var close_ind = StrUtils.FindNext(e.name, open_ind + 1, ']');
                // The closing bracket must end the name, judged by FindNext's result being equal
                // to the name length; any text after it throws.
                if (close_ind != e.name.Length)
                    throw new InvalidVarException(e.name, "Invalid use of indexing");
                var inds = e.name.Substring(open_ind, close_ind - open_ind - 1);
                if (inds.Contains(".."))
                {
                    // The index text must split on '..' into exactly two parts, a start expression
                    // and an end expression.
                    var ind = StrUtils.SmartSplit(inds, "..", -1);
                    if (ind.Length != 2)
                        throw new InvalidVarException(e.name, "Invalid use of string cuting");
                    // Renames the variable to the text before '[' so that the cut applies to the
                    // base variable.
                    un_expr.name = un_expr.name.Remove(open_ind - 1);
                    // Each bound is parsed and converted recursively, so variables used in the
                    // bounds are added to var_names before the base name, which is added below.
                    res = new OptFunc_CutStr(new OptExprBase[] { un_expr, GetOptExpr(Expr.FromString(ind[0])) as OptExprBase, GetOptExpr(Expr.FromString(ind[1])) as OptExprBase });
                }
            }
            // The check runs after trimming, so a name with nothing before its index text is
            // rejected.
            if (un_expr.name.Length == 0)
                throw new InvalidVarException(e.name, "Var name can't be empty");
            var_names.Add(un_expr.name);

            return res;
        }

        internal IOptExpr GetOptExpr(Expr e)
        {
            switch (e)
            {
                case NLiteralExpr a:
                    return GetOptLiteralExpr(a);
                case SLiteralExpr a:
                    return GetOptLiteralExpr(a);
                case PlusExpr a:
                    return GetOptPlusExpr(a);
                case MltExpr a:
                    return GetOptMltExpr(a);
                case PowExpr a:
                    return GetOptPowExpr(a);
                case FuncExpr a:
                    return GetOptFuncExpr(a);
                case VarExpr a:
                    return GetOptVarExpr(a);
                default:
                    throw new UnexpectedExprTypeException(e, e?.GetType());
            }
        }

        internal OptExprWrapper GetOptExprWrapper(Expr e, Func<OptExprBase, OptExprBase> conv)
        {
            // conv can replace the converted tree before variables are bound; passing null skips
            // it.
            var res = GetOptExpr(e);
            if (conv != null)
                res = conv(res as OptExprBase);

            // All collected variables go into the object slots: the numeric and string arrays stay
            // empty, and o_vars gets one slot per var_names entry, duplicates included.
            var n_vars_names = new string[0];
            var s_vars_names = new string[0];
            var o_vars_names = var_names.ToArray();
            var n_vars = new double[0];
            var s_vars = new string[0];
            var o_vars = new object[var_names.Count];
            // FixVarExprs receives the arrays and names and returns the tree to wrap, and the same
            // array references are stored on the wrapper below.
            res = res.FixVarExprs(n_vars, s_vars, o_vars, n_vars_names, s_vars_names, o_vars_names);

            OptExprWrapper res_exprwrap;
            // The wrapper kind follows the type of the fixed tree: numeric is checked first, then
            // string, and any other result is taken as object-typed.
            if (res is OptNExprBase)
                res_exprwrap = new OptNExprWrapper(res as OptNExprBase);
            else if (res is OptSExprBase)
                res_exprwrap = new OptSExprWrapper(res as OptSExprBase);
            else
                res_exprwrap = new OptOExprWrapper(res as OptOExprBase);

            res_exprwrap.n_vars = n_vars;
            res_exprwrap.s_vars = s_vars;
            res_exprwrap.o_vars = o_vars;

            res_exprwrap.n_vars_names = n_vars_names;
            res_exprwrap.s_vars_names = s_vars_names;
            res_exprwrap.o_vars_names = o_vars_names;

            return res_exprwrap;
        }

        /// <summary>
        /// Exposes the shared table, so replacing it affects every converter.
        /// </summary>
        public static Dictionary<string, Func<OptExprBase[], IOptFuncExpr>> FunctionTypeTable { get => FuncTypes; set => FuncTypes = value; }

        /// <summary>
        /// Registers nine built-in functions in the shared table; deflynum passes null as its
        /// second constructor argument.
        /// </summary>
        static OptConverter()
        {
            FuncTypes.Add("length", par => new OptFunc_Length(par));
            FuncTypes.Add("num", par => new OptFunc_Num(par));
            FuncTypes.Add("keycode", par => new OptFunc_KeyCode(par));
            FuncTypes.Add("deflynum", par => new OptFunc_DeflyNum(par, null));
            FuncTypes.Add("floor", par => new OptFunc_Floor(par));
            FuncTypes.Add("round", par => new OptFunc_Round(par));
            FuncTypes.Add("ceil", par => new OptFunc_Ceil(par));
            FuncTypes.Add("str", par => new OptFunc_Str(par));
            FuncTypes.Add("cutstr", par => new OptFunc_CutStr(par));
        }
    }
}
