/*
 * Runs a folder-based regression suite for a script compiler. Each test folder holds a settings
 * file "0.sactd" whose "#"-headed sections give the main source name and the expected code, output
 * and errors. StartTesting decides whether a folder is a single case or a container; a container
 * starts one thread per subfolder, each with a fresh tester from Copy. For a case, LoadSettings
 * fills in the expectations, TemplatedCompile checks the printed code after compiling, after
 * optimizing and after a serialize round trip, and ExecTester then runs both the compiled and the
 * reloaded script and compares their output. On a mismatch a dialog can append a new expectation
 * to the settings file, let the run go on, or end the process.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Test
{
    /// <summary>
    /// Holds the state of one test case: its folder, its settings path and the expectations read
    /// from it. StartTesting overwrites the folder and path on each call, so one instance tests one
    /// folder at a time.
    /// </summary>
    public abstract class Tester
    {
        /// <summary>
        /// curr_dir is the case folder and sfn the path of its settings file; StartTesting sets
        /// both, and the source shown in dialogs is read from curr_dir joined with main_fname.
        /// </summary>
        internal string curr_dir, sfn;
        internal string main_fname;
        /// <summary>
        /// After LoadSettings, null in an expectation field means its section is absent from the
        /// settings file, while an empty string means the header is there with no body; the compare
        /// and error handlers treat these two cases differently.
        /// </summary>
        internal string exp_opt_code;
        internal string exp_comp_err;

        /// <summary>
        /// Limit handed to Program.TimedExecute for compiling and for optimizing; a true result
        /// from that call is reported as the step taking too long.
        /// </summary>
        public const int TimeToComp = 2000;

        public string TestDirectory { get => curr_dir; set => curr_dir = value; }
        public string ExpectedOptCode { get => exp_opt_code; set => exp_opt_code = value; }
        public string SettingsPath { get => sfn; set => sfn = value; }
        public string MainFileName { get => main_fname; set => main_fname = value; }
        public string ExpectedCompileError { get => exp_comp_err; set => exp_comp_err = value; }

        public Tester()
        {
            // Replaces null or empty fields with "", so a tester made by Copy holds no null string
            // before StartTesting and LoadSettings run.
            InitDefaults();
        }

        public void InitDefaults()
        {
            if (string.IsNullOrEmpty(curr_dir)) curr_dir = "";
            if (string.IsNullOrEmpty(sfn)) sfn = "";
            if (string.IsNullOrEmpty(main_fname)) main_fname = "";
            if (string.IsNullOrEmpty(exp_opt_code)) exp_opt_code = "";
            if (string.IsNullOrEmpty(exp_comp_err)) exp_comp_err = "";
        }

		/// <summary>
		/// Must return a new tester of the same kind; StartTesting gives one to each subfolder so
		/// concurrent threads do not write to the fields of this instance.
		/// </summary>
		internal abstract Tester Copy();

        /// <summary>
        /// Entry point for one folder: both shown overrides call StartTesting first and treat the
        /// folder as a single case only when it returns false.
        /// </summary>
        internal abstract void Test(string dir);

        /// <summary>
        /// Если файла настроек нет, запускает тесты во вложенных папках. Возвращает true, если файла не было
        /// </summary>
        internal bool StartTesting(string test_dir)
        {
            curr_dir = test_dir;
            sfn = Path.Combine(test_dir, "0.sactd");
            if (!File.Exists(sfn))
            {
                // One counter object is shared by all jobs started from this folder, and started
                // counts the threads launched, so the wait below can tell when all are done.
                var done = new CompletionCounter() { done = 0, done_lock = new object() };
                var started = 0;
                foreach (var curr_test_dir in Directory.EnumerateDirectories(curr_dir))
                {
                    var job = new TestJob() { Counter = done, dir = curr_test_dir };
                    var task = new TestRunTask() { Job = job, tester = Copy() };
					started++;
                    // Each subfolder gets its own thread and its own tester copy, so sibling
                    // subfolders are tested concurrently.
                    new System.Threading.Thread(task.Execute).Start();
                }
                // Polls every 10 ms until the shared counter reaches started; if a job never
                // raises the counter this loop never ends. With no subfolders started is 0, so the
                // method returns true at once.
                while (done.done < started)
                    System.Threading.Thread.Sleep(10);
                return true;
            }
            return false;
        }

        /// <summary>
        /// читает файл настроек, разбивает его на словарь с ключами
        /// </summary>
        internal System.Collections.Generic.Dictionary<string, string> GetSettingsDict()
        {
            var vdic = new System.Collections.Generic.Dictionary<string, string>();
            var lines = File.ReadAllLines(sfn);
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                // Lines before the first header, and other lines not starting with "#" or " #",
                // are skipped; a header line trimmed of leading spaces becomes the key, so
                // "#MainFName" and " #MainFName" give the same key.
                if (!line.StartsWith("#") && !line.StartsWith(" #"))
                    continue;
                var sb = new System.Text.StringBuilder();
                var vname = line.TrimStart(' ');
                // Shares i with the outer loop: it takes body lines up to the next header, and the
                // decrement leaves i just before that header so the outer increment lands on it.
                // Example: lines "#MainFName", "a.sac", "#ExpOptCode", "x", "y", "" give "a.sac"
                // and "x\ny".
                for (i = i + 1; i < lines.Length; i++)
                {
                    line = lines[i];
                    if (line.StartsWith("#") || line.StartsWith(" #"))
                    {
                        i--;
                        break;
                    }
                    sb.Append(line);
                    sb.Append('\n');
                }
                // Headers the tester appends carry a leading space (" #ExpOptCode", " #ExpCompErr");
                // they are read like those at column 0, and a later header overrides an earlier one.
                vdic[vname] = sb.ToString().TrimEnd('\n');//убирает \n в конце после последней команды
            }
            return vdic;
        }

        /// <summary>
        /// читает файл настроек, присваивает локальным переменным (main_fname, exp_opt_code, exp_comp_err) их значения. Возвращает считанный словарь
        /// </summary>
        internal virtual System.Collections.Generic.Dictionary<string, string> LoadSettings()
        {
            var vdic = GetSettingsDict();
            // A missing "#MainFName" falls back to "Main.sac"; the two expectations stay null when
            // their sections are absent, which TemplatedCompile and HandleCompileError read as not
            // yet recorded.
            if (!vdic.TryGetValue("#MainFName", out main_fname))
                main_fname = "Main.sac";
            if (!vdic.TryGetValue("#ExpOptCode", out exp_opt_code))
                exp_opt_code = null;
            if (!vdic.TryGetValue("#ExpCompErr", out exp_comp_err))
                exp_comp_err = null;
            return vdic;
        }

        /// <summary>
        /// компилирует, оптимизирует и сериализует, сравнивает полученный код с ожидаемым
        /// </summary>
        internal StmParser.Script[] TemplatedCompile()
        {
            StmParser.Script[] res = null;
            try
            {
                //компилируем
                var eps = new MiscData.ExecParams()
                {
					SupprIO = true
                };
                var loader = new ScriptLoader() { ActiveTester = this, Params = eps };
				// A true result is treated as a timeout and ends the case with a TesterException,
				// which the catch below rethrows instead of passing it to HandleCompileError.
				if (Program.TimedExecute(loader.CreateScript, TimeToComp))
					throw new TesterException($"{curr_dir}: Error, compiling took too long!\n");
				var s = loader.Script;

				// Every "#" in the printed code becomes "\#", so no stored code line can start
				// like a section header when GetSettingsDict reads the file back; trailing
				// newlines are dropped to match how section bodies are trimmed.
				var code = s.ToString().Replace("#", @"\#").TrimEnd('\n');//убирает \n в конце после последней команды
                // With no "#ExpOptCode" section the first result is taken as expected and appended
                // to the settings file, and this stage passes.
                if (exp_opt_code == null)
                {
                    lock (this)
                        File.AppendAllText(sfn, "\n #ExpOptCode\n" + code + "\n");
                    Console.WriteLine($"Warning! .sactd updated for {curr_dir}");
                    exp_opt_code = code;
                }
                else if (code != exp_opt_code)
                {
                    // Yes records the new code as expected, Cancel ends the whole process, and No
                    // keeps the old expectation and goes on to optimizing.
                    switch (MessageBox.Show($"{curr_dir}:\n\nsrc:\n{File.ReadAllText(curr_dir + @"\" + main_fname).Trim('\n')}\n\n\nexp:\n{exp_opt_code}\n\n\ngot:\n{code}\n\n\nUpdate expected code?", "Wrong code", MessageBoxButtons.YesNoCancel))
                    {
                        case DialogResult.Yes:
                            lock (this)
                                File.AppendAllText(sfn, "\n #ExpOptCode\n" + code + "\n");
                            Console.WriteLine($"%Warning! .sactd updated for {curr_dir}");
                            exp_opt_code = code;
                            break;
                        case DialogResult.Cancel:
                            Environment.Exit(0);
                            break;
                    }
                }

                //оптимизируем
				if (Program.TimedExecute(() => s.Optimize(10), TimeToComp))
					throw new TesterException($"{curr_dir}: Error, optimizing took too long!\n");

				// The optimized code is compared with the same exp_opt_code as before, so a case
				// passes only when optimizing leaves the printed code unchanged; OK goes on,
				// Cancel ends the process.
				code = s.ToString().Replace("#", @"\#").TrimEnd('\n');//убирает \n в конце после последней команды

                if (code != exp_opt_code)
                {
                    if (MessageBox.Show($"{curr_dir}:\n\nsrc:\n{File.ReadAllText(curr_dir + @"\" + main_fname).Trim('\n')}\n\n\nexp:\n{exp_opt_code}\n\n\ngot:\n{code}\n", "Wrong code after optimizing", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                        Environment.Exit(0);
                }

                //сериализуем
                var ms = new MemoryStream();
                s.Serialize(ms);
                // Rewinds the stream so LoadNew reads from the first serialized byte.
                ms.Position = 0;
                // The reloaded script is printed and compared with the same expectation, checking
                // that serializing and loading keep the code unchanged.
                var loaded = StmParser.Script.LoadNew(Path.GetFullPath(curr_dir + @"\" + main_fname), ms, loader.Params);
				code = loaded.ToString().Replace("#", @"\#").TrimEnd('\n');//убирает \n в конце после последней команды
                if (code != exp_opt_code)
                {
                    if (MessageBox.Show($"{curr_dir}:\n\nsrc:\n{File.ReadAllText(curr_dir + @"\" + main_fname).Trim('\n')}\n\n\nexp:\n{exp_opt_code}\n\n\ngot:\n{code}\n", "Wrong code after serializing", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                        Environment.Exit(0);
                }

                // Getting here means compiling succeeded, so any "#ExpCompErr" section, even an
                // empty one, fails the case.
                if (exp_comp_err != null)
                {
                    throw new TesterException($"{curr_dir}: Error, expected error not found\n");
                }

                // Returns the compiled script and its reloaded copy; res stays null when
                // HandleCompileError dealt with an exception, and ExecTester then skips execution.
                res = new StmParser.Script[] { s, loaded };
            }
            catch (TesterException e)
            {
                // Rethrown with only its message, so a TesterException leaves this method without
                // reaching HandleCompileError.
                throw new TesterException(e.Message);
            }
            catch (Exception e)
            {
                HandleCompileError(e);
            }
            return res;
        }

        public void HandleCompileError(Exception e)
        {
            // The innermost exception's message is the text that gets compared and stored, so
            // wrapper exceptions do not change the expected error.
            var newe = e;
            while (newe.InnerException != null)
                newe = newe.InnerException;
            var mess = newe.Message;
            // With no section the user decides: Yes appends the message, Cancel ends the process,
            // and No returns without recording anything.
            if (exp_comp_err == null)
            {
                switch (MessageBox.Show($"{curr_dir}:\n\nsrc:\n{File.ReadAllText(curr_dir + @"\" + main_fname).Trim('\n')}\n\n\ncode:\n{exp_opt_code}\n\n\nerror:\n{e.ToString()}\n\n\nAdd this to expected errors?", "Unexpected Exception", MessageBoxButtons.YesNoCancel))
                {
                    case DialogResult.Yes:
                        lock (this)
                            File.AppendAllText(sfn, "\n #ExpCompErr\n" + mess + "\n");
                        Console.WriteLine($"%Warning! .sactd updated for {curr_dir}\n");
                        return;
                    case DialogResult.Cancel:
                        Environment.Exit(0);
                        return;
                }
            }
            else if (exp_comp_err == "")
            {
                // A header with an empty body takes the first message without asking, the same way
                // an absent "#ExpOptCode" is filled in.
                lock (this)
                    File.AppendAllText(sfn, "\n #ExpCompErr\n" + mess + "\n");
                Console.WriteLine($"Warning! .sactd updated for {curr_dir}\n");
                return;
            }
            else if (exp_comp_err != mess)
            {
                switch (MessageBox.Show($"{curr_dir}:\n\nsrc:\n{File.ReadAllText(curr_dir + @"\" + main_fname).Trim('\n')}\n\n\ncode:\n{exp_opt_code}\n\n\nexp:\n{exp_comp_err}\n\n\ngot:\n{mess}\n\n\nerror:\n{e.ToString()}\n\n\nAdd this to expected errors?", "Wrong error text", MessageBoxButtons.YesNoCancel))
                {
                    case DialogResult.Yes:
                        lock (this)
                            File.AppendAllText(sfn, "\n #ExpCompErr\n" + mess + "\n");
                        Console.WriteLine($"%Warning! .sactd updated for {curr_dir}\n");
                        return;
                    case DialogResult.Cancel:
                        Environment.Exit(0);
                        return;
                }
            }
        }
    }
    /// <summary>
    /// Checks only compiling, optimizing and reloading; Copy returns a CompTester, so every
    /// subfolder is checked the same way.
    /// </summary>
    public class CompTester : Tester
    {
        internal override Tester Copy()
        {
            return new CompTester();
        }

		internal void Test()
        {
            // The path is relative, so it is resolved against the process's working directory.
            Test(Path.Combine("TestSuite", "TestComp"));
        }

        internal override void Test(string dir)
        {
            try
            {
                // For a container folder the threads started by StartTesting have already tested
                // the subfolders, so nothing is compiled here.
                if (StartTesting(dir))
                    return;

                LoadSettings();
                TemplatedCompile();
            }
            catch (TesterException e)
            {
                // TesterException messages already name the folder, so only the message is
                // printed; other exceptions are printed with the folder and their full text.
                Console.WriteLine(e.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception in {dir}: {e}");
            }
        }
    }

    /// <summary>
    /// Adds running the compiled scripts, comparing their output with "#ExpOtp" and checking
    /// "#ExpExecErr".
    /// </summary>
    public class ExecTester : Tester
    {
        /// <summary>
        /// Same null-versus-empty meaning as the compile expectations: TryGetValue leaves these
        /// null when a section is absent.
        /// </summary>
        internal string exp_otp;
        internal string exp_exec_err;

        /// <summary>
        /// Limit passed to Program.TimedExecute for one script run; going past it appends
        /// "%aborted" to the output instead of failing at once.
        /// </summary>
        public const int TimeToExec = 5000;

        internal override Tester Copy()
        {
            return new ExecTester();
        }

        /// <summary>
        /// Besides the compile settings reads the expected output and the expected exec error.
        /// </summary>
        internal override System.Collections.Generic.Dictionary<string, string> LoadSettings()
        {
            var vdic = base.LoadSettings();
            vdic.TryGetValue("#ExpOtp", out exp_otp);
            vdic.TryGetValue("#ExpExecErr", out exp_exec_err);
            return vdic;
        }

        /// <summary>
        /// Runs the whole execution suite from the fixed relative folder.
        /// </summary>
        internal void Test()
        {
            Test(Path.Combine("TestSuite", "TestExec"));
        }

        internal override void Test(string dir)
        {
            try
            {
                if (StartTesting(dir))
                    return;

                LoadSettings();
                // Null when HandleCompileError dealt with a compile exception, so there is nothing
                // to run.
                var scripts = TemplatedCompile();
                // The compiled and the reloaded script are run side by side.
                if (scripts != null)
                {
                    var runner = new ExecTesterRunner(dir) { Owner = this };
                    // Parallel.Invoke returns only after both actions finish, and each action
                    // catches its own exceptions.
                    System.Threading.Tasks.Parallel.Invoke(Array.ConvertAll(scripts, runner.CreateRunAction));
                }
            }
            catch (TesterException e)
            {
                Console.WriteLine(e.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception in {dir}: {e}");
            }
        }

        /// <summary>
        /// Runs the script, compares its output with the expected one and checks the expected error.
        /// </summary>
        internal void TemplatedExecute(StmParser.Script s)
        {
            // Each call builds its own writer and output buffer, so the two concurrent runs do not
            // mix output; the script's output, suspend and stop callbacks all go into this buffer.
            var writer = new ExecOutputWriter() { Runner = new ScriptExecutionHandler(s) { Executor = this }, Output = new System.Text.StringBuilder() };
            s.otp = writer.WriteLine;
            s.susp_called = writer.WriteSuspended;
            s.stoped = writer.WriteStopped;
            try
            {
                if (Program.TimedExecute(writer.Execute, TimeToExec))
                    writer.Output.Append("%aborted");
                // Escaped and trimmed like the code: output lines "1" and "2" followed by a stop
                // give "1\n2\n%stoped".
                var otp = writer.Output.ToString().Replace("#", @"\#").TrimEnd('\n');
                // Both scripts of a case run at once, so the expectation is read and updated under the lock.
                lock (this)
                {
                    // Whichever run takes the lock first with no "#ExpOtp" records its output; the
                    // other run then compares against it, so the compiled and the reloaded script
                    // must print the same text.
                    if (exp_otp == null)
                    {
                        File.AppendAllText(sfn, "\n #ExpOtp\n" + otp + "\n");
                        Console.WriteLine($"Warning! .sactd updated for {curr_dir}");
                        exp_otp = otp;
                    }
                    else if (otp != exp_otp)
                    {
                        // Yes records the new output, Cancel ends the process, and No keeps the
                        // old expectation.
                        switch (MessageBox.Show($"{curr_dir}:\n\nsrc:\n{File.ReadAllText(Path.Combine(curr_dir, main_fname)).Trim('\n')}\n\n\nexp:\n{exp_otp}\n\n\ngot:\n{otp}\n\n\nUpdate expected output?", "Wrong output", MessageBoxButtons.YesNoCancel))
                        {
                            case DialogResult.Yes:
                                File.AppendAllText(sfn, "\n #ExpOtp\n" + otp + "\n");
                                Console.WriteLine($"%Warning! .sactd updated for {curr_dir}");
                                exp_otp = otp;
                                break;
                            case DialogResult.Cancel:
                                Environment.Exit(0);
                                break;
                        }
                    }
                }
                // Checked after the output, so an expected exec error that was not raised fails
                // the case even when the output matched.
                if (exp_exec_err != null)
                    throw new TesterException($"{curr_dir}: Error, expected exec error not found\n");
            }
            catch (TesterException e)
            {
                // Keeps a TesterException away from HandleExecError; ScriptRunContext prints its
                // message.
                throw new TesterException(e.Message);
            }
            catch (Exception e)
            {
                // Any other exception is compared with "#ExpExecErr" by the handler built for this
                // run.
                writer.Runner.HandleExecError(e);
            }
        }
    }

    /// <summary>
    /// Handles run-time errors the way HandleCompileError handles compile errors, reading the
    /// case's state through Executor, which must be set before HandleExecError is called.
    /// </summary>
    public class ScriptExecutionHandler
    {
        public ExecTester Executor;
        public StmParser.Script Script;
        public ScriptExecutionHandler(StmParser.Script _s)
        {
            Script = _s;
        }
        public void HandleExecError(Exception e)
        {
            var newe = e;
            while (newe.InnerException != null)
                newe = newe.InnerException;
            var mess = newe.Message;
            // With no "#ExpExecErr" section, Yes appends the innermost message, Cancel ends the
            // process, and No records nothing.
            if (Executor.exp_exec_err == null)
            {
                switch (MessageBox.Show($"{Executor.curr_dir}:\n\nsrc:\n{File.ReadAllText($@"{Executor.curr_dir}\{Executor.main_fname}").Trim('\n')}\n\n\ncode:\n{Executor.exp_opt_code}\n\n\nerror:\n{e.ToString()}\n\n\nAdd this to expected errors?", "Unexpected Exception when executing", MessageBoxButtons.YesNoCancel))
                {
                    case DialogResult.Yes:
                        // Locks the same tester object that TemplatedExecute locks, so appends
                        // from the two concurrent runs happen one at a time.
                        lock (Executor)
                            File.AppendAllText(Executor.sfn, "\n #ExpExecErr\n" + mess + "\n");
                        Console.WriteLine($"%Warning! .sactd updated for {Executor.curr_dir}\n");
                        return;
                    case DialogResult.Cancel:
                        Environment.Exit(0);
                        return;
                }
            }
            else if (Executor.exp_exec_err == "")
            {
                // An empty "#ExpExecErr" header takes the first message without asking.
                lock (Executor)
                    File.AppendAllText(Executor.sfn, "\n #ExpExecErr\n" + mess + "\n");
                Console.WriteLine($"Warning! .sactd updated for {Executor.curr_dir}");
            }
            else if (Executor.exp_exec_err != mess)
            {
                // Reached only when the message differs from the stored one; an equal message
                // falls through and the case passes.
                switch (MessageBox.Show($"{Executor.curr_dir}:\n\nsrc:\n{File.ReadAllText($@"{Executor.curr_dir}\{Executor.main_fname}").Trim('\n')}\n\n\ncode:\n{Executor.exp_opt_code}\n\n\nexp:\n{Executor.exp_exec_err}\n\n\ngot:\n{mess}\n\n\nerror:\n{e.ToString()}\n\n\nAdd this to expected errors?", "Wrong error text", MessageBoxButtons.YesNoCancel))
                {
                    case DialogResult.Yes:
                        lock (Executor)
                            File.AppendAllText(Executor.sfn, "\n #ExpExecErr\n" + mess + "\n");
                        Console.WriteLine($"%Warning! .sactd updated for {Executor.curr_dir}\n");
                        return;
                    case DialogResult.Cancel:
                        Environment.Exit(0);
                        return;
                }
            }
        }
    }
    /// <summary>
    /// Collects everything one run prints, with "\n" after each line, plus marker lines when the
    /// script reports a stop or a suspend.
    /// </summary>
    public class ExecOutputWriter
    {
        public ScriptExecutionHandler Runner;
        public System.Text.StringBuilder Output;

        public void Execute()
        {
            // TemplatedExecute passes this method to Program.TimedExecute, so the time limit
            // covers the whole run.
            Runner.Script.Execute();
        }
        public void WriteStopped()
        {
            Output.Append("%stoped\n");
        }
        public void WriteSuspended()
        {
            Output.Append("%susp_called\n");
        }
        public void WriteLine(string s)
        {
            Output.Append(s);
            Output.Append("\n");
        }
    }
    /// <summary>
    /// Turns each script into an Action for Parallel.Invoke; dir is used only in the error text.
    /// </summary>
    public class ExecTesterRunner
    {
        public ExecTester Owner;
        public string dir;
        public ExecTesterRunner(string _dir)
        {
            dir = _dir;
        }
        public System.Action CreateRunAction(StmParser.Script s)
        {
            // A separate context per script lets two runs of the same case share one runner
            // without sharing state.
            var context = new ScriptRunContext() { Owner = this, Script = s };
            return context.RunScript;
        }
    }
    public class ScriptRunContext
    {
        public StmParser.Script Script;
        public ExecTesterRunner Owner;

        public void RunScript()
        {
            // Catches everything so neither action throws out of Parallel.Invoke; failures are
            // printed with the case folder instead.
            try
            {
                Owner.Owner.TemplatedExecute(Script);
            }
            catch (TesterException e)
            {
                Console.WriteLine(e.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception in {Owner.dir}: {e}");
            }
        }
    }
}
