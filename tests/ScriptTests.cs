/*
 * Tests compile sample scripts from temporary folders and compare the printed program after
 * optimization, run output, error messages for bad scripts, the effect of !SngDef declarations,
 * and the binary form of block references.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StmParser;
using Xunit;

public class ScriptTests
{
    /// <summary>
    /// x=k+1 prints as x=7 because k is the constant 2*3. The line after Halt is dropped as
    /// unreachable.
    /// </summary>
    const string All = "!SngDef k=num:const=2*3\n!FRef \"sub\\\\lib.sac\" \"sub/lib.sac\"\n\tx=k+1\nOutput \"x=\"+x\nRandom r\nSleep r*10\n#b\nOutput r\nHalt\nOutput \"skipped\"\n#c\nSleep 5\n";

    [Fact]
    public void PrintsEachStatementAndDirective()
    {
        var d = H.Dir("Main.sac", All);
        Directory.CreateDirectory(Path.Combine(d, "sub"));
        File.WriteAllText(Path.Combine(d, "sub", "lib.sac"), "!SngDef t=str:readonly\nt=\"lib\"\n");
        // The backslash path works because separators are converted before the path is resolved.
        var s = new Script(d + "\\Main.sac", new MiscData.ExecParams() { SupprIO = true });
        Assert.Equal("(file Main.sac)\n#\nx=7\nOutput \"x=7\" //Const\nRandom r //Const\nSleep deflynum((r*10)) Nums={r}\n" +
            "#b\nOutput str(r) Nums={r}\nHalt //Const\n#c\nSleep 5 //Const\n(file sub/lib.sac)\n#\nt=\"lib\"\n", s.ToString());
        var code = s.ToString();
        // Ten more passes change nothing, so the optimization has settled.
        s.Optimize(10);
        Assert.Equal(code, s.ToString());
        var l = H.Reload(s);
        Assert.Equal(code, l.ToString());
        // Index 1 holds the random value and is skipped. With I/O suppressed, Halt writes %halted
        // before %stoped.
        Assert.Equal(new[] { "x=7", "%halted", "%stoped" }, H.Run(l).Split('\n').Where((x, i) => i != 1));
    }

    [Fact]
    public void OptimizerCarriesKnownValues()
    {
        // a=1 and a=a+1 fold into Output "2", and both assignments go because Random a assigns a
        // again. c and d are never set, so b=c becomes b=null and length(d) prints 0. In #l, s="v"
        // is carried forward while a stays a variable.
        var s = H.Compile("a=1\na=a+1\nOutput a\nb=c\nOutput length(d)\nRandom a\n#l\ns=\"v\"\nOutput a+s+length(s)\nOutput deflynum(e)\n");
        Assert.Equal("(file Main.sac)\n#\nOutput \"2\" //Const\nb=null\nOutput \"0\" //Const\nRandom a //Const\n" +
            "#l\ns=\"v\"\nOutput str((a+\"v\"+1)) Nums={a}\nOutput \"0\" //Const\n", s.ToString());
        s = H.Compile("Output length(d)\nOutput deflynum(e)\nOutput (f+1)\n#l\nHalt\n#other\nOutput length(d)+deflynum(e)\n");
        // #other is reached by no run, since #l ends with Halt, so with declared types alone d and
        // e keep run-time checks instead of folding.
        Assert.EndsWith("#other\nOutput str((length(d)+e)) NumChecks={e} StrChecks={d} Nums={e} Strs={d}\n", s.ToString());
    }

    [Fact]
    public void ExecuteRunsTheChainOfBlocks()
    {
        var s = H.Compile("Output \"a\"\nRandom r\n#b\nOutput r\nSleep 200\nOutput \"c\"\nHalt\n#d\nOutput \"d\"\n");
        var t = Stopwatch.StartNew();
        var otp = H.Run(s).Split('\n');
        // Sleep 200 must stretch the run; #d is never reached because its preceding block ends
        // with Halt.
        Assert.True(t.ElapsedMilliseconds >= 200);
        Assert.Equal(new[] { "a", "c", "%halted", "%stoped" }, otp.Where((x, i) => i != 1));
        Assert.InRange(double.Parse(otp[1], System.Globalization.CultureInfo.InvariantCulture), 0, 1);
        Assert.Equal("%stoped", H.Run(H.Compile("x=\"no output\"\n")));
    }

    [Theory]
    [InlineData("!SngDef c=num:const=1\nc=2\n", "Can't assign c: it is a constant")]
    [InlineData("!SngDef c=num:const=1\nRandom c\n", "Can't assign c: it is a constant")]
    [InlineData("!SngDef r=num:readonly\n!FRef \"o.sac\"\n", "Can't assign r: it is read-only outside Main.sac")]
    [InlineData("!SngDef c=num\n!SngDef c=str\n", "Variable c is already declared as a constant or with another type")]
    [InlineData("!SngDef c=num:const=1\n!SngDef c=num\n", "Variable c is already declared as a constant or with another type")]
    [InlineData("!SngDef c=num\nc=\"a\"\n", "Value of another type than the variable is declared with")]
    [InlineData("!SngDef c=bool\n", "Invalid variable type bool")]
    [InlineData("!SngDef c=num:write\n", "Invalid variable access type write")]
    [InlineData("!SngDef c=num:const\n", "Invalid constant definition")]
    [InlineData("!SngDef c=num:const=x\n", "Constant expected instead of x")]
    [InlineData("!SngDef\n", "Too few parameters in \"!SngDef\": 2 needed")]
    [InlineData("!Goto\n", "Unknown directive !Goto")]
    [InlineData("Goto x\n", "Unknown operator Goto")]
    [InlineData("Sleep -1\n", "Invalid sleep length -1")]
    [InlineData("Output\n", "Too few parameters in \"Output\": 2 needed")]
    public void ReportsScriptErrors(string main, string message) => Assert.Equal(message, H.Err(() => H.Compile(main, "o.sac", "r=1\n")));

    [Fact]
    public void SngDefTypesAndConstantsApply()
    {
        // n is a number and m is unset, so n=0; t is a string, so t="0"; k folds to "a1", so the
        // output is "a10".
        var s = H.Compile("!SngDef n=num\n!SngDef t=str:readonly\n!SngDef k=str:const=\"a\"+1\nn=m\nt=n\nOutput k+t\n");
        Assert.Equal("(file Main.sac)\n#\nn=0\nt=\"0\"\nOutput \"a10\" //Const\n", s.ToString());
    }

    [Fact]
    public void StmBlockRefLoadReadsBackEachKind()
    {
        var s = H.Compile("Output \"a\"\n#l\nOutput \"b\"\n");
        var bls = s.bls.Values.ToArray();
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        new StaticStmBlockRef() { bl = bls[1] }.Save(bw);
        new StaticStmBlockRef().Save(bw);
        new DynamicStmBlockRef(new SInputSValue("#l")).Save(bw);
        new DynamicStmBlockRef(new DInputSValue("\"#x\"+x")).Save(bw);
        // A hand-written index 2 in a two-block script, then a reference type 3; both are rejected
        // on load.
        bw.Write((byte)1); bw.Write(2);
        bw.Write((byte)3);
        ms.Position = 0;
        var br = new BinaryReader(ms);
        Assert.Same(bls[1], StmBlockRef.Load(br, bls).GetBlock(bls[0]));
        Assert.Null(StmBlockRef.Load(br, bls).GetBlock(bls[0]));
        Assert.Same(bls[1], StmBlockRef.Load(br, bls).GetBlock(bls[0]));
        var dyn = StmBlockRef.Load(br, bls);
        Assert.Equal("str((\"#x\"+x))", ((DynamicStmBlockRef)dyn).lbl.ToString());
        // "#x" plus an unset x computes to "#x", which no block has.
        dyn.GetCalc()(new ExecutingContext() { scr = s });
        Assert.Equal("Unknown label #x", H.Err(() => dyn.GetBlock(bls[0])));
        Assert.Equal("Invalid block index 2 of 2", H.Err(() => StmBlockRef.Load(br, bls)));
        Assert.Equal("Invalid block reference type 3", H.Err(() => StmBlockRef.Load(br, bls)));
        Assert.Equal("Invalid statement type 2", H.Err(() => StmBase.Load(new BinaryReader(new MemoryStream(new byte[] { 2 })), bls)));
        // The bytes 1, 0, 9 form an operator statement with the standard code but no operator for
        // sub-code 9.
        Assert.Equal("Invalid operator code 9", H.Err(() => StmBase.Load(new BinaryReader(new MemoryStream(new byte[] { 1, 0, 9 })), bls)));
    }
}
