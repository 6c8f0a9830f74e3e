/*
 * Statements whose argument is already a fixed value: a sleep of a known number of milliseconds
 * and an output of a known string. Save writes the base data, then the C6_Std opcode, then a
 * sub-opcode, then the payload. Load reads back only the payload, so the payload layout in Save
 * and Load must match. At run time each contributes a single step that needs no prior evaluation.
 */
using System;
using System.Collections.Generic;
using ExprParser;
using PABCSystem;
using System.Numerics;
using System.IO;

namespace StmParser
{
	public sealed class OperConstSleep: OperStmBase
	{
		public int Duration;
		
		public void InitConstSleepDefaults()
		{
		}
		
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((Byte)OpCode.C6_Std);
			bw.Write((Byte)SubOpCode.C6_Sleep);
			// Written as Int32, which is what Load reads back with ReadInt32.
			bw.Write(Duration);
		}
		public static OperStmBase Load(BinaryReader br)
		{OperConstSleep res = new OperConstSleep(); res.Duration = br.ReadInt32(); return res;}
		
		internal void Calc(ExecutingContext ec)
		{
			PABCSystem.PABCSystem.Sleep(Duration);
		}
		
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]{Calc};
		}
		
		public override string ToString()
		{
			return string.Format("Sleep {0} //Const", Duration);
		}
		
		protected internal OperConstSleep()
		{
			InitConstSleepDefaults();
		}
		public OperConstSleep(int l, StmBlock bl): base()
		{
			InitConstSleepDefaults();
			this.Duration = l;
			
			this.Block = bl;
			// The script reference is taken from the block, so the block must already belong to a
			// script.
			ScriptRef = bl.scr;
		}
	}
	public sealed class OperConstOutput: OperStmBase
	{
		public string OutputText;
		
		public void InitConstOutputDefaults()
		{
			// Maps null to an empty string so Save's Write(string) and output get a non-null
			// value.
			if(string.IsNullOrEmpty(OutputText)) OutputText = "";
		}
		
		public override void Save(BinaryWriter bw)
		{
			base.Save(bw);
			bw.Write((Byte)OpCode.C6_Std);
			bw.Write((Byte)SubOpCode.C6_Output);
			bw.Write(OutputText);
		}
		public static OperStmBase Load(BinaryReader br)
		{OperConstOutput res = new OperConstOutput(); res.OutputText = br.ReadString(); return res;}
		
		internal void Calc(ExecutingContext ec)
		{
			// With no output handler set, the text is silently dropped.
			if(ec.scr.otp != null) ec.scr.otp(OutputText);
		}
		
		public override IEnumerable<Action<ExecutingContext>> GetCalc()
		{
			return new Action<ExecutingContext>[]{Calc};
		}
		
		public override string ToString()
		{
			return string.Format("Output \"{0}\" //Const", StrUtils.EscapeStrSyms(OutputText));
		}
		
		protected internal OperConstOutput()
		{
			InitConstOutputDefaults();
		}
		public OperConstOutput(string otp, StmBlock bl): base()
		{
			InitConstOutputDefaults();
			this.OutputText = otp;
			
			this.Block = bl;
			ScriptRef = bl.scr;
		}
	}
}
