using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GallaVia.Localization;
using GallaVia.ViewModels;

namespace GallaVia.Services.Reports;

/// <summary>
/// Composes the device report as a WPF layout and paginates it in code, so no page can
/// clip or orphan content. Each block is built, MEASURED, and moved to the next page only
/// when it genuinely does not fit.
///
/// Every page is rendered as an image and handed to [PdfImageWriter], so the preview the
/// user sees and the PDF are pixel-for-pixel the same document.
/// </summary>
public static class ReportPdfComposer
{
    // ----- ISO 216 A4 at 96 dpi. px = mm / 25.4 * 96. ---------------------------------
    public const double PageWidth = 793.7;   // 210 mm
    public const double PageHeight = 1122.5; // 297 mm

    /// <summary>Printer margin, identical on all four sides.</summary>
    private const double Margin = 45.0;      // 12 mm

    /// <summary>Printable width = page minus both margins.</summary>
    private const double ContentWidth = PageWidth - 2 * Margin;

    /// <summary>Height of the band reserved for the footer.</summary>
    private const double FooterHeight = 46.0;

    /// <summary>The lowest a page's column may reach.</summary>
    private const double ContentBottom = 1062.5;

    /// <summary>Vertical gap between two blocks.</summary>
    private const double BlockGap = 18.0;

    /// <summary>Render scale: 2 gives 192 dpi output.</summary>
    private const double RenderScale = 2.0;

    /// <summary>Prefix of the <see cref="FrameworkElement.Tag"/> string carried by every
    /// element that becomes a clickable link (<see cref="PdfLink"/>).</summary>
    private const string LinkTagPrefix = "link:";

    private static T Frozen<T>(T freezable)
        where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    // ----- App palette -----------------------------------------------------------------

    private static readonly Color PaperColor = Color.FromRgb(255, 250, 240);
    private static readonly Color InkColor = Color.FromRgb(28, 27, 31);

    // Frozen: the same brushes are shared by every text block and card render.
    private static readonly Brush Paper = Frozen(new SolidColorBrush(PaperColor));
    private static readonly Brush Ink = Frozen(new SolidColorBrush(InkColor));
    private static readonly Brush Dim = Frozen(new SolidColorBrush(Color.FromArgb(170, 28, 27, 31)));
    private static readonly Brush Red = Frozen(new SolidColorBrush(Color.FromRgb(214, 24, 73)));
    private static readonly Brush Cyan = Frozen(new SolidColorBrush(Color.FromRgb(0, 168, 188)));
    private static readonly Brush Yellow = Frozen(new SolidColorBrush(Color.FromRgb(242, 213, 0)));
    private static readonly Brush Grey = Frozen(new SolidColorBrush(Color.FromRgb(216, 211, 200)));
    private static readonly Brush Zebra = Frozen(new SolidColorBrush(Color.FromRgb(251, 244, 230)));

    private static readonly Brush CardFill = Brushes.White;

    // ---------------------------------------------------------------------------------

    private static FontFamily Font =>
        Application.Current?.TryFindResource("AppFontFamily") as FontFamily ?? new FontFamily("Segoe UI");

    private static FlowDirection Direction => Loc.Instance.FlowDirection;

    // ===== Entry point ============================================================== //

    /// <summary>Lays the report out, one element per printed page.</summary>
    public static IReadOnlyList<ComposedPage> Compose(DeviceReportData data)
    {
        List<List<FrameworkElement>> pages = Paginate(BuildBlocks(data));
        var composed = new List<ComposedPage>();

        for (int i = 0; i < pages.Count; i++)
        {
            composed.Add(Render(pages[i], i + 1, pages.Count, data));
        }

        return composed;
    }

    /// <summary>
    /// Writes the report as PDF. Every page is the rendered image [Compose] produced,
    /// and the link areas measured from the live layout ride along.
    /// </summary>
    public static void WritePdf(DeviceReportData data, Stream output)
    {
        PdfImageWriter.Write(output,
            Compose(data).Select(page => page.Pdf).ToList(),
            Loc.T("Pdf.Title"));
    }

    // ===== Content ================================================================== //

    /// <summary>Everything the report contains, in reading order.</summary>
    private static List<Block> BuildBlocks(DeviceReportData d)
    {
        GallaVia.Models.FinalBenchmarkReport r = d.Report;

        var blocks = new List<Block>
        {
            new FixedBlock(() => Header(d)),
            new FixedBlock(() => HealthCard(r)),
            new FixedBlock(() => DeviceCard(d)),
            new FixedBlock(() => BreakdownCard(r)),
        };

        List<Tile>? tiles = Tiles(d);
        if (tiles is { Count: > 0 })
        {
            blocks.Add(new FixedBlock(() =>
            {
                var section = new StackPanel();
                FrameworkElement heading = SectionTitle(Loc.T("Pdf.Performance"));
                heading.Margin = new Thickness(0, 0, 0, BlockGap);
                section.Children.Add(heading);
                section.Children.Add(TilesGrid(Tiles(d)!));
                return section;
            }));
        }

        List<Block> details = DetailCards(d);
        if (details.Count > 0)
        {
            // Details open on their own page.
            blocks.Add(new PageBreak());
            blocks.Add(new FixedBlock(() => SectionTitle(Loc.T("Pdf.Details"))));
            blocks.AddRange(details);
        }

        return blocks;
    }

    /// <summary>
    /// Packs blocks onto pages, MEASURING instead of estimating. WPF has done the
    /// wrapping by the time Measure returns, so the height is the real one.
    /// </summary>
    private static List<List<FrameworkElement>> Paginate(List<Block> blocks)
    {
        var pages = new List<List<FrameworkElement>> { new() };
        double y = Margin;

        void NewPage()
        {
            pages.Add(new List<FrameworkElement>());
            y = Margin;
        }

        bool PageIsEmpty() => pages[^1].Count == 0;

        void Place(FrameworkElement element, double height)
        {
            pages[^1].Add(element);
            y += height + BlockGap;
        }

        foreach (Block block in blocks)
        {
            switch (block)
            {
                case PageBreak:
                    // An already-empty page has nothing to break away from.
                    if (!PageIsEmpty())
                    {
                        NewPage();
                    }
                    break;

                case FixedBlock fixedBlock:
                {
                    FrameworkElement element = fixedBlock.Build();
                    double height = Measure(element);

                    // Move the whole block rather than split it. A block that is taller
                    // than a page stays put - no content is ever discarded.
                    if (y + height > ContentBottom && !PageIsEmpty())
                    {
                        NewPage();
                    }

                    Place(element, height);
                    break;
                }

                case RowCard card:
                {
                    int taken = 0;
                    bool continuing = false;

                    // Never strand the card's own heading at the foot of a page.
                    if (Measure(Card(card, 0, card.Rows.Count, false)) is var withHeader
                        && y + withHeader > ContentBottom
                        && withHeader <= ContentBottom - Margin
                        && !PageIsEmpty())
                    {
                        NewPage();
                    }

                    while (taken < card.Rows.Count || (taken == 0 && card.Rows.Count == 0))
                    {
                        int count = card.Rows.Count - taken;
                        FrameworkElement slice = Card(card, taken, count, continuing);
                        double height = Measure(slice);

                        // Take only the rows that fit, rather than bumping the whole card.
                        while (y + height > ContentBottom && count > 1)
                        {
                            count--;
                            slice = Card(card, taken, count, continuing);
                            height = Measure(slice);
                        }

                        if (y + height > ContentBottom && !PageIsEmpty())
                        {
                            // Not even one row fits here - the page moves on and the slice
                            // is taken again at the top of the next one.
                            NewPage();
                            continue;
                        }

                        Place(slice, height);
                        taken += Math.Max(count, 1);
                        continuing = true;

                        if (card.Rows.Count == 0)
                        {
                            break;
                        }
                    }

                    break;
                }
            }
        }

        // An empty trailing page only happens when a PageBreak was the last block.
        if (PageIsEmpty() && pages.Count > 1)
        {
            pages.RemoveAt(pages.Count - 1);
        }

        return pages;
    }

