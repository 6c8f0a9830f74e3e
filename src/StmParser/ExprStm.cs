/*
 * An assignment statement. The constructor parses the right side into an optimizable expression,
 * and CheckSngDef rebuilds it typed where the variable has a declared type. The optimize passes
 * record which type the variable holds afterward. At run time the value is computed and stored
 * under the name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ExprParser;
using static ExprParser.StrUtils;

namespace StmParser
{
    /// <summary>
    /// Assignment "name=expr".
    /// </summary>
    public sealed class ExprStm : StmBase
    {
        public string vname;
        public OptExprWrapper e;
        /// <summary>
        /// The parsed tree is kept so that CheckSngDef can rebuild the expression with a
        /// conversion.
        /// </summary>
        Expr src;

        public ExprStm(StmBlock bl, string s)
        {
            // Only the first top-level '=' splits: "a=b+1" gives vname a and the expression b+1.
            var p = SmartSplit(s, "=", 2);
            vname = p[0];
            e = OptExprWrapper.FromExpr(src = Expr.FromString(p[1]), null);
        }
        ExprStm() { }

        public override void CheckSngDef()
        {
            scr.CheckCanOverride(vname, bl.fname);
            // types is keyed by lower-case name; true picks the number conversion and false the
            // string one.
            if (scr.types.TryGetValue(vname.ToLower(), out var num))
                e = OptExprWrapper.FromExpr(src, num ? (Func<OptExprBase, OptExprBase>)DrctSngDef.ToDefiniteNumExpr : DrctSngDef.ToStringExpr);
        }

        public override IEnumerable<OptExprWrapper> GetAllExprs() { yield return e; }

        public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn) => Assign(e.Optimize(nvn, svn), nvn, svn, null);
        public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) =>
            Assign(e.FinalOptimize(nvn, svn, ovn), nvn, svn, ovn);

        /// <summary>
        /// From here on vname holds a value of the type of the new expression.
        /// </summary>
        StmBase Assign(OptExprWrapper ne, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            e = ne;
            nvn.Remove(vname);
            svn.Remove(vname);
            ovn?.Remove(vname);
            (e.GetMain() is OptNExprBase ? nvn : e.GetMain() is OptSExprBase ? svn : ovn)?.Add(vname);
            return this;
        }

        public override bool DoesRewriteVar(string vn) => vname == vn;

        public override IEnumerable<Action<ExecutingContext>> GetCalc() { yield return ec => ec.SetVar(vname, e.Calc(ec.vars)); }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)0);
            bw.Write(vname);
            // Load reads the name and then the wrapper back, in this order.
            e.Save(bw);
        }

        public static ExprStm Load(BinaryReader br, StmBlock[] bls) => new ExprStm() { vname = br.ReadString(), e = OptExprWrapper.Load(br) };

        public override string ToString()
        {
            var sb = new StringBuilder($"{vname}={e}");
            AddVarTypesComments(sb, e);
            return sb.ToString();
        }
    }
}
