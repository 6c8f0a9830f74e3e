/*
 * Defines the common base for script statements, along with static entry points that create
 * statements from source text or from a binary stream. Parsing chooses a directive, an
 * assignment-expression or an operator statement, then attaches the owning block and script;
 * loading chooses the kind from a leading tag byte. Default virtual members expose no expressions
 * and leave a statement unchanged under optimization, so the helpers that scan expressions do
 * nothing unless a subclass overrides GetAllExprs. The class also holds number and string
 * conversion helpers and a formatter that lists variable names from expression wrappers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using ExprParser;

namespace StmParser
{
    public abstract class StmBase
    {
        internal static NumberFormatInfo nfi = new NumberFormatInfo();
        internal static List<Type> tps_lst = new List<Type>();

        /// <summary>
        /// FromString sets this after building the concrete statement, and scr is copied from the
        /// block.
        /// </summary>
        public StmBlock bl;
        public Script scr;

        public abstract IEnumerable<Action<ExecutingContext>> GetCalc();
        public virtual IEnumerable<OptExprWrapper> GetAllExprs() { yield break; }
        public virtual void CheckSngDef()
        {

        }
        public virtual StmBase Optimize(HashSet<string> nvn, HashSet<string> svn) => this;
        /// <summary>
        /// By default the object-variable set ovn is ignored and the ordinary Optimize pass runs.
        /// </summary>
        public virtual StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
            => Optimize(nvn, svn);
        /// <summary>
        /// Lazily yields only those wrappers from GetAllExprs that report using the variable.
        /// </summary>
        public IEnumerable<OptExprWrapper> FindVarUsages(string vn)
        {
            return GetAllExprs().Where(var => var.HasVar(vn));
        }
        /// <summary>
        /// Tells each of this statement's expression wrappers to reset its computed delegate.
        /// </summary>
        public void ResetExprDelegats()
        {
            foreach (var expr in GetAllExprs())
                expr.ResetCalc();
        }

        public abstract void Save(BinaryWriter bw);
        public virtual bool DoesRewriteVar(string vn) => false;

        public static StmBase FromString(StmBlock bl, string s, string[] par)
        {
            StmBase res;
            // The checks run in order, so text starting with '!' is a directive even when par[0]
            // contains '='; otherwise an '=' in the first token makes an expression statement.
            if (s.StartsWith("!"))
                res = DrctStmBase.FromString(bl, s, par);
            else if (par[0].Contains("="))
                res = new ExprStm(bl, s);
            else
                res = OperStmBase.FromString(bl, par);
            // A null result from a sub-parser is returned without setting bl or scr.
            if (res == null)
                return res;
            res.bl = bl;
            res.scr = bl.scr;
            return res;
        }

        public static string ObjToStr(object o) => OptExprBase.ObjToStr(o);
        public static double ObjToNum(object o) => OptExprBase.ObjToNum(o);

        public static int NumToInt(object context, double n)
        {
            // NaN and infinities are rejected first because the BigInteger constructor cannot
            // represent them.
            if (double.IsNaN(n) || double.IsInfinity(n))
                throw new CannotConvertToIntException(context, n);
            // BigInteger truncates toward zero, so 2.9 gives 2 and -2.9 gives -2; 3e9 then fails
            // the range check below and throws with the truncated value.
            var big_int = new BigInteger(n);
            if (big_int < int.MinValue || big_int > int.MaxValue)
                throw new CannotConvertToIntException(context, big_int);
            return (int)big_int;
        }

        public static StmBase Load(BinaryReader br, StmBlock[] bls)
        {
            // The tag byte selects the statement kind: 0 is an expression, 1 an operator and 2 a
            // directive, and any other value throws.
            var type = br.ReadByte();
            switch (type)
            {
                case 0:
                    return ExprStm.Load(br, bls);
                case 1:
                    return OperStmBase.Load(br, bls);
                case 2:
                    return DrctStmBase.Load(br, bls);
                default:
                    throw new InvalidStmTException(type);
            }
        }

        /// <summary>
        /// Appends up to five sections, each only when it is non-empty and each shaped like '
        /// NumChecks={a, b}'; names are gathered across all wrappers and duplicates are kept.
        /// </summary>
        public static void AddVarTypesComments(StringBuilder res, IEnumerable<OptExprWrapper> oes)
        {
            List<string> tn, ts, td, ti, to;
            // oes is enumerated once per list, five times in all.
            tn = oes.SelectMany(a => a.NumChecks.Keys).ToList();
            ts = oes.SelectMany(a => a.StrChecks.Keys).ToList();
            td = oes.SelectMany(a => a.n_vars_names).ToList();
            ti = oes.SelectMany(a => a.s_vars_names).ToList();
            to = oes.SelectMany(a => a.o_vars_names).ToList();
            if(tn.Count != 0)
            {
                res.Append(" NumChecks={");
                res.Append(tn[0]);
                foreach (var n in tn.Skip(1))
                {
                    res.Append(", ");
                    res.Append(n);
                }
                res.Append("}");
            }
            if (ts.Count != 0)
            {
                res.Append(" StrChecks={");
                res.Append(ts[0]);
                foreach (var n in ts.Skip(1))
                {
                    res.Append(", ");
                    res.Append(n);
                }
                res.Append("}");
            }
            if (td.Count != 0)
            {
                res.Append(" Nums={");
                res.Append(td[0]);
                foreach (var n in td.Skip(1))
                {
                    res.Append(", ");
                    res.Append(n);
                }
                res.Append("}");
            }
            if (ti.Count != 0)
            {
                res.Append(" Strs={");
                res.Append(ti[0]);
                foreach (var n in ti.Skip(1))
                {
                    res.Append(", ");
                    res.Append(n);
                }
                res.Append("}");
            }
            if (to.Count != 0)
            {
                res.Append(" Objs={");
                res.Append(to[0]);
                foreach (var n in to.Skip(1))
                {
                    res.Append(", ");
                    res.Append(n);
                }
                res.Append("}");
            }
        }

        /// <summary>
        /// The params form lets callers pass wrappers directly instead of building a sequence.
        /// </summary>
        public static void AddVarTypesComments(StringBuilder res, params OptExprWrapper[] oes) => AddVarTypesComments(res, oes.AsEnumerable());
    }
}
