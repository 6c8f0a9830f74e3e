/*
 * Runs the compile and execution testers in parallel and reports when both finish. TimedExecute
 * runs a delegate on its own thread, while a second thread sleeps for the time limit and then
 * aborts it. The body's error, the done flag and the waiter's res flag together decide the
 * outcome.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MiscData;
using StmParser;

namespace Test
{
	public delegate void ThreadDelegate();

	public class Program
	{
		public static void Main()
		{
			// Parallel.Invoke returns only after both Test methods have finished.
			Parallel.Invoke(new CompTester().Test, new ExecTester().Test);
			Console.WriteLine("Done testing");
		}

		/// <summary>
		/// Runs p, aborting it after t ms; true when it was aborted. An error of p is rethrown
		/// wrapped.
		/// </summary>
		public static bool TimedExecute(ThreadDelegate p, int t)
		{
			var done = false;
			// done becomes true only if p returns normally, not when it throws or is aborted.
			var ex = new TestExecution() { Case = new TimedTestCase(() => { p(); done = true; }, t) };
			ex.exec_thr = new Thread(ex.RunBody);
			var waiter = new Thread(ex.WaitAndAbort);
			ex.exec_thr.Start();
			waiter.Start();
			ex.exec_thr.Join();
			// Only a body that ended by itself stops the waiter; after an abort it is let to set res.
			if (done || ex.err != null)
				waiter.Abort();
			waiter.Join();
			if (ex.err != null)
				throw new Exception("", ex.err);
			// True only when the body did not finish and the waiter got as far as setting res
			// after its Abort call.
			return !done && ex.res;
		}
	}
	public class TimedTestCase
	{
		public ThreadDelegate Body;
		public int AbortDelayMs;
		
		public void InitTimedDefaults()
		{
		}
		
		public TimedTestCase(ThreadDelegate _p, int _t)
		{
			InitTimedDefaults();
			Body = _p;
			AbortDelayMs = _t;
		}
		protected internal TimedTestCase()
		{
			InitTimedDefaults();
		}
	}
	public class TestExecution
	{
		public TimedTestCase Case;
		
		public bool res = false;
		public Exception err = null;
		
		public Thread exec_thr;
		
		public void InitExecutionDefaults()
		{
		}
		
		public void RunBody()
		{
			// Abort exceptions are swallowed so an aborted body does not count as an error; any
			// other exception is kept for the caller.
			try {Case.Body();}
			catch(ThreadAbortException) {}
			catch(Exception e) {err = e;}
		}
		
		public void WaitAndAbort()
		{
			// Sleeps first so the body gets the full delay. res is set only after Abort returns,
			// so a waiter aborted earlier leaves it false.
			PABCSystem.PABCSystem.Sleep(Case.AbortDelayMs);
			exec_thr.Abort();
			res = true;
		}
		
		public TestExecution()
		{
			InitExecutionDefaults();
		}
	}
	public class TesterException: Exception
	{
		public void InitExceptionDefaults()
		{
		}
		
		internal TesterException(string text): base(text)
		{
			InitExceptionDefaults();
		}
		protected internal TesterException()
		{
			InitExceptionDefaults();
		}
	}
	public class CompletionCounter
	{
		public int done;
		/// <summary>
		/// Execute locks on this object, so it must be assigned before any task runs.
		/// </summary>
		public object done_lock;
		
		public void InitCounterDefaults()
		{
		}
		
		public CompletionCounter()
		{
			InitCounterDefaults();
		}
	}
	public class TestJob
	{
		public CompletionCounter Counter;
		public string dir;
		
		public void InitJobDefaults()
		{
			if(string.IsNullOrEmpty(dir)) dir = "";
		}
		
		public TestJob()
		{
			InitJobDefaults();
		}
	}
	public class TestRunTask
	{
		public TestJob Job;
		public Tester tester;
		
		public void InitRunTaskDefaults()
		{
		}
		
		public void Execute()
		{
			tester.Test(Job.dir);
			// Increment under the shared lock so parallel tasks do not lose counts.
			lock(Job.Counter.done_lock) ++Job.Counter.done;
		}
		
		public TestRunTask()
		{
			InitRunTaskDefaults();
		}
	}
	public class ScriptLoader
	{
		public Tester ActiveTester;
		public ExecParams Params;
		public StmParser.Script Script;
		
		public void InitParams()
		{Params.InitDefaults();}
		
		public void CreateScript()
		{Script = new StmParser.Script(ActiveTester.curr_dir+"\\"+ActiveTester.main_fname, Params);}
		
		public ScriptLoader()
		{
			InitParams();
		}
	}
}
