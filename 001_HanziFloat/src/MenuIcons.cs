/*
 * Outline menu icons are kept as vector paths on a 24-unit grid and turned into GDI+ bitmaps on
 * request. The paths are parsed once, when the class is first used. ToBitmap scales a path to the
 * requested pixel size and strokes it with a rounded pen, optionally filling it too. It renders
 * the result in WPF, encodes it as PNG and decodes that into a System.Drawing bitmap. Any failure
 * on that path yields null rather than an exception.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HanziFloat;

/// <summary>
/// Line-style (outline) menu icons drawn with WPF vector geometry on a
/// 24x24 grid and rendered to 96-DPI bitmaps (round joins, round caps).
/// </summary>
public static class MenuIcons
{
    /// <summary>
    /// Hex colour strings rather than Color values, because ToBitmap takes its colour as a string
    /// and parses it with ColorConverter; ColorAccent is that parameter's default.
    /// </summary>
    public const string ColorAccent = "#89B4FA";
    public const string ColorVoice  = "#A6E3A1";
    public const string ColorDanger = "#F38BA8";
    public const string ColorMuted  = "#CDD6F4";

    // ---- geometry (24x24 grid) --------------------------------------------

    public static readonly Geometry ShowHide   = Geometry.Parse("M2.5 12 C5.5 6.5 18.5 6.5 21.5 12 C18.5 17.5 5.5 17.5 2.5 12 Z M14.8 12 A2.8 2.8 0 1 1 9.2 12 A2.8 2.8 0 1 1 14.8 12");
    public static readonly Geometry Pause      = Geometry.Parse("M9.5 5.5 L9.5 18.5 M14.5 5.5 L14.5 18.5");
    public static readonly Geometry Play       = Geometry.Parse("M8.5 5.5 L18 12 L8.5 18.5 Z");
    public static readonly Geometry PinToTop   = Geometry.Parse("M4.5 5 L19.5 5 M12 20 L12 9.5 M8.5 13 L12 9.5 L15.5 13");
    public static readonly Geometry Speaker    = Geometry.Parse("M4.5 9.5 L8.5 9.5 L13 5.5 L13 18.5 L8.5 14.5 L4.5 14.5 Z M16.5 9 A4.2 4.2 0 0 1 16.5 15");
    public static readonly Geometry Mic        = Geometry.Parse("M12 4.5 A2.8 2.8 0 0 1 14.8 7.3 L14.8 11.5 A2.8 2.8 0 0 1 9.2 11.5 L9.2 7.3 A2.8 2.8 0 0 1 12 4.5 Z M6.5 11.5 A5.5 5.5 0 0 0 17.5 11.5 M12 17 L12 20.5 M9.5 20.5 L14.5 20.5");
    public static readonly Geometry Mini       = Geometry.Parse("M9.5 4 L9.5 9.5 L4 9.5 M14.5 4 L14.5 9.5 L20 9.5 M9.5 20 L9.5 14.5 L4 14.5 M14.5 20 L14.5 14.5 L20 14.5");
    public static readonly Geometry Category   = Geometry.Parse("M4.5 4.5 L10 4.5 L10 10 L4.5 10 Z M14 4.5 L19.5 4.5 L19.5 10 L14 10 Z M4.5 14 L10 14 L10 19.5 L4.5 19.5 Z M14 14 L19.5 14 L19.5 19.5 L14 19.5 Z");
    public static readonly Geometry Shuffle    = Geometry.Parse("M4 7.5 L8.5 7.5 L15.5 16.5 L20 16.5 M4 16.5 L8.5 16.5 L10.5 14 M15.5 7.5 L20 7.5 M17.5 5 L20 7.5 L17.5 10 M17.5 14 L20 16.5 L17.5 19");
    public static readonly Geometry License    = Geometry.Parse("M12.1 8.5 A3.6 3.6 0 1 1 4.9 8.5 A3.6 3.6 0 1 1 12.1 8.5 M12.1 8.5 L19.5 15.9 M17.6 13.9 L15.5 16.0 M19.3 15.7 L17.2 17.8");
    /// <summary>
    /// The 0.01-long segments are drawn with round caps, so each becomes a dot about one pen width
    /// across.
    /// </summary>
    public static readonly Geometry Feedback   = Geometry.Parse("M4.5 5.5 L19.5 5.5 L19.5 15 L10.5 15 L6.5 19 L6.5 15 L4.5 15 Z M9 10.2 L9.01 10.2 M12 10.2 L12.01 10.2 M15 10.2 L15.01 10.2");
    public static readonly Geometry Help       = Geometry.Parse("M12 3.5 A8.5 8.5 0 1 1 11.99 3.5 Z M9.6 9.6 A2.5 2.5 0 1 1 12.5 12.1 L12 12.1 L12 15 M12 17.6 L12.01 17.6");
    public static readonly Geometry Settings   = Geometry.Parse("M4.5 7.5 L19.5 7.5 M4.5 12 L19.5 12 M4.5 16.5 L19.5 16.5 M11 5.5 A2 2 0 1 1 11 9.5 A2 2 0 1 1 11 5.5 Z M15 10 A2 2 0 1 1 15 14 A2 2 0 1 1 15 10 Z M7.5 14.5 A2 2 0 1 1 7.5 18.5 A2 2 0 1 1 7.5 14.5 Z");
    public static readonly Geometry Exit       = Geometry.Parse("M13 4 L5 4 L5 20 L13 20 M15.5 8 L19.5 12 L15.5 16 M11 12 L19.5 12");
    public static readonly Geometry Check      = Geometry.Parse("M4 9 L8 13 L16 4");
    /// <summary>Small right-pointing triangle used as a submenu arrow.</summary>
    public static readonly Geometry SubMenuArrow = Geometry.Parse("M0 0 L5 4 L0 8 Z");

    /// <summary>Renders the geometry (24x24 grid) into a square bitmap of the
    /// given size at 96 DPI; returns null if rendering fails.</summary>
    public static System.Drawing.Image? ToBitmap(Geometry geometry, int size = 20, string colorHex = ColorAccent, double thickness = 1.9, bool fill = false)
    {
        // Bad colour strings and rendering errors both land in the catch below, so callers must
        // handle a null image.
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(colorHex);
            var brush = new SolidColorBrush(color);
            // Freezing makes the brush and pen immutable, which lets WPF render them without
            // tracking changes.
            brush.Freeze();

            var pen = new Pen(brush, thickness) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            pen.Freeze();

            // The transform scales the pen as well as the path. For size 20 the scale is 20/24 ≈
            // 0.833, so the default 1.9 stroke comes out about 1.58 px wide. SubMenuArrow spans
            // only 5 by 8 units, so it fills a small top-left part of the bitmap.
            double scale = size / 24.0;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(scale, scale));
                // With fill false only the outline is stroked. With fill true, closed figures such
                // as Play are also filled in the same colour.
                dc.DrawGeometry(fill ? brush : null, pen, geometry);
                dc.Pop();
            }

            // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly size by
            // size pixels.
            var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            // A PNG round-trip converts the WPF bitmap to GDI+ while keeping the alpha channel, so
            // the background stays transparent.
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using var ms = new System.IO.MemoryStream();
            enc.Save(ms);
            // The stream must be rewound after saving, or the Bitmap constructor would start
            // reading at the end of the data.
            ms.Position = 0;
            // A Bitmap read from a stream needs that stream for its whole life, so the image
            // returned is a copy that does not outlive ms's disposal.
            using var decoded = new System.Drawing.Bitmap(ms);
            return new System.Drawing.Bitmap(decoded);
        }
        catch (System.Exception)
        {
            return null;
        }
    }
}
