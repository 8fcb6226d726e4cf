using System;
using System.Reflection;
using System.Threading;
using Xunit.Runners;

namespace ESRI.PS.A4IConfigUtil.Tests
{
    /// <summary>
    /// Runs this assembly's tests in the default AppDomain: under Mono, a second AppDomain loses
    /// ConfigurationManager.AppSettings once HttpUtility has been used.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            int passed = 0, failed = 0;
            var done = new ManualResetEvent(false);
            using (var runner = AssemblyRunner.WithoutAppDomain(Assembly.GetExecutingAssembly().Location))
            {
                runner.OnTestPassed = info => Interlocked.Increment(ref passed);
                runner.OnTestFailed = info =>
                {
                    Interlocked.Increment(ref failed);
                    Console.WriteLine("FAIL " + info.TestDisplayName + ": " + info.ExceptionMessage + Environment.NewLine + info.ExceptionStackTrace);
                };
                runner.OnExecutionComplete = info => done.Set();
                runner.Start();
                done.WaitOne();
                // The runner is still finishing up after the last event; Dispose throws until it is idle.
                while (runner.Status != AssemblyRunnerStatus.Idle) Thread.Sleep(50);
            }
            Console.WriteLine(passed + " passed, " + failed + " failed");
            return failed == 0 ? 0 : 1;
        }
    }
}
