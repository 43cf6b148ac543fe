using System;
using System.Drawing;
internal static class DpiHelper
{
    internal static float ComputeAdaptiveScale(int logicalWidth, int logicalHeight, Rectangle workingArea, float dpiScale) { throw new NotImplementedException(); }
    internal static Point CenteredIn(Size size, Rectangle owner, Rectangle workingArea) { throw new NotImplementedException(); }
}
