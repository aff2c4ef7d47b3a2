/*
 * Lays out and draws text as a single geometry. Changes to text and font properties go through
 * Reset, which clears the cached FormattedText and geometry. Measure and arrange take a natural
 * size from the FormattedText and shrink it with FitScale when the width is too small. OnRender
 * rebuilds the geometry only when the render size, TextAlignment or VerticalAlignment differ from
 * the last build. It then draws an optional stroke followed by the fill. Separately, UpdateEffect
 * and OnPropertyChanged hold the element's Effect aside while IsEffectDisabled is true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ZenvaTec.Controls.VmixCompat;

/// <summary>
/// ZenvaTec's port of vmix-compat's <c>TextBlockDesign</c>: a vector text control with
/// Fill/Stroke semantics for lower-third templates.
/// </summary>
/// <remarks>
/// Characters are drawn as transformed path geometry, not rasterised bitmaps, so the text stays
/// sharp when scaled or clipped.
/// </remarks>
public sealed class TextBlockDesign : FrameworkElement
{
    /// <summary>
    /// The Reset callback is needed because the cached FormattedText is built from this value.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(TextBlockDesign),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
                Reset));

    /// <summary>
    /// Affects rendering only. The geometry cache doesn't depend on the brush, so no Reset is
    /// required.
    /// </summary>
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(
            nameof(Fill), typeof(Brush), typeof(TextBlockDesign),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Null by default, which means no outline is drawn.
    /// </summary>
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(
            nameof(Stroke), typeof(Brush), typeof(TextBlockDesign),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(
            nameof(StrokeThickness), typeof(double), typeof(TextBlockDesign),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Not part of the Reset set. OnRender compares it with _alignmentFor instead, because
    /// alignment only moves the geometry and doesn't change the glyphs.
    /// </summary>
    public static readonly DependencyProperty TextAlignmentProperty =
        DependencyProperty.Register(
            nameof(TextAlignment), typeof(TextAlignment), typeof(TextBlockDesign),
            new FrameworkPropertyMetadata(TextAlignment.Left, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty HighlightProperty =
        DependencyProperty.Register(nameof(Highlight), typeof(bool), typeof(TextBlockDesign), new PropertyMetadata(false));

    /// <summary>
    /// Each toggle goes through UpdateEffect.
    /// </summary>
    public static readonly DependencyProperty IsEffectDisabledProperty =
        DependencyProperty.Register(
            nameof(IsEffectDisabled), typeof(bool), typeof(TextBlockDesign),
            new PropertyMetadata(false, (d, _) => ((TextBlockDesign)d).UpdateEffect()));

    // Font props mirror TextElement's so inherited font bindings still resolve; our cache just
    // has to know when they change.
    public static readonly DependencyProperty FontFamilyProperty =
        TextElement.FontFamilyProperty.AddOwner(typeof(TextBlockDesign),
            new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits, Reset));

    /// <summary>
    /// Invalid sizes are replaced in Formatted rather than rejected here.
    /// </summary>
    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(typeof(TextBlockDesign),
            new FrameworkPropertyMetadata(SystemFonts.MessageFontSize,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits, Reset));

    public static readonly DependencyProperty FontWeightProperty =
        TextElement.FontWeightProperty.AddOwner(typeof(TextBlockDesign),
            new FrameworkPropertyMetadata(FontWeights.Normal,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits, Reset));

    public static readonly DependencyProperty FontStyleProperty =
        TextElement.FontStyleProperty.AddOwner(typeof(TextBlockDesign),
            new FrameworkPropertyMetadata(FontStyles.Normal,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits, Reset));

    public static readonly DependencyProperty FontStretchProperty =
        TextElement.FontStretchProperty.AddOwner(typeof(TextBlockDesign),
            new FrameworkPropertyMetadata(FontStretches.Normal,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits, Reset));

    // Fallback fill when Fill is null.
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(TextBlockDesign),
            new FrameworkPropertyMetadata(Brushes.White,
                FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Built lazily by Formatted and cleared by Reset. Null means it must be rebuilt.
    /// </summary>
    private FormattedText? _text;
    /// <summary>
    /// Null either before the first render or after Reset. BuildGeometry can also leave it null
    /// when the text has no size.
    /// </summary>
    private Geometry? _geometry;
    /// <summary>
    /// The RenderSize, TextAlignment and VerticalAlignment that _geometry was built for. They are
    /// compared on each render to decide whether to rebuild.
    /// </summary>
    private Size _geometryFor;
    /// <summary>
    /// Holds the effect removed while IsEffectDisabled is true.
    /// </summary>
    private Effect? _savedEffect;
    private TextAlignment _alignmentFor;
    private VerticalAlignment _verticalFor;

    public string
    Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

    public Brush
    Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }

    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }

    public TextAlignment TextAlignment { get => (TextAlignment)GetValue(TextAlignmentProperty); set => SetValue(TextAlignmentProperty, value); }

    public bool Highlight { get => (bool)GetValue(HighlightProperty); set => SetValue(HighlightProperty, value); }

    public bool IsEffectDisabled { get => (bool)GetValue(IsEffectDisabledProperty); set => SetValue(IsEffectDisabledProperty, value); }

    public FontFamily
    FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }

    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

    public FontWeight FontWeight { get => (FontWeight)GetValue(FontWeightProperty); set => SetValue(FontWeightProperty, value); }

    public FontStyle FontStyle { get => (FontStyle)GetValue(FontStyleProperty); set => SetValue(FontStyleProperty, value); }

    public FontStretch FontStretch { get => (FontStretch)GetValue(FontStretchProperty); set => SetValue(FontStretchProperty, value); }

    public Brush
    Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    // Drop the cached formatted text and geometry so both are rebuilt on next use.
    private static void Reset(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var o = (TextBlockDesign)d;
        // The geometry is cleared too, because it was built from the old formatted text.
        o._text = null;
        o._geometry = null;
    }

    // IsEffectDisabled strips Effect for a clean character outline and restores it afterwards.
    private void UpdateEffect()
    {
        if (IsEffectDisabled)
        {
            // ??= keeps an effect already saved by OnPropertyChanged, so the first saved effect is
            // not replaced by null.
            _savedEffect ??= Effect;
            Effect = null;
        }
        else if (_savedEffect is not null)
        {
            // Restores the effect only if one was saved. Otherwise the current Effect is left as
            // is.
            Effect = _savedEffect;
            _savedEffect = null;
        }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // While effects are disabled, a newly assigned Effect is moved into _savedEffect and
        // cleared. The resulting Effect = null raises this method again, but its null NewValue
        // fails the check, so it doesn't loop.
        if (ReferenceEquals(e.Property, EffectProperty) && IsEffectDisabled && e.NewValue is not null)
        {
            _savedEffect = (Effect)e.NewValue;
            Effect = null;
        }
    }

    private FormattedText Formatted()
    {
        if (_text is not null)
            return _text;

        // The typeface falls back to the system message font when FontFamily resolves to null.
        var typeface = new Typeface(FontFamily ?? SystemFonts.MessageFontFamily, FontStyle, FontWeight, FontStretch);
        // Zero, negative or NaN sizes fall back to 12.
        var size = FontSize > 0 && !double.IsNaN(FontSize) ? FontSize : 12;
        // The brush and the left alignment are placeholders. Only the outline from BuildGeometry
        // is drawn, and horizontal alignment is applied later as a translation.
        return _text = new FormattedText(
            Text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection, typeface, size, Brushes.White, 1)
        {
            TextAlignment = TextAlignment.Left,
        };
    }

    // Width-limited content shrinks rather than overflowing.
    private double FitScale(double width)
    {
        // Uses the natural width, including trailing spaces, as the text's extent.
        var ink = Formatted().WidthIncludingTrailingWhitespace;
        // Returns 1 for a width of 1 or less, a NaN or infinite width, or text that already fits.
        // The negated comparisons also treat NaN as not fitting the conditions.
        if (!(width > 1) || !(ink > width) || double.IsInfinity(width))
            return 1;
        // Example: width 100 with ink 250 gives 0.4. Ink 10000 would give 0.01, which is raised to
        // the 0.05 floor, so the text can still be wider than the slot.
        return Math.Max(width / ink, 0.05);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var formatted = Formatted();

        // With an unbounded width, FitScale returns 1 and the text keeps its natural size.
        var scale = FitScale(availableSize.Width);
        // Example: available 100 by infinity with natural text of 250 by 40 scales by 0.4 and
        // measures 100 by 16.
        var width = formatted.WidthIncludingTrailingWhitespace * scale;
        var height = formatted.Height * scale;
        return new Size(
            double.IsInfinity(availableSize.Width) ? width : Math.Min(width, availableSize.Width),
            double.IsInfinity(availableSize.Height) ? height : Math.Min(height, availableSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // A declared Height is used verbatim; otherwise the element takes the height it
        // measured at the arranged width. Drawing happens at RenderSize either way.
        if (!double.IsNaN(Height))
            return finalSize;

        // The height is recomputed for the arranged width, which can differ from the width given
        // to measure. The returned size becomes RenderSize.
        return new Size(finalSize.Width, Formatted().Height * FitScale(finalSize.Width));
    }

    // WPF clips to layout bounds by default; clip only when ClipToBounds asks for it.
    protected override Geometry? GetLayoutClip(Size layoutSlotSize)
    {
        // Returning null lets the stroke and any text squeezed only to the 0.05 floor draw outside
        // the slot.
        return ClipToBounds ? base.GetLayoutClip(layoutSlotSize) : null;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Empty text draws nothing and leaves the geometry cache untouched.
        if (string.IsNullOrEmpty(Text))
            return;

        var box = RenderSize;
        // Font and text changes are caught through Reset, which nulls _geometry. Changes to size
        // and alignment are caught by comparing with the stored values.
        if (_geometry is null || _geometryFor != box || TextAlignment != _alignmentFor || VerticalAlignment != _verticalFor)
        {
            _geometry = BuildGeometry(box);
            _geometryFor = box;
            _alignmentFor = TextAlignment;
            _verticalFor = VerticalAlignment;
        }

        // BuildGeometry returns null for text with no width or height.
        if (_geometry is null)
            return;

        // Fill takes priority, and Foreground is used when Fill is null.
        var fill = Fill ?? Foreground;

        // Outline first, so the stroke stays behind the fill.
        var thickness = Math.Max(0, StrokeThickness);
        // A negative StrokeThickness is clamped to 0, which draws no outline.
        if (Stroke is not null && thickness > 0)
        {
            // The pen is centred on the glyph edge, and the fill drawn next covers its inner half.
            // Doubling the thickness therefore leaves a visible outline of StrokeThickness. Round
            // joins avoid spikes at sharp corners.
            var pen = new Pen(Stroke, thickness * 2) { LineJoin = PenLineJoin.Round };
            dc.DrawGeometry(null, pen, _geometry);
        }

        dc.DrawGeometry(fill, null, _geometry);
    }

    private Geometry? BuildGeometry(Size box)
    {
        var formatted = Formatted();
        var inkWidth = formatted.WidthIncludingTrailingWhitespace;
        var inkHeight = formatted.Height;
        // Text with zero width or height produces no geometry, and OnRender then skips drawing.
        if (inkWidth <= 0 || inkHeight <= 0)
            return null;

        // Uses the same scale as measure and arrange, so the geometry matches the laid-out size.
        var scale = FitScale(box.Width);
        var width = inkWidth * scale;
        var height = inkHeight * scale;
        // Example: a box 300 wide holding text scaled to 100 wide starts at x 100 when centred and
        // x 200 when right-aligned. A box 1 wide or less always starts at 0.
        var x = box.Width > 1 ? TextAlignment switch
        {
            TextAlignment.Right => box.Width - width,
            TextAlignment.Center => (box.Width - width) / 2,
            _ => 0,
        } : 0;
        // Places the text within RenderSize using the element's own VerticalAlignment. Example: a
        // box 60 high with text 40 high gives y 20 for Bottom. Top and Stretch give 0.
        var y = VerticalAlignment switch
        {
            VerticalAlignment.Center => (box.Height - height) / 2,
            VerticalAlignment.Bottom => box.Height - height,
            _ => 0,
        };

        // Built at the origin in unscaled coordinates. All placement comes from the transform.
        var geometry = formatted.BuildGeometry(new Point(0, 0));
        // The transform is skipped when it would change nothing.
        if (scale != 1 || x != 0 || y != 0)
        {
            var group = new TransformGroup();
            // Scaling comes before translation, so x and y are in output pixels and are not scaled
            // themselves.
            group.Children.Add(new ScaleTransform(scale, scale));
            group.Children.Add(new TranslateTransform(x, y));
            geometry.Transform = group;
        }

        // Freezing makes the cached geometry immutable while it is reused across renders.
        if (geometry.CanFreeze)
            geometry.Freeze();
        return geometry;
    }

    /// <summary>Returns the bound text.</summary>
    public override string ToString() => Text ?? string.Empty;
}
