/*
 * Sleeps for a millisecond count given as a numeric input. Optimization reduces the length. A
 * static length becomes an OperConstSleep, an unchanged value keeps this instance and any other
 * result produces a new OperSleep. Negative lengths are rejected both when folded and at run time.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using ExprParser;
using PABCSystem;
using System.IO;

namespace StmParser
{
	public sealed class OperSleep: OperStmBase
	{
		public InputNValue LengthValue;
		
		public void InitSleepDefaults()
		{
		}
		
		public override IEnumerable<OptExprWrapper> GetAllExprs()
		{return LengthValue.GetAllExprs();}
		public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
		{return Simplify(LengthValue.Optimize(nvn, svn));}
		public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn,
		  HashSet<string> ovn)
		{return Simplify(LengthValue.FinalOptimize(nvn, svn, ovn));}
		public StmBase Simplify(InputNValue nl)
		{
			// A static 2500 becomes OperConstSleep(2500). A static -1 throws here, during
			// optimization, with no script attached to the exception.
			if(nl is SInputNValue) {int r = NumToInt(null, nl.res); if(r < 0) throw new InvalidSleepLengthException(null, r); return new OperConstSleep(r, Block);}
			else if(nl == LengthValue) return this;
			else return new OperSleep(nl, Block);
		}
		
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((Byte)OpCode.C6_Std);
			bw.Write((Byte)SubOpCode.C6_SleepN);
			LengthValue.Save(bw);
		}
		public static OperStmBase Load(BinaryReader br)
		{OperSleep res = new OperSleep(); res.LengthValue = InputNValue.Load(br); return res;}
		
		internal void Calc(ExecutingContext ec)
		{
			// Converts the computed number with NumToInt, then checks the sign, so a negative
			// result fails before Sleep is reached.
			int lres = NumToInt(null, LengthValue.res);
			if(lres < 0) throw new InvalidSleepLengthException(ec.scr, lres);
			PABCSystem.PABCSystem.Sleep(lres);
		}
		
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			// The length must be evaluated before Calc reads LengthValue.res.
			return new Action<ExecutingContext>[] {LengthValue.GetCalc(), Calc};
		}
		
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("Sleep "); sb.Append(LengthValue.ToString());
			AddVarTypesComments(sb, LengthValue.GetAllExprs());
			return sb.ToString();
		}
		
		protected internal OperSleep()
		{
			InitSleepDefaults();
		}
		public OperSleep(StmBlock bl, string[] par): base()
		{
			InitSleepDefaults();
			if(par.Length < 2) throw new InsufficientStmParamCount(bl.scr, 2, par);
			LengthValue = new DInputNValue(par[1]);
		}
		public OperSleep(InputNValue l, StmBlock bl): base()
		{
			InitSleepDefaults();
			this.LengthValue = l;
			
			this.Block = bl;
			ScriptRef = bl.scr;
		}
	}
}
