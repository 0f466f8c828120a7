/*
 * Edits a shared AppSettings instance in a modal dialog and writes it to disk on Save. The
 * constructor copies settings into the XAML controls, then builds reminder and shutdown rows in
 * code. Handlers on those rows write into the list items as the user types or clicks. Save_Click
 * reads the remaining fixed controls back, clamping numbers into range, updates the per-user Run
 * registry entry and passes the object to SettingsStore.Save; closing any other way puts the
 * opening values back. UpdateModeState and UpdateBgState keep panel visibility and the
 * transparency/borderless coupling consistent, and run again whenever their controls change.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelraNo.Models;
using MelraNo.Services;

namespace MelraNo
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The caller's settings object, edited in place rather than copied; row handlers and the
        /// appearance dialogs change it immediately, and OnClosed undoes those edits from
        /// _original unless the dialog was saved.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>The settings as JSON when the dialog opened.</summary>
        private readonly string _original;

        public SettingsWindow(AppSettings settings)
        {
            InitializeComponent();
            _settings = settings;
            _original = JsonSerializer.Serialize(settings);

            // Any Mode other than "date", including null or an unknown string, selects duration
            // mode. Checking a radio here raises Mode_Checked, which runs UpdateModeState.
            ModeTime.IsChecked = _settings.Mode != "date";
            ModeDate.IsChecked = _settings.Mode == "date";
            InH.Text = _settings.TimeHours.ToString("00");
            InM.Text = _settings.TimeMinutes.ToString("00");
            InS.Text = _settings.TimeSeconds.ToString("00");

            // A DateTarget that does not parse leaves the picker empty; only the date part is
            // kept, dropping any time of day.
            if (DateTime.TryParse(_settings.DateTarget, out var d))
                DateTarget.SelectedDate = d.Date;
            LabelBox.Text = _settings.DateLabel;

            // Appearance summary
            UpdateAppearanceSummary();

            // Background controls
            BgColorPick.SelectedColor = AppSettings.ParseColor(_settings.BackgroundColorHex, Color.FromArgb(230, 30, 30, 30));
            // Checking TransparentCb raises TransparentCb_Changed, which forces BorderlessCb on;
            // the next line then overwrites that with the stored value.
            TransparentCb.IsChecked = _settings.TransparentBackground;
            BorderlessCb.IsChecked = _settings.Borderless;
            TopmostCb.IsChecked = _settings.Topmost;
            ShowButtonsCb.IsChecked = _settings.ShowButtons;

            AutoStartCb.IsChecked = _settings.AutoStart;
            GraceBox.Text = _settings.ShutdownGraceSeconds.ToString();

            BuildReminderRows();
            BuildShutdownRows();
            UpdateModeState();
            // Re-applies the transparency rule after BorderlessCb was loaded from storage: a
            // transparent setting ends up with borderless checked and locked even if the stored
            // Borderless was false.
            UpdateBgState();
            UpdateLabelAppearanceSummary();
        }

        /// <summary>
        /// AppearanceWindow gets the same settings object and the "text" target; the summary is
        /// refreshed only when it closes with a true DialogResult.
        /// </summary>
        private void AppearanceBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AppearanceWindow(_settings, "text") { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                UpdateAppearanceSummary();
            }
        }

        private void LabelAppearanceBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AppearanceWindow(_settings, "label") { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                UpdateLabelAppearanceSummary();
            }
        }

        /// <summary>
        /// Shows family, rounded size and style label, e.g. FontSize 47.6 with FontStyle "Bold"
        /// displays as "&lt;family&gt; · 48 · 粗体"; ParseColor is given Colors.Gold as the fallback
        /// for the swatch.
        /// </summary>
        private void UpdateAppearanceSummary()
        {
            if (SummaryFont == null || SummaryColorSwatch == null) return;
            var style = StyleZh(_settings.FontStyle);
            SummaryFont.Text = $"{_settings.FontFamily} · {(int)Math.Round(_settings.FontSize)} · {style}";
            SummaryColorSwatch.Background = new SolidColorBrush(AppSettings.ParseColor(_settings.TextColorHex, Colors.Gold));
        }

        private void UpdateLabelAppearanceSummary()
        {
            if (LabelSummaryFont == null || LabelSummaryColorSwatch == null) return;
            var style = StyleZh(_settings.DateLabelFontStyle);
            LabelSummaryFont.Text = $"{_settings.DateLabelFontFamily} · {(int)Math.Round(_settings.DateLabelFontSize)} · {style}";
            LabelSummaryColorSwatch.Background = new SolidColorBrush(AppSettings.ParseColor(_settings.DateLabelColorHex, Colors.Gold));
        }

        /// <summary>
        /// Any style name not listed, including null, falls to the discard arm and shows the
        /// regular label.
        /// </summary>
        private static string StyleZh(string style) => style switch
        {
            "Bold" => "粗体",
            "Italic" => "斜体",
            "BoldItalic" => "粗斜体",
            _ => "常规"
        };

        /// <summary>
        /// Only the selected mode's panel is shown; values in the hidden panel are still read and
        /// saved by Save_Click.
        /// </summary>
        private void UpdateModeState()
        {
            if (TimePanel == null || DatePanel == null) return;
            bool isTime = ModeTime.IsChecked == true;
            TimePanel.Visibility = isTime ? Visibility.Visible : Visibility.Collapsed;
            DatePanel.Visibility = isTime ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Mode_Checked(object sender, RoutedEventArgs e) => UpdateModeState();

        // ----- Reminders (table: 提醒N | 秒数 | 秒前提醒 | 声音 | 变色 | 颜色) -----
        private void BuildReminderRows()
        {
            // Each reminder becomes one Grid: enable box, seconds box, label, sound box,
            // color-change box and color picker in columns 0 to 5. The handlers capture s, so each
            // row keeps writing to its own reminder item.
            for (int i = 0; i < _settings.Reminders.Count; i++)
            {
                var s = _settings.Reminders[i];
                var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
                for (int c = 0; c < 6; c++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var enable = new CheckBox
                {
                    Content = $"提醒{i + 1}",
                    Style = (Style)FindResource("DarkCheck"),
                    IsChecked = s.Enabled
                };
                enable.Checked += (_, _) => s.Enabled = true;
                enable.Unchecked += (_, _) => s.Enabled = false;

                var sec = new TextBox
                {
                    Width = 46, Height = 22,
                    Text = s.SecondsBeforeEnd.ToString(),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    FontSize = 12,
                    MaxLength = 4,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
                    Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(10, 0, 0, 0)
                };
                sec.PreviewTextInput += NumOnly_PreviewTextInput;
                // Text that does not parse, such as an empty box, leaves the previous value in
                // place; parsed values below zero are stored as 0.
                sec.TextChanged += (_, _) =>
                {
                    if (int.TryParse(sec.Text, out var v))
                        s.SecondsBeforeEnd = Math.Max(0, v);
                };

                var lab = new TextBlock
                {
                    Text = "秒前提醒",
                    Style = (Style)FindResource("Lbl"),
                    Margin = new Thickness(5, 0, 0, 0)
                };

                var sound = new CheckBox
                {
                    Content = "声音",
                    Style = (Style)FindResource("DarkCheck"),
                    IsChecked = s.UseSound,
                    Margin = new Thickness(14, 0, 0, 0)
                };
                sound.Checked += (_, _) => s.UseSound = true;
                sound.Unchecked += (_, _) => s.UseSound = false;

                var color = new CheckBox
                {
                    Content = "变色",
                    Style = (Style)FindResource("DarkCheck"),
                    IsChecked = s.ChangeColor,
                    Margin = new Thickness(14, 0, 0, 0)
                };
                color.Checked += (_, _) => s.ChangeColor = true;
                color.Unchecked += (_, _) => s.ChangeColor = false;

                var picker = new Controls.ColorPicker
                {
                    SelectedColor = AppSettings.ParseColor(s.ColorHex, Colors.OrangeRed),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0)
                };
                // The color is stored as Color.ToString(), the #AARRGGBB text form.
                picker.ColorChanged += (c) => s.ColorHex = c.ToString();

                Grid.SetColumn(enable, 0);
                Grid.SetColumn(sec, 1);
                Grid.SetColumn(lab, 2);
                Grid.SetColumn(sound, 3);
                Grid.SetColumn(color, 4);
                Grid.SetColumn(picker, 5);
                grid.Children.Add(enable);
                grid.Children.Add(sec);
                grid.Children.Add(lab);
                grid.Children.Add(sound);
                grid.Children.Add(color);
                grid.Children.Add(picker);
                ReminderList.Children.Add(grid);
            }
        }

        // ----- Scheduled shutdowns (启用 | HH:mm | hint) -----
        private void BuildShutdownRows()
        {
            // Each shutdown plan becomes a row with fixed 52- and 86-unit columns plus a star
            // column for the hint, so all rows line up. Handlers write into the captured plan
            // directly, which is why Save_Click reads nothing back for shutdowns.
            for (int i = 0; i < _settings.Shutdowns.Count; i++)
            {
                var plan = _settings.Shutdowns[i];
                var grid = new Grid
                {
                    Margin = new Thickness(0, 5, 0, 0)
                };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var en = new CheckBox
                {
                    Content = "启用",
                    Style = (Style)FindResource("DarkCheck"),
                    IsChecked = plan.Enabled
                };
                en.Checked += (_, _) => plan.Enabled = true;
                en.Unchecked += (_, _) => plan.Enabled = false;

                var timeBox = new TextBox
                {
                    Text = plan.Time,
                    Width = 74, Height = 24,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
                    Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                    BorderThickness = new Thickness(1)
                };
                // The time is stored trimmed but not checked against HH:mm here; the hint only
                // shows the expected format.
                timeBox.TextChanged += (_, _) => plan.Time = timeBox.Text.Trim();

                var hint = new TextBlock
                {
                    Text = "HH:mm",
                    Style = (Style)FindResource("Lbl"),
                    Margin = new Thickness(8, 0, 0, 0)
                };

                Grid.SetColumn(en, 0);
                Grid.SetColumn(timeBox, 1);
                Grid.SetColumn(hint, 2);
                grid.Children.Add(en);
                grid.Children.Add(timeBox);
                grid.Children.Add(hint);
                ShutdownList.Children.Add(grid);
            }
        }

        // ----- Save -----------------------------------------------------
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Only "time" or "date" is written back, whatever value was loaded.
            _settings.Mode = ModeTime.IsChecked == true ? "time" : "date";

            // Each field is parsed with fallback 0 and clamped: hours to 0–999, minutes and
            // seconds to 0–59, so "75" minutes saves as 59 and an empty box as 0.
            _settings.TimeHours = Math.Max(0, Math.Min(GetInt(InH, 0), 999));
            _settings.TimeMinutes = Math.Max(0, Math.Min(GetInt(InM, 0), 59));
            _settings.TimeSeconds = Math.Max(0, Math.Min(GetInt(InS, 0), 59));

            // A picked date is written as yyyy-MM-dd; a cleared picker stores an empty string.
            _settings.DateTarget = DateTarget.SelectedDate?.Date.ToString("yyyy-MM-dd") ?? "";
            _settings.DateLabel = LabelBox.Text.Trim();

            _settings.TransparentBackground = TransparentCb.IsChecked == true;
            _settings.BackgroundColorHex = BgColorPick.SelectedColor.ToString();
            _settings.Borderless = BorderlessCb.IsChecked == true;
            _settings.Topmost = TopmostCb.IsChecked == true;
            _settings.ShowButtons = ShowButtonsCb.IsChecked == true;

            _settings.AutoStart = AutoStartCb.IsChecked == true;
            // The registry is updated before the file is written; both steps swallow their own
            // exceptions, so the dialog still closes if either fails.
            ApplyAutoStart(_settings.AutoStart);

            // Falls back to 30 for empty or unparsable text and clamps to 0–3600; MaxLength 4
            // allows 9999, which saves as 3600.
            _settings.ShutdownGraceSeconds = Math.Max(0, Math.Min(GetInt(GraceBox, 30), 3600));

            // scheduled shutdowns already bound to _settings; nothing to read here
            SettingsStore.Save(_settings);
            DialogResult = true;
        }

        /// <summary>
        /// Closes with false; OnClosed rolls back the edits that row handlers or the appearance
        /// dialogs already wrote to the settings object.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Unless the dialog was saved (取消, Esc or the title bar's close), every value goes back to
        /// what it was when the dialog opened. The reminder and shutdown items are restored in
        /// place, since the main window's ShutdownManager and reminder record hold those objects.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (DialogResult == true) return;
            var old = JsonSerializer.Deserialize<AppSettings>(_original)!;
            for (int i = 0; i < _settings.Reminders.Count; i++)
                CopyProperties(old.Reminders[i], _settings.Reminders[i]);
            for (int i = 0; i < _settings.Shutdowns.Count; i++)
                CopyProperties(old.Shutdowns[i], _settings.Shutdowns[i]);
            old.Reminders = _settings.Reminders;
            old.Shutdowns = _settings.Shutdowns;
            CopyProperties(old, _settings);
        }

        private static void CopyProperties(object from, object to)
        {
            foreach (var p in from.GetType().GetProperties().Where(p => p.CanWrite))
                p.SetValue(to, p.GetValue(from));
        }

        /// <summary>
        /// Adds or removes a value under the current user's Run key; the executable path is wrapped
        /// in quotes so a path containing spaces stays one command. A missing key, or any registry
        /// exception, is ignored.
        /// </summary>
        private static void ApplyAutoStart(bool enable)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
                if (key is null) return;
                if (enable)
                {
                    var loc = Environment.ProcessPath ?? "";
                    key.SetValue("365倒计时", $"\"{loc}\"", Microsoft.Win32.RegistryValueKind.String);
                }
                else if (key.GetValue("365倒计时") is not null)
                {
                    // Deletion runs only when the value exists, and throwOnMissingValue false
                    // covers the value vanishing in between.
                    key.DeleteValue("365倒计时", throwOnMissingValue: false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Transparency disables the background picker and forces borderless on, locking that
        /// checkbox; turning transparency off only unlocks it and leaves it checked.
        /// </summary>
        private void UpdateBgState()
        {
            if (BorderlessCb == null) return;
            bool transparent = TransparentCb.IsChecked == true;
            BgColorPick.IsEnabled = !transparent;
            if (transparent)
            {
                BorderlessCb.IsChecked = true;
                BorderlessCb.IsEnabled = false;
            }
            else
            {
                BorderlessCb.IsEnabled = true;
            }
        }

        private void TransparentCb_Changed(object sender, RoutedEventArgs e) => UpdateBgState();

        /// <summary>
        /// Rejects the whole input if any character falls outside 0–9.
        /// </summary>
        private void NumOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
            => e.Handled = e.Text.Any(c => c < '0' || c > '9');

        /// <summary>
        /// Returns the fallback for empty or unparsable text; callers do their own range clamping.
        /// </summary>
        private static int GetInt(TextBox tb, int fallback)
            => int.TryParse(tb.Text, out var v) ? v : fallback;
    }
}
