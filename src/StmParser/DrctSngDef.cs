/*
 * Handles a single-definition directive of the form name=type[:access], where the type is num or
 * str and access is readonly or const=expression. It registers the lowercased name, its type, its
 * access mode and, for a constant, its reduced value with the script under the block's file name.
 * A constant expression has the script's known constants substituted and is then reduced. It must
 * reduce to a literal, else definition fails.
 */
using System;
using System.Collections.Generic;
using ExprParser;
using PABCSystem;

namespace StmParser
{
	public sealed class DrctSngDef: DrctStmBase
	{
		public void InitSngDefDefaults()
		{
		}
		
		public static void Create(StmBlock bl, string[] par)
		{
			if(par.Length < 2) throw new InsufficientStmParamCount(bl.scr, 2, par);
			// Splits into at most two parts, so "x=num:const=2+3" gives ["x=num", "const=2+3"] and
			// vtype_pair becomes ["x", "num"].
			var expr = StrUtils.SmartSplit(par[1], ":", 2);
			var vtype_pair = StrUtils.SmartSplit(expr[0], "=", 2);
			var vname = vtype_pair[0].ToLower();
			bool var_t;
			if(vtype_pair[1].ToLower() == "num") var_t = true;
			else if(vtype_pair[1].ToLower() == "str") var_t = false;
			else {throw new InvalidVarTypeException(null, vtype_pair[1]);}
			// Stays 0.0 unless the const branch replaces it, so non-constant definitions of either
			// type register this default.
			object con_res = default(double);
			VarAccessT vat;
			if(expr.Length == 1) vat = VarAccessT.none;
			else if(expr[1].ToLower() == "readonly") vat = VarAccessT.read_only;
			else if(expr[1].ToLower().StartsWith("const")) //Если константа...
			{
				vat = VarAccessT.init_only;
				expr = StrUtils.SmartSplit(expr[1], "=", 2); //Получаем константное значение..
				if(expr[0].ToLower() != "const") throw new InvalidUseOfConstDefException(null); //Убеждаемся в том, что запись корректна..
				if(expr.Length != 2) throw new InvalidUseOfConstDefException(null); //Проверяем, что значение имеется..
				var con_expr = ExprParser.Expr.FromString(expr[1]); //Превращаем его из строки в выражение..
				var opt_expr = var_t? //Создаём из выражения константное выражение соответствующего типа, вызывая реакцию ошибки на иной тип..
				  OptExprWrapper.FromExpr(con_expr, x => OptExprBase.AsDefinitelyNumExpr(x, () => {throw new VarDefOtherTException(null);})) :
				  OptExprWrapper.FromExpr(con_expr, x => OptExprBase.AsStrExpr(x));
				// Constants must be substituted before reduction so that an expression built from
				// other constants can fold to a literal.
				bl.scr.ReplaceAllConstsFor(opt_expr);
				var res_expr = opt_expr.Optimize(new HashSet<string>(), new HashSet<string>()).GetMain(); //Производим редукцию выражения..
				if(!(res_expr is IOptLiteralExpr)) //Если невозможно сведение константного выражения..
				{throw new ConstExprExpectedException(expr[1], res_expr);} //- Сообщаем об ошибке.
				con_res = res_expr.GetRes();
			}
			else throw new InvalidVarAccessTypeException(null, expr[1]);
			bl.scr.AddSngDef(vname, var_t, con_res, vat, bl.fname);
		}
		
		public DrctSngDef()
		{
			InitSngDefDefaults();
		}
		
		/// <summary>
		/// Same type check as the num lambda in Create, with ThrowOtherTypeError as the callback
		/// for a non-number.
		/// </summary>
		public static OptExprBase ToDefiniteNumExpr(OptExprBase expr)
		{
			return OptExprBase.AsDefinitelyNumExpr(expr, ThrowOtherTypeError);
		}
		public static void ThrowOtherTypeError()
		{
			throw new VarDefOtherTException(null);
		}
		public static OptExprBase ToStringExpr(OptExprBase expr)
		{
			return OptExprBase.AsStrExpr(expr);
		}
	}
}
