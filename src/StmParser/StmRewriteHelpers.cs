/*
 * Small adapters for rewriting statements. One is a predicate that keeps every statement except a
 * target expression statement. The other wraps a statement to answer whether it rewrites a
 * variable, and to pair it with an expression.
 */
using System;
using System.IO;

namespace StmParser
{
	public class ExprStmFilter
	{
		public StmParser.ExprStm TargetStm;
		
		public void InitFilterDefaults()
		{
		}
		
		public bool IsNotTarget(StmParser.StmBase stm)
		{return stm != TargetStm;}
		
		public ExprStmFilter()
		{
			InitFilterDefaults();
		}
	}
	public class StmRewriteWrapper
	{
		public StmParser.StmBase Statement;
		
		public void InitRewriteDefaults()
		{
		}
		
		public bool RewritesVar(string vname)
		{return Statement.DoesRewriteVar(vname);}
		public System.Tuple<StmParser.StmBase, ExprParser.OptExprWrapper> WrapWithStatement(ExprParser.OptExprWrapper expr)
		{return Tuple.Create(Statement, expr);}
		
		public StmRewriteWrapper()
		{
			InitRewriteDefaults();
		}
	}
}