    private static double Measure(FrameworkElement element)
    {
        element.FlowDirection = Direction;
        element.Measure(new Size(ContentWidth, double.PositiveInfinity));
        return element.DesiredSize.Height;
    }

    private static ComposedPage Render(
        List<FrameworkElement> blocks,
        int number,
        int total,
        DeviceReportData data)
    {
        var column = new StackPanel
        {
            Margin = new Thickness(Margin, Margin, Margin, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };

        foreach (FrameworkElement block in blocks)
        {
            block.Margin = new Thickness(0, 0, 0, BlockGap);
            column.Children.Add(block);
        }

        // ----- Footer: a divider rule, the disclosure and the page number. ------------
        var footer = new Grid
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(Margin, 0, Margin, BlockGap),
        };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var rule = new Border
        {
            Height = 1.6,
            Background = Ink,
            Margin = new Thickness(0, 0, 0, 7),
        };
        Grid.SetColumnSpan(rule, 2);
        footer.Children.Add(rule);

        var disclosure = Text(Loc.F("Pdf.Footer", Ltr(data.SiteDomain), Ltr(data.AppVersion)), 9.5,
            FontWeights.Medium, Dim, wrap: true);
        Grid.SetRow(disclosure, 1);
        footer.Children.Add(disclosure);

        var pageNumber = Text(Loc.F("Pdf.Page", number, total), 9.5, FontWeights.Medium, Dim, wrap: true);
        Grid.SetRow(pageNumber, 1);
        Grid.SetColumn(pageNumber, 1);
        footer.Children.Add(pageNumber);

        // ----- The page: paper, pattern, content ---------------------------------------
        var page = new Grid
        {
            Width = PageWidth,
            Height = PageHeight,
            Background = Paper,

            // Follows the UI locale: a Persian localization reads right to left.
            FlowDirection = Direction,

            UseLayoutRounding = true,
        };

        System.Windows.Documents.TextElement.SetFontFamily(page, Font);

        page.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Fill = GadgetPattern.Brush(InkColor),
            IsHitTestVisible = false,
        });

        page.Children.Add(column);
        page.Children.Add(footer);

        // ----- Measure, arrange, render ------------------------------------------------
        page.Measure(new Size(PageWidth, PageHeight));
        page.Arrange(new Rect(0, 0, PageWidth, PageHeight));
        page.UpdateLayout();

        int pixelWidth = (int)Math.Round(PageWidth * RenderScale);
        int pixelHeight = (int)Math.Round(PageHeight * RenderScale);

        var target = new RenderTargetBitmap(
            pixelWidth, pixelHeight, 96.0 * RenderScale, 96.0 * RenderScale,
            PixelFormats.Pbgra32);
        target.Render(page);
        target.Freeze();

        // The page goes into the PDF as a JPEG at 90 % quality.
        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(BitmapFrame.Create(target));

        using var stream = new MemoryStream();
        encoder.Save(stream);

        // ----- Link areas, measured from the SAME layout the pixels come from. PDF user
        // space is points: an A4 page is 595.28 pt wide, so a layout pixel scales by
        // PageWidthPt / PageWidth.
        const double PointsPerPixel = PdfImageWriter.PageWidthPt / PageWidth;
        var links = new List<PdfLink>();
        foreach (DependencyObject descendant in Descendants(page).OfType<DependencyObject>())
        {
            if (descendant is not FrameworkElement el || el.Tag is not string tag ||
                !tag.StartsWith(LinkTagPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            Rect bounds = el.TransformToAncestor(page)
                .TransformBounds(new Rect(el.RenderSize));
            links.Add(new PdfLink(
                bounds.X * PointsPerPixel, bounds.Y * PointsPerPixel,
                bounds.Width * PointsPerPixel, bounds.Height * PointsPerPixel,
                tag[LinkTagPrefix.Length..]));
        }

        return new ComposedPage(target,
            new PdfPage(stream.ToArray(), pixelWidth, pixelHeight, links));
    }

    /// <summary>One composed page: its rendered bitmap for the preview and its PDF
    /// representation for printing, both taken from the same layout.</summary>
    public sealed record ComposedPage(BitmapSource Bitmap, PdfPage Pdf);

    /// <summary>Depth-first walk of the visual tree under <paramref name="root"/>.</summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (DependencyObject nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }

    // ===== Text and geometry ======================================================== //

    private static bool HasPersian(string s) => s.Any(c => c >= '\u0600' && c <= '\u06FF');

    /// <summary>
    /// Explicit LTR marks around bare values inside RTL text, so the bidi algorithm keeps
    /// a URL, a version number or a percentage intact.
    /// </summary>
    private static string Ltr(string s) => "\u200E" + s + "\u200E";

    /// <param name="align">Text alignment; left unset when not given.</param>
    private static TextBlock Text(
        string text,
        double size,
        FontWeight weight,
        Brush? color = null,
        bool wrap = true,
        TextAlignment? align = null)
    {
        var block = new TextBlock
        {
            Text = text,
            FontFamily = Font,
            FontSize = size,
            FontWeight = weight,
            Foreground = color ?? Ink,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            LineHeight = size * 1.45,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        };

        // An all-Latin string would reverse under an RTL flow, so it keeps its own
        // left-to-right direction. Persian strings keep the report's direction.
        if (!HasPersian(text))
        {
            block.FlowDirection = FlowDirection.LeftToRight;
            block.HorizontalAlignment = HorizontalAlignment.Left;
        }

        if (align.HasValue)
        {
            block.TextAlignment = align.Value;
        }

        return block;
    }

    /// <summary>A rounded card with a hard-offset shadow under an ink stroke.</summary>
    private static FrameworkElement CardShell(
        UIElement content,
        double padding = 18,
        Brush? fill = null,
        double radius = 14,
        double shadow = 5,
        double stroke = 2.4)
    {
        var outer = new Grid
        {
            Margin = new Thickness(0, 0, shadow, shadow),
        };

        outer.Children.Add(new Border
        {
            Background = Ink,
            CornerRadius = new CornerRadius(radius),
            Margin = new Thickness(shadow, shadow, -shadow, -shadow),
        });

        outer.Children.Add(new Border
        {
            Background = fill ?? CardFill,
            BorderBrush = Ink,
            BorderThickness = new Thickness(stroke),
            CornerRadius = new CornerRadius(radius),
            Padding = new Thickness(padding),
            Child = content,
        });

        return outer;
    }

    /// <summary>An inline status pill. The red variant swaps the ink label for white.</summary>
    private static FrameworkElement Pill(string text, Brush fill, double size = 10.5)
    {
        Brush label = fill == Red ? Brushes.White : Ink;

        TextBlock inner = Text(text, size, FontWeights.Bold, label, wrap: false);
        inner.HorizontalAlignment = HorizontalAlignment.Center;

        return new Border
        {
            Background = fill,
            BorderBrush = Ink,
            BorderThickness = new Thickness(1.6),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(10, 2, 10, 3),
            VerticalAlignment = VerticalAlignment.Top,

            // A pill hugs its content instead of spanning the panel around it.
            HorizontalAlignment = HorizontalAlignment.Left,

            Child = inner,
        };
    }

    /// <summary>Section eyebrow: a pill, so it reads as part of the card family
    /// rather than as a document heading.</summary>
    private static FrameworkElement SectionTitle(string text)
    {
        FrameworkElement pill = CardShell(
            Text(text, 15, FontWeights.Black),
            padding: 0,
            fill: null,
            radius: 11,
            shadow: 4,
            stroke: 2);

        ((Border)((Grid)pill).Children[1]).Padding = new Thickness(16, 4, 16, 6);
        pill.HorizontalAlignment = HorizontalAlignment.Left;
        return pill;
    }

    private static Brush GradeColor(string? grade) => grade switch
    {
        "S" or "A" => Cyan,
        "B" or "C" => Yellow,
        null => Grey,
        _ => Red,
    };

    private static Brush ScoreColor(double score) =>
        score >= 90 ? Cyan : score >= 60 ? Yellow : Red;

    private static string Num(double value, string format = "N0") =>
        value.ToString(format, CultureInfo.InvariantCulture);

    private static string? Conditions(string? source, string? plan, string mode)
    {
        List<string> parts = new[]
        {
            source switch
            {
                "ac" => Loc.T("Pdf.Power.Ac"),
                "battery" => Loc.T("Pdf.Power.Battery"),
                _ => null,
            },
            plan,
            mode switch
            {
                "best-efficiency" => Loc.T("PowerMode.best-efficiency"),
                "balanced" => Loc.T("PowerMode.balanced"),
                "best-performance" => Loc.T("PowerMode.best-performance"),
                _ => mode,
            },
        }.Where(p => !string.IsNullOrWhiteSpace(p)).ToList()!;

        return parts.Count != 0
            ? string.Join(" · ", parts)
            : null;
    }

    /// <summary>Run-condition flags as localized words.</summary>
    private static string FlagText(IEnumerable<string> flags) => string.Join(
        " · ", flags.Select(f => f switch
        {
            "battery" => Loc.T("Flag.battery"),
            "power-saver" => Loc.T("Flag.power-saver"),
            "background-load" => Loc.T("Flag.background-load"),
            "thermal-limit" => Loc.T("Flag.thermal-limit"),
            "uneven-multi" => Loc.T("Flag.uneven-multi"),
            "warmup-not-settled" => Loc.T("Flag.warmup-not-settled"),
            "low-perf-state" => Loc.T("Flag.low-perf-state"),
            "inconsistent" => Loc.T("Flag.inconsistent"),
            _ => f,
        }));

    private static bool Known(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        !value.Equals("Unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Explains an empty grade: a performance-only run has a real CPU/GPU score and is
    /// not told "not enough data".
    /// </summary>
    private static string NoGradeNote(GallaVia.Models.FinalBenchmarkReport r) =>
        r?.CpuResult != null || r?.GpuResult != null
            ? Loc.T("Result.PerformanceOnlyNote")
            : Loc.T("Pdf.NoHealthYet");

    // ----- Blocks ----------------------------------------------------------------------

    private static FrameworkElement Header(DeviceReportData d)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        BitmapImage? logo = LoadLogo();
        if (logo != null)
        {
            grid.Children.Add(new Image
            {
                Source = logo,
                Height = 64,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, BlockGap, 0),
            });
        }

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        var title = Text(Loc.T("Pdf.Title"), 24, FontWeights.Black, align: TextAlignment.Right);
        title.HorizontalAlignment = HorizontalAlignment.Right;
        stack.Children.Add(title);

        string model = d.Specs is { } s ? $"{s.Manufacturer} {s.Model}".Trim() : string.Empty;
        string when = d.CreatedLocal.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        var subtitle = Text(
            string.Join(" · ", new[] { Ltr(model), Ltr(when) }.Where(x => x.Trim('\u200E').Length > 0)),
            11.5,
            FontWeights.Medium,
            Dim,
            wrap: true,
            align: TextAlignment.Right);
        subtitle.HorizontalAlignment = HorizontalAlignment.Right;
        subtitle.FlowDirection = Direction;
        stack.Children.Add(subtitle);

        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        var rule = new Border
        {
            Height = 4.5,
            Background = Ink,
            Margin = new Thickness(0, 12, 0, 0),
        };
        Grid.SetRow(rule, 1);
        Grid.SetColumnSpan(rule, 2);
        grid.Children.Add(rule);

        return grid;
    }

    private static BitmapImage? LoadLogo()
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/GallaVia;component/Assets/Images/weldavan-logo.png");
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException)
        {
            // The report simply omits its logo rather than aborting the export.
            return null;
        }
    }

    private static List<(string Name, double? Value, string? Note)> HealthComponents(GallaVia.Models.FinalBenchmarkReport r) => new()
    {
        (Loc.T("Pdf.Name.Keyboard"), r?.KeyboardResult?.Score, r?.PeripheralStatus != null ? Loc.T("Status.Bypassed") : null),
        (Loc.T("Pdf.Name.Display"), r?.DisplayResult?.Score, null),
        (Loc.T("Result.Check.Audio"), r?.AudioPassed == null ? null : (r.AudioPassed.Value ? 100.0 : 0.0), null),
        (Loc.T("Result.Check.MicCamera"), r?.MicCameraPassed == null ? null : (r.MicCameraPassed.Value ? 100.0 : 0.0), null),
        (Loc.T("Pdf.Name.Battery"), r?.BatteryResult is { BatteryPresent: true } b ? b.Score : null, r?.BatteryResult?.BatteryPresent == false ? Loc.T("Pdf.Bat.None") : null),
        (Loc.T("Pdf.Name.Memory"), r?.MemoryResult is { } m ? (m.Passed ? 100.0 : 0.0) : null, null),
        (Loc.T("Pdf.Drives"), r?.DriveHealth?.Score, null),
    };

    private static FrameworkElement HealthCard(GallaVia.Models.FinalBenchmarkReport r)
    {
        string? grade = r == null ? null : GallaVia.ViewModels.BenchmarkScoring.ComputeDeviceGrade(r);
        List<(string Name, double? Value, string? Note)> components = HealthComponents(r);
        int total = components.Count(c => c.Value != null);
        int required = components.Count(c => c.Value == null);

        var grid = new Grid { MinHeight = 120 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Grade badge: ink ring, grade-filled face, centred letter.
        var badge = new Grid
        {
            Width = 112,
            Height = 112,
            Margin = new Thickness(0, 0, 22, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        badge.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Fill = Ink,
            Margin = new Thickness(4, 4, -4, -4),
        });

        badge.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Fill = GradeColor(grade),
            Stroke = Ink,
            StrokeThickness = 2.6,
        });

        TextBlock letter = Text(grade ?? "—", 54, FontWeights.Black,
            GradeColor(grade) == Red ? Brushes.White : Ink, wrap: false);
        letter.HorizontalAlignment = HorizontalAlignment.Center;
        letter.VerticalAlignment = VerticalAlignment.Center;
        letter.LineHeight = double.NaN;
        letter.LineStackingStrategy = LineStackingStrategy.MaxHeight;
        badge.Children.Add(letter);

        grid.Children.Add(badge);

        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(Text(Loc.T("Pdf.Name.Health"), 12, FontWeights.Bold, Dim));

        string? verdictKey = GallaVia.ViewModels.BenchmarkScoring.VerdictKey(grade);
        right.Children.Add(Text(Loc.T(verdictKey
            ?? (r?.CpuResult == null && r?.GpuResult == null ? "Pdf.NoGrade" : "Result.Grade.PerformanceOnly")), 27, FontWeights.Black));

        if (required > 0)
        {
            right.Children.Add(Text(Loc.F("Pdf.Coverage", total, components.Count), 11.5, FontWeights.Bold));
        }

        var note = Text(grade == null ? NoGradeNote(r) : Loc.T("Result.VerdictNote"), 10, FontWeights.Medium, Dim, wrap: true);
        note.Margin = new Thickness(0, 6, 0, 0);
        right.Children.Add(note);

        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        return CardShell(grid, BlockGap, radius: 14, shadow: 5, stroke: 2.4);
    }

    private static FrameworkElement DeviceCard(DeviceReportData d)
    {
        var stack = new StackPanel();
        stack.Children.Add(Text(Loc.T("Pdf.Device"), 12, FontWeights.Bold, Dim));

        GallaVia.Models.SystemSpecs? specs = d.Specs;
        stack.Children.Add(Text(specs == null
            ? "—"
            : $"{specs.Manufacturer} {specs.Model}".Trim(), 20, FontWeights.Black));

        var hardware = new List<(string, string)>();
        if (specs != null)
        {
            hardware.Add((Loc.T("Pdf.Row.Processor"), specs.CpuName));
            hardware.Add((Loc.T("Pdf.Row.CoresThreads"), $"{specs.CpuCores} / {specs.CpuThreads} · {Num(specs.CpuMaxClockGHz, "0.00")} GHz"));
            hardware.Add((Loc.T("Pdf.Row.Graphics"), specs.GpuDriverVersion is { Length: > 0 } && specs.GpuDriverVersion != "Unknown"
                ? $"{specs.GpuName} · {specs.GpuDriverVersion}"
                : specs.GpuName));
            hardware.Add((Loc.T("Pdf.Row.Memory"), string.Join(" · ", new[]
            {
                $"{Num(specs.RamCapacityGB, "0")} GB {(Known(specs.RamType) ? specs.RamType : string.Empty)}".Trim(),
                specs.RamSpeedMHz > 0 ? $"{specs.RamSpeedMHz} MHz" : string.Empty,
                specs.RamModuleCount > 0 ? $"×{specs.RamModuleCount}" : string.Empty,
            }.Where(p => p.Length > 0))));
            if (specs.StorageDevices.Count > 0)
            {
                hardware.Add((Loc.T("Pdf.Row.Storage"), string.Join(
                    " | ",
                    specs.StorageDevices.Select(x => $"{x.Model} · {Num(x.CapacityGB, "0")} GB"))));
            }

            // The primary display's panel title, with its native mode when known.
            GallaVia.Models.DisplayPanelInfo? primaryDisplay = d.Displays.FirstOrDefault();
            if (primaryDisplay != null)
            {
                var panel = new DisplayPanelViewModel(primaryDisplay);
                string nativeCap = primaryDisplay.NativeWidth > 0
                    ? $" · {primaryDisplay.NativeWidth} × {primaryDisplay.NativeHeight}" +
                        (primaryDisplay.MaxRefreshHz > 0 ? $" · {primaryDisplay.MaxRefreshHz} Hz" : string.Empty)
                    : string.Empty;
                hardware.Add((Loc.T("Pdf.Row.Display"), panel.Title + nativeCap));
            }

            hardware.Add((Loc.T("Pdf.Row.Os"), specs.OperatingSystem));
            hardware.Add(("BIOS", specs.BiosReleaseDate is { } biosDate
                ? $"{specs.BiosVersion} · {biosDate:yyyy-MM-dd}"
                : specs.BiosVersion));
            hardware.Add((Loc.T("Pdf.Row.Board"), $"{specs.MotherboardManufacturer} {specs.MotherboardModel}".Trim()));
        }

        // Specifications in a two-column grid; each label sits above its value.
        var gridPanel = new Grid
        {
            Margin = new Thickness(0, 10, 0, 0),
        };
        gridPanel.ColumnDefinitions.Add(new ColumnDefinition());
        gridPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(BlockGap) });
        gridPanel.ColumnDefinitions.Add(new ColumnDefinition());

        int visibleIndex = 0;
        foreach ((string key, string value) in hardware.Where(x => !string.IsNullOrWhiteSpace(x.Item2) && x.Item2 != "Unknown"))
        {
            if (visibleIndex % 2 == 0)
            {
                gridPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var card = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 9),
            };
            card.Children.Add(Text(key, 10, FontWeights.Medium, Dim));
            card.Children.Add(Text(value, 12, FontWeights.Bold));

            Grid.SetRow(card, visibleIndex / 2);
            Grid.SetColumn(card, visibleIndex % 2 == 0 ? 0 : 2);
            gridPanel.Children.Add(card);

            visibleIndex++;
        }

        stack.Children.Add(gridPanel);

        return CardShell(stack, BlockGap, radius: 14, shadow: 5, stroke: 2.4);
    }

    private static FrameworkElement BreakdownCard(GallaVia.Models.FinalBenchmarkReport r)
    {
        List<(string Name, double? Value, string? Note)> components = HealthComponents(r);

        var stack = new StackPanel();
        stack.Children.Add(Text(Loc.T("Pdf.Breakdown"), 15, FontWeights.Black));

        List<(string Name, double? Value, string? Note)> scored = components.Where(c => c.Value != null).ToList();
        if (scored.Count == 0)
        {
            stack.Children.Add(Text(Loc.T("Pdf.NoHealthYet"), 11, FontWeights.Medium, Dim, wrap: true));
        }

        foreach ((string name, double? value, _) in scored)
        {
            var row = new Grid { Margin = new Thickness(0, 7, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });

            row.Children.Add(Text(name, 12, FontWeights.Bold, wrap: false));

            double v = Math.Clamp(value!.Value, 0, 100);

            // Star sizing so each segment uses exact fractions of the track.
            var bar = new Grid
            {
                Height = 15,
                VerticalAlignment = VerticalAlignment.Center,
            };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(v, 0.001), GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(100 - v, 0.001), GridUnitType.Star) });

            var track = new Border
            {
                Background = Grey,
                CornerRadius = new CornerRadius(8),
            };
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);

            if (v > 0)
            {
                bar.Children.Add(new Border
                {
                    Background = ScoreColor(v),
                    CornerRadius = new CornerRadius(8),
                });
            }

            var outline = new Border
            {
                BorderBrush = Ink,
                BorderThickness = new Thickness(1.4),
                CornerRadius = new CornerRadius(8),
            };
            Grid.SetColumnSpan(outline, 2);
            bar.Children.Add(outline);

            Grid.SetColumn(bar, 1);
            row.Children.Add(bar);

            var score = Text(Num(v, "0"), 13, FontWeights.Black, wrap: false, align: TextAlignment.Right);
            score.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(score, 2);
            row.Children.Add(score);

            stack.Children.Add(row);
        }

        // Parts without a 0-100 score are shown as pills, falling back to their status note.
        List<(string Name, double? Value, string? Note)> checks = components.Where(c => c.Value == null).ToList();
        if (checks.Count > 0)
        {
            var pills = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            var pillLabel = Text(Loc.T("Pdf.NoVerdict") + ":", 11, FontWeights.Bold, Dim, wrap: false);
            pillLabel.Margin = new Thickness(0, 2, 8, 4);
            pills.Children.Add(pillLabel);

            foreach ((string name, _, string? note) in checks)
            {
                FrameworkElement pill = Pill(
                    name + " — " + (note ?? Loc.T("Pdf.NotRun")),
                    Grey,
                    10);
                pill.Margin = new Thickness(0, 0, 6, 6);
                pills.Children.Add(pill);
            }

            stack.Children.Add(pills);
        }

        return CardShell(stack, BlockGap, radius: 14, shadow: 5, stroke: 2.4);
    }

    // ----- Performance tiles ------------------------------------------------------------

    private static List<Tile>? Tiles(DeviceReportData d)
    {
        GallaVia.Models.FinalBenchmarkReport r = d.Report;
        var tiles = new List<Tile>();

        if (r?.CpuResult is { } cpu)
        {
            tiles.Add(new Tile(Loc.T("Pdf.Name.Cpu"), new[]
            {
                (Num(cpu.Score, "N0"), Loc.T("Result.MultiCore")),
                (Num(cpu.SingleCoreScore, "0.0"), Loc.T("Result.SingleCore")),
            }, Loc.F("Cpu.ReferenceShort", "AMD Ryzen AI 7 350")));
        }

        if (r?.GpuResult is { } gpu)
        {
            tiles.Add(new Tile(Loc.T("Pdf.Name.Gpu"), new[]
            {
                (Num(gpu.Score, "0.0"), Loc.T("Pdf.Gpu.Score")),
                (Num(gpu.AverageFps, "0.0"), Loc.T("Pdf.Gpu.AvgFps")),
            }, Loc.F("Gpu.Reference", "RTX 5070 Laptop GPU")));
        }

        if (r?.MemoryResult is { } mem)
        {
            tiles.Add(new Tile(Loc.T("Pdf.Name.Memory"), new[]
            {
                (Num(mem.AverageReadThroughputMBps, "N0"), Loc.T("Result.MemoryRead")),
                (Num(mem.AverageWriteThroughputMBps, "N0"), Loc.T("Result.MemoryWrite")),
            }, Loc.F("Result.MemoryErrors", mem.ErrorsDetected)));
        }

        if (d.Storage is { } s)
        {
            tiles.Add(new Tile(Loc.T("Pdf.Name.Storage"), new[]
            {
                (Num(s.SeqReadMBps, "N0"), Loc.T("Result.SsdSeqRead")),
                (Num(s.SeqWriteMBps, "N0"), Loc.T("Result.SsdSeqWrite")),
            }, "MB/s"));
        }

        if (r?.BatteryResult is { BatteryPresent: true } battery)
        {
            tiles.Add(new Tile(Loc.T("Pdf.Name.Battery"), new[]
            {
                (Num(battery.HealthPercent, "0") + "%", Loc.T("Pdf.Bat.Health")),
                (battery.CycleCount > 0 ? Num(battery.CycleCount, "N0") : "—", Loc.T("Pdf.Bat.Cycles")),
            }, Loc.F("Result.BatteryDetail", battery.DischargeRateWatts)));
        }

        return tiles;
    }

    private static FrameworkElement TilesGrid(List<Tile> tiles)
    {
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };

        foreach (Tile tile in tiles)
        {
            var stack = new StackPanel();
            stack.Children.Add(Text(tile.Title, 11.5, FontWeights.Bold, Dim));

            var figures = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = 2,
                Margin = new Thickness(0, 4, 0, 4),
            };

            foreach ((string big, string label) in tile.Big)
            {
                var cell = new StackPanel();
                cell.Children.Add(Text(big, 24, FontWeights.Black, wrap: false));
                cell.Children.Add(Text(label, 9.5, FontWeights.Medium, Dim, wrap: true));
                figures.Children.Add(cell);
            }

            stack.Children.Add(figures);

            if (tile.Note != null)
            {
                stack.Children.Add(Text(tile.Note, 9, FontWeights.Medium, Dim, wrap: true));
            }

            FrameworkElement shell = CardShell(stack, 14, radius: 14, shadow: 5, stroke: 2.4);
            shell.Margin = new Thickness(0, 0, BlockGap, BlockGap);
            grid.Children.Add(shell);
        }

        return grid;
    }

    // ----- Detail cards -----------------------------------------------------------------

    private static FrameworkElement Card(RowCard card, int from, int count, bool continued)
    {
        var stack = new StackPanel();

        var heading = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 2) };
        FrameworkElement status = Pill(card.Status, card.StatusFill);
        status.Margin = new Thickness(10, 3, 0, 0);
        DockPanel.SetDock(status, Dock.Right);
        heading.Children.Add(status);
        heading.Children.Add(Text(card.Title + (continued ? " " + Loc.T("Pdf.Continued") : string.Empty), 17, FontWeights.Black));
        stack.Children.Add(heading);

        if (!continued && card.Subtitle is { Length: > 0 } subtitle)
        {
            stack.Children.Add(Text(subtitle, 10, FontWeights.Medium, Dim, wrap: true));
        }

        var rows = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

        for (int i = from; i < Math.Min(card.Rows.Count, from + count); i++)
        {
            Row row = card.Rows[i];

            var line = new Grid
            {
                Background = (i % 2 == 0) ? Zebra : Brushes.Transparent,
            };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.42, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.58, GridUnitType.Star) });

            // Both cells wrap, so a long value grows the row instead of being cut off.
            var label = Text(row.Label, 11, FontWeights.Medium, wrap: true);
            label.Margin = new Thickness(6, 4, 10, 4);
            line.Children.Add(label);

            var value = Text(row.Value, 11.5, row.Strong ? FontWeights.Black : FontWeights.Bold, row.IsLink ? Red : null, wrap: true);
            value.Margin = new Thickness(0, 4, 6, 4);

            if (row.IsLink)
            {
                // The Tag holds the raw href; Render turns it into a clickable area.
                value.TextDecorations = TextDecorations.Underline;
                value.Tag = LinkTagPrefix + row.Value;
            }

            Grid.SetColumn(value, 1);
            line.Children.Add(value);
            rows.Children.Add(line);
        }

        stack.Children.Add(rows);

        return CardShell(stack, 16, radius: 14, shadow: 5, stroke: 2.4);
    }

    private static string YesNo(bool value) => Loc.T(value ? "Pdf.Yes" : "Pdf.No");

    private static string Seconds(double s) => s >= 90 ? $"{Num(s / 60.0, "0.0")} min" : $"{Num(s, "0")} s";

    private static string PassFail(bool passed) => Loc.T(passed ? "Status.Passed" : "Status.Failed");

    private static Brush PassFill(bool passed) => passed ? Cyan : Red;

    private static string ScoreStatus(int score) => Loc.T(score >= 100 ? "Status.Passed" : "Pdf.IssuesFound");

    /// <summary>
    /// The measured and comparative results, one card per test: the numbers and the run
    /// conditions. Figures are formatted with the invariant culture (<see cref="Num"/>).
    /// </summary>
    private static List<Block> DetailCards(DeviceReportData d)
    {
        GallaVia.Models.FinalBenchmarkReport r = d.Report;
        var blocks = new List<Block>();

        string measured = Loc.T("Pdf.Measured");

        // ----- CPU ----------------------------------------------------------------
        if (r?.CpuResult is { } cpu)
        {
            var rows = new List<Row>
            {
                new(Loc.T("Pdf.Cpu.Multi"), Num(cpu.Score), Strong: true),
                new(Loc.T("Pdf.Cpu.Single"), Num(cpu.SingleCoreScore, "0.0"), Strong: true),
            };

            if (cpu.SustainedScore is { } sustained)
            {
                rows.Add(new(Loc.T("Pdf.Cpu.Sustained"), Num(sustained)));
            }

            rows.Add(new(Loc.T("Pdf.Cpu.Threads"), cpu.ThreadsUsed.ToString(CultureInfo.InvariantCulture)));

            if (cpu.MultiCoreBatchMs > 0)
            {
                rows.Add(new(Loc.T("Pdf.Cpu.MultiMs"), $"{Num(cpu.MultiCoreBatchMs)} ms"));
            }

            if (cpu.SingleCoreBatchMs > 0)
            {
                rows.Add(new(Loc.T("Pdf.Cpu.SingleMs"), $"{Num(cpu.SingleCoreBatchMs)} ms"));
            }

            if (cpu.PeakTemperatureCelsius > 0)
            {
                rows.Add(new(Loc.T("Pdf.Cpu.PeakTemp"), $"{Num(cpu.PeakTemperatureCelsius, "0")} °C"));
            }

            rows.Add(new(Loc.T("Pdf.Cpu.Throttle"), YesNo(cpu.ThermalThrottleDetected)));
            rows.Add(new(
                Loc.T("Pdf.Cpu.Verified"),
                cpu.ResultsVerified
                    ? Loc.T("Pdf.VerifiedOk")
                    : Loc.F("Pdf.VerifiedBad", cpu.WrongResults)));

            if (cpu.MultiBackgroundCpuPercent is { } background)
            {
                rows.Add(new(Loc.T("Pdf.Cpu.Background"), $"{Num(background, "0.0")} %"));
            }

            string? conditions = Conditions(cpu.PowerSource, cpu.PowerPlan, cpu.WindowsPowerMode);
            if (conditions != null)
            {
                rows.Add(new(Loc.T("Pdf.Conditions"), conditions));
            }

            if (cpu.Flags.Count > 0)
            {
                rows.Add(new(Loc.T("Pdf.Flags"), FlagText(cpu.Flags)));
            }

            if (cpu.DurationSeconds > 0)
            {
                rows.Add(new(Loc.T("Pdf.Duration"), Seconds(cpu.DurationSeconds)));
            }

            blocks.Add(new RowCard(
                Loc.T("Pdf.Name.Cpu"),
                cpu.ResultsVerified ? measured : Loc.T("Status.SuspectedInstability"),
                cpu.ResultsVerified ? Cyan : Red,
                Loc.F("Cpu.ReferenceShort", "AMD Ryzen AI 7 350"),
                rows));
        }

        // ----- GPU ----------------------------------------------------------------
        if (r?.GpuResult is { } gpu)
        {
            var rows = new List<Row>
            {
                new(Loc.T("Pdf.Gpu.Score"), Num(gpu.Score, "0.0"), Strong: true),
                new(Loc.T("Pdf.Gpu.AvgFps"), Num(gpu.AverageFps, "0.0")),
            };

            if (gpu.MaxFps > 0)
            {
                rows.Add(new(Loc.T("Pdf.Gpu.MinMaxFps"), $"{Num(gpu.MinFps, "0.0")} / {Num(gpu.MaxFps, "0.0")}"));
            }

            if (gpu.OnePercentLowFps > 0)
            {
                rows.Add(new("1% Low", $"{Num(gpu.OnePercentLowFps, "0.0")} FPS"));
            }

            if (gpu.AverageFrameTimeMs > 0)
            {
                rows.Add(new(Loc.T("Pdf.Gpu.FrameMs"), $"{Num(gpu.AverageFrameTimeMs, "0.00")} ms"));
            }

            if (gpu.SustainedScore is { } sustained)
            {
                rows.Add(new(Loc.T("Pdf.Gpu.Sustained"), Num(sustained, "0.0")));
            }

            if (gpu.AdapterName is { Length: > 0 } adapter)
            {
                rows.Add(new(Loc.T("Pdf.Gpu.Adapter"), adapter));
            }

            if (gpu.DedicatedVideoMemoryGB > 0)
            {
                rows.Add(new(Loc.T("Pdf.Gpu.Vram"), $"{Num(gpu.DedicatedVideoMemoryGB, "0.#")} GB"));
            }

            if (gpu.OutputWidth > 0)
            {
                rows.Add(new(Loc.T("Pdf.Gpu.Render"),
                    $"{gpu.RenderWidth} × {gpu.RenderHeight} → {gpu.OutputWidth} × {gpu.OutputHeight}"));
            }

            if (gpu.PassFrameMs.Count > 0)
            {
                rows.Add(new(Loc.T("Pdf.Gpu.Passes"),
                    string.Join(" · ", gpu.PassFrameMs.Select(p => Num(p, "0.00"))) +
                    " ms  (±" + Num(gpu.PassSpreadPercent, "0.0") + " %)"));
            }

            string? conditions = Conditions(gpu.PowerSource, gpu.PowerPlan, gpu.WindowsPowerMode);
            if (conditions != null)
            {
                rows.Add(new(Loc.T("Pdf.Conditions"), conditions));
            }

            if (gpu.Flags.Count > 0)
            {
                rows.Add(new(Loc.T("Pdf.Flags"), FlagText(gpu.Flags)));
            }

            if (gpu.DurationSeconds > 0)
            {
                rows.Add(new(Loc.T("Pdf.Duration"), Seconds(gpu.DurationSeconds)));
            }

            (string status, bool positive) = gpu.Status switch
            {
                GallaVia.Models.BenchmarkResultStatus.Incomplete => (Loc.T("Status.Incomplete"), false),
                GallaVia.Models.BenchmarkResultStatus.Inconsistent => (Loc.T("Status.Inconsistent"), false),
                _ => (measured, true),
            };

            blocks.Add(new RowCard(
                Loc.T("Pdf.Name.Gpu"),
                status,
                positive ? Cyan : Red,
                Loc.F("Gpu.Reference", "RTX 5070 Laptop GPU"),
                rows));
        }

        // ----- Memory --------------------------------------------------------------
        if (r?.MemoryResult is { } mem)
        {
            var rows = new List<Row>();

            if (mem.TestedBytes > 0)
            {
                rows.Add(new(Loc.T("Pdf.Ram.Tested"), $"{Num(mem.TestedBytes / (1024.0 * 1024.0 * 1024.0), "0.0")} GB"));
            }

            rows.Add(new(Loc.T("Pdf.Ram.Read"), $"{Num(mem.AverageReadThroughputMBps)} MB/s"));
            rows.Add(new(Loc.T("Pdf.Ram.Write"), $"{Num(mem.AverageWriteThroughputMBps)} MB/s"));
            rows.Add(new(Loc.T("Pdf.Ram.Errors"), mem.ErrorsDetected.ToString(CultureInfo.InvariantCulture), Strong: mem.ErrorsDetected > 0));

            if (mem.DurationSeconds > 0)
            {
                rows.Add(new(Loc.T("Pdf.Duration"), Seconds(mem.DurationSeconds)));
            }

            blocks.Add(new RowCard(Loc.T("Pdf.Name.Memory"), PassFail(mem.Passed), PassFill(mem.Passed), null, rows));
        }

        // ----- Battery -------------------------------------------------------------
        if (r?.BatteryResult is { } bat)
        {
            if (!bat.BatteryPresent)
            {
                blocks.Add(new RowCard(
                    Loc.T("Pdf.Name.Battery"),
                    Loc.T("Pdf.NotRun"),
                    Grey,
                    null,
                    new[] { new Row(Loc.T("Pdf.Name.Battery"), Loc.T("Pdf.Bat.None")) }));
            }
            else
            {
                var rows = new List<Row>
                {
                    new(Loc.T("Pdf.Bat.Health"), $"{Num(bat.HealthPercent, "0.0")}%", Strong: true),
                    new(Loc.T("Pdf.Bat.Capacity"), $"{Num(bat.FullChargeCapacityMwh)} / {Num(bat.DesignCapacityMwh)} mWh"),
                    new(Loc.T("Pdf.Bat.Cycles"), bat.CycleCount > 0 ? Num(bat.CycleCount) : "—"),
                    new(Loc.T("Pdf.Bat.Charge"), $"{bat.CurrentChargePercent}%"),
                    new(Loc.T("Pdf.Bat.Discharge"), $"{Num(bat.DischargeRateWatts, "0.0")} W"),
                    new(Loc.T("Pdf.Score"), $"{bat.Score} / 100", Strong: true),
                };

                foreach (string issue in bat.Issues)
                {
                    rows.Add(new(Loc.T("Pdf.Bat.Issues"), issue));
                }

                if (bat.NeedsService)
                {
                    rows.Add(new(Loc.T("Pdf.Bat.Issues"), Loc.T("Pdf.Bat.NeedsService"), Strong: true));
                }

                blocks.Add(new RowCard(
                    Loc.T("Pdf.Name.Battery"),
                    ScoreStatus(bat.Score),
                    ScoreColor(bat.Score),
                    null,
                    rows));
            }
        }

        // ----- Display -------------------------------------------------------------
        if (r?.DisplayResult is { } disp)
        {
            var rows = new List<Row>
            {
                new(Loc.T("Pdf.Score"), $"{disp.Score} / 100", Strong: true),
            };

            if (disp.Issues.Count == 0)
            {
                rows.Add(new(Loc.T("Pdf.Disp.Issues"), Loc.T("Result.NoIssues")));
            }
            else
            {
                rows.AddRange(disp.Issues.Select(i => new Row(Loc.T("Pdf.Disp.Issues"), i)));
            }

            blocks.Add(new RowCard(
                Loc.T("Pdf.DisplayTest"),
                ScoreStatus(disp.Score),
                ScoreColor(disp.Score),
                null,
                rows));
        }

        // ----- Peripherals ---------------------------------------------------------
        //
        // A bypassed peripheral test is written down as such, so it is never mistaken
        // for a faulty one.
        if (r?.PeripheralStatus != null)
        {
            blocks.Add(new RowCard(
                Loc.T("Pdf.Name.Keyboard"),
                Loc.T("Status.Bypassed"),
                Grey,
                Loc.T("Result.PeripheralsNote"),
                Array.Empty<Row>()));
        }
        else if (r?.KeyboardResult is { } keyboard)
        {
            var rows = new List<Row>
            {
                new(Loc.T("Pdf.Score"), $"{keyboard.Score} / 100", Strong: true),
                new(Loc.T("Pdf.Kb.Checked"), keyboard.TotalKeysChecked.ToString(CultureInfo.InvariantCulture)),
                new(Loc.T("Pdf.Kb.Missing"), keyboard.MissingKeys.Count == 0 ? "—" : string.Join(", ", keyboard.MissingKeys)),
                new(Loc.T("Pdf.Kb.Double"), keyboard.DoublePressedKeys.Count == 0 ? "—" : string.Join(", ", keyboard.DoublePressedKeys)),
            };

            if (keyboard.SkippedKeys.Count > 0)
            {
                rows.Add(new(Loc.T("Pdf.Kb.Skipped"), string.Join(", ", keyboard.SkippedKeys)));
            }

            if (keyboard.TouchpadMode != null)
            {
                string edges = string.Join(" · ", keyboard.TouchpadEdges.Select(e => e switch
                {
                    "top" => Loc.T("Input.Edge.Top"),
                    "bottom" => Loc.T("Input.Edge.Bottom"),
                    "left" => Loc.T("Input.Edge.Left"),
                    "right" => Loc.T("Input.Edge.Right"),
                    _ => e,
                }));
                rows.Add(new(
                    Loc.T("Pdf.Kb.Touchpad"),
                    $"{keyboard.TouchpadEdges.Count} / 4" + (edges.Length > 0 ? "  (" + edges + ")" : string.Empty)));
            }

            blocks.Add(new RowCard(
                Loc.T("Pdf.Name.Keyboard"),
                ScoreStatus(keyboard.Score),
                ScoreColor(keyboard.Score),
                null,
                rows));
        }

        // ----- Audio / microphone / camera ------------------------------------------
        if (r?.AudioPassed is not null || r?.MicCameraPassed is not null)
        {
            var rows = new List<Row>();
            if (r.AudioPassed is { } audioPassed) rows.Add(new(Loc.T("Result.Check.Audio"), PassFail(audioPassed)));
            if (r.MicCameraPassed is { } micCamPassed) rows.Add(new(Loc.T("Result.Check.MicCamera"), PassFail(micCamPassed) + (r.CameraBypassed ? " · " + Loc.T("Result.CameraBypassed") : string.Empty)));
            bool overallPassed = (r.AudioPassed ?? true) && (r.MicCameraPassed ?? true);

            blocks.Add(new RowCard(Loc.T("Pdf.AudioMic"), PassFail(overallPassed), PassFill(overallPassed), null, rows));
        }

        // ----- Drive health ------------------------------------------------------------
        if (d.DriveHealth is { } drives && drives.Drives is { Count: > 0 })
        {
            var rows = new List<Row>();
            foreach (GallaVia.ViewModels.DriveHealthRow drive
                in GallaVia.ViewModels.DriveHealthRow.From(drives))
            {
                rows.Add(new(drive.Model, drive.StatusText + (drive.Summary.Length > 0 ? " · " + drive.Summary : string.Empty),
                    Strong: true));
                if (drive.Details.Length > 0)
                {
                    rows.Add(new(string.Empty, drive.Details));
                }

                if (drive.HasIssues)
                {
                    rows.Add(new(string.Empty, drive.Issues));
                }
            }

            (string key, Brush fill) = drives.Overall switch
            {
                GallaVia.Models.DriveHealthStatus.Good => ("DriveHealth.Status.Good", Cyan),
                GallaVia.Models.DriveHealthStatus.Caution => ("DriveHealth.Status.Caution", Yellow),
                GallaVia.Models.DriveHealthStatus.Bad => ("DriveHealth.Status.Bad", Red),
                _ => ("DriveHealth.Status.Unknown", Grey),
            };

            blocks.Add(new RowCard(Loc.T("Pdf.Drives"), Loc.T(key), fill, null, rows));
        }

        // ----- Storage -------------------------------------------------------------
        if (d.Storage is { } st)
        {
            var rows = new List<Row>();

            void Measurement(string name, GallaVia.Models.StorageTestMeasurement? m, double fallbackMBps, double? fallbackIops = null)
            {
                // Latency is sub-millisecond and carries three decimals.
                if (m != null && m.HasValue)
                {
                    rows.Add(new(name, $"{Num(m.MBps, "0.0")} MB/s · {Num(m.Iops)} IOPS · {Num(m.AverageLatencyMs, "0.000")} ms"));
                }
                else if (fallbackMBps > 0)
                {
                    // No structured measurement: fall back to the summary figures.
                    rows.Add(new(name, $"{Num(fallbackMBps, "0.0")} MB/s" +
                        (fallbackIops is > 0 ? $" · {Num(fallbackIops.Value)} IOPS" : string.Empty)));
                }
            }

            Measurement("SEQ1M Q8T1 — " + Loc.T("Pdf.Read"), st.SeqRead, st.SeqReadMBps);
            Measurement("SEQ1M Q8T1 — " + Loc.T("Pdf.Write"), st.SeqWrite, st.SeqWriteMBps);
            Measurement("RND4K Q32T1 — " + Loc.T("Pdf.Read"), st.RandomQ32Read, st.RandomReadMBps, st.RandomReadIOPS);
            Measurement("RND4K Q32T1 — " + Loc.T("Pdf.Write"), st.RandomQ32Write, st.RandomWriteMBps, st.RandomWriteIOPS);
            Measurement("RND4K Q1T1 — " + Loc.T("Pdf.Read"), st.RandomQ1Read, 0);
            Measurement("RND4K Q1T1 — " + Loc.T("Pdf.Write"), st.RandomQ1Write, 0);

            if (st.TargetFolder.Length > 0)
            {
                rows.Add(new(Loc.T("Pdf.Ssd.Folder"), st.TargetFolder));
            }

            if (st.DurationSeconds > 0)
            {
                rows.Add(new(Loc.T("Pdf.Duration"), Seconds(st.DurationSeconds)));
            }

            blocks.Add(new RowCard(Loc.T("Pdf.Name.Storage"), measured, Cyan, null, rows));
        }

        // ----- External benchmarks ---------
        foreach (ExternalReportEntry ext in d.External)
        {
            GallaVia.Models.ExternalBenchmarkResult e = ext.Result;
            var rows = new List<Row>();
            if (e.SingleCoreScore is { } single) rows.Add(new(Loc.T("Result.SingleCore"), Num(single, "0.##"), Strong: true));
            if (e.MultiCoreScore is { } multi) rows.Add(new(Loc.T("Result.MultiCore"), Num(multi, "0.##"), Strong: true));

            if (ext.GpuSupported && e.GpuScore is { } gpuScore)
            {
                rows.Add(new(e.GpuApi is { Length: > 0 } api ? "GPU · " + api : "GPU", Num(gpuScore, "0.##"), Strong: true));
            }

            rows.Add(new(Loc.T("Pdf.Ext.Date"), e.RecordedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));

            if (ExternalBenchmarkService.IsGeekbenchResultUrl(e.GeekbenchCpuUrl))
            {
                rows.Add(new(Loc.T("ExtRun.GeekbenchCpuLink").TrimEnd(':'), e.GeekbenchCpuUrl, IsLink: true));
            }

            if (ExternalBenchmarkService.IsGeekbenchResultUrl(e.GeekbenchGpuUrl))
            {
                rows.Add(new(Loc.T("ExtRun.GeekbenchGpuLink").TrimEnd(':'), e.GeekbenchGpuUrl, IsLink: true));
            }

            blocks.Add(new RowCard(
                ext.AppName,
                measured,
                Yellow,
                Loc.T("Pdf.Ext.Note"),
                rows));
        }

        // ----- Displays: one specification card per panel. ------------------------
        foreach (GallaVia.Models.DisplayPanelInfo display in d.Displays)
        {
            var panel = new DisplayPanelViewModel(display);
            var rows = panel.Lines.Select(l => new Row(l.Label, l.Value)).ToList();
            blocks.Add(new RowCard(
                panel.Title,
                panel.Badge,
                Grey,
                Loc.T("Pdf.Displays.Note"),
                rows));
        }

        return blocks;
    }

    /// <summary>One table row of a detail card.</summary>
    private sealed record Row(string Label, string Value, bool IsLink = false, bool Strong = false);

    /// <summary>A unit of content the paginator places on a page.</summary>
    private abstract record Block;

    /// <summary>Always starts a new page and contributes nothing to the current one.</summary>
    private sealed record PageBreak : Block;

    /// <summary><paramref name="Build"/> builds the block's element; it is measured and
    /// placed whole.</summary>
    private sealed record FixedBlock(Func<FrameworkElement> Build) : Block;
    private sealed record RowCard(string Title, string Status, Brush StatusFill, string? Subtitle, IReadOnlyList<Row> Rows) : Block;
    private sealed record Tile(string Title, (string Big, string Label)[] Big, string Note);
}
