/*
 * The countdown window. It takes the shared AppSettings before it is shown (size, position,
 * topmost, border, transparency, background, buttons) and shows the remaining time in the
 * settings' font, with the date label above it in date mode. CountdownTimer never finishes by
 * itself, so a DispatcherTimer polls GetRemaining, refreshes the text and calls Finish when a
 * running countdown reaches zero; the same ticking plays the staged reminders and drives the daily
 * scheduled shutdowns, whose next time is shown under the countdown. Saved settings are applied in
 * place, except a change of transparency, which WPF takes only before a window is shown: the window
 * is then replaced by a new one. Closing stores the window's position and size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelraNo.Models;
using MelraNo.Native;
using MelraNo.Services;

namespace MelraNo
{
    public partial class MainWindow : Window
    {
        /// <summary>The object App loaded, shared with the dialogs, which edit it in place.</summary>
        private readonly AppSettings _settings;
        private readonly CountdownTimer _timer = new();
        private readonly DispatcherTimer _ticker = new() { Interval = TimeSpan.FromMilliseconds(200) };
        /// <summary>Reminder stages that have acted in the current run.</summary>
        private readonly HashSet<ReminderStage> _remindedStages = new();
        private readonly ShutdownManager _shutdown;

        public MainWindow(AppSettings settings)
        {
            InitializeComponent();
            _settings = settings;
            // The list itself, so that plans edited in the settings dialog count on the next Tick.
            _shutdown = new ShutdownManager(_settings.Shutdowns);

            Width = _settings.Width;
            Height = _settings.Height;
            // 从未保存过位置时居中
            if (_settings.Left is double left && _settings.Top is double top)
            {
                Left = left;
                Top = top;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // ApplySettings sets WindowStyle None first, which WPF requires of a transparent window.
            ApplySettings();
            AllowsTransparency = _settings.TransparentBackground;
            WindowChromeHelper.Enable(this);

            _ticker.Tick += (_, _) => OnTick();
            _ticker.Start();
        }

        private bool IsDateMode => _settings.Mode == "date";

        private TimeSpan Duration => new(_settings.TimeHours, _settings.TimeMinutes, _settings.TimeSeconds);

        /// <summary>
        /// Applies everything that WPF lets a shown window change; runs at construction and after
        /// the settings dialog is saved. Date mode restarts the count to the target date from now;
        /// a switch back to duration mode leaves the timer idle.
        /// </summary>
        private void ApplySettings()
        {
            Topmost = _settings.Topmost;
            // 透明背景必须无边框，与设置窗口的联动一致
            WindowStyle = _settings.Borderless || _settings.TransparentBackground ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            // Alpha 1 rather than fully transparent keeps the empty area hit-testable, so the
            // window can still be dragged, resized and right-clicked there.
            Background = _settings.TransparentBackground ? new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) : _settings.BackgroundBrush;
            ButtonBar.Visibility = _settings.ShowButtons ? Visibility.Visible : Visibility.Collapsed;
            _shutdown.GraceSeconds = _settings.ShutdownGraceSeconds;

            ApplyFont(CountText, _settings.FontFamily, _settings.FontSize, _settings.FontStyle, _settings.TextBrush);
            ApplyFont(LabelText, _settings.DateLabelFontFamily, _settings.DateLabelFontSize, _settings.DateLabelFontStyle,
                new SolidColorBrush(AppSettings.ParseColor(_settings.DateLabelColorHex, Colors.White)));
            LabelText.Text = _settings.DateLabel;
            LabelText.Visibility = IsDateMode && _settings.DateLabel.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            if (IsDateMode)
                Start();
            else if (_timer.Mode == CountdownMode.Deadline)
                ResetRun();
            Refresh();
        }

        /// <summary>
        /// Font family, size, style name ("Regular", "Bold", "Italic", "BoldItalic") and brush of
        /// one text; the appearance dialog's preview uses it too.
        /// </summary>
        internal static void ApplyFont(TextBlock text, string family, double size, string style, Brush brush)
        {
            text.FontFamily = new FontFamily(family);
            text.FontSize = size;
            text.FontWeight = style is "Bold" or "BoldItalic" ? FontWeights.Bold : FontWeights.Normal;
            text.FontStyle = style is "Italic" or "BoldItalic" ? FontStyles.Italic : FontStyles.Normal;
            text.Foreground = brush;
        }

        /// <summary>
        /// Starts a new run: duration mode counts the stored hours, minutes and seconds; date mode
        /// counts to midnight of DateTarget. A zero duration or an empty or past date leaves the
        /// timer idle, so it shows zero.
        /// </summary>
        private void Start()
        {
            ResetRun();
            if (!IsDateMode)
                _timer.StartDuration(Duration);
            else if (DateTime.TryParse(_settings.DateTarget, out var d))
                _timer.StartDeadline(d.Date);
        }

        private void ResetRun()
        {
            _timer.Reset();
            // 新一轮：提醒可再次触发，文字恢复原色
            _remindedStages.Clear();
            CountText.Foreground = _settings.TextBrush;
        }

        private void OnTick()
        {
            _shutdown.Tick();
            var remaining = _timer.GetRemaining();
            if (_timer.State == CountdownState.Running && _timer.Mode == CountdownMode.Duration)
                Remind(remaining);
            if (_timer.State == CountdownState.Running && remaining <= TimeSpan.Zero)
                _timer.Finish();
            Refresh();
        }

        /// <summary>
        /// Each enabled stage acts once per run when the shown seconds reach its SecondsBeforeEnd.
        /// A stage longer than the whole run never acts, so a short countdown does not start with
        /// it. Example: in a 90 s run the default stages sound at 60, 30 and 10 s, and turn the text
        /// orange-red at 30 s and red at 10 s.
        /// </summary>
        private void Remind(TimeSpan remaining)
        {
            var seconds = Math.Ceiling(remaining.TotalSeconds);
            foreach (var stage in _settings.Reminders)
            {
                if (!stage.Enabled || seconds > stage.SecondsBeforeEnd || stage.SecondsBeforeEnd > _timer.Total.TotalSeconds
                    || !_remindedStages.Add(stage))
                    continue;
                if (stage.UseSound)
                    SystemSounds.Exclamation.Play();
                if (stage.ChangeColor)
                    CountText.Foreground = new SolidColorBrush(AppSettings.ParseColor(stage.ColorHex, Colors.OrangeRed));
            }
        }

        /// <summary>
        /// Shows whole seconds rounded up, so a run starts at its full length and reaches zero at
        /// its end; an idle duration countdown shows its full length.
        /// </summary>
        private void Refresh()
        {
            var remaining = _timer.State == CountdownState.Idle && !IsDateMode ? Duration : _timer.GetRemaining();
            var t = TimeSpan.FromSeconds(Math.Ceiling(remaining.TotalSeconds));
            CountText.Text = IsDateMode
                ? $"{t.Days}天 {t.Hours:00}:{t.Minutes:00}:{t.Seconds:00}"
                : $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";

            var action = _timer.State switch
            {
                CountdownState.Running => "暂停",
                CountdownState.Paused => "继续",
                _ => "开始"
            };
            BtnStartPause.Content = action;
            MenuStartPause.Header = action;

            var next = _shutdown.NextShutdownTime();
            NextShutdownText.Text = next is DateTime n ? $"下一次定时关机 {n:HH:mm}" : "";
            NextShutdownText.Visibility = next is null ? Visibility.Collapsed : Visibility.Visible;
        }

        // ----- Commands (buttons and right-click menu) ------------------
        private void StartPause_Click(object sender, RoutedEventArgs e)
        {
            if (_timer.State == CountdownState.Running)
                _timer.Pause();
            else if (_timer.State == CountdownState.Paused)
                _timer.Resume();
            else
                Start();
            Refresh();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            ResetRun();
            Refresh();
        }

        private void CancelShutdown_Click(object sender, RoutedEventArgs e) => ShutdownManager.CancelPending();

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SettingsWindow(_settings) { Owner = this };
            if (dlg.ShowDialog() != true)
                return;
            if (AllowsTransparency == _settings.TransparentBackground)
            {
                ApplySettings();
                return;
            }
            // 透明背景只能在窗口显示前设置：换成一个新窗口
            StoreGeometry();
            new MainWindow(_settings).Show();
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            _ticker.Stop();
            StoreGeometry();
            SettingsStore.Save(_settings);
        }

        /// <summary>A minimized or maximized window stores the bounds it returns to.</summary>
        private void StoreGeometry()
        {
            var b = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
            _settings.Width = b.Width;
            _settings.Height = b.Height;
            _settings.Left = b.Left;
            _settings.Top = b.Top;
        }
    }
}
