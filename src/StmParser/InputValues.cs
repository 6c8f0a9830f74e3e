/*
 * Number and string operands each come in two shapes: one holding a value fixed at compile time,
 * and one wrapping an expression whose result lands in the public res field when the GetCalc
 * delegate runs. Optimize and FinalOptimize return a replacement operand, so callers must store
 * the returned object. An expression that reduces to a literal is replaced by the fixed shape.
 * Save writes a tag byte, 0 for a fixed value and 1 for an expression, and the static Load reads
 * that tag to choose the shape to rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;
using static ExprParser.StrUtils;

namespace StmParser
{
    /// <summary>
    /// A number operand: known (S…) or computed into res at run time (D…).
    /// </summary>
    public abstract class InputNValue
    {
        /// <summary>
        /// For the computed shape this holds only what the last run of the GetCalc delegate
        /// produced, so that delegate has to run before statements read it.
        /// </summary>
        public double res;
        public virtual IEnumerable<OptExprWrapper> GetAllExprs() { yield break; }
        public virtual InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn) => this;
        public virtual InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) => this;
        /// <summary>
        /// Null for the fixed shape, because nothing needs computing; callers have to allow for a
        /// null delegate.
        /// </summary>
        public virtual Action<ExecutingContext> GetCalc() => null;
        public abstract void Save(BinaryWriter bw);

        /// <summary>
        /// A tag of 0 is followed by a double; any other tag is followed by a saved expression
        /// wrapper.
        /// </summary>
        public static InputNValue Load(BinaryReader br) =>
            br.ReadByte() == 0 ? new SInputNValue(br.ReadDouble()) : (InputNValue)new DInputNValue(OptExprWrapper.Load(br));
    }
    public sealed class SInputNValue : InputNValue
    {
        public SInputNValue(double v) { res = v; }
        public override void Save(BinaryWriter bw) { bw.Write((byte)0); bw.Write(res); }
        public override string ToString() => new OptNLiteralExpr(res).ToString();
    }
    public sealed class DInputNValue : InputNValue
    {
        public OptExprWrapper e;
        public DInputNValue(string s) : this(OptExprWrapper.FromExpr(Expr.FromString(s), x => OptExprBase.AsDefinitelyNumExpr(x, null))) { }
        public DInputNValue(OptExprWrapper w) { e = w; }

        public override IEnumerable<OptExprWrapper> GetAllExprs() { yield return e; }
        public override InputNValue Optimize(HashSet<string> nvn, HashSet<string> svn) => Simplify(e.Optimize(nvn, svn));
        public override InputNValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) => Simplify(e.FinalOptimize(nvn, svn, ovn));
        /// <summary>
        /// A literal main expression becomes a fixed operand converted to a number. A wrapper that
        /// is the same reference as e keeps this object, and any other wrapper gets a new computed
        /// operand. For example, 2*3 folded to the literal 6 yields a fixed operand of 6.
        /// </summary>
        InputNValue Simplify(OptExprWrapper w) =>
            w.GetMain() is IOptLiteralExpr ? new SInputNValue(OptExprBase.ObjToNum(w.GetMain().GetRes())) : w == e ? this : (InputNValue)new DInputNValue(w);

        /// <summary>
        /// Recomputes from the current variable table on every call and converts the result to a
        /// number.
        /// </summary>
        public override Action<ExecutingContext> GetCalc() => ec => res = OptExprBase.ObjToNum(e.Calc(ec.vars));
        public override void Save(BinaryWriter bw) { bw.Write((byte)1); e.Save(bw); }
        public override string ToString() => e.ToString();
    }

    /// <summary>
    /// A string operand: known (S…) or computed into res at run time (D…).
    /// </summary>
    public abstract class InputSValue
    {
        public string res;
        public virtual IEnumerable<OptExprWrapper> GetAllExprs() { yield break; }
        public virtual InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn) => this;
        public virtual InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) => this;
        public virtual Action<ExecutingContext> GetCalc() => null;
        public abstract void Save(BinaryWriter bw);

        public static InputSValue Load(BinaryReader br) =>
            br.ReadByte() == 0 ? new SInputSValue(br.ReadString()) : (InputSValue)new DInputSValue(OptExprWrapper.Load(br));
    }
    public sealed class SInputSValue : InputSValue
    {
        public SInputSValue(string v) { res = v; }
        public override void Save(BinaryWriter bw) { bw.Write((byte)0); bw.Write(res); }
        public override string ToString() => $"\"{EscapeStrSyms(res)}\"";
    }
    public sealed class DInputSValue : InputSValue
    {
        public OptExprWrapper e;
        public DInputSValue(string s) : this(OptExprWrapper.FromExpr(Expr.FromString(s), OptExprBase.AsStrExpr)) { }
        public DInputSValue(OptExprWrapper w) { e = w; }

        public override IEnumerable<OptExprWrapper> GetAllExprs() { yield return e; }
        public override InputSValue Optimize(HashSet<string> nvn, HashSet<string> svn) => Simplify(e.Optimize(nvn, svn));
        public override InputSValue FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) => Simplify(e.FinalOptimize(nvn, svn, ovn));
        /// <summary>
        /// Same rule as the number operand, with ObjToStr for the literal.
        /// </summary>
        InputSValue Simplify(OptExprWrapper w) =>
            w.GetMain() is IOptLiteralExpr ? new SInputSValue(OptExprBase.ObjToStr(w.GetMain().GetRes())) : w == e ? this : (InputSValue)new DInputSValue(w);

        public override Action<ExecutingContext> GetCalc() => ec => res = OptExprBase.ObjToStr(e.Calc(ec.vars));
        public override void Save(BinaryWriter bw) { bw.Write((byte)1); e.Save(bw); }
        public override string ToString() => e.ToString();
    }
}
