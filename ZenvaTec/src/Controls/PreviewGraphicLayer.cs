/*
 * Shows the current preview graphic on a fixed 1920×1080 canvas that the Viewbox scales uniformly.
 * It listens to the service's PreviewChanged only while loaded, and each notification builds or
 * reuses one element, replacing the canvas content only when the element instance changes.
 */
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using System.Windows.Controls;
using System.Windows;

namespace ZenvaTec.Controls;

/// <summary>The graphic over the preview, which holds no rendering of its own: the element is
/// built once per graphic and moved; nothing about it repeats at pulse rate.</summary>
public sealed class PreviewGraphicLayer : Viewbox
{
    public static readonly DependencyProperty GraphicsProperty = DependencyProperty.Register(
        nameof(Graphics),
        typeof(GraphicsService),
        typeof(PreviewGraphicLayer),
        new PropertyMetadata(null, (d, e) => ((PreviewGraphicLayer)d).Attach(e.OldValue as GraphicsService)));

    private readonly Canvas _canvas;

    public PreviewGraphicLayer()
    {
        _canvas = new Canvas { Width = 1920, Height = 1080, ClipToBounds = true };
        Stretch = System.Windows.Media.Stretch.Uniform;
        IsHitTestVisible = false;  // picture, never object: framing happens in the program frame
        Child = _canvas;
        // Loaded and Unloaded bound the subscription, so an unloaded layer stops reacting to
        // service events.
        Loaded += (_, _) => Attach(null);
        Unloaded += (_, _) => Detach();
    }

    public GraphicsService? Graphics
    {
        get => (GraphicsService?)GetValue(GraphicsProperty);
        set => SetValue(GraphicsProperty, value);
    }

    /// <summary>
    /// The old value is ignored: Detach unhooks whatever _hookedTo records, which also covers a
    /// change made while unloaded, when nothing was hooked.
    /// </summary>
    private void Attach(GraphicsService? _)
    {
        Detach();
        if (Graphics != null && IsLoaded) { Graphics.PreviewChanged += Redraw; _hookedTo = Graphics; }
        Redraw();
    }

    private void Detach()
    {
        if (_hookedTo != null) _hookedTo.PreviewChanged -= Redraw;
        _hookedTo = null;
    }

    private FrameworkElement? _element;
    private GraphicsService? _hookedTo;

    private void Redraw()
    {
        var graphic = Graphics?.PreviewGraphic;
        // Template graphics come from the service and sit at the canvas origin; others go through
        // GraphicVisual.Build, which is handed the current element and returns the box to place it
        // at.
        FrameworkElement? next = graphic is TemplateGraphic templated
            ? Graphics!.BuildTemplateVisual(templated) is { } drawing ? Place(drawing, new Rect(0, 0, 0, 0)) : null
            : graphic is not null && GraphicVisual.Build(graphic, _element, out var box) is { } element
                ? Place(element, box) : null;
        // A reused element was already repositioned by Place, so only a new instance replaces the
        // canvas content.
        if (next == null)
        {
            _canvas.Children.Clear();
            _element = null;
        }
        else if (!ReferenceEquals(next, _element))
        {
            _canvas.Children.Clear();
            _canvas.Children.Add(next);
            _element = next;
        }
    }

    private static FrameworkElement Place(FrameworkElement element, Rect box)
    {
        Canvas.SetLeft(element, box.X);
        Canvas.SetTop(element, box.Y);
        return element;
    }
}
