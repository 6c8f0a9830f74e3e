/*
 * Base for script directives, chosen by the first word of a line with case ignored and applied to
 * the block through the directive's Create.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
    public enum VarAccessT { none, read_only, init_only }

    /// <summary>
    /// A directive does its work while the script is read and adds no statement.
    /// </summary>
    public abstract class DrctStmBase : StmBase
    {
        public override IEnumerable<Action<ExecutingContext>> GetCalc() { yield break; }

        /// <summary>
        /// Only the type tag 2 is written, with nothing after it.
        /// </summary>
        public override void Save(BinaryWriter bw) => bw.Write((byte)2);

        public static DrctStmBase FromString(StmBlock bl, string s, string[] par)
        {
            switch (par[0].ToLower())
            {
                case "!fref": DrctFRef.Create(bl, par); break;
                case "!sngdef": DrctSngDef.Create(bl, par); break;
                default: throw new UnknownDirectiveException(par[0]);
            }
            return null;
        }

        public static DrctStmBase Load(BinaryReader br, StmBlock[] bls) => throw new InvalidStmTException(2);
    }
}
