/*
 * Scales windows to the screen work area from a design resolution. ApplyDesignSize must run first:
 * it fits the design size into the work area while keeping its aspect ratio, multiplies the result
 * by the configured scale, and stores that factor and the design aspect ratio in static fields.
 * ApplyWindowSize then multiplies a window's size by the factor, shrinks it along the design
 * aspect ratio to fit the work area, and centres it.
 */
using System;
using System.Windows;
using SolreLia.Scripts.Config;

namespace SolreLia.Scripts.UI;

/// <summary>
/// 窗口尺寸缩放辅助类：依据设计分辨率计算缩放系数，并应用到主窗口与弹窗上，避免强制缩放破坏等比例。
/// </summary>
internal static class WindowSizingHelper
{
    /// <summary>
    /// Stays 0 until ApplyDesignSize runs, so sizing a window before then gives it zero width and
    /// height.
    /// </summary>
    private static double _sFinalScale;
    private static double _sDesignAspectRatio;

    /// <summary>
    /// 使用配置中的设计分辨率与缩放系数计算最终缩放比例。
    /// </summary>
    public static void ApplyDesignSize()
    {
        var uiConfig = ConfigManager.UIConfig;
        ApplyDesignSize(uiConfig.DesignWidth, uiConfig.DesignHeight, uiConfig.UIScale);
    }

    /// <summary>
    /// 根据指定设计分辨率与缩放系数计算最终缩放比例。
    /// </summary>
    /// <param name="designWidth">设计宽度。</param>
    /// <param name="designHeight">设计高度。</param>
    /// <param name="scale">缩放系数。</param>
    public static void ApplyDesignSize(double designWidth, double designHeight, double scale)
    {
        if (designWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(designWidth));
        }

        if (designHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(designHeight));
        }

        if (scale <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(scale));
        }

        Rect workArea = SystemParameters.WorkArea;
        double workAreaWidth = workArea.Width;
        double workAreaHeight = workArea.Height;

        _sDesignAspectRatio = designWidth / designHeight;
        double screenAspectRatio = workAreaWidth / workAreaHeight;

        double baseScale;
        // Example: a 1920x1040 work area (ratio 1.85) with a 1280x720 design (ratio 1.78) takes
        // the height branch, 1040/720 ≈ 1.444; with a scale of 0.8 the final factor is about
        // 1.156.
        if (screenAspectRatio > _sDesignAspectRatio)
        {
            // 屏幕比设计稿宽，按高度充满，两侧留白
            baseScale = workAreaHeight / designHeight;
        }
        else
        {
            // 屏幕比设计稿窄，按宽度充满，上下留白
            baseScale = workAreaWidth / designWidth;
        }

        // 合并配置的缩放系数
        _sFinalScale = baseScale * scale;
    }

    /// <summary>
    /// 将等比例缩放应用到主窗口，并确保不超出工作区。
    /// </summary>
    /// <param name="window">目标窗口。</param>
    public static void ApplyWindowSize(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        ApplyWindowSize(window, window.Width, window.Height);
    }

    /// <summary>
    /// 指定期望宽高，按最终缩放比例计算并应用到窗口，同时确保不超出工作区。
    /// </summary>
    /// <param name="window">目标窗口。</param>
    /// <param name="desiredWidth">期望宽度。</param>
    /// <param name="desiredHeight">期望高度。</param>
    public static void ApplyWindowSize(Window window, double desiredWidth, double desiredHeight)
    {
        ArgumentNullException.ThrowIfNull(window);

        double targetWidth = desiredWidth * _sFinalScale;
        double targetHeight = desiredHeight * _sFinalScale;

        // 应用工作区上限约束
        Rect workArea = SystemParameters.WorkArea;
        double workAreaWidth = workArea.Width;
        double workAreaHeight = workArea.Height;

        // Clamping follows the design aspect ratio, not the desired size's own ratio. Example with
        // 16:9 on 1920x1040: 2000x1125 becomes 1920x1080, which is still too tall, so it becomes
        // 1040 high and about 1849 wide.
        if (targetWidth > workAreaWidth)
        {
            targetWidth = workAreaWidth;
            targetHeight = targetWidth / _sDesignAspectRatio;
        }

        if (targetHeight > workAreaHeight)
        {
            targetHeight = workAreaHeight;
            targetWidth = targetHeight * _sDesignAspectRatio;
        }

        window.Width = targetWidth;
        window.Height = targetHeight;
        // Centred in the work area and offset by its Left and Top, which handles a work area that
        // does not start at 0.
        window.Left = (workAreaWidth - targetWidth) / 2 + workArea.Left;
        window.Top = (workAreaHeight - targetHeight) / 2 + workArea.Top;
    }
}
