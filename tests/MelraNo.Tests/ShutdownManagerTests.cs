/*
 * Runs ShutdownManager against a shutdown.exe taken from a stubs folder that is put first on PATH.
 * That program logs the arguments of each call as one line in a temp file. Each test finishes with
 * CancelPending, so every expected log ends with "/a", and WaitFor always has a line to wait for,
 * even when no plan fired. The tests then compare the whole log, which shows both which shutdowns
 * were started and that no extra ones were.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MelraNo.Models;
using MelraNo.Services;
using Xunit;

namespace MelraNo.Tests
{
    /// <summary>
    /// Runs ShutdownManager's real Process.Start("shutdown.exe", …) against stubs/shutdown.exe,
    /// which writes its arguments to the file named by SHUTDOWN_LOG.
    /// </summary>
    public class ShutdownManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own log, which
        /// Dispose deletes.
        /// </summary>
        private readonly string _log = Path.GetTempFileName();

        public ShutdownManagerTests()
        {
            var dir = AppContext.BaseDirectory;
            // Walks up from the output directory until a parent contains stubs/shutdown.exe.
            // Trimming the trailing separator makes each pass move up one level.
            while (!File.Exists(Path.Combine(dir, "stubs", "shutdown.exe")))
                dir = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir))!;
            var stubs = Path.Combine(dir, "stubs");
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Prepends the folder only once, so constructing the class for each test does not keep
            // growing PATH.
            if (!path.StartsWith(stubs + Path.PathSeparator))
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            // Processes started by the test inherit its environment, so the logging program sees
            // this path.
            Environment.SetEnvironmentVariable("SHUTDOWN_LOG", _log);
        }

        public void Dispose() => File.Delete(_log);

        /// <summary>Polls for at most five seconds until the stand-in has written the line.</summary>
        private string[] WaitFor(string line)
        {
            var clock = Stopwatch.StartNew();
            var lines = File.ReadAllLines(_log);
            // The started process runs asynchronously, so the line may appear late. After five
            // seconds, whatever has been logged is returned, so the assertion reports the actual
            // lines.
            while (!lines.Contains(line) && clock.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(20);
                lines = File.ReadAllLines(_log);
            }
            return lines;
        }

        /// <summary>
        /// With 0 this gives the current HH:mm, so the plan is due in this very minute.
        /// </summary>
        private static string MinutesAgo(int minutes) => DateTime.Now.AddMinutes(-minutes).ToString("HH:mm");

        [Fact]
        public void PlanDueThisMinuteFiresOnceAndCancelPendingAborts()
        {
            var plan = new ShutdownPlan { Enabled = true, Time = MinutesAgo(0) };
            var manager = new ShutdownManager(new List<ShutdownPlan> { plan }) { GraceSeconds = 45 };
            manager.Tick();
            // A second Tick in the same minute must not start another shutdown; the exact two-line
            // log asserted below checks this.
            manager.Tick();
            WaitFor("/s /f /t 45");

            ShutdownManager.CancelPending();
            Assert.Equal(new[] { "/s /f /t 45", "/a" }, WaitFor("/a"));
        }

        [Fact]
        public void DisabledUnparsableAndLongPastPlansDoNotFire()
        {
            var manager = new ShutdownManager(new List<ShutdownPlan>
            {
                new ShutdownPlan { Enabled = false, Time = MinutesAgo(0) },
                new ShutdownPlan { Enabled = true, Time = "not a time" },
                new ShutdownPlan { Enabled = true, Time = MinutesAgo(5) },
            });
            // A plan five minutes past is treated as long gone, so the abort is the only logged
            // line.
            manager.Tick();

            ShutdownManager.CancelPending();
            Assert.Equal(new[] { "/a" }, WaitFor("/a"));
        }

        [Fact]
        public void NextShutdownTimeRollsPassedTimesToTomorrowAndSkipsDisabledAndUnparsable()
        {
            var disabled = new ShutdownPlan { Enabled = false, Time = "23:59" };
            // The day-and-hours form is not accepted as a time, which leaves no next time for this
            // list.
            var unparsable = new ShutdownPlan { Enabled = true, Time = "1.02:00" };
            Assert.Null(new ShutdownManager(new List<ShutdownPlan> { disabled, unparsable }).NextShutdownTime());

            var manager = new ShutdownManager(new List<ShutdownPlan>
            {
                disabled, unparsable, new ShutdownPlan { Enabled = true, Time = "00:00" }
            });
            // Midnight has already passed today when the test runs, so it rolls over to tomorrow's
            // midnight.
            Assert.Equal(DateTime.Today.AddDays(1), manager.NextShutdownTime());
        }
    }
}
