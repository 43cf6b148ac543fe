/*
 * Sizes and places the launcher's windows for the screen they open on. ComputeAdaptiveScale picks
 * the factor at which a window designed at a logical size is shown in a working area: it starts
 * from the DPI factor, grows on working areas larger than the 1920x1032 reference, and shrinks
 * when the window would not fit with a margin to spare. CenteredIn places a box over its owner
 * and keeps it on the working area.
 */
using System;
using System.Drawing;

internal static class DpiHelper
{
    /// <summary>
    /// The working area at which the area-based factor is 1: a 1920x1080 screen less a taskbar.
    /// </summary>
    private const float ReferenceWidth = 1920f;
    private const float ReferenceHeight = 1032f;

    /// <summary>
    /// The largest share of the working area's width or height a scaled window may take, so a
    /// window never runs edge to edge: 560 pixels of height give a 568-high dialog 0.92 × 560 / 568
    /// ≈ 0.907 rather than the 0.986 that would only just fit.
    /// </summary>
    private const float FitMargin = 0.92f;

    /// <summary>
    /// Returns the scale for a window of logicalWidth x logicalHeight in workingArea (physical
    /// pixels) at the DPI factor dpiScale. The larger of the DPI factor and the area factor
    /// (the working area against the reference, the smaller of width and height ratios) is taken,
    /// then capped so the scaled window takes at most FitMargin of either side of the area. For
    /// 460x568 at DPI 1 that gives 1.0 on 1920x1032, 1.33 on 2560x1392 and 2.0 on 3840x2112. A DPI
    /// factor that is not positive counts as 1; an empty size or area leaves the DPI factor as it is.
    /// </summary>
    internal static float ComputeAdaptiveScale(int logicalWidth, int logicalHeight, Rectangle workingArea, float dpiScale)
    {
        float dpi = dpiScale > 0f && !float.IsInfinity(dpiScale) ? dpiScale : 1f;
        if (logicalWidth <= 0 || logicalHeight <= 0 || workingArea.Width <= 0 || workingArea.Height <= 0)
            return dpi;
        float areaScale = Math.Min(workingArea.Width / ReferenceWidth, workingArea.Height / ReferenceHeight);
        float scale = Math.Max(dpi, areaScale);
        float fit = Math.Min(workingArea.Width * FitMargin / logicalWidth, workingArea.Height * FitMargin / logicalHeight);
        return Math.Min(scale, fit);
    }

    /// <summary>
    /// Returns the top-left corner that centres a box of size on owner, moved as little as needed
    /// to keep the whole box inside workingArea. A box larger than the area is pinned to the area's
    /// left or top edge.
    /// </summary>
    internal static Point CenteredIn(Size size, Rectangle owner, Rectangle workingArea)
    {
        int x = owner.Left + (owner.Width - size.Width) / 2;
        int y = owner.Top + (owner.Height - size.Height) / 2;
        x = Math.Max(workingArea.Left, Math.Min(x, workingArea.Right - size.Width));
        y = Math.Max(workingArea.Top, Math.Min(y, workingArea.Bottom - size.Height));
        return new Point(x, y);
    }
}
