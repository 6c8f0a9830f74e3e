/*
 * Built-in functions as typed nodes. Each constructor sets its name and parameter kinds through
 * SetPars, which checks and wraps the parameters, and GetRes reads them through N and S when
 * evaluated.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ExprParser
{
    public sealed class OptFunc_Length : OptNExprBase, IOptFuncExpr
    {
        public OptFunc_Length(OptExprBase[] p) { SetPars("length", p, "s"); }
        /// <summary>
        /// S maps null to "" and prints numbers, so the length of 12.5 is 4.
        /// </summary>
        public override object GetRes() => (double)S(0).Length;
    }
    public sealed class OptFunc_Num : OptNExprBase, IOptFuncExpr
    {
        public OptFunc_Num(OptExprBase[] p) { SetPars("num", p, "o"); }
        public override object GetRes()
        {
            var v = par[0].GetRes();
            // A string is parsed with the invariant culture, so "1e3" gives 1000; a string that
            // can't be parsed reaches ObjToNum and throws, and null gives 0.
            return ObjToNum(v is string s && double.TryParse(s, NumberStyles.Float, nfi, out var d) ? d : v);
        }
    }
    public sealed class OptFunc_KeyCode : OptNExprBase, IOptFuncExpr
    {
        public OptFunc_KeyCode(OptExprBase[] p) { SetPars("keycode", p, "s"); }
        /// <summary>
        /// Key names come from the Windows Forms Keys enum, ignoring case: "enter" gives 13.
        /// </summary>
        public override object GetRes() => Enum.TryParse(S(0), true, out Keys k) ? (double)(int)k : throw new UnknownKeyException(S(0));
    }
    /// <summary>
    /// Its parameter, which must not be a string; ifnot is called first where the parameter is
    /// known to be one.
    /// </summary>
    public sealed class OptFunc_DeflyNum : OptNExprBase, IOptFuncExpr
    {
        Action ifnot;
        public OptFunc_DeflyNum(OptExprBase[] p, Action _ifnot) { ifnot = _ifnot; SetPars("deflynum", p, "d", ifnot); }
        /// <summary>
        /// The node is rebuilt directly, not through the base Walk, so that ifnot is carried over.
        /// </summary>
        internal override OptExprBase Walk(Func<OptExprBase, OptExprBase> f) => new OptFunc_DeflyNum(par.Select(f).ToArray(), ifnot);
        public override object GetRes() => N(0);
    }
    public sealed class OptFunc_Floor : OptNExprBase, IOptFuncExpr
    {
        public OptFunc_Floor(OptExprBase[] p) { SetPars("floor", p, "n"); }
        public override object GetRes() => Math.Floor(N(0));
    }
    public sealed class OptFunc_Round : OptNExprBase, IOptFuncExpr
    {
        public OptFunc_Round(OptExprBase[] p) { SetPars("round", p, "n"); }
        /// <summary>
        /// Math.Round rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public override object GetRes() => Math.Round(N(0));
    }
    public sealed class OptFunc_Ceil : OptNExprBase, IOptFuncExpr
    {
        public OptFunc_Ceil(OptExprBase[] p) { SetPars("ceil", p, "n"); }
        public override object GetRes() => Math.Ceiling(N(0));
    }
    public sealed class OptFunc_Str : OptSExprBase, IOptFuncExpr
    {
        public OptFunc_Str(OptExprBase[] p) { SetPars("str", p, "o"); }
        public override object GetRes() => S(0);
    }
    /// <summary>
    /// Characters a..b of s, 1-based and inclusive.
    /// </summary>
    public sealed class OptFunc_CutStr : OptSExprBase, IOptFuncExpr
    {
        public OptFunc_CutStr(OptExprBase[] p) { SetPars("cutstr", p, "snn"); }
        public override object GetRes()
        {
            string s = S(0);
            double a = N(1), b = N(2);
            // b may be a-1, which gives an empty result: cutstr("hello",3,2) gives "", and
            // cutstr("hello",2,4) gives "ell". Both bounds must be whole numbers.
            if (a < 1 || b > s.Length || b < a - 1 || a % 1 != 0 || b % 1 != 0)
                throw new InvalidStrOperationException($"Can't cut \"{s}\" from {a.ToString(nfi)} to {b.ToString(nfi)}");
            return s.Substring((int)a - 1, (int)(b - a) + 1);
        }
    }
}
