/*
 * Tracks a countdown in one of two modes and reports remaining time on demand. Duration mode
 * measures elapsed time with a Stopwatch against Total and supports pause and resume. Deadline
 * mode subtracts wall-clock time from a fixed Deadline, so time spent asleep still counts. Tick is
 * raised only when a start succeeds, and Finish is never called internally, so the owner must poll
 * GetRemaining and call Finish.
 */
using System;
using System.Diagnostics;

namespace MelraNo.Services
{
    /// <summary>
    /// Countdown with pause/resume (Duration mode) and absolute
    /// deadline mode (sleep-safe, used by the date mode).
    /// </summary>
    public class CountdownTimer
    {
        private readonly Stopwatch _stopwatch = new();
        private TimeSpan _remainingAtPause;

        public CountdownMode Mode { get; private set; } = CountdownMode.Duration;
        public CountdownState State { get; private set; } = CountdownState.Idle;
        public TimeSpan Total { get; private set; }

        public event Action<TimeSpan>? Tick;
        public event Action? Completed;

        public void StartDuration(TimeSpan duration)
        {
            // Zero or negative durations are ignored, leaving the previous state untouched.
            if (duration <= TimeSpan.Zero)
                return;
            Mode = CountdownMode.Duration;
            Total = duration;
            Deadline = null;
            _stopwatch.Restart();
            State = CountdownState.Running;
            Tick?.Invoke(GetRemaining());
        }

        /// <summary>Count down to an absolute moment (used by the date mode).</summary>
        public void StartDeadline(DateTime deadline)
        {
            // A deadline already past is ignored; Total records the span remaining at start.
            if (deadline <= DateTime.Now)
                return;
            Mode = CountdownMode.Deadline;
            Deadline = deadline;
            Total = deadline - DateTime.Now;
            _stopwatch.Restart();
            State = CountdownState.Running;
            Tick?.Invoke(GetRemaining());
        }

        public DateTime? Deadline { get; private set; }

        public void Pause()
        {
            if (State != CountdownState.Running)
                return;
            // In deadline mode GetRemaining ignores this snapshot and keeps following the clock,
            // so remaining time still falls while paused.
            _remainingAtPause = GetRemaining();
            _stopwatch.Stop();
            State = CountdownState.Paused;
        }

        public void Resume()
        {
            if (State != CountdownState.Paused)
                return;
            // The stopwatch continues from its stopped elapsed value: a 60 s timer paused with 45
            // s left resumes at 45 s.
            _stopwatch.Start();
            State = CountdownState.Running;
        }

        public void Reset()
        {
            _stopwatch.Reset();
            State = CountdownState.Idle;
            Total = TimeSpan.Zero;
            Deadline = null;
        }

        public TimeSpan GetRemaining()
        {
            if (State == CountdownState.Idle)
                return TimeSpan.Zero;
            if (Mode == CountdownMode.Deadline)
            {
                var rem = (Deadline ?? DateTime.Now) - DateTime.Now;
                return rem < TimeSpan.Zero ? TimeSpan.Zero : rem;
            }
            if (State == CountdownState.Paused)
                return _remainingAtPause;
            // Total 10 min with 3 min elapsed gives 7 min; past the end it stays at zero.
            var remaining = Total - _stopwatch.Elapsed;
            return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
        }

        public void Finish()
        {
            // Repeated calls raise Completed only once until a new start sets Running.
            if (State == CountdownState.Finished)
                return;
            State = CountdownState.Finished;
            Completed?.Invoke();
        }
    }
}
