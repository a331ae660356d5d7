/*
 * Sizes the main and correction windows from the desktop work area, which excludes the taskbar, by
 * scaling base sizes to that area and clamping the factor.
 */
using System;
using System.Windows;

namespace EvvoDex.Utils
{
    public static class AdaptiveLayoutHelper
    {
        private const double MainWindowBaseWidth = 580d;
        private const double MainWindowBaseHeight = 900d;

        public static bool IsPortrait
        {
            get
            {
                // A square work area counts as landscape.
                Rect area = SystemParameters.WorkArea;
                return area.Height > area.Width;
            }
        }

        public static double ScreenWidth => SystemParameters.WorkArea.Width;

        public static double ScreenHeight => SystemParameters.WorkArea.Height;

        public static double GetMainWindowScale()
        {
            double width = ScreenWidth;
            double height = ScreenHeight;
            double scale;
            if (IsPortrait)
            {
                // Portrait leaves more vertical margin, 85% of the height instead of 92%.
                scale = Math.Min(width * 0.92 / MainWindowBaseWidth, height * 0.85 / MainWindowBaseHeight);
            }
            else
            {
                // Example, 1920×1040: width gives 1766.4/580 ≈ 3.05 and height 956.8/900 ≈ 1.06,
                // so 1.06 wins and the window is about 617 wide.
                scale = Math.Min(width * 0.92 / MainWindowBaseWidth, height * 0.92 / MainWindowBaseHeight);
            }
            return Math.Clamp(scale, 0.6, 1.6);
        }

        public static double GetMainWindowWidth()
        {
            double scale = GetMainWindowScale();
            // Also capped at 95% of the work-area width, which matters when the 0.6 minimum scale
            // would overflow a small screen.
            return Math.Min(MainWindowBaseWidth * scale, ScreenWidth * 0.95);
        }

        public static double GetMainWindowMaxHeight()
        {
            return ScreenHeight * 0.95;
        }

        public static double GetCorrectionWindowScale()
        {
            double width = ScreenWidth;
            double height = ScreenHeight;
            double scale;
            if (IsPortrait)
            {
                // In portrait only width counts, against a 700-unit reference: 1080 wide gives
                // 1.48, which is clamped to 1.3.
                scale = width * 0.96 / 700d;
            }
            else
            {
                scale = Math.Min(width * 0.96 / 1920d, height * 0.96 / 1080d);
            }
            return Math.Clamp(scale, 0.65, 1.3);
        }
    }
}
