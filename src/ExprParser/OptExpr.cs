/*
 * Defines the evaluable form of an expression: nodes whose base class says whether they yield a
 * number, a string or any value, including null. Function nodes check and wrap their parameters on
 * construction. Walk builds new nodes instead of changing old ones, and MapVars, All, FixVarExprs
 * and Optimize all work through it. Variables are bound to slot arrays held by reference, so
 * filling the arrays changes results without rebuilding the tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static ExprParser.StrUtils;

namespace ExprParser
{
    public interface IOptExpr
    {
        object GetRes();
        /// <summary>
        /// Each name array runs parallel to its value array: variable nn[i] reads nv[i], and
        /// likewise sn pairs with sv and on with ov.
        /// </summary>
        OptExprBase FixVarExprs(double[] nv, string[] sv, object[] ov, string[] nn, string[] sn, string[] on);
    }
    public interface IOptLiteralExpr : IOptExpr { }
    public interface IOptPlusExpr : IOptExpr { }
    public interface IOptMltExpr : IOptExpr { }
    public interface IOptPowExpr : IOptExpr { }
    public interface IOptFuncExpr : IOptExpr { }

    /// <summary>
    /// A node of an optimized expression. Values are double, string or null.
    /// </summary>
    public abstract class OptExprBase : IOptExpr
    {
        internal static NumberFormatInfo nfi = NumberFormatInfo.InvariantInfo;

        /// <summary>
        /// Parameters of a function node; fname is its name, kinds says per parameter what it must be:
        /// n a number, s not a number, d not a string, o anything.
        /// </summary>
        internal OptExprBase[] par = new OptExprBase[0];
        /// <summary>
        /// fname stays null on nodes that are not function calls, and Walk uses that to treat them
        /// as leaves.
        /// </summary>
        internal string fname, kinds;

        public abstract object GetRes();

        internal virtual string VarName => null;

        /// <summary>
        /// The node with each child replaced by f(child), built anew so that its type rules apply;
        /// a leaf returns itself.
        /// </summary>
        internal virtual OptExprBase Walk(Func<OptExprBase, OptExprBase> f) =>
            fname == null ? this : (OptExprBase)OptConverter.FuncTypes[fname](par.Select(f).ToArray());

        /// <summary>
        /// Only variable nodes reach f; every other node is rebuilt with its children mapped, and
        /// literals come back unchanged.
        /// </summary>
        internal OptExprBase MapVars(Func<OptExprBase, OptExprBase> f) => VarName != null ? f(this) : Walk(c => c.MapVars(f));

        internal List<OptExprBase> All()
        {
            var res = new List<OptExprBase>() { this };
            // Walk is used here only to visit the children, and the node it rebuilds is discarded.
            // The list is in pre-order, with this node first.
            Walk(c => { res.AddRange(c.All()); return c; });
            return res;
        }

        public OptExprBase FixVarExprs(double[] nv, string[] sv, object[] ov, string[] nn, string[] sn, string[] on) =>
            MapVars(v =>
            {
                int i;
                // The first array that holds the name wins, in the order n, s, o; a name in none
                // of them becomes an UnOptVarExpr, which fails when evaluated.
                if ((i = Array.IndexOf(nn, v.VarName)) >= 0) return new OptNVarExpr(v.VarName, nv, i);
                if ((i = Array.IndexOf(sn, v.VarName)) >= 0) return new OptSVarExpr(v.VarName, sv, i);
                if ((i = Array.IndexOf(on, v.VarName)) >= 0) return new OptOVarExpr(v.VarName, ov, i);
                return new UnOptVarExpr(v.VarName);
            });

        /// <summary>
        /// Optimizes the children; where all of them are literals the node becomes the literal of its value.
        /// </summary>
        public virtual OptExprBase Optimize()
        {
            var lit = true;
            var res = Walk(c => { c = c.Optimize(); lit &= c is IOptLiteralExpr; return c; });
            // Variables have no children and so pass the literal test; the VarName check keeps
            // them from being folded. Folding calls GetRes now, so an error such as "a" minus 1 is
            // thrown here.
            if (lit && VarName == null && !(this is IOptLiteralExpr))
                return Literal(res.GetRes());
            // A deflynum whose parameter is already a number node, or a str whose parameter is
            // already a string node, is replaced by that parameter.
            if (res.fname == "deflynum" && res.par[0] is OptNExprBase || res.fname == "str" && res.par[0] is OptSExprBase)
                return res.par[0];
            return res;
        }

        public static OptExprBase Literal(object v) =>
            v == null ? new OptNullLiteralExpr() : v is double d ? new OptNLiteralExpr(d) : (OptExprBase)new OptSLiteralExpr((string)v);

        /// <summary>
        /// Numbers use the invariant culture, so 0.5 gives "0.5"; null gives the empty string.
        /// </summary>
        public static string ObjToStr(object o) => o is double d ? d.ToString(nfi) : (string)o ?? "";

        /// <summary>
        /// null counts as 0; a string is never converted and throws.
        /// </summary>
        public static double ObjToNum(object o) => o is string s ? throw new NumExpectedException($"\"{s}\"") : (double?)o ?? 0;

        public static OptNExprBase AsDefinitelyNumExpr(OptExprBase o, Action ifnot)
        {
            // A node known to be a number is returned as it is, one known to be a string fails at
            // once after ifnot, and any other is wrapped in deflynum, which checks when evaluated.
            if (o is OptNExprBase n)
                return n;
            if (o is OptSExprBase)
            {
                ifnot?.Invoke();
                throw new NumExpectedException(o);
            }
            return new OptFunc_DeflyNum(new[] { o }, ifnot);
        }

        public static OptSExprBase AsStrExpr(OptExprBase o) => o as OptSExprBase ?? new OptFunc_Str(new[] { o });

        protected void SetPars(string name, OptExprBase[] p, string k, Action ifnot = null)
        {
            fname = name;
            kinds = k;
            if (p.Length != k.Length)
                throw new FuncParamCountException(name, k.Length, p.Length);
            // By kind: n always goes through AsDefinitelyNumExpr, but d only when the parameter is
            // a string node, so a deflynum does not wrap its own untyped parameter in another
            // deflynum; s fails on a number node; o and untyped parameters are kept.
            par = p.Select((x, i) => k[i] == 'n' || k[i] == 'd' && x is OptSExprBase ? AsDefinitelyNumExpr(x, ifnot) :
                k[i] == 's' && x is OptNExprBase ? throw new StrExpectedException(x) : x).ToArray();
        }

        protected double N(int i) => ObjToNum(par[i].GetRes());
        protected string S(int i) => ObjToStr(par[i].GetRes());

        /// <summary>
        /// Writes name(a,b). Save writes this text and Load parses it with Expr.FromString, so each
        /// node's ToString must stay in that syntax.
        /// </summary>
        public override string ToString() => $"{fname}({string.Join(",", par.AsEnumerable())})";
    }
    public abstract class OptNExprBase : OptExprBase { }
    public abstract class OptSExprBase : OptExprBase { }
    public abstract class OptOExprBase : OptExprBase { }

    public sealed class OptNLiteralExpr : OptNExprBase, IOptLiteralExpr
    {
        public double val;
        public OptNLiteralExpr(double v) { val = v; }
        public override object GetRes() => val;
        /// <summary>
        /// A negative value is wrapped as (-2.5) because the parser accepts a minus only at the
        /// start of a sum; "R" keeps enough digits for the value to parse back.
        /// </summary>
        public override string ToString() => double.IsNaN(val) ? "nan" : double.IsPositiveInfinity(val) ? "inf" :
            val < 0 ? $"(-{new OptNLiteralExpr(-val)})" : val.ToString("R", nfi);
    }
    public sealed class OptSLiteralExpr : OptSExprBase, IOptLiteralExpr
    {
        public string val;
        public OptSLiteralExpr(string v) { val = v; }
        public override object GetRes() => val;
        public override string ToString() => $"\"{EscapeStrSyms(val)}\"";
    }
    public sealed class OptNullLiteralExpr : OptOExprBase, IOptLiteralExpr
    {
        public override object GetRes() => null;
        public override string ToString() => "null";
    }

    /// <summary>
    /// Common part of sums and products: the operands and the two operator signs.
    /// </summary>
    public abstract class OptOperExprBase : OptOExprBase
    {
        public List<OptExprBase> Positive = new List<OptExprBase>(), Negative = new List<OptExprBase>();
        protected abstract string Signs { get; }

        internal override OptExprBase Walk(Func<OptExprBase, OptExprBase> f)
        {
            // MemberwiseClone keeps the concrete sum or product type; the lists are then replaced,
            // so the original node is left unchanged.
            var res = (OptOperExprBase)MemberwiseClone();
            res.Positive = Positive.ConvertAll(x => f(x));
            res.Negative = Negative.ConvertAll(x => f(x));
            return res;
        }

        public override string ToString() =>
            $"({string.Join(Signs.Substring(0, 1), Positive)}{string.Concat(Negative.Select(x => Signs[1] + x.ToString()))})";
    }
    public sealed class OptOPlusExpr : OptOperExprBase, IOptPlusExpr
    {
        protected override string Signs => "+-";

        public override object GetRes()
        {
            var p = Positive.ConvertAll(x => x.GetRes());
            var n = Negative.ConvertAll(x => x.GetRes());
            // With no strings, null counts as 0. With any string, the positive operands are
            // concatenated, null as empty: "a"+1+null gives "a1".
            if (!p.Concat(n).Any(x => x is string))
                return p.Sum(x => ObjToNum(x)) - n.Sum(x => ObjToNum(x));
            if (n.Count > 0)
                throw new InvalidStrOperationException("Can't subtract from a string");
            return string.Concat(p.Select(ObjToStr));
        }
    }
    public sealed class OptOMltExpr : OptOperExprBase, IOptMltExpr
    {
        protected override string Signs => "*/";

        public override object GetRes()
        {
            var p = Positive.ConvertAll(x => x.GetRes());
            var n = Negative.ConvertAll(x => x.GetRes());
            var strs = p.OfType<string>().ToList();
            if (n.Any(x => x is string) || strs.Count > 0 && n.Count > 0)
                throw new InvalidStrOperationException("Can't divide with a string");
            if (strs.Count > 1)
                throw new InvalidStrOperationException("Can't multiply two strings");
            // A single string times numbers repeats the string: "ab"*2*1.5 gives k 3 and "ababab";
            // k 0 gives the empty string, and a negative or fractional k fails.
            var k = p.Where(x => !(x is string)).Aggregate(1.0, (a, x) => a * ObjToNum(x));
            if (strs.Count == 0)
                return n.Aggregate(k, (a, x) => a / ObjToNum(x));
            if (k < 0 || k % 1 != 0)
                throw new InvalidStrOperationException($"Can't repeat a string {k.ToString(nfi)} times");
            return string.Concat(Enumerable.Repeat(strs[0], (int)k));
        }
    }
    public sealed class OptNPowExpr : OptNExprBase, IOptPowExpr
    {
        public List<OptNExprBase> Positive = new List<OptNExprBase>();

        internal override OptExprBase Walk(Func<OptExprBase, OptExprBase> f) =>
            new OptNPowExpr() { Positive = Positive.ConvertAll(x => AsDefinitelyNumExpr(f(x), null)) };
        /// <summary>
        /// Aggregate folds from the left: operands [2, 3, 2] give (2^3)^2 = 64.
        /// </summary>
        public override object GetRes() => Positive.Select(x => ObjToNum(x.GetRes())).Aggregate(Math.Pow);
        public override string ToString() => $"({string.Join("^", Positive)})";
    }

    /// <summary>
    /// A variable before it is bound to a slot.
    /// </summary>
    public sealed class UnOptVarExpr : OptOExprBase
    {
        public string name;
        public UnOptVarExpr(string n) { name = n; }
        internal override string VarName => name;
        public override object GetRes() => throw new InvalidVarException(name, "Variable is not bound");
        public override string ToString() => name;
    }
    public sealed class OptNVarExpr : OptNExprBase
    {
        public string name; double[] slots; int i;
        public OptNVarExpr(string n, double[] s, int ind) { name = n; slots = s; i = ind; }
        internal override string VarName => name;
        /// <summary>
        /// Reads the slot at evaluation time, so values written into the shared array after binding
        /// are seen.
        /// </summary>
        public override object GetRes() => slots[i];
        public override string ToString() => name;
    }
    public sealed class OptSVarExpr : OptSExprBase
    {
        public string name; string[] slots; int i;
        public OptSVarExpr(string n, string[] s, int ind) { name = n; slots = s; i = ind; }
        internal override string VarName => name;
        public override object GetRes() => slots[i];
        public override string ToString() => name;
    }
    public sealed class OptOVarExpr : OptOExprBase
    {
        public string name; object[] slots; int i;
        public OptOVarExpr(string n, object[] s, int ind) { name = n; slots = s; i = ind; }
        internal override string VarName => name;
        public override object GetRes() => slots[i];
        public override string ToString() => name;
    }
}
