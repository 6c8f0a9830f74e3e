/*
 * Stores a random number into a named variable. During optimization the name is added to nvn and
 * removed from svn and, when given, from ovn. The statement itself never changes.
 */
using System;
using System.Collections.Generic;
using ExprParser;
using PABCSystem;
using System.IO;

namespace StmParser
{
	public sealed class OperRandom: OperStmBase
	{
		public string vname;
		
		public void InitRandomDefaults()
		{
			if(string.IsNullOrEmpty(vname)) vname = "";
		}
		
		/// <summary>
		/// Asks the script whether this variable may be written from the block's file.
		/// </summary>
		public override void CheckSngDef() {ScriptRef.CheckCanOverride(vname, Block.fname);}
		
		public StmBase Simplify(HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{nvn.Add(vname); svn.Remove(vname); if(ovn != null) ovn.Remove(vname); return this;}
		public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
		{return Simplify(nvn,svn,null);}
		public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn,
		  HashSet<string> ovn)
		{return Simplify(nvn,svn,ovn);}
		
		/// <summary>
		/// Case-sensitive match against the stored name only.
		/// </summary>
		public override bool DoesRewriteVar(string vn)
		{return vname == vn;}
		
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((Byte)OpCode.C6_Std);
			bw.Write((Byte)SubOpCode.C6_Random);
			bw.Write(vname);
		}
		public static OperStmBase Load(BinaryReader br)
		{OperRandom res = new OperRandom(); res.vname = br.ReadString(); return res;}
		
		internal void Calc(ExecutingContext ec)
		{
			// The value comes from PABCSystem.Random at each execution, so it is never folded into
			// a constant.
			ec.SetVar(vname, PABCSystem.PABCSystem.Random());
		}
		
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]{Calc};
		}
		
		public override string ToString()
		{
			return string.Format("Random {0} //Const", vname);
		}
		
		protected internal OperRandom()
		{
			InitRandomDefaults();
		}
		public OperRandom(StmBlock bl, string[] par): base()
		{
			InitRandomDefaults();
			if(par.Length < 2) throw new InsufficientStmParamCount(bl.scr, 2, par);
			// The name is stored exactly as given, without lowercasing.
			vname = par[1];
		}
	}
}
