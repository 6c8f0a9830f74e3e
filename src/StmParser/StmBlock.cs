/*
 * A block keeps its statements and a reference to the block that follows. After the statements
 * change, Seal must be called, because it rebuilds the single delegate that Execute invokes from
 * each statement's GetCalc actions in statement order. The next block is found through a fixed
 * reference, or through a label computed while running and looked up in the current block's file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExprParser;

namespace StmParser
{
    /// <summary>
    /// The statements after a label, up to the next label of the file.
    /// </summary>
    public class StmBlock
    {
        public Script scr;
        public string fname, lbl;
        public List<StmBase> stms = new List<StmBase>();
        public StmBlockRef next;
        Action<ExecutingContext> calc;

        public void Seal()
        {
            // Cleared first so that sealing twice does not add the actions twice. A block with no
            // actions leaves calc null, and Execute then does nothing.
            calc = null;
            foreach (var s in stms)
            {
                s.ResetExprDelegats();
                foreach (var a in s.GetCalc())
                    calc += a;
            }
        }

        public void Execute(ExecutingContext ec) => calc?.Invoke(ec);
    }

    public class ExecutingContext
    {
        public Script scr;
        public Dictionary<string, object> vars = new Dictionary<string, object>();

        public void SetVar(string name, object value)
        {
            // Assigning null removes the entry, so null is never stored as a value.
            if (value == null) vars.Remove(name);
            else vars[name] = value;
        }
    }

    public sealed class StaticStmBlockRef : StmBlockRef
    {
        public StmBlock bl;
        public override StmBlock GetBlock(StmBlock curr) => bl;
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)1);
            // Stores the block's position in the script's block order, or -1 when there is no
            // block. That reads back as null, which ends a run.
            bw.Write(bl == null ? -1 : bl.scr.bls.Values.ToList().IndexOf(bl));
        }
    }

    /// <summary>
    /// A reference to the label computed at run time, in the current block's file.
    /// </summary>
    public sealed class DynamicStmBlockRef : StmBlockRef
    {
        public InputSValue lbl;
        public DynamicStmBlockRef(InputSValue l) { lbl = l; }
        /// <summary>
        /// lbl.res must have been computed first. Example: a block of Main.sac computing "#b" looks
        /// up the full path plus "#b", and a missing key throws UnknownLabelException.
        /// </summary>
        public override StmBlock GetBlock(StmBlock curr) =>
            curr.scr.bls.TryGetValue(curr.fname + lbl.res, out var res) ? res : throw new UnknownLabelException(lbl.res);
        public override Action<ExecutingContext> GetCalc() => lbl.GetCalc();
        public override IEnumerable<OptExprWrapper> GetAllExprs() => lbl.GetAllExprs();
        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)2);
            lbl.Save(bw);
        }
    }
}
