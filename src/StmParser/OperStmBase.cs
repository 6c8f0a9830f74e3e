/*
 * Operators are built from a parsed line by FromString, which picks the class from the first word
 * without regard to case. Load rebuilds them from a stream: it reads a code byte that must be
 * C6_Std, then a sub-code byte. Save writes only the leading byte 1 that marks an operator
 * statement.
 */
using System.IO;

namespace StmParser
{
    public enum OpCode : byte { C6_Std }
    public enum SubOpCode : byte { C6_Sleep, C6_SleepN, C6_Output, C6_OutputS, C6_Random, C6_Halt }

    /// <summary>
    /// Marks a statement after which the rest of its block is never reached.
    /// </summary>
    public interface IContextJumpOper { }

    public abstract class OperStmBase : StmBase
    {
        public StmBlock Block { get => bl; set => bl = value; }
        public Script ScriptRef { get => scr; set => scr = value; }

        public override void Save(BinaryWriter bw) => bw.Write((byte)1);

        public static OperStmBase FromString(StmBlock bl, string[] par)
        {
            switch (par[0].ToLower())
            {
                case "output": return new OperOutput(bl, par);
                case "sleep": return new OperSleep(bl, par);
                case "random": return new OperRandom(bl, par);
                case "halt": return new OperHalt();
                default: throw new UnknownOperatorException(par[0]);
            }
        }

        public static OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            var code = br.ReadByte();
            if (code != (byte)OpCode.C6_Std)
                throw new InvalidOpCodeException(code);
            switch ((SubOpCode)(code = br.ReadByte()))
            {
                // Sleep and Output each have two sub-codes, loaded by different classes, so the
                // sub-code decides which class comes back.
                case SubOpCode.C6_Sleep: return OperConstSleep.Load(br);
                case SubOpCode.C6_SleepN: return OperSleep.Load(br);
                case SubOpCode.C6_Output: return OperConstOutput.Load(br);
                case SubOpCode.C6_OutputS: return OperOutput.Load(br);
                case SubOpCode.C6_Random: return OperRandom.Load(br);
                case SubOpCode.C6_Halt: return new OperHalt();
                default: throw new InvalidOpCodeException(code);
            }
        }
    }
}
