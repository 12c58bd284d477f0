/*
 * Draws a framed track overview. It draws an optional beat grid from Bpm and DurationSeconds, then
 * either placeholder text when Peaks is null or empty, or a centre line, a tinted played area, one
 * vertical stroke per pixel column sampled from Peaks, and a white playhead at Progress. Every
 * property is registered with AffectsRender, so any change triggers OnRender, which rebuilds all
 * brushes, pens and geometries on each pass.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ZalreDor.Visuals;

public sealed class TrackWaveformControl : FrameworkElement
{
    /// <summary>
    /// OnRender clamps each peak to 0..1 and stretches the array evenly over the content width, so
    /// its length need not match the control width.
    /// </summary>
    public static readonly DependencyProperty PeaksProperty = DependencyProperty.Register(
        nameof(Peaks),
        typeof(float[]),
        typeof(TrackWaveformControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress),
        typeof(double),
        typeof(TrackWaveformControl),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BpmProperty = DependencyProperty.Register(
        nameof(Bpm),
        typeof(double),
        typeof(TrackWaveformControl),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DurationSecondsProperty = DependencyProperty.Register(
        nameof(DurationSeconds),
        typeof(double),
        typeof(TrackWaveformControl),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AccentColorProperty = DependencyProperty.Register(
        nameof(AccentColor),
        typeof(Color),
        typeof(TrackWaveformControl),
        new FrameworkPropertyMetadata(Color.FromRgb(34, 207, 255), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty EmptyTextProperty = DependencyProperty.Register(
        nameof(EmptyText),
        typeof(string),
        typeof(TrackWaveformControl),
        new FrameworkPropertyMetadata("Kein Titel geladen", FrameworkPropertyMetadataOptions.AffectsRender));

    public float[]? Peaks
    {
        get => (float[]?)GetValue(PeaksProperty);
        set => SetValue(PeaksProperty, value);
    }

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public double Bpm
    {
        get => (double)GetValue(BpmProperty);
        set => SetValue(BpmProperty, value);
    }

    public double DurationSeconds
    {
        get => (double)GetValue(DurationSecondsProperty);
        set => SetValue(DurationSecondsProperty, value);
    }

    public Color AccentColor
    {
        get => (Color)GetValue(AccentColorProperty);
        set => SetValue(AccentColorProperty, value);
    }

    public string? EmptyText
    {
        get => (string?)GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 2 || height <= 2)
        {
            return;
        }

        // The half-pixel offset centres the 1 px border on pixel boundaries so it is not blurred.
        var outer = new Rect(0.5, 0.5, width - 1, height - 1);
        drawingContext.DrawRoundedRectangle(
            new SolidColorBrush(Color.FromRgb(5, 13, 23)),
            new Pen(new SolidColorBrush(Color.FromArgb(220, AccentColor.R, AccentColor.G, AccentColor.B)), 1),
            outer,
            5,
            5);

        // The content area is inset 7 px left and right and 4 px top and bottom; Math.Max keeps
        // both sizes at least 1 px for the column count and divisions below.
        var content = new Rect(7, 4, Math.Max(1, width - 14), Math.Max(1, height - 8));
        // The grid is drawn before the peak check so it also shows behind the placeholder.
        DrawBeatGrid(drawingContext, content);

        var peaks = Peaks;
        if (peaks is null || peaks.Length == 0)
        {
            DrawEmptyText(drawingContext, content);
            return;
        }

        var center = content.Top + (content.Height / 2d);
        drawingContext.DrawLine(
            new Pen(new SolidColorBrush(Color.FromArgb(70, 116, 150, 170)), 0.7),
            new Point(content.Left, center),
            new Point(content.Right, center));

        var progress = Math.Clamp(Progress, 0d, 1d);
        var progressX = content.Left + (content.Width * progress);
        if (progress > 0)
        {
            drawingContext.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(20, AccentColor.R, AccentColor.G, AccentColor.B)),
                null,
                new Rect(content.Left, content.Top, Math.Max(0, progressX - content.Left), content.Height));
        }

        var playedGeometry = new StreamGeometry();
        var remainingGeometry = new StreamGeometry();
        // There is one stroke per whole unit of content width, so 286.6 wide gives 286 columns.
        var columns = Math.Max(1, (int)Math.Floor(content.Width));

        using (var playedContext = playedGeometry.Open())
        using (var remainingContext = remainingGeometry.Open())
        {
            for (var column = 0; column < columns; column++)
            {
                // Ratio runs from 0 at the first column to exactly 1 at the last, so strokes span
                // the full width; a single column uses 0 instead of dividing by zero.
                var ratio = columns <= 1 ? 0 : column / (double)(columns - 1);
                // Example: 1000 peaks and 287 columns give column 143 a ratio of 0.5 and index
                // round(499.5) = 500 under the default to-even rounding; Math.Min guards the last
                // index.
                var peakIndex = Math.Min(peaks.Length - 1, (int)Math.Round(ratio * (peaks.Length - 1)));
                var peak = Math.Clamp(peaks[peakIndex], 0f, 1f);
                // Strokes reach at most 46 percent of the content height each way from the centre;
                // the 0.7 floor keeps silent passages visible as a short tick.
                var amplitude = Math.Max(0.7, peak * content.Height * 0.46d);
                var x = content.Left + (ratio * content.Width);
                var topPoint = new Point(x, center - amplitude);
                var bottomPoint = new Point(x, center + amplitude);
                // Columns at or before the playhead count as played, so at progress 0 the first
                // column is still played.
                var target = ratio <= progress ? playedContext : remainingContext;
                // Each column is its own open, unfilled figure, so the strokes are never joined
                // into one outline.
                target.BeginFigure(topPoint, isFilled: false, isClosed: false);
                target.LineTo(bottomPoint, isStroked: true, isSmoothJoin: false);
            }
        }

        playedGeometry.Freeze();
        remainingGeometry.Freeze();

        drawingContext.DrawGeometry(null,
            new Pen(new SolidColorBrush(Color.FromArgb(245, AccentColor.R, AccentColor.G, AccentColor.B)), 1.15),
            playedGeometry);
        drawingContext.DrawGeometry(null,
            new Pen(new SolidColorBrush(Color.FromArgb(120, AccentColor.R, AccentColor.G, AccentColor.B)), 0.9),
            remainingGeometry);

        // The playhead is drawn last so it sits over the waveform; at progress 0 it still appears
        // on the left edge.
        drawingContext.DrawLine(
            new Pen(Brushes.White, 1.45),
            new Point(progressX, content.Top),
            new Point(progressX, content.Bottom));
    }

    private void DrawBeatGrid(DrawingContext drawingContext, Rect content)
    {
        // Without a positive tempo and duration, or with less than one whole beat, no grid is
        // drawn.
        if (Bpm <= 0d || DurationSeconds <= 0d)
        {
            return;
        }

        var beatCount = DurationSeconds * Bpm / 60d;
        if (beatCount < 1d)
        {
            return;
        }

        var beatWidth = content.Width / beatCount;
        // The step is 4 beats when one beat is at least 5 px wide, 16 when four beats are, and 64
        // otherwise. Example: 120 BPM over 180 s is 360 beats; across 700 px a beat is about 1.94
        // px, so the step is 16.
        var denominator = beatWidth >= 5d ? 4 : beatWidth * 4d >= 5d ? 16 : 64;
        // Continuing the example, floor(360 / 16) = 22, and the inclusive loop draws 23 lines at
        // beats 0 to 352, never past the last beat. Beats 0, 64, 128, 192, 256 and 320 get the
        // brighter, thicker pen.
        var lineCount = (int)Math.Floor(beatCount / denominator);

        for (var line = 0; line <= lineCount; line++)
        {
            var beat = line * denominator;
            var x = content.Left + (content.Width * beat / beatCount);
            var isBar = beat % 64 == 0;
            var alpha = isBar ? (byte)75 : (byte)36;
            var thickness = isBar ? 0.9 : 0.55;
            drawingContext.DrawLine(
                new Pen(new SolidColorBrush(Color.FromArgb(alpha, AccentColor.R, AccentColor.G, AccentColor.B)), thickness),
                new Point(x, content.Top),
                new Point(x, content.Bottom));
        }
    }

    /// <summary>
    /// Text trims with an ellipsis beyond the content width and is centred vertically; the offset
    /// is clamped to 0 so taller text starts at the top. PixelsPerDip from the current DPI keeps
    /// glyph scaling correct.
    /// </summary>
    private void DrawEmptyText(DrawingContext drawingContext, Rect content)
    {
        var text = new FormattedText(
            string.IsNullOrWhiteSpace(EmptyText) ? "Kein Titel geladen" : EmptyText,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            10.5,
            new SolidColorBrush(Color.FromRgb(104, 139, 157)),
            VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = content.Width,
            Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
        };

        drawingContext.DrawText(
            text,
            new Point(content.Left, content.Top + Math.Max(0, (content.Height - text.Height) / 2d)));
    }
}
