/*
 * Draws a fixed 224×72 brand mark from one static, frozen DrawingGroup that is built once by
 * CreateArtwork and shared by every instance. CreateArtwork records the badge and then the
 * wordmark, each under its own stack of pushed transforms, so the path coordinates can stay in
 * their own units. OnRender only replays that drawing. Glyph and Brush are helpers used while the
 * drawing is recorded.
 */
using System.Windows;
using System.Windows.Media;

namespace Cytetec.Monitor.Controls;

/// <summary>
/// Draws the header brand mark (diamond badge and wordmark) directly through
/// a frozen DrawingGroup rendered in <see cref="OnRender"/>.
/// </summary>
public sealed class HeaderBrandMark : FrameworkElement
{
    /// <summary>
    /// Built once when the type initialises and frozen, so all instances reuse the same drawing and
    /// it cannot be changed after creation.
    /// </summary>
    private static readonly DrawingGroup Artwork = CreateArtwork();
    /// <summary>
    /// Maps 862 path units to 68 pixels. The diamond spans y 41 to 903, which is 862 units, so the
    /// badge is 68 px tall inside the 72 px height.
    /// </summary>
    private const double BadgeScale = 68d / 862d;
    private const string Diamond = "M672 41C712 41 738.25 56 768.25 86L1054.75 372.5C1083.5 401.25 1096 433.25 1096 472C1096 510.75 1083.5 542.75 1054.75 571.5L768.25 858C738.25 888 712 903 672 903C632 903 605.75 888 575.75 858L289.25 571.5C260.5 542.75 248 510.75 248 472C248 433.25 260.5 401.25 289.25 372.5L575.75 86C605.75 56 632 41 672 41Z";
    private const string Wave = "M325 438L461 423C491 420 501 408 514 385L534 353C547 332 565 323 594 323H748C777 323 795 332 808 353L828 385C841 408 851 420 881 423L1019 438L877 449C839 452 821 444 804 423L780 385C766 363 761 357 742 357H600C581 357 576 363 562 385L538 423C521 444 503 452 465 449Z";

    public HeaderBrandMark()
    {
        // The artwork is drawn in fixed pixel coordinates that fit 224×72. If these sizes changed,
        // the drawing would not rescale and could overflow the element.
        Width = 224;
        Height = 72;
        UseLayoutRounding = true;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // The drawing is replayed in local coordinates with no scaling to the element's actual
        // size.
        drawingContext.DrawDrawing(Artwork);
    }

    private static DrawingGroup CreateArtwork()
    {
        var group = new DrawingGroup();
        using (DrawingContext dc = group.Open())
        {
            var badge = Brush(17, 22, 27);
            var strong = Brush(214, 220, 227);
            var accent = Brush(191, 203, 214);
            var signature = Brush(227, 232, 237);
            var wordAccent = Brush(128, 191, 215);

            var diamond = Geometry.Parse(Diamond);
            var innerRing = diamond.Clone();
            // Inner ring: the diamond scaled about its centre (672,472).
            innerRing.Transform = new ScaleTransform(0.88, 0.88, 672, 472);
            var wave = Geometry.Parse(Wave);
            var highlight = wave.Clone();
            // Mirror copy of the wave, reflected vertically about y = 469.5.
            highlight.Transform = new MatrixTransform(1, 0, 0, -1, 0, 939);

            // Pushed transforms apply to geometry from the most recent back. Each point is first
            // shifted so the diamond centre (672,472) sits at the origin, then scaled by
            // BadgeScale, then moved to (36,36), the vertical centre of the 72 px height.
            dc.PushTransform(new TranslateTransform(36, 36));
            dc.PushTransform(new ScaleTransform(BadgeScale, BadgeScale));
            dc.PushTransform(new TranslateTransform(-672, -472));
            dc.DrawGeometry(badge, null, diamond);
            // Pen widths are in path units and are scaled with the geometry. For example, 22.18 ×
            // 68/862 ≈ 1.75 px for the outline, and 13.31 × 68/862 ≈ 1.05 px for the inner ring.
            dc.DrawGeometry(null, new Pen(strong, 22.183823529411764), diamond);
            dc.DrawGeometry(null, new Pen(accent, 13.310294117647059), innerRing);
            dc.DrawGeometry(signature, null, wave);
            dc.DrawGeometry(signature, null, highlight);
            // There is one Pop per PushTransform above. An unbalanced count would leak the badge
            // transforms into the wordmark.
            dc.Pop();
            dc.Pop();
            dc.Pop();

            // Wordmark glyphs share one translate/scale transform.
            dc.PushTransform(new TranslateTransform(84, 30.441687344913152));
            // Each glyph height of about 63 units scales to about 10.9 px. Starting at y 30.44,
            // the text therefore spans about 30.4 to 41.4, centred near 36.
            dc.PushTransform(new ScaleTransform(0.17369727047146402, 0.17369727047146402));
            Glyph(dc, strong, 0, 0, "M0 63V6Q0 0 7 0H61C79 0 88 8 88 23C88 36 81 43 67 45L88 63H60L39 44H22V63ZM22 16V29H57Q65 29 65 23Q65 16 57 16Z");
            Glyph(dc, strong, 120, -1, "M23 0H66C82 0 89 8 89 22V42C89 57 82 64 66 64H23C7 64 0 57 0 42V22C0 8 7 0 23 0ZM28 17Q22 17 22 23V41Q22 47 28 47H61Q67 47 67 41V23Q67 17 61 17Z");
            Glyph(dc, strong, 240, 0, "M46 0H68V41C68 57 60 63 43 63H0V45H38Q46 45 46 37Z");
            Glyph(dc, strong, 339, 0, "M0 63L37 0H62L99 63H74L66 49H33L25 63ZM42 33H57L49.5 19Z");
            Glyph(dc, wordAccent, 452, 0, "M0 0H26L47 41L63 0H82L99 41L111 0H137L114 63H88L72 28L57 63H31Z");
            Glyph(dc, wordAccent, 616, 0, "M0 0H74V16H23V23H65V39H23V46H74V62H0Z");
            // This is the last glyph, offset 724 units: 84 + 724 × 0.1737 ≈ 209.8 px, which leaves
            // it inside the 224 px width.
            Glyph(dc, wordAccent, 724, 0, "M0 62V0H23L59 36V0H82V62H60L23 26V62Z");
            dc.Pop();
            dc.Pop();
        }

        // Freezing is needed so the static group can be shared across instances and threads.
        group.Freeze();
        return group;
    }

    /// <summary>
    /// The offset is pushed inside the wordmark scale, so x and y are in glyph units rather than
    /// pixels.
    /// </summary>
    private static void Glyph(DrawingContext dc, Brush fill, double x, double y, string path)
    {
        dc.PushTransform(new TranslateTransform(x, y));
        // The "F0" prefix selects the EvenOdd fill rule, so inner subpaths such as letter counters
        // are cut out instead of filled.
        dc.DrawGeometry(fill, null, Geometry.Parse("F0 " + path));
        dc.Pop();
    }

    private static SolidColorBrush Brush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        // Frozen brushes can be captured in the shared frozen drawing.
        brush.Freeze();
        return brush;
    }
}
