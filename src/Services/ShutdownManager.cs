/*
 * Runs daily automatic shutdowns from a list of time-of-day plans. A caller drives Tick
 * repeatedly; each enabled plan whose time parses is compared with the clock, and a plan that fell
 * due within the last two minutes starts the system shutdown command at most once per calendar
 * day, tracked in _lastFired. NextShutdownTime reports the nearest upcoming plan time, and
 * CancelPending aborts a pending shutdown through the same command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MelraNo.Models;

namespace MelraNo.Services
{
    /// <summary>到点自动关机管理</summary>
    public class ShutdownManager
    {
        /// <summary>关机倒计时秒数（shutdown /t）</summary>
        public int GraceSeconds { get; set; } = 30;

        /// <summary>
        /// Holds the caller's list itself rather than a copy, so plans edited or added later are
        /// seen on the next Tick.
        /// </summary>
        private readonly List<ShutdownPlan> _plans;
        /// <summary>
        /// Keyed by plan instance, by reference since ShutdownPlan has no Equals override; only the
        /// date part of each value is ever compared.
        /// </summary>
        private readonly Dictionary<ShutdownPlan, DateTime> _lastFired = new Dictionary<ShutdownPlan, DateTime>();

        public ShutdownManager(List<ShutdownPlan> plans) { _plans = plans; }

        public void Tick()
        {
            var now = DateTime.Now;
            foreach (var plan in _plans)
            {
                if (!plan.Enabled) continue;
                if (!TryParseTime(plan.Time, out var target)) continue;
                // Example: plan "22:30" at 22:31 gives diff one minute, inside the window, so it
                // fires; at 22:33 diff is three minutes and the else branch marks today as handled
                // without firing.
                var diff = now - target;
                // 在目标时刻后 2 分钟窗口内触发（只放宽触发端，避免重复）
                if (diff >= TimeSpan.Zero && diff < TimeSpan.FromMinutes(2))
                {
                    if (_lastFired.TryGetValue(plan, out var last) && last.Date == now.Date) continue;
                    _lastFired[plan] = now;
                    FireShutdown();
                }
                else if (diff >= TimeSpan.FromMinutes(2))
                {
                    // 已经过了窗口，今天也算处理过（避免晚启动时补触发）
                    if (!_lastFired.TryGetValue(plan, out var last) || last.Date != now.Date)
                        _lastFired[plan] = now;
                }
            }
        }

        /// <summary>该计划今天是否已经触发执行过</summary>
        public bool FiredToday(ShutdownPlan plan)
        {
            return _lastFired.TryGetValue(plan, out var last) && last.Date == DateTime.Now.Date;
        }

        /// <summary>最近一个待执行的关机时间（用于显示“下一次定时”），或 null。</summary>
        public DateTime? NextShutdownTime()
        {
            var now = DateTime.Now;
            DateTime? best = null;
            foreach (var p in _plans)
            {
                if (!p.Enabled) continue;
                if (!TryParseTime(p.Time, out var t)) continue;
                // A time equal to or before now rolls to tomorrow, so at 19:00 a plan for 18:00
                // reports tomorrow 18:00.
                if (t <= now) t = t.AddDays(1);
                if (best == null || t < best.Value) best = t;
            }
            return best;
        }

        private static bool TryParseTime(string text, out DateTime target)
        {
            target = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (!TimeSpan.TryParse(text.Trim(), out var ts)) return false;
            // Only values in [0, 24h) are accepted; text like "1.02:00" parses as more than a day
            // and is rejected.
            if (ts < TimeSpan.Zero || ts >= TimeSpan.FromDays(1)) return false;
            target = DateTime.Today.Add(ts);
            return true;
        }

        private void FireShutdown()
        {
            try
            {
                // A negative grace is clamped to zero; /s shuts down, /f forces running
                // applications closed, and /t sets the delay in seconds.
                var sec = Math.Max(0, GraceSeconds);
                var psi = new ProcessStartInfo("shutdown.exe", $"/s /f /t {sec}")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(psi);
            }
            catch { /* ignore */ }
        }

        /// <summary>取消计划中的关机（执行系统 shutdown /a）。</summary>
        public static void CancelPending()
        {
            try
            {
                var psi = new ProcessStartInfo("shutdown.exe", "/a")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(psi);
            }
            catch { }
        }
    }
}
