/*
 * Builds a background brush for report sheets by stroking device outline icons into one 240-unit
 * square tile that repeats. Brush makes a faint pen from the given colour. It looks up each Cells
 * entry's outline in Icons, transforms it into its cell and adds it to a drawing group. It then
 * wraps the group in a tiling DrawingBrush. The pen and brush are frozen, so the result cannot be
 * modified.
 */
using System.Windows;
using System.Windows.Media;

namespace GallaVia.Services.Reports;

/// <summary>
/// The report sheet's wallpaper: small translucent vector tech doodles tiled
/// across the background — one frozen DrawingBrush, so the stroked icons cost
/// one tile. The strokes are drawn in the given ink colour.
/// </summary>
public static class GadgetPattern
{
    private const double Tile = 240;    // 4 x 60 px cells
    /// <summary>
    /// The 240-unit tile is shown at 320 units on the page, so every icon is enlarged by 4/3.
    /// </summary>
    private const double TileOnPage = 320;

    /// <summary>A frozen brush drawing the icon field in <paramref name="ink"/>
    /// at about 6 % opacity. Icon outlines are SVG path data parsed with
    /// <see cref="Geometry.Parse"/>.</summary>
    public static Brush Brush(System.Windows.Media.Color ink)
    {
        // Faint strokes so the doodles only texture the background: alpha 16 of 255.
        var strokeStyle = new Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(
            16, ink.R, ink.G, ink.B)), 1.3)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        strokeStyle.Freeze();
        var brushGroup = new DrawingGroup();
        // A transparent full-tile rect keeps the drawing's bounds at Tile x Tile.
        brushGroup.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
            new RectangleGeometry(new Rect(0, 0, Tile, Tile))));
        for (var row = 0; row < Cells.Length; row++)
            for (var col = 0; col < Cells[row].Length; col++)
            {
                // Each entry gives an icon name, an offset inside its 60-unit cell, a scale and a
                // tilt; offsets up to 24 plus an icon of at most 24 units keep each untilted icon
                // inside its cell.
                var (icon, dx, dy, scale, rotateDeg) = Cells[row][col];
                // Every icon name in Cells must be a key of Icons or the lookup throws; the clone
                // gives each placement its own geometry to carry its transform.
                var geometry = Geometry.Parse(Icons[icon]).Clone();
                var transform = new TransformGroup();
                // Scale, tilt about the scaled icon's centre, then move into its 60 px cell.
                transform.Children.Add(new ScaleTransform(scale, scale));
                // Outlines use a 24-unit grid, so 12 * scale is the centre after scaling; the
                // laptop at scale 1.0 turns -12 degrees about (12, 12).
                transform.Children.Add(new RotateTransform(rotateDeg, 12 * scale, 12 * scale));
                // For example, row 1, column 2 ('laptop', dx 22, dy 12) lands at (2*60+22,
                // 1*60+12) = (142, 72).
                transform.Children.Add(new TranslateTransform(col * 60 + dx, row * 60 + dy));
                geometry.Transform = transform;
                brushGroup.Children.Add(new GeometryDrawing(null, strokeStyle, geometry));
            }
        // Clipping to the tile cuts off any tilted stroke that reaches past the tile edge.
        brushGroup.ClipGeometry = new RectangleGeometry(new Rect(0, 0, Tile, Tile));
        // Viewbox takes exactly the 240-unit tile, and Viewport places each repeat at 320 by 320
        // from the origin, with Fill scaling one onto the other.
        var brush = new DrawingBrush(brushGroup)
        {
            TileMode = TileMode.Tile,
            Viewbox = new Rect(0, 0, Tile, Tile), ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, TileOnPage, TileOnPage), ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill,
        };
        brush.Freeze();
        return brush;
    }

    // Icon outlines as SVG path data on a 24 x 24 grid.
    private static readonly Dictionary<string, string> Icons = new()
    {
        ["laptop"]  = "M5.5,4 H18.5 A1.5,1.5 0 0 1 20,5.5 V13.5 A1.5,1.5 0 0 1 18.5,15 H5.5 "
                    + "A1.5,1.5 0 0 1 4,13.5 V5.5 A1.5,1.5 0 0 1 5.5,4 Z M2 18.5h20l-1.2 1.5H3.2z",
        ["desktop"] = "M4,3 H20 A1.5,1.5 0 0 1 21.5,4.5 V14.5 A1.5,1.5 0 0 1 20,16 H4 A1.5,1.5 0 0 1 2.5,14.5 V4.5 "
                    + "A1.5,1.5 0 0 1 4,3 Z M12 16v4M8.5 20.5h7",
        ["headset"] = "M4.5 14v-2.5a7.5 7.5 0 0 1 15 0V14 M4.8,13.5 H5.2 A1.8,1.8 0 0 1 7,15.3 V18.2 "
                    + "A1.8,1.8 0 0 1 5.2,20 H4.8 A1.8,1.8 0 0 1 3,18.2 V15.3 A1.8,1.8 0 0 1 4.8,13.5 Z "
                    + "M18.8,13.5 H19.2 A1.8,1.8 0 0 1 21,15.3 V18.2 A1.8,1.8 0 0 1 19.2,20 H18.8 "
                    + "A1.8,1.8 0 0 1 17,18.2 V15.3 A1.8,1.8 0 0 1 18.8,13.5 Z M5 20c0 1.5 2 2 5 2",
        ["macbook"] = "M5.5,4 H18.5 A1,1 0 0 1 19.5,5 V14.5 A1,1 0 0 1 18.5,15.5 H5.5 A1,1 0 0 1 4.5,14.5 V5 "
                    + "A1,1 0 0 1 5.5,4 Z M10.5 4.2h3v.9h-3zM1.5 17.5h21c0 1-.7 1.8-1.7 1.8H3.2c-1 0-1.7-.8-1.7-1.8z"
                    + "M10 17.5c0 .5.4.8.9.8h2.2c.5 0 .9-.3.9-.8",
        ["phone"]   = "M9,2 H15 A2.5,2.5 0 0 1 17.5,4.5 V19.5 A2.5,2.5 0 0 1 15,22 H9 A2.5,2.5 0 0 1 6.5,19.5 "
                    + "V4.5 A2.5,2.5 0 0 1 9,2 Z M10.5 4.5h3M10.5 19.5h3",
        ["charger"] = "M9,7.5 H15 A2,2 0 0 1 17,9.5 V14 A2,2 0 0 1 15,16 H9 A2,2 0 0 1 7,14 V9.5 A2,2 0 0 1 9,7.5 Z "
                    + "M10 7.5V3.5M14 7.5V3.5M12 16v2.5a2.5 2.5 0 0 0 2.5 2.5H20M11 11l1.5-1.5v2.5l1.5-1.5",
    };

    // Icon field: 4 x 4 cells of 60 px — icon, offset inside the cell, scale and tilt in degrees.
    private static readonly (string Icon, double Dx, double Dy, double Scale, double RotateDeg)[][] Cells =
    {
        new (string, double, double, double, double)[]
        {
            ("laptop", 8, 10, 1.0, -12), ("phone", 20, 4, 0.85, 10),
            ("headset", 12, 16, 0.9, -6), ("charger", 22, 8, 0.8, 16),
        },
        new (string, double, double, double, double)[]
        {
            ("desktop", 20, 14, 0.95, 6), ("macbook", 6, 22, 1.0, -8),
            ("laptop", 22, 12, 0.9, 12), ("phone", 10, 24, 0.85, -14),
        },
        new (string, double, double, double, double)[]
        {
            ("charger", 14, 6, 0.8, -20), ("headset", 24, 14, 0.9, 8),
            ("desktop", 6, 20, 0.95, -4), ("macbook", 18, 6, 1.0, 10),
        },
        new (string, double, double, double, double)[]
        {
            ("phone", 24, 18, 0.85, 14), ("desktop", 10, 8, 0.95, -10),
            ("charger", 20, 24, 0.8, 18), ("headset", 8, 12, 0.9, -8),
        },
    };
}
