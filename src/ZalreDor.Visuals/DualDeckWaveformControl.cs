/*
 * Renders two audio decks as mirrored waveforms, deck A above a shared divider and deck B below
 * it, with a fixed playhead in the middle. Every bindable property invalidates rendering. OnRender
 * condenses the current inputs into a value key and redraws only when that key changes; otherwise
 * it replays the frozen drawing it cached last time. On a redraw, DrawFrame splits the area into
 * two halves and calls DrawDeck for each. DrawDeck shows a time window centred on that deck's
 * position, drawing grids, marker ranges, frequency layers, point markers and a legend, in that
 * order. Each layer's outline comes from BuildLayerGeometry, which reads the peak arrays through
 * SamplePeak.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace ZalreDor.Visuals;

/// <summary>
/// Draws the whole frame in OnRender and keeps a single cached drawing, so the control holds no
/// child visuals.
/// </summary>
public sealed class DualDeckWaveformControl : FrameworkElement
{
    /// <summary>
    /// Each property is registered with AffectsRender, so setting it schedules OnRender; whether
    /// anything is redrawn is then decided by the cache key.
    /// </summary>
    public static readonly DependencyProperty PeaksAProperty = RegisterArray(nameof(PeaksA));
    public static readonly DependencyProperty PeaksBProperty = RegisterArray(nameof(PeaksB));
    public static readonly DependencyProperty BassPeaksAProperty = RegisterArray(nameof(BassPeaksA));
    public static readonly DependencyProperty MidPeaksAProperty = RegisterArray(nameof(MidPeaksA));
    public static readonly DependencyProperty HighPeaksAProperty = RegisterArray(nameof(HighPeaksA));
    public static readonly DependencyProperty BassPeaksBProperty = RegisterArray(nameof(BassPeaksB));
    public static readonly DependencyProperty MidPeaksBProperty = RegisterArray(nameof(MidPeaksB));
    public static readonly DependencyProperty HighPeaksBProperty = RegisterArray(nameof(HighPeaksB));
    public static readonly DependencyProperty MarkersAProperty = RegisterMarkers(nameof(MarkersA));
    public static readonly DependencyProperty MarkersBProperty = RegisterMarkers(nameof(MarkersB));
    public static readonly DependencyProperty PositionSecondsAProperty = RegisterDouble(nameof(PositionSecondsA));
    public static readonly DependencyProperty PositionSecondsBProperty = RegisterDouble(nameof(PositionSecondsB));
    public static readonly DependencyProperty DurationSecondsAProperty = RegisterDouble(nameof(DurationSecondsA));
    public static readonly DependencyProperty DurationSecondsBProperty = RegisterDouble(nameof(DurationSecondsB));
    public static readonly DependencyProperty BpmAProperty = RegisterDouble(nameof(BpmA));
    public static readonly DependencyProperty BpmBProperty = RegisterDouble(nameof(BpmB));
    /// <summary>
    /// Visible span per deck in seconds, default 30; DrawDeck clamps it to 5..120.
    /// </summary>
    public static readonly DependencyProperty WindowSecondsProperty =
        DependencyProperty.Register(nameof(WindowSeconds), typeof(double), typeof(DualDeckWaveformControl), new FrameworkPropertyMetadata(30d, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Grid that positions are rounded to before caching, default 0.04 s; OnRender clamps it to
    /// 0.02..0.25 s.
    /// </summary>
    public static readonly DependencyProperty RenderStepSecondsProperty =
        DependencyProperty.Register(nameof(RenderStepSeconds), typeof(double), typeof(DualDeckWaveformControl), new FrameworkPropertyMetadata(0.04d, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// When true, DrawDeck draws one plain layer with no grids, markers or legend, and the
    /// background is a solid brush.
    /// </summary>
    public static readonly DependencyProperty LowPowerModeProperty =
        DependencyProperty.Register(nameof(LowPowerMode), typeof(bool), typeof(DualDeckWaveformControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Shown in a deck's half when that deck has no usable peak data.
    /// </summary>
    public static readonly DependencyProperty EmptyTextAProperty = RegisterText(nameof(EmptyTextA), "Deck A: kein Titel geladen");
    public static readonly DependencyProperty EmptyTextBProperty = RegisterText(nameof(EmptyTextB), "Deck B: kein Titel geladen");

    /// <summary>
    /// Frozen drawing of the last rendered frame; OnRender replays it while the key stays equal.
    /// </summary>
    private DrawingGroup? _cachedFrame;
    /// <summary>
    /// Key the cached frame was built from; until the first build it is the default struct.
    /// </summary>
    private WaveRenderCacheKey _cachedFrameKey;
    /// <summary>
    /// Needed because the default key alone cannot show that no frame has been built yet.
    /// </summary>
    private bool _hasCachedFrame;

    public float[]? PeaksA { get => (float[]?)GetValue(PeaksAProperty); set => SetValue(PeaksAProperty, value); }
    public float[]? PeaksB { get => (float[]?)GetValue(PeaksBProperty); set => SetValue(PeaksBProperty, value); }
    public float[]? BassPeaksA { get => (float[]?)GetValue(BassPeaksAProperty); set => SetValue(BassPeaksAProperty, value); }
    public float[]? MidPeaksA { get => (float[]?)GetValue(MidPeaksAProperty); set => SetValue(MidPeaksAProperty, value); }
    public float[]? HighPeaksA { get => (float[]?)GetValue(HighPeaksAProperty); set => SetValue(HighPeaksAProperty, value); }
    public float[]? BassPeaksB { get => (float[]?)GetValue(BassPeaksBProperty); set => SetValue(BassPeaksBProperty, value); }
    public float[]? MidPeaksB { get => (float[]?)GetValue(MidPeaksBProperty); set => SetValue(MidPeaksBProperty, value); }
    public float[]? HighPeaksB { get => (float[]?)GetValue(HighPeaksBProperty); set => SetValue(HighPeaksBProperty, value); }
    public WaveformTimelineMarker[]? MarkersA { get => (WaveformTimelineMarker[]?)GetValue(MarkersAProperty); set => SetValue(MarkersAProperty, value); }
    public WaveformTimelineMarker[]? MarkersB { get => (WaveformTimelineMarker[]?)GetValue(MarkersBProperty); set => SetValue(MarkersBProperty, value); }
    public double PositionSecondsA { get => (double)GetValue(PositionSecondsAProperty); set => SetValue(PositionSecondsAProperty, value); }
    public double PositionSecondsB { get => (double)GetValue(PositionSecondsBProperty); set => SetValue(PositionSecondsBProperty, value); }
    public double DurationSecondsA { get => (double)GetValue(DurationSecondsAProperty); set => SetValue(DurationSecondsAProperty, value); }
    public double DurationSecondsB { get => (double)GetValue(DurationSecondsBProperty); set => SetValue(DurationSecondsBProperty, value); }
    public double BpmA { get => (double)GetValue(BpmAProperty); set => SetValue(BpmAProperty, value); }
    public double BpmB { get => (double)GetValue(BpmBProperty); set => SetValue(BpmBProperty, value); }
    public double WindowSeconds { get => (double)GetValue(WindowSecondsProperty); set => SetValue(WindowSecondsProperty, value); }
    public double RenderStepSeconds { get => (double)GetValue(RenderStepSecondsProperty); set => SetValue(RenderStepSecondsProperty, value); }
    public bool LowPowerMode { get => (bool)GetValue(LowPowerModeProperty); set => SetValue(LowPowerModeProperty, value); }
    public string? EmptyTextA { get => (string?)GetValue(EmptyTextAProperty); set => SetValue(EmptyTextAProperty, value); }
    public string? EmptyTextB { get => (string?)GetValue(EmptyTextBProperty); set => SetValue(EmptyTextBProperty, value); }

    /// <summary>
    /// Array properties default to null, which DrawDeck treats the same as an empty array.
    /// </summary>
    private static DependencyProperty RegisterArray(string name) =>
        DependencyProperty.Register(name, typeof(float[]), typeof(DualDeckWaveformControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    private static DependencyProperty RegisterMarkers(string name) =>
        DependencyProperty.Register(name, typeof(WaveformTimelineMarker[]), typeof(DualDeckWaveformControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    private static DependencyProperty RegisterDouble(string name) =>
        DependencyProperty.Register(name, typeof(double), typeof(DualDeckWaveformControl), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    private static DependencyProperty RegisterText(string name, string defaultValue) =>
        DependencyProperty.Register(name, typeof(string), typeof(DualDeckWaveformControl), new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Builds a key from everything that can change the picture and rebuilds the frame only when
    /// the key differs from the cached one. Rapid position updates that round to the same step
    /// therefore cost only a DrawDrawing call.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var width = ActualWidth;
        var height = ActualHeight;
        // Below 20 px in either direction nothing is drawn and the cache is left untouched.
        if (width < 20 || height < 20) return;

        // A RenderStepSeconds of 0.01 becomes 0.02 and one of 1.0 becomes 0.25.
        var step = Math.Clamp(RenderStepSeconds, 0.02, 0.25);
        // The rounded positions are used both in the key and for the drawing itself, so the
        // waveform scrolls in whole steps. For example, 12.345 s with a 0.04 s step gives
        // round(308.625) = 309 steps, which is 12.36 s.
        var positionA = QuantizePosition(PositionSecondsA, step);
        var positionB = QuantizePosition(PositionSecondsB, step);
        // Sizes are stored at double resolution, so a width of 400.3 is stored as 801. BPM is
        // stored in hundredths, so 127.994 becomes 12799. Arrays are identified by instance rather
        // than content, so new peak data must be assigned as a new array for the frame to change.
        var renderKey = new WaveRenderCacheKey(
            PixelWidth: (int)Math.Round(width * 2d),
            PixelHeight: (int)Math.Round(height * 2d),
            PeaksA: ReferenceId(PeaksA),
            BassA: ReferenceId(BassPeaksA),
            MidA: ReferenceId(MidPeaksA),
            HighA: ReferenceId(HighPeaksA),
            MarkersA: ReferenceId(MarkersA),
            PeaksB: ReferenceId(PeaksB),
            BassB: ReferenceId(BassPeaksB),
            MidB: ReferenceId(MidPeaksB),
            HighB: ReferenceId(HighPeaksB),
            MarkersB: ReferenceId(MarkersB),
            PositionAMilliseconds: ToMilliseconds(positionA),
            PositionBMilliseconds: ToMilliseconds(positionB),
            DurationAMilliseconds: ToMilliseconds(DurationSecondsA),
            DurationBMilliseconds: ToMilliseconds(DurationSecondsB),
            BpmAHundredths: (int)Math.Round(BpmA * 100d),
            BpmBHundredths: (int)Math.Round(BpmB * 100d),
            WindowMilliseconds: ToMilliseconds(WindowSeconds),
            LowPowerMode: LowPowerMode,
            EmptyTextA: EmptyTextA ?? string.Empty,
            EmptyTextB: EmptyTextB ?? string.Empty);

        // The null check also covers a frame that is flagged as built but was never stored.
        if (!_hasCachedFrame || !_cachedFrameKey.Equals(renderKey) || _cachedFrame is null)
        {
            var drawing = new DrawingGroup();
            // Disposing the context closes the DrawingGroup, and it must happen before the group
            // can be frozen or drawn.
            using (var innerContext = drawing.Open())
            {
                DrawFrame(innerContext, width, height, positionA, positionB);
            }

            // Freezing makes the cached group read-only, so it can be replayed on later renders
            // without being copied.
            if (drawing.CanFreeze) drawing.Freeze();
            _cachedFrame = drawing;
            _cachedFrameKey = renderKey;
            _hasCachedFrame = true;
        }

        // Reached with a non-null frame either way, because the branch above fills it whenever it
        // is missing.
        dc.DrawDrawing(_cachedFrame);
    }

    /// <summary>
    /// Paints the background and border, draws both decks, then draws the divider and playhead last
    /// so they lie over both waveforms.
    /// </summary>
    private void DrawFrame(DrawingContext dc, double width, double height, double positionA, double positionB)
    {
        // The half-pixel inset puts the 1 px border on pixel centres so it stays inside the
        // control.
        var content = new Rect(0.5, 0.5, width - 1, height - 1);
        Brush bg = LowPowerMode
            ? new SolidColorBrush(Color.FromRgb(5, 13, 23))
            : new LinearGradientBrush(Color.FromRgb(4, 11, 20), Color.FromRgb(7, 17, 29), new Point(0, 0), new Point(0, 1));
        bg.Freeze();
        var border = new Pen(new SolidColorBrush(Color.FromRgb(27, 74, 101)), 1); border.Freeze();
        dc.DrawRoundedRectangle(bg, border, content, 6, 6);

        // Inset by 7 px on each side and 4 px at top and bottom. For a height of 100, the graph
        // runs from y 4 to 96 and its centre is at 50.
        var graph = new Rect(7, 4, Math.Max(1, width - 14), Math.Max(1, height - 8));
        var center = graph.Top + graph.Height / 2;
        // Both halves leave 1 px on either side of the centre. With the numbers above, the upper
        // half covers 4..49 and the lower half starts at 51, each 45 px tall.
        var upper = new Rect(graph.Left, graph.Top, graph.Width, Math.Max(1, center - graph.Top - 1));
        var lower = new Rect(graph.Left, center + 1, graph.Width, Math.Max(1, graph.Bottom - center - 1));

        // Deck A uses the upper half and deck B the lower half. The two accent colours trade
        // places between decks, so each deck's mid and high layers swap hues.
        DrawDeck(dc, upper, true, BassPeaksA, MidPeaksA, HighPeaksA, PeaksA, MarkersA, positionA, DurationSecondsA, BpmA,
            Color.FromRgb(34, 207, 255), Color.FromRgb(183, 105, 255), EmptyTextA);
        DrawDeck(dc, lower, false, BassPeaksB, MidPeaksB, HighPeaksB, PeaksB, MarkersB, positionB, DurationSecondsB, BpmB,
            Color.FromRgb(185, 72, 255), Color.FromRgb(92, 226, 255), EmptyTextB);
        DrawCenterAndPlayLine(dc, graph, center);
    }

    /// <summary>
    /// Non-finite or non-positive positions snap to 0, so a deck cannot render at a negative time.
    /// </summary>
    private static double QuantizePosition(double position, double step)
    {
        if (!double.IsFinite(position) || position <= 0) return 0;
        return Math.Round(position / step) * step;
    }

    /// <summary>
    /// NaN and infinities become 0. Out-of-range values saturate at the int limits rather than
    /// overflowing the cast; 1e10 s, for example, becomes int.MaxValue.
    /// </summary>
    private static int ToMilliseconds(double seconds)
    {
        if (!double.IsFinite(seconds)) return 0;
        return (int)Math.Clamp(Math.Round(seconds * 1000d), int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// Null maps to 0. Otherwise the identity hash is used, which is unaffected by an array's
    /// contents.
    /// </summary>
    private static int ReferenceId(object? value) => value is null ? 0 : RuntimeHelpers.GetHashCode(value);

    /// <summary>
    /// The window is centred on the deck position, so the control's horizontal centre, where the
    /// playhead is drawn, shows that time. With a 30 s window at 60 s, the deck covers 45..75 s.
    /// Waveforms grow from the edge of each half that faces the divider, upward for deck A and
    /// downward for deck B.
    /// </summary>
    private void DrawDeck(DrawingContext dc, Rect half, bool upper, float[]? bass, float[]? mid, float[]? high, float[]? legacy, WaveformTimelineMarker[]? markers,
        double positionSeconds, double durationSeconds, double bpm, Color deckAccent, Color highAccent, string? emptyText)
    {
        // The bounds keep the window from collapsing or becoming too wide to read; 2 s becomes 5.
        var visible = Math.Clamp(WindowSeconds, 5d, 120d);
        var start = positionSeconds - visible / 2d;
        var end = start + visible;
        if (!LowPowerMode) DrawTimeGrid(dc, half, start, end, deckAccent);

        // The three band layers are used only when all three arrays have data. Otherwise the
        // legacy array is needed, and if it is also empty only the empty text is drawn.
        var hasBands = HasData(bass) && HasData(mid) && HasData(high);
        if (!hasBands && !HasData(legacy)) { DrawEmptyText(dc, half, emptyText, deckAccent); return; }

        // The baseline sits 1 px from the half's edge nearest the divider.
        var baseline = upper ? half.Bottom - 1d : half.Top + 1d;
        var amplitude = Math.Max(2d, half.Height - 7d);
        // On this path either all bands have data or the legacy array does, so band is never null
        // and the mid band is preferred whenever it exists.
        if (LowPowerMode)
        {
            var band = HasData(mid) ? mid : HasData(legacy) ? legacy : HasData(bass) ? bass : high;
            DrawSimpleFrequencyLayer(dc, half, upper, band!, durationSeconds, start, visible, baseline, amplitude * .92, deckAccent);
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(105, deckAccent.R, deckAccent.G, deckAccent.B)), .75), new Point(half.Left, baseline), new Point(half.Right, baseline));
            return;
        }

        DrawBeatGrid(dc, half, start, end, bpm, upper, deckAccent);
        DrawMarkerRanges(dc, half, upper, markers, start, end);
        // Without complete bands, all three layers draw the legacy array at their different sizes
        // and colours.
        if (!hasBands) { bass = mid = high = legacy; }
        // The layers are drawn largest first (0.98, 0.82 and 0.62 of the amplitude), so each
        // smaller layer stays visible in front of the one behind it. The bass colour here matches
        // the BASS entry in the legend.
        DrawFrequencyLayer(dc, half, upper, bass!, durationSeconds, start, visible, baseline, amplitude * .98,
            Color.FromRgb(255, 91, 48), 128, 220, 1.45, -2.2, 2.2, 3.0);
        DrawFrequencyLayer(dc, half, upper, mid!, durationSeconds, start, visible, baseline, amplitude * .82,
            deckAccent, 150, 235, 1.15, 0, 0.5, 1.8);
        DrawFrequencyLayer(dc, half, upper, high!, durationSeconds, start, visible, baseline, amplitude * .62,
            highAccent, 176, 250, .95, 2.0, -1.2, 0.9);
        // Point markers and the legend come after the layers so the waveform never covers them.
        DrawPointMarkers(dc, half, upper, markers, start, end);
        DrawBandLegend(dc, half, upper, deckAccent, highAccent);
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(115, deckAccent.R, deckAccent.G, deckAccent.B)), .75), new Point(half.Left, baseline), new Point(half.Right, baseline));
    }

    /// <summary>
    /// The low-power layer uses 4 px columns instead of 1.25, a solid fill and a single outline. A
    /// 500 px half gives 125 columns rather than 400.
    /// </summary>
    private static void DrawSimpleFrequencyLayer(DrawingContext dc, Rect half, bool upper, float[] peaks, double duration,
        double startSeconds, double windowSeconds, double baseline, double amplitudeHeight, Color color)
    {
        var geometry = BuildLayerGeometry(half, upper, peaks, duration, startSeconds, windowSeconds, baseline, amplitudeHeight, 0, 0, 4);
        if (geometry is null) return;
        var fill = new SolidColorBrush(Color.FromArgb(118, color.R, color.G, color.B)); fill.Freeze();
        var outline = new Pen(new SolidColorBrush(Color.FromArgb(225, color.R, color.G, color.B)), 1); outline.Freeze();
        dc.DrawGeometry(fill, outline, geometry);
    }

    /// <summary>
    /// Three passes draw on top of one another: an offset dark shadow, a wider faint halo, then the
    /// gradient fill with its outline.
    /// </summary>
    private static void DrawFrequencyLayer(DrawingContext dc, Rect half, bool upper, float[] peaks, double duration,
        double startSeconds, double windowSeconds, double baseline, double amplitudeHeight, Color color,
        byte fillAlpha, byte outlineAlpha, double outlineThickness, double xOffset, double depthOffset, double shadowDepth)
    {
        var geometry = BuildLayerGeometry(half, upper, peaks, duration, startSeconds, windowSeconds, baseline, amplitudeHeight, xOffset, depthOffset);
        if (geometry is null) return;

        // The shadow moves right by shadowDepth and toward the baseline of each deck: down in the
        // upper half, up in the lower half. The following Pop must stay paired with this push.
        dc.PushTransform(new TranslateTransform(shadowDepth, upper ? shadowDepth : -shadowDepth));
        var shadowPen = new Pen(new SolidColorBrush(Color.FromArgb(75, 0, 0, 0)), outlineThickness + 3.2); shadowPen.Freeze();
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)), shadowPen, geometry);
        dc.Pop();

        // The gradient starts at the baseline and ends at the outer edge, so the fill is strongest
        // near the divider.
        var fill = new LinearGradientBrush { StartPoint = upper ? new Point(0, 1) : new Point(0, 0), EndPoint = upper ? new Point(0, 0) : new Point(0, 1) };
        fill.GradientStops.Add(new GradientStop(Color.FromArgb(fillAlpha, color.R, color.G, color.B), 0));
        // The far end keeps a fifth of the base alpha with a floor of 12, so 128 gives 25 and 176
        // gives 35.
        fill.GradientStops.Add(new GradientStop(Color.FromArgb((byte)Math.Max(12, fillAlpha / 5), color.R, color.G, color.B), 1));
        fill.Freeze();
        // A pen 4 px wider than the outline, drawn first without fill, makes a soft glow around
        // the outline.
        var lowerHalo = new Pen(new SolidColorBrush(Color.FromArgb(52, color.R, color.G, color.B)), outlineThickness + 4.0); lowerHalo.Freeze();
        dc.DrawGeometry(null, lowerHalo, geometry);
        var outline = new Pen(new SolidColorBrush(Color.FromArgb(outlineAlpha, color.R, color.G, color.B)), outlineThickness); outline.Freeze();
        dc.DrawGeometry(fill, outline, geometry);
    }

    /// <summary>
    /// Returns null for an empty array or a non-positive duration, and callers then draw nothing.
    /// Otherwise it returns a closed, filled figure that runs from the left baseline, across one
    /// point per column, and back to the right baseline.
    /// </summary>
    private static StreamGeometry? BuildLayerGeometry(Rect half, bool upper, float[] peaks, double durationSeconds, double startSeconds,
        double windowSeconds, double baseline, double amplitudeHeight, double xOffset, double depthOffset, double columnSpacing = 1.25)
    {
        if (peaks.Length == 0 || durationSeconds <= 0) return null;
        // There are at least 2 columns, so fraction divides by at least 1, and spacings below 1
        // are treated as 1.
        var columns = Math.Max(2, (int)Math.Ceiling(half.Width / Math.Max(1d, columnSpacing)));
        // A positive depthOffset moves the layer's baseline in the direction its peaks grow, and a
        // negative one moves it toward the divider.
        var layerBaseline = upper ? baseline - depthOffset : baseline + depthOffset;
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(new Point(half.Left, layerBaseline), true, true);
            for (var column = 0; column < columns; column++)
            {
                var fraction = columns <= 1 ? 0d : (double)column / (columns - 1);
                var time = startSeconds + fraction * windowSeconds;
                // The exponent below 1 lifts quiet values: a peak of 0.25 is drawn at about 0.30
                // of the amplitude, while 0 and 1 stay where they are.
                var level = Math.Pow(SamplePeak(peaks, durationSeconds, time), 0.86);
                var y = upper ? layerBaseline - level * amplitudeHeight : layerBaseline + level * amplitudeHeight;
                // xOffset shifts the sampled points sideways, but the figure still closes at the
                // half's exact left and right edges.
                var x = half.Left + fraction * half.Width + xOffset;
                g.LineTo(new Point(x, y), true, false);
            }
            // Closing at the baseline makes the fill a solid area under the curve instead of a
            // strip.
            g.LineTo(new Point(half.Right, layerBaseline), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Draws range markers behind the waveform as tinted bands clipped to the window. Vocal ranges
    /// get a faint fill and a stripe along the outer edge; drum bridges get a stronger fill and
    /// border.
    /// </summary>
    private void DrawMarkerRanges(DrawingContext dc, Rect half, bool upper, WaveformTimelineMarker[]? markers, double startSeconds, double endSeconds)
    {
        if (markers is not { Length: > 0 } || endSeconds <= startSeconds) return;

        // A range is kept if any part of it overlaps the window, including ranges that only touch
        // an edge.
        foreach (var marker in markers.Where(marker => marker.IsRange && marker.EndSeconds >= startSeconds && marker.StartSeconds <= endSeconds))
        {
            var visibleStart = Math.Max(startSeconds, marker.StartSeconds);
            var visibleEnd = Math.Min(endSeconds, marker.EndSeconds);
            var left = TimeToX(half, visibleStart, startSeconds, endSeconds);
            var right = TimeToX(half, visibleEnd, startSeconds, endSeconds);
            if (right - left < 1) continue;

            var color = GetMarkerColor(marker.Kind);
            // Alpha differs by kind: Vocal fills at 22, DrumBridge at 54 and other kinds at 30.
            var fillAlpha = marker.Kind == WaveformMarkerKind.Vocal ? (byte)22 : marker.Kind == WaveformMarkerKind.DrumBridge ? (byte)54 : (byte)30;
            var borderAlpha = marker.Kind == WaveformMarkerKind.Vocal ? (byte)70 : marker.Kind == WaveformMarkerKind.DrumBridge ? (byte)205 : (byte)92;
            var rect = new Rect(left, half.Top + 1, Math.Max(1, right - left), Math.Max(1, half.Height - 2));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(fillAlpha, color.R, color.G, color.B)), new Pen(new SolidColorBrush(Color.FromArgb(borderAlpha, color.R, color.G, color.B)), .7), rect);

            // Vocal ranges never get a label. Other ranges get one only when at least 34 px of
            // them is visible.
            if (marker.Kind == WaveformMarkerKind.Vocal)
            {
                var stripeY = upper ? half.Top + 1 : half.Bottom - 4;
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(130, color.R, color.G, color.B)), null, new Rect(left, stripeY, Math.Max(1, right - left), 3));
            }
            else if (right - left >= 34)
            {
                // The label sits near the outer edge of the deck's half, away from the divider.
                DrawMarkerLabel(dc, marker.Label, color, left + 3, upper ? half.Top + 3 : half.Bottom - 15, marker.Confidence, compact: true);
            }
        }
    }

    /// <summary>
    /// Draws each visible point marker as a vertical line, a triangle at the outer edge and a
    /// label.
    /// </summary>
    private void DrawPointMarkers(DrawingContext dc, Rect half, bool upper, WaveformTimelineMarker[]? markers, double startSeconds, double endSeconds)
    {
        if (markers is not { Length: > 0 } || endSeconds <= startSeconds) return;
        // Sorting by time lets the label rows below alternate between neighbouring markers.
        var visible = markers
            .Where(marker => !marker.IsRange && marker.StartSeconds >= startSeconds && marker.StartSeconds <= endSeconds)
            .OrderBy(marker => marker.StartSeconds)
            .ToArray();

        for (var index = 0; index < visible.Length; index++)
        {
            var marker = visible[index];
            var color = GetMarkerColor(marker.Kind);
            var x = TimeToX(half, marker.StartSeconds, startSeconds, endSeconds);
            // These kinds get solid, thicker, near-opaque lines. All other kinds get dashed lines
            // whose opacity follows confidence: 0.5 gives 175, and anything outside 0..1 is held
            // at 125 or 225.
            var isCueLoopOrTransition = marker.Kind is WaveformMarkerKind.HotCue or WaveformMarkerKind.Loop
                or WaveformMarkerKind.TransitionStart or WaveformMarkerKind.BassSwap or WaveformMarkerKind.VocalHandover;
            var lineAlpha = isCueLoopOrTransition ? (byte)235 : (byte)Math.Clamp(125 + marker.Confidence * 100, 125, 225);
            var lineThickness = isCueLoopOrTransition ? 1.55 : 1.0;
            var line = new Pen(new SolidColorBrush(Color.FromArgb(lineAlpha, color.R, color.G, color.B)), lineThickness);
            if (!isCueLoopOrTransition) line.DashStyle = new DashStyle(new double[] { 3, 2 }, 0);
            line.Freeze();
            dc.DrawLine(line, new Point(x, half.Top + 1), new Point(x, half.Bottom - 1));
            var triangle = new StreamGeometry();
            using (var g = triangle.Open())
            {
                // The triangle sits on the outer edge and points 6 px toward the divider.
                var y = upper ? half.Top + 1 : half.Bottom - 1;
                var direction = upper ? 1 : -1;
                g.BeginFigure(new Point(x - 4.5, y), true, true);
                g.LineTo(new Point(x + 4.5, y), true, false);
                g.LineTo(new Point(x, y + direction * 6), true, false);
            }
            triangle.Freeze();
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(lineAlpha, color.R, color.G, color.B)), null, triangle);

            // Odd-numbered markers place their label 12 px further inward, so labels of markers
            // close together in time do not overlap.
            var labelY = upper ? half.Top + 4 + (index % 2) * 12 : half.Bottom - 16 - (index % 2) * 12;
            DrawMarkerLabel(dc, marker.Label, color, x + 4, labelY, marker.Confidence, compact: false);
        }
    }

    /// <summary>
    /// Blank or whitespace labels are shown as a fixed placeholder. The box opacity follows
    /// confidence.
    /// </summary>
    private void DrawMarkerLabel(DrawingContext dc, string label, Color color, double x, double y, double confidence, bool compact)
    {
        label = string.IsNullOrWhiteSpace(label) ? "MARK" : label;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var text = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"), compact ? 7.2 : 7.8, Brushes.White, dpi);
        // The label box is cut at the control's right edge, leaving a 2 px gap, but stays at least
        // 10 px wide; only a near-empty label is not drawn, and the clip keeps the text inside the box.
        var width = Math.Min(text.Width + 7, Math.Max(10, ActualWidth - x - 2));
        if (width <= 9) return;

        // A confidence of 0.5 gives alpha 180, and the clamp keeps the range 135..225.
        var alpha = (byte)Math.Clamp(135 + confidence * 90, 135, 225);
        var rect = new Rect(x, y, width, text.Height + 2);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(alpha, 4, 10, 17)), new Pen(new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B)), .65), rect, 2, 2);
        // The clip stops text in a shortened box from spilling past it.
        dc.PushClip(new RectangleGeometry(rect));
        dc.DrawText(text, new Point(x + 3.5, y + 1));
        dc.Pop();
    }

    /// <summary>
    /// Maps a time to an x position within the half. Times outside the window are pinned to the
    /// nearest edge.
    /// </summary>
    private static double TimeToX(Rect half, double time, double startSeconds, double endSeconds)
    {
        // The .001 floor keeps an empty range from dividing by zero.
        var normalized = (time - startSeconds) / Math.Max(.001, endSeconds - startSeconds);
        return half.Left + Math.Clamp(normalized, 0, 1) * half.Width;
    }

    /// <summary>
    /// Any kind not listed falls back to a pale neutral colour.
    /// </summary>
    private static Color GetMarkerColor(WaveformMarkerKind kind) => kind switch
    {
        WaveformMarkerKind.Intro => Color.FromRgb(43, 218, 205),
        WaveformMarkerKind.Outro => Color.FromRgb(79, 145, 255),
        WaveformMarkerKind.Vocal => Color.FromRgb(255, 79, 186),
        WaveformMarkerKind.Break => Color.FromRgb(93, 206, 255),
        WaveformMarkerKind.Drop => Color.FromRgb(255, 61, 126),
        WaveformMarkerKind.TransitionStart => Color.FromRgb(255, 236, 112),
        WaveformMarkerKind.BassSwap => Color.FromRgb(255, 137, 47),
        WaveformMarkerKind.VocalHandover => Color.FromRgb(94, 255, 151),
        WaveformMarkerKind.DrumBridge => Color.FromRgb(255, 42, 42),
        WaveformMarkerKind.HotCue => Color.FromRgb(255, 255, 255),
        WaveformMarkerKind.Loop => Color.FromRgb(255, 153, 43),
        _ => Color.FromRgb(225, 238, 248)
    };

    /// <summary>
    /// Places the three legend entries in a row starting 113 px left of the half's right edge, near
    /// its outer edge. The mid and high colours are the ones DrawDeck passes for that deck's
    /// layers.
    /// </summary>
    private void DrawBandLegend(DrawingContext dc, Rect half, bool upper, Color midColor, Color highColor)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var y = upper ? half.Top + 2 : half.Bottom - 14;
        // Each call moves x past its own dot and text, so the next entry begins where the previous
        // one ended.
        var x = half.Right - 113;
        DrawLegendItem(dc, ref x, y, "BASS", Color.FromRgb(255, 91, 48), dpi);
        DrawLegendItem(dc, ref x, y, "MID", midColor, dpi);
        DrawLegendItem(dc, ref x, y, "HIGH", highColor, dpi);
    }

    /// <summary>
    /// Draws a dot and a label, then moves x forward by the dot's 8 px and the text width plus 8 px
    /// of spacing.
    /// </summary>
    private static void DrawLegendItem(DrawingContext dc, ref double x, double y, string text, Color color, double pixelsPerDip)
    {
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(210, color.R, color.G, color.B)), null, new Point(x + 3, y + 5), 2.4, 2.4);
        x += 8;
        var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 7.2,
            new SolidColorBrush(Color.FromArgb(175, color.R, color.G, color.B)), pixelsPerDip);
        dc.DrawText(formatted, new Point(x, y));
        x += formatted.Width + 8;
    }

    private static bool HasData(float[]? values) => values is { Length: > 0 };

    /// <summary>
    /// Linearly interpolates between the two nearest peaks, spreading the array evenly over the
    /// duration. Times before 0 or after the duration return 0, so the curve is flat outside the
    /// track.
    /// </summary>
    private static double SamplePeak(float[] peaks, double durationSeconds, double timeSeconds)
    {
        // The duration check guards the division below.
        if (timeSeconds < 0 || timeSeconds > durationSeconds || durationSeconds <= 0) return 0;
        // With 1001 peaks over 200 s, time 50.1 gives index 250.5, so peaks 250 and 251 are
        // averaged. A single-element array always reads element 0.
        var fraction = timeSeconds / durationSeconds * (peaks.Length - 1);
        var i0 = Math.Clamp((int)Math.Floor(fraction), 0, peaks.Length - 1);
        var i1 = Math.Clamp(i0 + 1, 0, peaks.Length - 1);
        var t = fraction - i0;
        return Math.Clamp(peaks[i0] * (1d - t) + peaks[i1] * t, 0, 1);
    }

    /// <summary>
    /// The divider goes across the middle, and the playhead goes down the horizontal centre, which
    /// is where DrawDeck places each deck's current position.
    /// </summary>
    private static void DrawCenterAndPlayLine(DrawingContext dc, Rect content, double dividerY)
    {
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(120, 110, 139, 160)), .8), new Point(content.Left, dividerY), new Point(content.Right, dividerY));
        var x = content.Left + content.Width / 2;
        // Three lines from widest and faintest to thinnest and brightest make the playhead glow.
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(65, 73, 224, 255)), 7), new Point(x, content.Top), new Point(x, content.Bottom));
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(115, 213, 248, 255)), 3.2), new Point(x, content.Top), new Point(x, content.Bottom));
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(238, 253, 255)), 1.35), new Point(x, content.Top), new Point(x, content.Bottom));
        var white = new SolidColorBrush(Color.FromRgb(238, 253, 255)); white.Freeze();
        DrawMarker(dc, white, x, content.Top, true);
        DrawMarker(dc, white, x, content.Bottom, false);
    }

    /// <summary>
    /// Draws a filled triangle 10 px wide and 6 px tall, pointing down when down is true and up
    /// otherwise.
    /// </summary>
    private static void DrawMarker(DrawingContext dc, Brush brush, double x, double y, bool down)
    {
        var g = new StreamGeometry();
        using (var c = g.Open()) { c.BeginFigure(new Point(x - 5, y), true, true); c.LineTo(new Point(x + 5, y), true, false); c.LineTo(new Point(x, y + (down ? 6 : -6)), true, false); }
        g.Freeze(); dc.DrawGeometry(brush, null, g);
    }

    /// <summary>
    /// Places beats on multiples of 60/bpm counted from time 0. At 128 BPM that is every 0.46875 s.
    /// Without a positive BPM, no grid is drawn.
    /// </summary>
    private static void DrawBeatGrid(DrawingContext dc, Rect half, double startSeconds, double endSeconds, double bpm, bool upper, Color accent)
    {
        if (bpm <= 0 || endSeconds <= startSeconds) return;
        var beat = 60d / bpm;
        // One extra beat on each side guards against rounding at the edges; the normalized check
        // below removes any lines that fall outside.
        var firstBeat = (long)Math.Floor(startSeconds / beat) - 1;
        var lastBeat = (long)Math.Ceiling(endSeconds / beat) + 1;
        var range = endSeconds - startSeconds;
        for (var beatIndex = firstBeat; beatIndex <= lastBeat; beatIndex++)
        {
            var normalized = (beatIndex * beat - startSeconds) / range;
            if (normalized < 0 || normalized > 1) continue;
            var x = half.Left + normalized * half.Width;
            // Every 16th beat is drawn strongest and full height, every 4th beat medium, and all
            // others faint.
            var measure = PositiveModulo(beatIndex, 16) == 0;
            var quarter = PositiveModulo(beatIndex, 4) == 0;
            var alpha = measure ? (byte)112 : quarter ? (byte)64 : (byte)24;
            var thickness = measure ? 1.05 : quarter ? .72 : .42;
            // Lines other than the 16th-beat ones skip the outer 28% of the half, so they stay on
            // the side near the divider.
            var y1 = upper && !measure ? half.Top + half.Height * .28 : half.Top;
            var y2 = !upper && !measure ? half.Bottom - half.Height * .28 : half.Bottom;
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(alpha, accent.R, accent.G, accent.B)), thickness); pen.Freeze();
            dc.DrawLine(pen, new Point(x, y1), new Point(x, y2));
        }
    }

    /// <summary>
    /// Draws faint lines at multiples of 5 s. A window starting at 46.2 s gets its first line at 50
    /// s.
    /// </summary>
    private static void DrawTimeGrid(DrawingContext dc, Rect half, double startSeconds, double endSeconds, Color accent)
    {
        if (endSeconds <= startSeconds) return;
        for (var second = Math.Ceiling(startSeconds / 5d) * 5d; second <= endSeconds; second += 5d)
        {
            var normalized = (second - startSeconds) / (endSeconds - startSeconds);
            if (normalized < 0 || normalized > 1) continue;
            var x = half.Left + normalized * half.Width;
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(22, accent.R, accent.G, accent.B)), .5); pen.Freeze();
            dc.DrawLine(pen, new Point(x, half.Top), new Point(x, half.Bottom));
        }
    }

    /// <summary>
    /// A blank message falls back to a fixed text. The text is centred, kept 10 px from both sides,
    /// and trimmed with an ellipsis when it is too long.
    /// </summary>
    private void DrawEmptyText(DrawingContext dc, Rect half, string? text, Color accent)
    {
        text = string.IsNullOrWhiteSpace(text) ? "Kein Titel geladen" : text;
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 10.5, new SolidColorBrush(Color.FromArgb(170, accent.R, accent.G, accent.B)), VisualTreeHelper.GetDpi(this).PixelsPerDip)
        { MaxTextWidth = Math.Max(1, half.Width - 20), Trimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center };
        // When the text is taller than the half, the vertical offset is held at 0 so the text
        // starts at the top.
        dc.DrawText(formatted, new Point(half.Left + 10, half.Top + Math.Max(0, (half.Height - formatted.Height) / 2)));
    }

    /// <summary>
    /// Always returns a value from 0 to divisor minus 1. -4 mod 16 gives 12, so beats before time 0
    /// keep the same accent pattern.
    /// </summary>
    private static long PositiveModulo(long value, long divisor)
    {
        var result = value % divisor;
        return result >= 0 ? result : result + divisor;
    }

    /// <summary>
    /// Record-struct equality compares every field, including both strings, so any difference
    /// triggers a rebuild.
    /// </summary>
    private readonly record struct WaveRenderCacheKey(
        int PixelWidth,
        int PixelHeight,
        int PeaksA,
        int BassA,
        int MidA,
        int HighA,
        int MarkersA,
        int PeaksB,
        int BassB,
        int MidB,
        int HighB,
        int MarkersB,
        int PositionAMilliseconds,
        int PositionBMilliseconds,
        int DurationAMilliseconds,
        int DurationBMilliseconds,
        int BpmAHundredths,
        int BpmBHundredths,
        int WindowMilliseconds,
        bool LowPowerMode,
        string EmptyTextA,
        string EmptyTextB);
}
