/*
 * Lets a borderless WPF window be resized by dragging its edges while its controls stay usable.
 * Enable hooks the window's message procedure once the native handle exists. The hook answers only
 * non-client hit-test messages, and only while WindowStyle is None. It reports client area over
 * interactive controls and an edge or corner code within Margin units of the border; everything
 * else goes to default handling.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace MelraNo.Native
{
    /// <summary>为无边框窗口提供边缘拖拽调整大小能力（保留按钮可点击）。</summary>
    public static class WindowChromeHelper
    {
        private const int WM_NCHITTEST = 0x0084;
        private const int HTCLIENT = 1;
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;
        private const int Margin = 7; // 边缘可拖拽宽度

        public static void Enable(Window window)
        {
            // The native handle exists only from SourceInitialized on, so Enable has to be called
            // before the window is shown or the hook is never added.
            window.SourceInitialized += (_, __) =>
            {
                var src = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                src?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                    WndProc(window, msg, lParam, ref handled));
            };
        }

        private static IntPtr WndProc(Window window, int msg, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_NCHITTEST || window.WindowStyle != WindowStyle.None) return IntPtr.Zero;

            // The low and high words of lParam carry screen X and Y; casting to short keeps
            // negative coordinates on monitors left of or above the primary one.
            int x = (short)(lParam.ToInt64() & 0xFFFF);
            int y = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
            var pt = window.PointFromScreen(new Point(x, y));

            // 按钮/文本区域优先：若命中到交互控件就正常处理客户区，否则点击/拖拽出错
            var hit = VisualTreeHelper.HitTest(window, pt);
            var visual = hit?.VisualHit as Visual;
            if (visual != null && IsInteractive(visual))
            {
                handled = true;
                return new IntPtr(HTCLIENT);
            }

            var w = window.ActualWidth;
            var h = window.ActualHeight;
            bool left = pt.X <= Margin, right = pt.X >= w - Margin, top = pt.Y <= Margin, bottom = pt.Y >= h - Margin;
            int ht = HTCLIENT;
            // Corners are tested before edges. Example: with width 560 the point (555, 2) is both
            // right (555 ≥ 553) and top, so it gives HTTOPRIGHT.
            if (top && left) ht = HTTOPLEFT; else if (top && right) ht = HTTOPRIGHT; else if (bottom && left) ht = HTBOTTOMLEFT; else if (bottom && right) ht = HTBOTTOMRIGHT;
            else if (top) ht = HTTOP; else if (bottom) ht = HTBOTTOM; else if (left) ht = HTLEFT; else if (right) ht = HTRIGHT;

            // Returning zero with handled left false passes the message on to the window's default
            // processing.
            if (ht == HTCLIENT) return IntPtr.Zero;
            handled = true;
            return new IntPtr(ht);
        }

        private static bool IsInteractive(DependencyObject d)
        {
            while (d != null)
            {
                // Walking up the parents means text or borders inside a button's template count as
                // the button itself.
                if (d is System.Windows.Controls.Primitives.ButtonBase
                    || d is System.Windows.Controls.Primitives.TextBoxBase
                    || d is System.Windows.Controls.ComboBox
                    || d is System.Windows.Controls.CheckBox
                    || d is System.Windows.Controls.DatePicker
                    || d is System.Windows.Controls.Slider
                    || d is System.Windows.Controls.ListBox
                    || d is System.Windows.Controls.TabControl)
                    return true;
                d = VisualTreeHelper.GetParent(d);
            }
            return false;
        }
    }
}
