/*
 * Shared helpers write script files into a new temporary folder and compile a main file with I/O
 * suppressed. They also run a script while collecting output lines and the stop notice in one
 * string, round-trip a script through Serialize and LoadNew, and capture exception messages or
 * console text. Console swaps the process-wide Console.Out, and the assembly attribute keeps tests
 * from running at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MiscData;
using StmParser;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class H
{
    /// <summary>A new folder holding the given name/text pairs.</summary>
    public static string Dir(params string[] files)
    {
        var d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(d);
        // Arguments come as name, text pairs, so their count must be even.
        for (int i = 0; i < files.Length; i += 2)
            File.WriteAllText(Path.Combine(d, files[i]), files[i + 1]);
        return d;
    }

    public static Script Compile(string main, params string[] files) =>
        new Script(Path.Combine(Dir(new[] { "Main.sac", main }.Concat(files).ToArray()), "Main.sac"), new ExecParams() { SupprIO = true });

    public static string Run(Script s)
    {
        var sb = new StringBuilder();
        s.otp = x => sb.Append(x + "\n");
        s.stoped = () => sb.Append("%stoped");
        s.Execute();
        return sb.ToString();
    }

    public static Script Reload(Script s)
    {
        var ms = new MemoryStream();
        s.Serialize(ms);
        ms.Position = 0;
        return Script.LoadNew(s.bls.Values.First().fname, ms, new ExecParams() { SupprIO = true });
    }

    public static string Err(Action a) => Assert.ThrowsAny<Exception>(a).Message;

    public static string Console(Action a)
    {
        var old = System.Console.Out;
        var sw = new StringWriter();
        System.Console.SetOut(sw);
        try { a(); } finally { System.Console.SetOut(old); }
        return sw.ToString();
    }
}
