/*
 * Halt statement with no payload after its sub-opcode. GetCalc chooses the action when the step
 * list is built. If the script has SupprIO set, it only reports "%halted" through the output
 * handler. Otherwise it halts the process.
 */
using System;
using System.Collections.Generic;
using ExprParser;
using PABCSystem;
using System.Numerics;
using System.IO;

namespace StmParser
{
	public sealed class OperHalt: OperStmBase, IContextJumpOper
	{
		public void InitHaltDefaults()
		{
		}
		
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((Byte)OpCode.C6_Std);
			bw.Write((Byte)SubOpCode.C6_Halt);
		}
		
		internal static void Calc(ExecutingContext ec)
		{
			PABCSystem.PABCSystem.Halt();
		}
		internal static void CalcSuppr(ExecutingContext ec)
		{
			if(ec.scr.otp != null) ec.scr.otp("%halted");
		}
		
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]
			{
				ScriptRef.SupprIO != null? new Action<ExecutingContext>(CalcSuppr) : new Action<ExecutingContext>(Calc)
			};
		}
		
		public override string ToString()
		{
			return "Halt //Const";
		}
		
		public OperHalt(): base()
		{
			InitHaltDefaults();
		}
	}
}
