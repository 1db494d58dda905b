/*
 * Sizes and centers windows relative to the screen's work area. ApplyDesignSize sets a shared
 * scale factor and aspect ratio from a design resolution. ApplyWindowSize multiplies a window's
 * desired size by that factor, clamps it to the work area and centers it. If ApplyWindowSize runs
 * first, it uses the initial factor of 0.75 and an aspect ratio of 0.75.
 */
using System;
using System.Windows;

namespace Updater.Scripts.UI
{
    /// <summary>
    /// 统一窗口尺寸计算：基于工作区按设计比例缩放，并支持各窗口的额外调整系数。
    /// </summary>
    internal static class WindowSizingHelper
    {
        private static readonly double SScale = 0.75;
        private static double _sFinalScale = SScale;
        private static double _sDesignAspectRatio = SScale;

        public static void ApplyDesignSize(double designWidth, double designHeight)
        {
            ApplyDesignSize(designWidth, designHeight, SScale);
        }

        public static void ApplyDesignSize(double designWidth, double designHeight, double scale)
        {
            if (designWidth <= 0)
                throw new ArgumentOutOfRangeException(nameof(designWidth));
            if (designHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(designHeight));
            if (scale <= 0)
                throw new ArgumentOutOfRangeException(nameof(scale));

            var workArea = SystemParameters.WorkArea;
            var workWidth = workArea.Width;
            var workHeight = workArea.Height;

            _sDesignAspectRatio = designWidth / designHeight;

            var screenAspectRatio = workWidth / workHeight;

            // The tighter dimension decides. Example: a 1920x1040 work area has ratio 1.846, above
            // a 1600x900 design's 1.778, so the scale is 1040 / 900 * 0.75 ≈ 0.867. A 1600x900
            // window then becomes about 1387x780, about 267 from the work area's left edge.
            if (screenAspectRatio > _sDesignAspectRatio)
            {
                _sFinalScale = workHeight / designHeight * scale;
            }
            else
            {
                _sFinalScale = workWidth / designWidth * scale;
            }
        }

        public static void ApplyWindowSize(Window window, double desiredWidth, double desiredHeight)
        {
            ArgumentNullException.ThrowIfNull(window);

            var width = desiredWidth * _sFinalScale;
            var height = desiredHeight * _sFinalScale;

            var workArea = SystemParameters.WorkArea;
            var maxWidth = workArea.Width;
            var maxHeight = workArea.Height;

            // Clamping rebuilds the other side from the design aspect ratio, not from the desired
            // width and height. The height check runs after the width one.
            if (width > maxWidth)
            {
                width = maxWidth;
                height = width / _sDesignAspectRatio;
            }

            if (height > maxHeight)
            {
                height = maxHeight;
                width = height * _sDesignAspectRatio;
            }

            window.Width = width;
            window.Height = height;

            // 用 WorkArea 自身的 Left/Top 偏移修正,
            // 否则在副屏(左侧/上方有屏)上窗口会被传送到主屏,看起来像位置变了。
            window.Left = (maxWidth - width) / 2 + workArea.Left;
            window.Top = (maxHeight - height) / 2 + workArea.Top;
        }
    }
}
