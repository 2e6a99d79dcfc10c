using System;
using System.Drawing;

namespace Ponte
{
// Source-content layout is approximated from the selected capture region and its
// intersecting monitor work area, then clamped so it cannot cover the taskbar.
public static class PortraitLayout
{
    // A selected region can intersect two monitors. Prefer the intersection
    // with the work area when it is large enough; otherwise use the region.
    public static Rectangle ContentArea(Rectangle region,Rectangle work,Rectangle taskbar)
    {
        Rectangle content=Rectangle.Intersect(region,work);
        // The intersection is only kept when both sides exceed 100 pixels. A thin sliver on the
        // work area falls back to the full region.
        if(content.Width>100&&content.Height>100)
            return WithoutTaskbar(content,taskbar);
        return WithoutTaskbar(region,taskbar);
    }

    // Remove the exact taskbar band from the target rectangle. This intentionally
    // requires either full width or full height, so a taskbar crossing a bordered
    // window remains a no-op.
    public static Rectangle WithoutTaskbar(Rectangle region,Rectangle taskbar)
    {
        Rectangle overlap=Rectangle.Intersect(region,taskbar);
        // A taskbar that does not touch the region leaves the region unchanged.
        if(overlap.IsEmpty||overlap.Width<=0||overlap.Height<=0)return region;
        if(overlap.Width==region.Width&&overlap.Height<region.Height)
        {
            // A taskbar spanning the full width at the bottom edge is trimmed off. For example,
            // region 0,0,1920x1080 and taskbar 0,1040,1920x40 give 0,0,1920x1040.
            if(overlap.Bottom==region.Bottom)return Rectangle.FromLTRB(region.Left,region.Top,region.Right,overlap.Top);
            if(overlap.Top==region.Top)return Rectangle.FromLTRB(region.Left,overlap.Bottom,region.Right,region.Bottom);
        }
        if(overlap.Height==region.Height&&overlap.Width<region.Width)
        {
            if(overlap.Right==region.Right)return Rectangle.FromLTRB(region.Left,region.Top,overlap.Left,region.Bottom);
            if(overlap.Left==region.Left)return Rectangle.FromLTRB(overlap.Right,region.Top,region.Right,region.Bottom);
        }
        return region;
    }

    // Centered in work, never taller than work by rounding.
    public static Rectangle Window(Rectangle work,double aspect,int minimumWidth)
    {
        // The height comes from the width and aspect, capped at the work height and at least 1.
        // For example, 1920x1040 at 0.5625 gives min(1040, 3413) = 1040.
        int height=Math.Max(1,Math.Min(work.Height,(int)Math.Round(work.Width/aspect)));
        // Continuing that example, the width is round(1040*0.5625) = 585, raised to minimumWidth
        // and capped at the work width.
        int width=Math.Min(work.Width,Math.Max(minimumWidth,(int)Math.Round(height*aspect)));
        // The window is centered horizontally and aligned to the top of the work area.
        return new Rectangle(work.Left+(work.Width-width)/2,work.Top,width,height);
    }
}

public sealed class RemoteFrame
{
    public byte[] Bytes;
    public string View;
    public string TaskbarMode;
}
public sealed class StaleViewException:Exception{}

}
