/*
 * Handles a file-reference directive: each parameter after the first is parsed, reduced to a
 * literal and passed as a file name to the script's ReadFile.
 */
using System.Linq;
using ExprParser;
using PABCSystem;

namespace StmParser
{
	public sealed class DrctFRef: DrctStmBase
	{
		public void InitFileRefDefaults()
		{
		}
		
		public static void Create(StmBlock bl, string[] par)
		{
			foreach(string s in par.Skip(1))
			{
				OptExprBase expr = OptExprWrapper.FromExpr(ExprParser.Expr.FromString(s), null).GetMain();
				expr = expr.Optimize();
				if(!(expr is IOptLiteralExpr)) throw new ConstExprExpectedException(s, expr);
				bl.scr.ReadFile(null, ObjToStr(expr.GetRes()));
			}
		}
		
		public DrctFRef()
		{
			InitFileRefDefaults();
		}
	}
}
