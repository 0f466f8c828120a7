/*
 * Settings model serialized with System.Text.Json, covering timing mode and duration, text and
 * label styling, background, window geometry and options, staged reminders and daily shutdown
 * plans. Every property has a default, so values absent from stored data keep it. Color fields are
 * hex strings that the computed brush properties turn into brushes through ParseColor, and those
 * brushes are excluded from JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace MelraNo.Models
{
    /// <summary>阶段提醒设置（N 秒前）</summary>
    public class ReminderStage
    {
        public bool Enabled { get; set; } = true;
        public int SecondsBeforeEnd { get; set; } = 30; // 距结束 N 秒提醒
        public bool UseSound { get; set; } = true;
        public bool ChangeColor { get; set; } = true;
        public string ColorHex { get; set; } = "#FFFF4500";
    }

    /// <summary>到点自动关机计划</summary>
    public class ShutdownPlan
    {
        public bool Enabled { get; set; } = false;
        /// <summary>
        /// ShutdownManager reads this with TimeSpan.TryParse; text that fails to parse or lies
        /// outside one day makes the plan be skipped without notice.
        /// </summary>
        public string Time { get; set; } = "22:30"; // HH:mm，每天执行
    }

    /// <summary>应用程序设置</summary>
    public class AppSettings
    {
        // 时长模式
        public int TimeHours { get; set; } = 0;
        public int TimeSeconds { get; set; } = 0; // 模式 time 用
        public int TimeMinutes { get; set; } = 5; // time 模式以分钟为单位

        // 计时模式：time=固定时长  date=目标日期
        public string Mode { get; set; } = "time";
        public string DateTarget { get; set; } = "";
        public string DateLabel { get; set; } = "";

        // 字体/颜色
        public string FontFamily { get; set; } = "Microsoft YaHei UI";
        public double FontSize { get; set; } = 64.0;
        public string FontStyle { get; set; } = "Regular";
        public string TextColorHex { get; set; } = "#FFFFD700";
        public string DateLabelFontFamily { get; set; } = "Microsoft YaHei UI";
        public double DateLabelFontSize { get; set; } = 28.0;
        public string DateLabelFontStyle { get; set; } = "Regular";
        public string DateLabelColorHex { get; set; } = "#FFFFD700";

        public bool TransparentBackground { get; set; } = true;
        public string BackgroundColorHex { get; set; } = "#E6CC0000";

        // 窗口
        public bool Borderless { get; set; } = true;
        public bool Topmost { get; set; } = true;
        public bool ShowButtons { get; set; } = true;
        public double Width { get; set; } = 560.0;
        public double Height { get; set; } = 480.0;
        /// <summary>
        /// Null by default, so a position that was never stored is distinguishable from a
        /// coordinate of zero.
        /// </summary>
        public double? Left { get; set; }
        public double? Top { get; set; }

        public bool AutoStart { get; set; } = false;

        // 阶段提醒（默认三段）
        public List<ReminderStage> Reminders { get; set; } = new List<ReminderStage>
        {
            new ReminderStage { Enabled = true, SecondsBeforeEnd = 60, UseSound = true, ChangeColor = false, ColorHex = "#FFFFA500" },
            new ReminderStage { Enabled = true, SecondsBeforeEnd = 30, UseSound = true, ChangeColor = true, ColorHex = "#FFFF4500" },
            new ReminderStage { Enabled = true, SecondsBeforeEnd = 10, UseSound = true, ChangeColor = true, ColorHex = "#FFFF0000" },
        };

        // 到点自动关机
        public List<ShutdownPlan> Shutdowns { get; set; } = new List<ShutdownPlan>
        {
            new ShutdownPlan { Enabled = false, Time = "18:00" },
            new ShutdownPlan { Enabled = false, Time = "22:30" },
            new ShutdownPlan { Enabled = false, Time = "23:59" },
        };
        public int ShutdownGraceSeconds { get; set; } = 30;

        /// <summary>
        /// A new brush is built from the hex string on every read, so a changed TextColorHex shows
        /// on the next access; unparsable text gives white.
        /// </summary>
        [JsonIgnore]
        public Brush TextBrush => new SolidColorBrush(ParseColor(TextColorHex, Colors.White));

        /// <summary>
        /// The fallback is a fixed ARGB color that differs from the default BackgroundColorHex, so
        /// an invalid stored value changes the look.
        /// </summary>
        [JsonIgnore]
        public Brush BackgroundBrush => new SolidColorBrush(ParseColor(BackgroundColorHex, Color.FromArgb(0xE6, 0x1E, 0x1E, 0x1E)));

        /// <summary>
        /// Accepts any form ColorConverter understands, such as "#AARRGGBB", "#RRGGBB" or a named
        /// color; null, blank or unparsable text returns fallback instead of throwing.
        /// </summary>
        public static Color ParseColor(string hex, Color fallback)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(hex))
                    return (Color)ColorConverter.ConvertFromString(hex.Trim());
            }
            catch { }
            return fallback;
        }
    }
}
