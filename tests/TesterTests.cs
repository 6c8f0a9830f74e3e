/*
 * Tests for CompTester, ExecTester and Program.TimedExecute, run against case folders that hold a
 * Main.sac source and a 0.sactd expectations file. A run against an empty 0.sactd fills it with
 * the recorded results and prints an update warning. A second run is then expected to print
 * nothing. Appending an expected-error section that the run does not hit produces an error line
 * instead.
 */
using System;
using System.IO;
using System.Threading;
using Test;
using Xunit;

public class TesterTests
{
    /// <summary>
    /// Tests read the 0.sactd file back to check what the tester wrote into it.
    /// </summary>
    static string Settings(string dir) => File.ReadAllText(Path.Combine(dir, "0.sactd"));

    [Fact]
    public void CompTesterRecordsHoldsAndChecksErrors()
    {
        var d = H.Dir("Main.sac", "x=1+2\nOutput x\n", "0.sactd", "");
        // Against an empty 0.sactd, the only expected text is the update warning naming the
        // folder.
        Assert.Equal($"Warning! .sactd updated for {d}\n", H.Console(() => new CompTester().Test(d)));
        // The recorded optimized code folds 1+2 into 3 and marks the output as constant.
        Assert.Equal("\n #ExpOptCode\n(file Main.sac)\n\\#\nx=3\nOutput \"3\" //Const\n", Settings(d));
        Assert.Equal("", H.Console(() => new CompTester().Test(d)));
        File.AppendAllText(Path.Combine(d, "0.sactd"), "#ExpCompErr\nboom\n");
        // Compilation succeeds, so the appended #ExpCompErr expecting "boom" is reported as not
        // found.
        Assert.Equal($"{d}: Error, expected error not found\n\n", H.Console(() => new CompTester().Test(d)));
        d = H.Dir("Main.sac", "x=\n", "0.sactd", "#ExpCompErr\n");
        H.Console(() => new CompTester().Test(d));
        // An empty #ExpCompErr section is filled with the actual parse error.
        Assert.EndsWith("\n #ExpCompErr\nCan't parse \"\": operand expected\n", Settings(d));
        Assert.Equal("", H.Console(() => new CompTester().Test(d)));
    }

    [Fact]
    public void GroupFolderTestsEachCase()
    {
        var d = H.Dir();
        foreach (var c in new[] { "a", "b" })
        {
            Directory.CreateDirectory(Path.Combine(d, c));
            File.WriteAllText(Path.Combine(d, c, "Main.sac"), $"Output \"{c}\"\n");
            File.WriteAllText(Path.Combine(d, c, "0.sactd"), "");
        }
        var otp = H.Console(() => new CompTester().Test(d));
        // Each subfolder is tested and updated as a separate case.
        Assert.Contains($"updated for {Path.Combine(d, "a")}\n", otp);
        Assert.Contains($"updated for {Path.Combine(d, "b")}\n", otp);
        Assert.Contains("Output \"b\" //Const", File.ReadAllText(Path.Combine(d, "b", "0.sactd")));
    }

    [Fact]
    public void ExecTesterRecordsOutputAndChecksErrors()
    {
        var d = H.Dir("Main.sac", "Output \"a\"\nHalt\n", "0.sactd", "");
        H.Console(() => new ExecTester().Test(d));
        // The recorded output is followed by the %halted and %stoped markers.
        Assert.EndsWith("\n #ExpOtp\na\n%halted\n%stoped\n", Settings(d));
        Assert.Equal("", H.Console(() => new ExecTester().Test(d)));
        File.AppendAllText(Path.Combine(d, "0.sactd"), "#ExpExecErr\nboom\n");
        var missing = $"{d}: Error, expected exec error not found\n\n";
        // A single run is expected to print the missing-error message twice.
        Assert.Equal(missing + missing, H.Console(() => new ExecTester().Test(d)));
        d = H.Dir("Main.sac", "Random r\nSleep -1-r\n", "0.sactd", "#ExpExecErr\nInvalid sleep length -1\n");
        H.Console(() => new ExecTester().Test(d));
        // With the expected exec error matching, the run prints nothing.
        Assert.Equal("", H.Console(() => new ExecTester().Test(d)));
    }

    [Fact]
    public void ExecTesterAbortsALongRun()
    {
        var d = H.Dir("Main.sac", "Output \"a\"\nSleep 60000\n", "0.sactd", "");
        H.Console(() => new ExecTester().Test(d));
        // The 60-second sleep is cut off, so the recorded output ends in %aborted rather than the
        // halt markers.
        Assert.EndsWith("\n #ExpOtp\na\n%aborted\n", File.ReadAllText(Path.Combine(d, "0.sactd")));
    }

    [Fact]
    public void TimedExecuteReportsTimeOutAndErrors()
    {
        // TimedExecute returns true when the action outlasts the timeout and false when it
        // finishes in time.
        Assert.True(Program.TimedExecute(() => Thread.Sleep(10000), 100));
        Assert.False(Program.TimedExecute(() => { }, 10000));
        // An exception thrown by the action surfaces as an Exception whose InnerException is the
        // original.
        Assert.Equal("inner", Assert.Throws<Exception>(() => Program.TimedExecute(() => throw new InvalidOperationException("inner"), 10000)).InnerException.Message);
    }
}
