/*
 * Turns expression text into a tree by recursive descent. A reader holds the text and a cursor.
 * Sum, Term and Pow each call Chain with the next tighter level, down to Atom, which recurses into
 * Sum for parentheses and call parameters. FromString requires that the whole text is consumed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using static ExprParser.StrUtils;

namespace ExprParser
{
    /// <summary>
    /// Parse tree of an expression; OptConverter turns it into the optimized form.
    /// </summary>
    public abstract class Expr
    {
        public static Expr FromString(string s)
        {
            var r = new ExprReader() { s = s };
            var res = r.Sum();
            // Any text left after the top-level sum is an error, so "a b" fails at b.
            if (r.Peek() != '\0')
                throw new ExprParseException(s, $"unexpected '{s[r.i]}'");
            return res;
        }
    }
    public class NLiteralExpr : Expr { public double val; }
    public class SLiteralExpr : Expr { public string val; }
    /// <summary>
    /// In a PlusExpr the lists hold added and subtracted operands, in a MltExpr multiplied and
    /// divided ones; a PowExpr fills only Positive.
    /// </summary>
    public abstract class OperExpr : Expr { public List<Expr> Positive = new List<Expr>(), Negative = new List<Expr>(); }
    public class PlusExpr : OperExpr { }
    public class MltExpr : OperExpr { }
    public class PowExpr : OperExpr { }
    public class FuncExpr : Expr { public string name; public Expr[] par; }
    public class VarExpr : Expr { public string name; }

    internal class ExprReader
    {
        internal string s;
        internal int i;

        internal char Peek()
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            return i < s.Length ? s[i] : '\0';
        }

        void Expect(char ch)
        {
            if (Peek() != ch)
                throw new ExprParseException(s, $"'{ch}' expected");
            i++;
        }

        /// <summary>
        /// Precedence from loosest to tightest is + and -, then * and /, then ^, then atoms. A
        /// minus sign is read only at the start of a sum, so "2*-3" fails but "2*(-3)" works.
        /// </summary>
        internal Expr Sum() => Chain(new PlusExpr(), Term, '+', '-', true);
        Expr Term() => Chain(new MltExpr(), Pow, '*', '/', false);
        Expr Pow() => Chain(new PowExpr(), Atom, '^', '^', false);

        /// <summary>
        /// A leading '-' (where allowed) negates the first operand; a single operand is returned as it is.
        /// </summary>
        Expr Chain(OperExpr res, Func<Expr> next, char pos, char neg, bool sign)
        {
            var negate = sign && Peek() == '-';
            if (negate) i++;
            (negate ? res.Negative : res.Positive).Add(next());
            // Reading "a-b+c" gives Positive [a, c] and Negative [b]; for powers both signs are
            // '^', so every operand lands in Positive.
            for (char c; (c = Peek()) == pos || c == neg;)
            {
                i++;
                (c == pos ? res.Positive : res.Negative).Add(next());
            }
            return res.Positive.Count == 1 && res.Negative.Count == 0 ? res.Positive[0] : res;
        }

        Expr Atom()
        {
            var c = Peek();
            if (c == '(')
            {
                i++;
                var e = Sum();
                Expect(')');
                return e;
            }
            if (c == '"')
            {
                // FindNext takes and returns 1-based positions: for the text "ab" with i 0 it
                // starts at index 1 and returns 4, so the substring is (1, 2) and i ends just past
                // the closing quote.
                var end = FindNext(s, i + 2, '"');
                var val = Regex.Replace(s.Substring(i + 1, end - i - 2), @"\\(.)", "$1");
                i = end;
                return new SLiteralExpr() { val = val };
            }
            // Only digits and dots are taken, with no sign; a text like 1.2.3 matches here but
            // fails TryParse below.
            var num = Regex.Match(s.Substring(i), @"^[0-9.]+([eE][+-]?[0-9]+)?");
            if (num.Success)
            {
                i += num.Length;
                if (!double.TryParse(num.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    throw new ExprParseException(s, $"invalid number {num.Value}");
                return new NLiteralExpr() { val = d };
            }
            int start = i;
            // A name runs up to whitespace, an operator, a comma, a parenthesis or a quote; a
            // bracketed part is stepped over whole, so operators inside [...] belong to the name.
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && "+-*/^(),\"".IndexOf(s[i]) < 0)
                i = s[i] == '[' ? FindNext(s, i + 2, ']') : i + 1;
            if (i == start)
                throw new ExprParseException(s, c == '\0' ? "operand expected" : $"unexpected '{c}'");
            var name = s.Substring(start, i - start);
            if (Peek() != '(')
                return new VarExpr() { name = name };
            i++;
            var par = new List<Expr>();
            if (Peek() != ')')
                for (par.Add(Sum()); Peek() == ','; par.Add(Sum())) i++;
            Expect(')');
            return new FuncExpr() { name = name, par = par.ToArray() };
        }
    }
}
