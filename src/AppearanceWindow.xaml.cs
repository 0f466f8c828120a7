/*
 * Edits the font family, size, style and color of either the countdown text ("text") or the date
 * label ("label") of a shared AppSettings instance. Nothing is written until 确定, which stores the
 * four fields and closes with a true DialogResult; 取消 closes with false and writes nothing. The
 * preview shows the current choice with the main window's own font logic.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MelraNo.Models;

namespace MelraNo
{
    public partial class AppearanceWindow : Window
    {
        /// <summary>The stored style names, in the order of the 常规/粗体/斜体/粗斜体 items.</summary>
        private static readonly string[] StyleNames = { "Regular", "Bold", "Italic", "BoldItalic" };

        private readonly AppSettings _settings;
        private readonly bool _isLabel;

        public AppearanceWindow(AppSettings settings, string target)
        {
            InitializeComponent();
            _settings = settings;
            _isLabel = target == "label";
            Title = _isLabel ? "标签外观" : "文字外观";

            FontBox.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n).ToList();
            FontBox.SelectedItem = _isLabel ? _settings.DateLabelFontFamily : _settings.FontFamily;
            SizeBox.Text = (_isLabel ? _settings.DateLabelFontSize : _settings.FontSize).ToString();
            // An unknown style name shows as 常规, as in SettingsWindow.StyleZh.
            StyleBox.SelectedIndex = Math.Max(0, Array.IndexOf(StyleNames, _isLabel ? _settings.DateLabelFontStyle : _settings.FontStyle));
            ColorPick.SelectedColor = AppSettings.ParseColor(_isLabel ? _settings.DateLabelColorHex : _settings.TextColorHex, Colors.White);
            ColorPick.ColorChanged += _ => UpdatePreview();
            Preview.Text = _isLabel ? "标签文字" : "12:34:56";
            UpdatePreview();
        }

        /// <summary>A family that is not installed keeps the stored one.</summary>
        private string Family => FontBox.SelectedItem as string ?? (_isLabel ? _settings.DateLabelFontFamily : _settings.FontFamily);

        /// <summary>Size text that does not parse, or lies outside 1–1000, keeps the stored size.</summary>
        private double Size => double.TryParse(SizeBox.Text, out var v) && v >= 1 && v <= 1000
            ? v
            : _isLabel ? _settings.DateLabelFontSize : _settings.FontSize;

        private string StyleName => StyleNames[Math.Max(0, StyleBox.SelectedIndex)];

        private void UpdatePreview()
        {
            MainWindow.ApplyFont(Preview, Family, Size, StyleName, new SolidColorBrush(ColorPick.SelectedColor));
        }

        private void Input_Changed(object sender, RoutedEventArgs e) => UpdatePreview();

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (_isLabel)
            {
                _settings.DateLabelFontFamily = Family;
                _settings.DateLabelFontSize = Size;
                _settings.DateLabelFontStyle = StyleName;
                _settings.DateLabelColorHex = ColorPick.SelectedColor.ToString();
            }
            else
            {
                _settings.FontFamily = Family;
                _settings.FontSize = Size;
                _settings.FontStyle = StyleName;
                _settings.TextColorHex = ColorPick.SelectedColor.ToString();
            }
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
