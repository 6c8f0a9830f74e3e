/*
 * W parses text and optimizes it with empty sets of known variable names. The tests compare the
 * printed result, values computed from a variable table, checks recorded for unknown variables,
 * error messages, and a saved and reloaded wrapper.
 */
using System.Collections.Generic;
using System.IO;
using ExprParser;
using Xunit;
using static ExprParser.StrUtils;

public class ExprTests
{
    static OptExprWrapper W(string e) => OptExprWrapper.FromExpr(Expr.FromString(e), null).Optimize(new HashSet<string>(), new HashSet<string>());
    /// <summary>
    /// The table has one entry, so any other name is unset.
    /// </summary>
    static object Calc(string e, string v, object val) => W(e).Calc(new Dictionary<string, object>() { [v] = val });

    /// <summary>
    /// 2^3^2 gives 64, so ^ groups from the left: (2^3)^2 = 64, not 2^9 = 512. In the sum, floor 2
    /// + round 2 + ceil 3 + 1.5 = 8.5, so keycode("enter") folds to 13 for the total 21.5. A
    /// deflynum around a literal disappears.
    /// </summary>
    [Theory]
    [InlineData("2+3*4", "14")]
    [InlineData("2^3^2", "64")]
    [InlineData("-2+10/4", "0.5")]
    [InlineData("\"ab\"*3", "\"ababab\"")]
    [InlineData("\"a\"+1+null", "\"a1\"")]
    [InlineData("cutstr(\"hello\",2,4)+length(\"abc\")", "\"ell3\"")]
    [InlineData("floor(2.5)+round(2.4)+ceil(2.1)+num(\"1.5\")+keycode(\"enter\")", "21.5")]
    [InlineData("str(1/4)", "\"0.25\"")]
    [InlineData("-inf", "(-inf)")]
    [InlineData("NaN", "nan")]
    [InlineData("(a+1)*deflynum(2)", "((a+1)*2)")]
    public void FoldsConstantParts(string e, string code) => Assert.Equal(code, W(e).ToString());

    [Fact]
    public void VariablesComputeFromTheTable()
    {
        Assert.Equal("ell", Calc("s[2..4]", "s", "hello"));
        Assert.Equal(7.0, Calc("x*2+1", "x", 3.0));
        Assert.Equal("x!", Calc("x+\"!\"", "x", "x"));
        // Only y is set, so reading x yields null rather than an error.
        Assert.Null(Calc("x", "y", 1.0));
    }

    [Fact]
    public void UnknownVariablesGetChecks()
    {
        var w = W("length(s)");
        Assert.Equal(new[] { "s" }, w.StrChecks.Keys);
        Assert.Equal(new[] { "s" }, w.s_vars_names);
        // deflynum records a number check for x and is dropped from the printed form; a string in
        // x then fails when computing.
        w = W("deflynum(x)+1");
        Assert.Equal(new[] { "x" }, w.NumChecks.Keys);
        Assert.Equal("(x+1)", w.ToString());
        Assert.Equal("Number expected instead of x=\"a\"", H.Err(() => w.Calc(new Dictionary<string, object>() { ["x"] = "a" })));
        Assert.Equal("String expected instead of s=5", H.Err(() => Calc("length(s)", "s", 5.0)));
    }

    [Theory]
    [InlineData("\"a\"-\"b\"", "Can't subtract from a string")]
    [InlineData("\"a\"*\"b\"", "Can't multiply two strings")]
    [InlineData("\"a\"/2", "Can't divide with a string")]
    [InlineData("\"a\"*-1", "Can't parse \"\"a\"*-1\": unexpected '-'")]
    [InlineData("\"a\"*1.5", "Can't repeat a string 1.5 times")]
    [InlineData("s[..]", "Can't parse \"\": operand expected")]
    [InlineData("s[1..2]x", "Invalid use of indexing: s[1..2]x")]
    [InlineData("cutstr(\"abc\",2,4)", "Can't cut \"abc\" from 2 to 4")]
    [InlineData("length(1)", "String expected instead of 1")]
    [InlineData("keycode(\"nokey\")", "Unknown key name nokey")]
    [InlineData("num(\"x\")", "Number expected instead of \"x\"")]
    [InlineData("floor(1,2)", "Function floor takes 1 parameters, not 2")]
    [InlineData("foo(1)", "Unknown function foo")]
    [InlineData("2^\"a\"", "Can't raise a string to a power")]
    [InlineData("(1+2", "Can't parse \"(1+2\": ')' expected")]
    [InlineData("", "Can't parse \"\": operand expected")]
    public void ReportsExpressionErrors(string e, string message) => Assert.Equal(message, H.Err(() => W(e)));

    [Fact]
    public void SavedWrapperPrintsAndComputesTheSame()
    {
        // length("abc") = 3, times -2 gives -6, plus 3 squared gives 3.
        var w = W("length(s)*(-2)+deflynum(x)^2");
        var ms = new MemoryStream();
        w.Save(new BinaryWriter(ms));
        ms.Position = 0;
        var l = OptExprWrapper.Load(new BinaryReader(ms));
        Assert.Equal(w.ToString(), l.ToString());
        Assert.Equal(w.StrChecks.Keys, l.StrChecks.Keys);
        var vars = new Dictionary<string, object>() { ["s"] = "abc", ["x"] = 3.0 };
        Assert.Equal(3.0, l.Calc(vars));
        Assert.Equal(w.Calc(vars), l.Calc(vars));
    }

    [Fact]
    public void HelpersStepOverGroups()
    {
        // FindNext returns the index just past the match: '[' at 1 gives 2, ']' at 6 gives 7. In
        // the third case the parenthesized group, quoted comma included, is stepped over, so the
        // comma at 10 gives 11.
        Assert.Equal(2, FindNext("s[1..3]", 1, '['));
        Assert.Equal(7, FindNext("s[1..3]", 3, ']'));
        Assert.Equal(11, FindNext("f(a,\"\\\",\"),b", 1, ','));
        // Two spaces give an empty part, quoted and parenthesized text stays whole, and a limit of
        // 2 leaves later separators in the last part.
        Assert.Equal(new[] { "Output", "\"a b\"", "", "(x y)" }, SmartSplit("Output \"a b\"  (x y)"));
        Assert.Equal(new[] { "x", "num:const=a=b" }, SmartSplit("x=num:const=a=b", "=", 2));
        Assert.Equal("\"a\\\\\\\"\"", new OptSLiteralExpr("a\\\"").ToString());
        Assert.Equal("Can't parse \"(a\": ')' expected", H.Err(() => FindNext("(a", 1, ',')));
    }
}
