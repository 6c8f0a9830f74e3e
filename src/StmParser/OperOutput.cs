/*
 * Outputs a string-valued input. Optimization first reduces the value. If the result is an
 * SInputSValue, the statement becomes an OperConstOutput of its result. An unchanged value keeps
 * this instance, and any other result produces a fresh OperOutput. At run time the value's own
 * step runs before the output step.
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
	public sealed class OperOutput: OperStmBase
	{
		public InputSValue OutputValue;
		
		public void InitOutputDefaults()
		{
		}
		
		public override IEnumerable<OptExprWrapper> GetAllExprs()
		{return OutputValue.GetAllExprs();}
		public override StmBase Optimize(HashSet<string> nvn, HashSet<string> svn)
		{return Simplify(OutputValue.Optimize(nvn, svn));}
		public override StmBase FinalOptimize(HashSet<string> nvn, HashSet<string> svn,
		  HashSet<string> ovn)
		{return Simplify(OutputValue.FinalOptimize(nvn, svn, ovn));}
		/// <summary>
		/// Reference comparison: only an identical instance returned by the value's optimizer
		/// counts as unchanged.
		/// </summary>
		public StmBase Simplify(InputSValue notp)
		{
			if(notp is SInputSValue) return new OperConstOutput(notp.res, Block);
			else if(OutputValue == notp) return this;
			else return new OperOutput(notp, Block);
		}
		
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((Byte)OpCode.C6_Std);
			bw.Write((Byte)SubOpCode.C6_OutputS);
			OutputValue.Save(bw);
		}
		public static OperStmBase Load(BinaryReader br)
		{OperOutput res = new OperOutput(); res.OutputValue = InputSValue.Load(br); return res;}
		
		internal void Calc(ExecutingContext ec)
		{
			// Reads res, which the value's step from GetCalc has filled just before.
			if(ec.scr.otp != null) ec.scr.otp(OutputValue.res);
		}
		
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			// Order matters: the value must be computed before Calc reads its result.
			return new Action<ExecutingContext>[] {OutputValue.GetCalc(), Calc};
		}
		
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("Output "); sb.Append(OutputValue.ToString());
			AddVarTypesComments(sb, OutputValue.GetAllExprs());
			return sb.ToString();
		}
		
		protected internal OperOutput()
		{
			InitOutputDefaults();
		}
		public OperOutput(StmBlock bl, string[] par): base()
		{
			InitOutputDefaults();
			if(par.Length < 2) throw new InsufficientStmParamCount(bl.scr, 2, par);
			// The raw text of the second parameter becomes a DInputSValue to be evaluated later.
			OutputValue = new DInputSValue(par[1]);
		}
		public OperOutput(InputSValue otp, StmBlock bl): base()
		{
			InitOutputDefaults();
			this.OutputValue = otp;
			
			this.Block = bl;
			ScriptRef = bl.scr;
		}
	}
}
