/*
 * Color selector: a button showing the current color opens a popup with preset swatches and a hex
 * text box. SelectedColor is a dependency property. Any change to it, from a swatch, the text box
 * or a binding, runs OnColorChanged, which refreshes the button and text and raises ColorChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelraNo.Models;

namespace MelraNo.Controls
{
    public partial class ColorPicker : UserControl
    {
        private static readonly string[] Presets = new[]
        {
            "#FFFFFFFF","#FFDDDDDD","#FF888888","#FF000000","#FFFF0000","#FFFF4500","#FFFFA500","#FFFFFF00","#FF00FF00","#FF00C853","#FF00BFFF","#FF1E90FF","#FF0000FF","#FF7B68EE","#FFC71585","#FFFF69B4","#FF8B4513","#FF808080"
        };

        public event Action<Color>? ColorChanged;

        public ColorPicker()
        {
            InitializeComponent();
            // Each swatch's brush comes from ParseColor, and its click reads the color back from
            // that same brush.
            foreach (var c in Presets)
            {
                var sw = new Button
                {
                    Width = 24, Height = 24, Margin = new Thickness(3),
                    Background = new SolidColorBrush(AppSettings.ParseColor(c, Colors.White)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(90,90,90)), BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand, ToolTip = c
                };
                sw.Click += (_, _) => { SelectedColor = ((SolidColorBrush)sw.Background).Color; Popup.IsOpen = false; };
                Swatches.Children.Add(sw);
            }
            // Needed because the property-changed callback does not run for the default white
            // value.
            UpdateUi();
        }

        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(ColorPicker),
                new FrameworkPropertyMetadata(Colors.White, OnColorChanged));

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        private void UpdateUi()
        {
            if (Btn == null) return;
            Btn.Background = new SolidColorBrush(SelectedColor);
            // The text is left untouched while the user is typing in it, so partial input is not
            // overwritten.
            if (HexBox != null && !HexBox.IsKeyboardFocusWithin)
                HexBox.Text = SelectedColor.ToString();
        }

        private void Btn_Click(object sender, RoutedEventArgs e) { Popup.IsOpen = true; }

        private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignoring changes made without keyboard focus skips text set by UpdateUi, so the two
            // do not feed each other; text that does not parse yet is dropped by the empty catch.
            if (HexBox == null || !HexBox.IsKeyboardFocusWithin) return;
            try
            {
                var c = (Color)ColorConverter.ConvertFromString(HexBox.Text.Trim());
                Btn.Background = new SolidColorBrush(c);
                SelectedColor = c; // 立即生效
            }
            catch { }
        }

        private static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cp = (ColorPicker)d;
            cp.UpdateUi();
            // WPF calls this only when the value actually differs, so picking the current color
            // again raises no ColorChanged.
            cp.ColorChanged?.Invoke(cp.SelectedColor);
        }
    }
}
