using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ExprParser
{
    /// <summary>
    /// An optimized expression with the slots its variables read: each variable is bound to a
    /// number (n), string (s) or any-value (o) slot, filled from the variable table by Calc.
    /// NumChecks and StrChecks name the variables whose value must not be a string / a number.
    /// </summary>
    public abstract class OptExprWrapper
    {
        public double[] n_vars;
        public string[] s_vars;
        public object[] o_vars;
        public string[] n_vars_names, s_vars_names, o_vars_names;
        public Dictionary<string, bool> NumChecks = new Dictionary<string, bool>(), StrChecks = new Dictionary<string, bool>();
        protected OptExprBase main;

        public static OptExprWrapper FromExpr(Expr e, Func<OptExprBase, OptExprBase> conv) => new OptConverter().GetOptExprWrapper(e, conv);

        public OptExprBase GetMain() => main;

        public bool HasVar(string name) => n_vars_names.Concat(s_vars_names).Concat(o_vars_names).Contains(name);

        public override string ToString() => main.ToString();

        /// <summary>
        /// The code, the slots and checks, and the node types: equal where an optimization changed nothing.
        /// </summary>
        string Describe()
        {
            var sb = new StringBuilder(ToString());
            StmParser.StmBase.AddVarTypesComments(sb, this);
            return sb + string.Join(",", main.All().Select(x => x.GetType().Name));
        }

        /// <summary>
        /// nvn and svn name the variables known to hold a number / a string here.
        /// </summary>
        public OptExprWrapper Optimize(HashSet<string> nvn, HashSet<string> svn) => FinalOptimize(nvn, svn, null);

        /// <summary>
        /// As Optimize; a variable in none of nvn, svn and ovn was never assigned and becomes null.
        /// Returns this where nothing changed.
        /// </summary>
        public OptExprWrapper FinalOptimize(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            var m = ovn == null ? main : main.MapVars(v =>
                nvn.Contains(v.VarName) || svn.Contains(v.VarName) || ovn.Contains(v.VarName) ? v : new OptNullLiteralExpr());
            var nc = new Dictionary<string, bool>(NumChecks);
            var sc = new Dictionary<string, bool>(StrChecks);
            char Kind(string v) => nvn.Contains(v) || nc.ContainsKey(v) ? 'n' : svn.Contains(v) || sc.ContainsKey(v) ? 's' : 'o';
            foreach (var f in m.All())
                if (f.kinds != null && "ds".IndexOf(f.kinds[0]) >= 0 && f.par[0].VarName is string v && Kind(v) == 'o')
                    (f.kinds[0] == 'd' ? nc : sc)[v] = true;
            var names = m.All().Select(x => x.VarName).Where(x => x != null).Distinct().ToList();
            var res = Make(m, names.Where(v => Kind(v) == 'n').ToArray(), names.Where(v => Kind(v) == 's').ToArray(),
                names.Where(v => Kind(v) == 'o').ToArray(), nc, sc);
            return res.Describe() == Describe() ? this : res;
        }

        static OptExprWrapper Make(OptExprBase m, string[] nn, string[] sn, string[] on, Dictionary<string, bool> nc, Dictionary<string, bool> sc)
        {
            double[] nv = new double[nn.Length];
            string[] sv = new string[sn.Length];
            object[] ov = new object[on.Length];
            m = m.FixVarExprs(nv, sv, ov, nn, sn, on).Optimize();
            var res = m is OptNExprBase n ? new OptNExprWrapper(n) : m is OptSExprBase s ? new OptSExprWrapper(s) : (OptExprWrapper)new OptOExprWrapper((OptOExprBase)m);
            res.n_vars = nv;
            res.s_vars = sv;
            res.o_vars = ov;
            res.n_vars_names = nn;
            res.s_vars_names = sn;
            res.o_vars_names = on;
            res.NumChecks = nc;
            res.StrChecks = sc;
            return res;
        }

        /// <summary>
        /// Puts the literal in place of the variable, in this wrapper.
        /// </summary>
        public void ReplaceVar(string name, OptExprBase literal)
        {
            main = main.MapVars(v => v.VarName == name ? literal : v);
            n_vars_names = n_vars_names.Where(v => v != name).ToArray();
            s_vars_names = s_vars_names.Where(v => v != name).ToArray();
            o_vars_names = o_vars_names.Where(v => v != name).ToArray();
            ResetCalc();
        }

        public void ResetCalc() =>
            main = main.FixVarExprs(n_vars = new double[n_vars_names.Length], s_vars = new string[s_vars_names.Length],
                o_vars = new object[o_vars_names.Length], n_vars_names, s_vars_names, o_vars_names);

        public object Calc(Dictionary<string, object> vars)
        {
            object Get(string v) => vars.TryGetValue(v, out var o) ? o : null;
            foreach (var v in NumChecks.Keys)
                if (Get(v) is string s)
                    throw new NumExpectedException($"{v}=\"{s}\"");
            foreach (var v in StrChecks.Keys)
                if (Get(v) is double d)
                    throw new StrExpectedException($"{v}={OptExprBase.ObjToStr(d)}");
            for (int i = 0; i < n_vars.Length; i++)
                n_vars[i] = OptExprBase.ObjToNum(Get(n_vars_names[i]));
            for (int i = 0; i < s_vars.Length; i++)
                s_vars[i] = OptExprBase.ObjToStr(Get(s_vars_names[i]));
            for (int i = 0; i < o_vars.Length; i++)
                o_vars[i] = Get(o_vars_names[i]);
            return main.GetRes();
        }

        /// <summary>
        /// Writes the slot and check names and the main node as code; Load parses it back.
        /// </summary>
        public void Save(BinaryWriter bw)
        {
            foreach (var a in new[] { n_vars_names, s_vars_names, o_vars_names, NumChecks.Keys.ToArray(), StrChecks.Keys.ToArray() })
            {
                bw.Write(a.Length);
                foreach (var s in a)
                    bw.Write(s);
            }
            bw.Write(main.ToString());
        }

        public static OptExprWrapper Load(BinaryReader br)
        {
            var a = new string[5][];
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = new string[br.ReadInt32()];
                for (int j = 0; j < a[i].Length; j++)
                    a[i][j] = br.ReadString();
            }
            var m = new OptConverter().GetOptExpr(Expr.FromString(br.ReadString())) as OptExprBase;
            return Make(m, a[0], a[1], a[2], a[3].ToDictionary(x => x, x => true), a[4].ToDictionary(x => x, x => true));
        }
    }
    public sealed class OptNExprWrapper : OptExprWrapper { public OptNExprWrapper(OptNExprBase m) { main = m; } }
    public sealed class OptSExprWrapper : OptExprWrapper { public OptSExprWrapper(OptSExprBase m) { main = m; } }
    public sealed class OptOExprWrapper : OptExprWrapper { public OptOExprWrapper(OptOExprBase m) { main = m; } }
}
