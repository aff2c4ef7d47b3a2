/*
 * Draws a read-only playback bar. Callers push state through Progress, Hover and SetBands, and
 * each change that matters calls InvalidateVisual. OnRender then paints four layers in order: a
 * tinted played region, bottom-aligned waveform bars, a 2-pixel playhead and a 1-pixel hover line.
 * Theme colours are looked up on every render. Faded copies of them are rebuilt only when the
 * resource brush instances change.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ZenvaTec.Controls;

/// <summary>
/// Always-on drawn transport bar: played extent, the cached peak waveform (played vs pending
/// colours) and the playhead.
/// </summary>
public sealed class TrackMeter : FrameworkElement
{
    /// <summary>Waveform height as a fraction of the control height.</summary>
    private const double BarsHeight = 0.62;

    /// <summary>
    /// Always kept within 0..1 by the Progress setter.
    /// </summary>
    private double _progress;
    private float[]? _bands;
    /// <summary>
    /// Negative means no hover line. The setter does not clamp, so values above 1 land past the
    /// right edge.
    /// </summary>
    private double _hover = -1;

    /// <summary>
    /// The resource brushes that _played and _pending were derived from, compared by reference in
    /// UpdateBrushes.
    /// </summary>
    private Brush? _themeAir;
    private Brush? _themeText;
    private Brush _played = Brushes.Transparent;
    private Brush _pending = Brushes.Transparent;

    public TrackMeter()
    {
        // Mouse input passes through to whatever lies beneath, so Hover must be set from outside.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    /// <summary>Played extent, 0..1 of the width.</summary>
    public double Progress
    {
        get => _progress;
        set
        {
            // NaN or infinity becomes 0 before clamping. For example, 1.7 becomes 1 and -0.2
            // becomes 0.
            value = Math.Clamp(double.IsFinite(value) ? value : 0, 0, 1);
            // Skipping equal values avoids a redraw on every identical update.
            if (value != _progress)
            {
                _progress = value;
                InvalidateVisual();
            }
        }
    }

    /// <summary>Hover position (0..1) drawn as a thin line, or -1 for none.</summary>
    public double Hover
    {
        get => _hover;
        set
        {
            if (value != _hover)
            {
                _hover = value;
                InvalidateVisual();
            }
        }
    }

    /// <summary>
    /// Each value is drawn as a fraction of the waveform height, so values are expected to fall in
    /// 0..1. A null or empty array draws no bars.
    /// </summary>
    public void SetBands(float[]? bands)
    {
        _bands = bands;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0)
            return;

        var air = TryFindResource("OnAirBrush") as Brush ?? Brushes.Red;
        var tint = TryFindResource("OnAirTint") as Brush ?? Brushes.Transparent;
        var text = TryFindResource("SecondaryText") as Brush ?? Brushes.Gray;
        UpdateBrushes(air, text);

        var playedX = Math.Round(width * _progress);
        if (playedX > 0)
            dc.DrawRectangle(tint, null, new Rect(0, 0, playedX, height));

        var bands = _bands;
        if (bands is { Length: > 0 })
        {
            // Worked example: width 200 with 40 bands gives barWidth 5, gap 1 and a drawn width of
            // 4.
            var barWidth = width / bands.Length;
            var gap = Math.Max(1, Math.Round(barWidth * 0.25));
            var maxHeight = height * BarsHeight;
            for (var i = 0; i < bands.Length; i++)
            {
                // With height 50, maxHeight is 31, so a band of 0.5 gives round(15.5) = 16 pixels,
                // drawn up from the bottom edge.
                var barHeight = Math.Round(bands[i] * maxHeight);
                if (barHeight < 1)
                    continue;
                var x = Math.Round(i * barWidth);
                // A bar counts as played once its centre lies left of the played edge.
                dc.DrawRectangle(
                    x + barWidth / 2 < playedX ? _played : _pending,
                    null,
                    new Rect(x, height - barHeight, Math.Max(1, Math.Round(barWidth - gap)), barHeight));
            }
        }

        // The playhead is drawn after the bars so it sits on top, ending exactly at the played
        // edge.
        if (playedX > 0)
            dc.DrawRectangle(air, null, new Rect(Math.Min(playedX, width) - 2, 0, 2, height));

        if (_hover >= 0)
            dc.DrawRectangle(text, null, new Rect(Math.Round(width * _hover), 0, 1, height));
    }

    private void UpdateBrushes(Brush air, Brush text)
    {
        // Reference checks keep this method from cloning and freezing new brushes on every frame.
        if (ReferenceEquals(air, _themeAir) && ReferenceEquals(text, _themeText))
            return;
        _themeAir = air;
        _themeText = text;
        _played = Faded(air, 0.42);
        _pending = Faded(text, 0.22);
    }

    private static Brush Faded(Brush brush, double opacity)
    {
        // The clone is changed and frozen, never the shared theme resource.
        var copy = brush.CloneCurrentValue();
        copy.Opacity = opacity;
        copy.Freeze();
        return copy;
    }
}
