using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ExprParser;
using MiscData;
using static ExprParser.StrUtils;

namespace StmParser
{
    /// <summary>
    /// A compiled script: the blocks of the main file and of the files it references.
    /// </summary>
    public class Script
    {
        /// <summary>
        /// Non-null when built with ExecParams.SupprIO: Halt then only writes "%halted".
        /// </summary>
        public object SupprIO;
        public Action<string> otp;
        public Action susp_called, stoped;
        /// <summary>
        /// Key: full file path + label. The main file's start block comes first.
        /// </summary>
        public Dictionary<string, StmBlock> bls = new Dictionary<string, StmBlock>();
        /// <summary>
        /// Full path to the path as written, relative to the main file's folder; in load order.
        /// </summary>
        internal Dictionary<string, string> files = new Dictionary<string, string>();
        internal string dir;
        /// <summary>
        /// !SngDef tables: the declared type (true: num), the constants, and the only file that may
        /// assign a read-only variable.
        /// </summary>
        internal Dictionary<string, bool> types = new Dictionary<string, bool>();
        internal Dictionary<string, object> consts = new Dictionary<string, object>();
        internal Dictionary<string, string> read_only = new Dictionary<string, string>();

        Script(string fname, ExecParams ep, object _)
        {
            dir = Path.GetDirectoryName(Path.GetFullPath(FixPath(fname)));
            if (ep.SupprIO)
                SupprIO = ep;
        }

        public Script(string fname, ExecParams ep) : this(fname, ep, null)
        {
            ReadFile(null, Path.GetFileName(FixPath(fname)));
            foreach (var s in bls.Values.SelectMany(b => b.stms).ToList())
                s.CheckSngDef();
            for (string code = null; code != ToString();)
            {
                code = ToString();
                Optimize(1);
            }
        }

        static string FixPath(string path) => path.Replace('\\', Path.DirectorySeparatorChar);

        string FullPath(string path) => Path.GetFullPath(Path.Combine(dir, FixPath(path)));

        StmBlock AddBlock(string fname, string lbl)
        {
            var res = new StmBlock() { scr = this, fname = fname, lbl = lbl };
            bls.Add(fname + lbl, res);
            return res;
        }

        /// <summary>
        /// Reads a file once; each block falls through to the next one unless it ends with a jump.
        /// </summary>
        public void ReadFile(object context, string path)
        {
            var full = FullPath(path);
            if (files.ContainsKey(full))
                return;
            files.Add(full, FixPath(path));
            var bl = AddBlock(full, "#");
            var ended = false;
            foreach (var line in File.ReadAllLines(full).Select(l => l.TrimStart(' ', '\t')).Where(l => l != ""))
            {
                var par = SmartSplit(line, " ");
                if (par[0].StartsWith("#"))
                {
                    var nb = AddBlock(full, par[0]);
                    if (!ended)
                        bl.next = new StaticStmBlockRef() { bl = nb };
                    bl = nb;
                    ended = false;
                }
                else if (!ended && StmBase.FromString(bl, line, par) is StmBase s)
                {
                    bl.stms.Add(s);
                    ended = s is IContextJumpOper;
                }
            }
        }

        public void AddSngDef(string vname, bool isNum, object value, VarAccessT access, string fname)
        {
            if (types.TryGetValue(vname, out var t) && t != isNum || consts.ContainsKey(vname))
                throw new SngDefClashException(vname);
            types[vname] = isNum;
            if (access == VarAccessT.init_only)
                consts[vname] = value;
            else if (access == VarAccessT.read_only)
                read_only[vname] = fname;
        }

        public void CheckCanOverride(string vname, string fname)
        {
            vname = vname.ToLower();
            if (consts.ContainsKey(vname))
                throw new CannotOverrideVarException(vname, "it is a constant");
            if (read_only.TryGetValue(vname, out var f) && f != fname)
                throw new CannotOverrideVarException(vname, $"it is read-only outside {files[f]}");
        }

        public void ReplaceAllConstsFor(OptExprWrapper e)
        {
            foreach (var c in consts)
                if (e.HasVar(c.Key))
                    e.ReplaceVar(c.Key, OptExprBase.Literal(c.Value));
        }

        HashSet<string> Declared(bool num) => new HashSet<string>(types.Where(t => t.Value == num).Select(t => t.Key));

