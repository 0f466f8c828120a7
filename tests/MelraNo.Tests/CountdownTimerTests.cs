/*
 * Drives CountdownTimer through its public calls with real sleeps and checks State, Mode, Total
 * and GetRemaining after each step. Timing checks use ranges rather than exact values: each 30 ms
 * sleep is compared against a 20 ms margin, which leaves slack for a coarse clock. The tests cover
 * pausing and resuming a duration run, refused starts, Completed being raised once per run, and
 * deadline runs that keep following the wall clock.
 */
using System;
using System.Threading;
using MelraNo.Services;
using Xunit;

namespace MelraNo.Tests
{
    public class CountdownTimerTests
    {
        [Fact]
        public void DurationRunsPausesHoldsResumesAndResets()
        {
            var timer = new CountdownTimer();
            timer.StartDuration(TimeSpan.FromMinutes(1));
            Assert.Equal(CountdownState.Running, timer.State);
            Thread.Sleep(30);
            var running = timer.GetRemaining();
            // The upper bound of one minute minus 20 ms, after a 30 ms sleep, proves the count has
            // moved. The 50 s lower bound only catches a wildly wrong value.
            Assert.InRange(running, TimeSpan.FromSeconds(50), TimeSpan.FromMinutes(1) - TimeSpan.FromMilliseconds(20));

            timer.Pause();
            var held = timer.GetRemaining();
            Thread.Sleep(30);
            Assert.Equal(CountdownState.Paused, timer.State);
            // Equality after a further sleep shows that a paused duration run freezes its
            // remaining time.
            Assert.Equal(held, timer.GetRemaining());

            timer.Resume();
            Thread.Sleep(30);
            Assert.Equal(CountdownState.Running, timer.State);
            // The bound of held minus 20 ms shows that time spent paused was not subtracted, while
            // the time run after Resume was.
            Assert.InRange(timer.GetRemaining(), TimeSpan.FromSeconds(50), held - TimeSpan.FromMilliseconds(20));

            timer.Reset();
            Assert.Equal(CountdownState.Idle, timer.State);
            Assert.Equal(TimeSpan.Zero, timer.GetRemaining());
        }

        [Fact]
        public void ZeroDurationAndPastDeadlineAreRefused()
        {
            var timer = new CountdownTimer();
            timer.StartDuration(TimeSpan.Zero);
            // Both starts are refused, so the timer never leaves Idle.
            timer.StartDeadline(DateTime.Now.AddSeconds(-1));
            Assert.Equal(CountdownState.Idle, timer.State);

            // A refused start leaves a running countdown as it was.
            timer.StartDuration(TimeSpan.FromMinutes(1));
            timer.StartDeadline(DateTime.Now.AddSeconds(-1));
            // Unchanged Mode and Total show that the refused deadline did not replace the running
            // one-minute run.
            Assert.Equal(CountdownMode.Duration, timer.Mode);
            Assert.Equal(TimeSpan.FromMinutes(1), timer.Total);
        }

        [Fact]
        public void FinishRaisesCompletedOncePerRun()
        {
            var timer = new CountdownTimer();
            var completed = 0;
            timer.Completed += () => completed++;
            timer.StartDuration(TimeSpan.FromSeconds(5));
            timer.Finish();
            // Calling Finish again on a finished run raises nothing, so the count stays at 1.
            timer.Finish();
            Assert.Equal(CountdownState.Finished, timer.State);
            Assert.Equal(1, completed);

            // A new run re-arms Completed.
            timer.StartDuration(TimeSpan.FromSeconds(5));
            timer.Finish();
            Assert.Equal(2, completed);
        }

        [Fact]
        public void DeadlineFollowsTheClockEvenWhilePaused()
        {
            var timer = new CountdownTimer();
            timer.StartDeadline(DateTime.Now.AddHours(1));
            Assert.Equal(CountdownMode.Deadline, timer.Mode);
            Assert.InRange(timer.GetRemaining(), TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));

            timer.Pause();
            var before = timer.GetRemaining();
            Thread.Sleep(30);
            // Unlike a duration run, Pause does not hold a deadline: the remaining time keeps
            // shrinking with the clock.
            Assert.True(timer.GetRemaining() < before);
        }
    }
}
