/*
 * Runs the tests in this process without a separate runner. Callbacks count and print each pass or
 * failure. The main thread blocks on an event that is set when execution completes, then waits for
 * the runner to become idle before disposing it.
 */
using System;
using System.Reflection;
using System.Threading;
using Xunit.Runners;

namespace ZenteVik.Tests
{
    /// <summary>
    /// Runs this assembly's xunit tests in process, one at a time, and prints "N passed, N failed".
    /// </summary>
    public static class TestMain
    {
        public static int Main(string[] args)
        {
            int iPassed = 0, iFailed = 0;
            ManualResetEvent oDone = new ManualResetEvent(false);
            using (AssemblyRunner oRunner = AssemblyRunner.WithoutAppDomain(Assembly.GetExecutingAssembly().Location))
            {
                oRunner.OnTestPassed = info => { iPassed++; Console.WriteLine("PASS " + info.TestDisplayName); };
                oRunner.OnTestFailed = info =>
                {
                    iFailed++;
                    Console.WriteLine("FAIL " + info.TestDisplayName + "\n" + info.ExceptionMessage + "\n" + info.ExceptionStackTrace);
                };
                oRunner.OnExecutionComplete = info => oDone.Set();
                // An optional first argument limits the run to one test class in this namespace.
                oRunner.Start(args.Length > 0 ? "ZenteVik.Tests." + args[0] : null, parallel: false);
                oDone.WaitOne();
                // Completion is signalled before the runner is idle, and it must be idle before it
                // is disposed.
                while (oRunner.Status != AssemblyRunnerStatus.Idle)
                    Thread.Sleep(100);
            }
            Console.WriteLine(iPassed + " passed, " + iFailed + " failed");
            // A run with no passes also returns 1, so a filter that matches nothing does not count
            // as success.
            return iFailed == 0 && iPassed > 0 ? 0 : 1;
        }
    }
}