        /// <summary>
        /// Each pass puts in the constants, optimizes the blocks a run goes through with what is known
        /// of the variables on the way and the other blocks with the declared types alone, carries
        /// assigned literals forward within each block, then seals the blocks.
        /// </summary>
        public void Optimize(int times)
        {
            for (; times > 0; times--)
            {
                foreach (var e in bls.Values.SelectMany(b => b.stms).SelectMany(s => s.GetAllExprs()).ToList())
                    ReplaceAllConstsFor(e);
                var nvn = Declared(true);
                var svn = Declared(false);
                var ovn = new HashSet<string>();
                var chain = new List<StmBlock>();
                for (var b = bls.Values.First(); b != null; b = b.next?.GetBlock(b))
                {
                    chain.Add(b);
                    b.stms = b.stms.ConvertAll(s => s.FinalOptimize(nvn, svn, ovn));
                }
                foreach (var b in bls.Values.Except(chain))
                {
                    var bnvn = Declared(true);
                    var bsvn = Declared(false);
                    b.stms = b.stms.ConvertAll(s => s.Optimize(bnvn, bsvn));
                }
                foreach (var b in bls.Values)
                {
                    Propagate(b);
                    b.Seal();
                }
            }
        }

        /// <summary>
        /// Puts the literal an assignment gives into the following statements up to the first that
        /// rewrites the variable; where there is one, the assignment is dropped.
        /// </summary>
        static void Propagate(StmBlock b)
        {
            foreach (var es in b.stms.OfType<ExprStm>().Where(s => s.e.GetMain() is IOptLiteralExpr).ToList())
            {
                var rest = b.stms.Skip(b.stms.IndexOf(es) + 1).Select(s => new StmRewriteWrapper() { Statement = s }).ToList();
                var last = rest.FindIndex(w => w.RewritesVar(es.vname));
                var usages = rest.Take(last < 0 ? rest.Count : last + 1).SelectMany(w => w.Statement.FindVarUsages(es.vname).Select(w.WrapWithStatement));
                foreach (var u in usages.ToList())
                    u.Item2.ReplaceVar(es.vname, es.e.GetMain());
                if (last >= 0)
                    b.stms = b.stms.Where(new ExprStmFilter() { TargetStm = es }.IsNotTarget).ToList();
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var f in files)
            {
                sb.Append($"(file {f.Value})\n");
                foreach (var b in bls.Values.Where(b => b.fname == f.Key))
                {
                    sb.Append(b.lbl + "\n");
                    foreach (var s in b.stms)
                        sb.Append(s + "\n");
                }
            }
            return sb.ToString();
        }

        public void Serialize(Stream stream)
        {
            var bw = new BinaryWriter(stream);
            bw.Write(types.Count);
            foreach (var t in types)
            {
                bw.Write(t.Key);
                bw.Write(t.Value);
            }
            bw.Write(bls.Count);
            foreach (var b in bls.Values)
            {
                bw.Write(files[b.fname]);
                bw.Write(b.lbl);
            }
            foreach (var b in bls.Values)
            {
                bw.Write(b.stms.Count);
                foreach (var s in b.stms)
                    s.Save(bw);
                (b.next ?? new StaticStmBlockRef()).Save(bw);
            }
            bw.Flush();
        }

        public static Script LoadNew(string virtual_path, Stream stream, ExecParams ep)
        {
            var res = new Script(virtual_path, ep, null);
            var br = new BinaryReader(stream);
            for (int n = br.ReadInt32(); n > 0; n--)
                res.types[br.ReadString()] = br.ReadBoolean();
            var bls = new StmBlock[br.ReadInt32()];
            for (int i = 0; i < bls.Length; i++)
            {
                var path = br.ReadString();
                var full = res.FullPath(path);
                if (!res.files.ContainsKey(full))
                    res.files.Add(full, path);
                bls[i] = res.AddBlock(full, br.ReadString());
            }
            foreach (var b in bls)
            {
                for (int n = br.ReadInt32(); n > 0; n--)
                {
                    var s = StmBase.Load(br, bls);
                    s.bl = b;
                    s.scr = res;
                    b.stms.Add(s);
                }
                b.next = StmBlockRef.Load(br, bls);
                b.Seal();
            }
            return res;
        }

        /// <summary>
        /// Runs from the main file's start block until no block follows, then calls stoped.
        /// </summary>
        public void Execute()
        {
            var ec = new ExecutingContext() { scr = this };
            for (var b = bls.Values.First(); b != null; b = b.next?.GetBlock(b))
                b.Execute(ec);
            stoped?.Invoke();
        }
    }
}
