/*
 * Base for references from statements to blocks, with a loader that rebuilds either a reference to
 * a fixed block or one computed from an input value. The defaults provide no calculation and no
 * expressions, and optimization returns the reference unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExprParser;

namespace StmParser
{
    public abstract class StmBlockRef
    {
        public abstract StmBlock GetBlock(StmBlock curr);
        public virtual Action<ExecutingContext> GetCalc() => null;
        public virtual StmBlockRef Optimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn) => this;
        public virtual StmBlockRef FinalOptimize(StmBlock bl, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) => this;
        public virtual IEnumerable<OptExprWrapper> GetAllExprs() { yield break; }

        public abstract void Save(BinaryWriter bw);

        public static StmBlockRef Load(BinaryReader br, StmBlock[] bls)
        {
            // Tag 1 is a static reference and tag 2 a dynamic one; 0 and every other value throw.
            var type = br.ReadByte();
            switch (type)
            {
                case 1:
                    {
                        var res = new StaticStmBlockRef();
                        var id = br.ReadInt32();
                        // An id of -1 leaves bl at its default; any other id must index into bls,
                        // so with 4 blocks only ids 0 to 3 are accepted.
                        if (id != -1)
                            if (id >= 0 && id < bls.Length)
                                res.bl = bls[id];
                            else
                                throw new InvalidStmBlIdException(id, bls.Length);
                        return res;
                    }

                case 2:
                    {
                        // InputSValue.Load reads the dynamic reference's value from the current
                        // stream position.
                        return new DynamicStmBlockRef(InputSValue.Load(br));
                    }

                default:
                    throw new InvalidBlRefTException(type);
            }
        }
    }
}
