/*
 * Puts XAML-title templates on air, updates them in place and takes them off, driving the title's
 * own named storyboards. ShowXamlTemplate either pushes new field values into a title that is
 * already on air or loads the title from file. In the second case it hosts the title on the
 * canvas, runs its entrance storyboard (falling back to a fade) and starts its looping
 * storyboards. HideXamlTemplate runs the exit storyboard and retires the element when it completes
 * or when a 15-second guard fires. Each LiveXaml counts its running storyboards in Moving, and the
 * service counts exiting titles in _xamlExiting. UpdateXamlBurn reads both to keep a 600 ms timer
 * signalling animated redraws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZenvaTec.Models;
using ZenvaTec.Helpers;

namespace ZenvaTec.Services;

public partial class GraphicsService
{
    /// <summary>A vMix title on air: its root element, its info, the values applied to it and the
    /// storyboards running on it.</summary>
    private sealed class LiveXaml
    {
        /// <summary>
        /// The loaded title root; storyboards are begun on it and later removed from it.
        /// </summary>
        public required FrameworkElement Root { get; init; }
        public required VmixTitleInfo Info { get; init; }
        /// <summary>
        /// The field values applied last, kept as a copy. The next in-place update passes them back
        /// to ApplyValues, which returns the names of the fields that changed.
        /// </summary>
        public Dictionary<string, string> Values { get; set; } = new();
        /// <summary>
        /// Every storyboard begun on this title. RemoveXamlElement and StopAllTemplates remove each
        /// one from Root and so release its animations.
        /// </summary>
        public List<Storyboard> Running { get; } = new();
        /// <summary>Non-looping storyboards still running; while any runs the title keeps
        /// signalling animated redraws.</summary>
        public int Moving { get; set; }
    }

    // =======================================================
    // Templates — vMix embedded animators
    // =======================================================

    private bool ShowXamlTemplate(TemplateGraphic g, TitleTemplate t, bool animate)
    {
        // The in-place update runs only when animating, the graphic already has a live title from
        // the same template id and XAML path (compared case-insensitively), and its element is
        // still tracked. Any other case reloads the title from file.
        if (animate && _liveTemplates.TryGetValue(g, out var live) && live.Xaml != null
            && string.Equals(live.Template.Id, t.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(live.Template.XamlPath, t.XamlPath, StringComparison.OrdinalIgnoreCase)
            && _activeElements.ContainsKey(TemplateKey(g)))
        {
            // ApplyValues gets the previous values, so only the differences are reported; the
            // returned names go into the log line.
            var changed = VmixTitle.ApplyValues(live.Xaml.Root, live.Xaml.Info, g.Values, live.Xaml.Values);
            // A new dictionary is stored, so later edits to g.Values don't alter the set used for
            // the next comparison.
            live.Xaml.Values = new Dictionary<string, string>(g.Values);
            live.AutoHide?.Stop();
            // The auto-hide timer restarts, so each update gives the title a full DurationSec on
            // air from now.
            live.AutoHide = AutoHideTimer(g);
            // No storyboard starts on an update, so the redraw is signalled as not animated.
            Changed(false);
            _logger.Info($"Plantilla actualizada al aire: «{g.Name}» (título de vMix; campos: {(changed.Count > 0 ? string.Join(", ", changed) : "sin cambios")})");
            return true;
        }
        // Reading and loading happen before anything on the canvas is touched. A title that can't
        // be read returns false without replacing what is on air.
        VmixTitleInfo info;
        FrameworkElement root;
        try
        {
            info = VmixTitle.Info(t.XamlPath!);
            root = VmixTitle.Load(info);
        }
        catch (Exception ex)
        {
            _logger.Warn($"No se puede poner al aire «{g.Name}»: el título de vMix no se pudo leer ({ex.Message}).");
            g.IsActive = false;
            return false;
        }
        // StopTemplate drops the old live entry and its auto-hide timer. RemoveXamlElement then
        // takes off the previous element of either kind, together with any storyboards it carried.
        StopTemplate(g);
        var key = TemplateKey(g);
        if (_activeElements.Remove(key, out var old)) RemoveXamlElement(old);
        // A null previous set makes ApplyValues treat every field as new.
        VmixTitle.ApplyValues(root, info, g.Values, null);
        // The host is pinned at the canvas origin; any placement within the frame comes from the
        // title's own layout.
        var host = VmixTitle.Host(root);
        Canvas.SetLeft(host, 0);
        Canvas.SetTop(host, 0);
        var liveXaml = new LiveXaml { Root = root, Info = info, Values = new Dictionary<string, string>(g.Values) };
        // The LiveXaml rides on the host's Tag, so RemoveXamlElement can find the running
        // storyboards from the element alone.
        host.Tag = liveXaml;
        _canvas!.Children.Add(host);
        _activeElements[key] = host;
        string how;
        if (animate)
        {
            // BeginXaml returns false when the named entrance storyboard isn't found or fails to
            // begin; the whole host then fades in instead. In both cases how keeps a label for the
            // log.
            if (BeginXaml(liveXaml, info.InStoryboard, entrance: true))
                how = info.InStoryboard!;
            else
            {
                how = FadeIn(host, t);
            }
        }
        else
        {
            // Without animation the title is set to its final look at once. A failure there is
            // swallowed, so the title still goes on air.
            try { VmixTitle.ShowFinal(root, info); } catch (Exception) { }
            how = "sin animar";
        }
        // Looping storyboards start in both modes; a failure is logged inside BeginXaml and
        // skipped.
        foreach (var loop in info.LoopStoryboards) BeginXaml(liveXaml, loop, entrance: false);
        // A XAML title has no live text blocks and no clock, because its fields are written by
        // ApplyValues rather than by RefreshLiveTexts.
        _liveTemplates[g] = new LiveTemplate { Template = t, Texts = new(), HasClock = false, Xaml = liveXaml, AutoHide = AutoHideTimer(g) };
        // The clock timer is re-evaluated for the new set of live templates, and UpdateXamlBurn
        // keeps redraws flowing while the entrance storyboards move.
        UpdateTemplateClock();
        Changed(true);
        UpdateXamlBurn();
        g.IsActive = true;
        if (animate) _logger.Info($"Plantilla al aire: «{g.Name}» ({t.Name}) — título de vMix, entrada: {how}");
        return true;
    }

    /// <summary>
    /// Returns false when the element is no longer tracked, the title has no exit storyboard, or
    /// the storyboard fails to begin. HideTemplate then takes it off with a fade instead.
    /// </summary>
    private bool HideXamlTemplate(TemplateGraphic g, LiveXaml xaml)
    {
        var key = TemplateKey(g);
        if (!_activeElements.TryGetValue(key, out var element)) return false;
        var board = VmixTitle.Board(xaml.Root, xaml.Info.OutStoryboard);
        if (board == null) return false;
        // Both the Completed event and the guard timer call Retire; this flag lets only the first
        // one act.
        bool removed = false;
        void Retire(string why)
        {
            if (removed) return;
            removed = true;
            // The counter is floored at zero, because StopAllTemplates may have reset it to 0
            // while this exit was running.
            _xamlExiting = Math.Max(0, _xamlExiting - 1);
            // The tracked entry is dropped only if it still points at this element. A new show of
            // the same graphic during the exit keeps its newer element.
            if (_activeElements.TryGetValue(key, out var current) && ReferenceEquals(current, element)) _activeElements.Remove(key);
            RemoveXamlElement(element);
            Changed(false);
            UpdateXamlBurn();
            _logger.Info($"Título de vMix retirado: «{g.Name}» ({why})");
        }
        try
        {
            // The handler is attached before Begin, so a storyboard that finishes at once still
            // retires the element.
            board.Completed += (_, _) => Retire($"terminó {xaml.Info.OutStoryboard}");
            // SnapshotAndReplace takes over from running animations at their current values. The
            // true flag makes the storyboard controllable, so Remove can stop it later.
            board.Begin(xaml.Root, HandoffBehavior.SnapshotAndReplace, true);
            xaml.Running.Add(board);
        }
        catch (Exception ex)
        {
            _logger.Warn($"La salida «{xaml.Info.OutStoryboard}» de «{g.Name}» no anima ({ex.Message}): sale con fundido.");
            return false;
        }
        // The counter rises only after the exit has begun, so a failed begin leaves it unchanged.
        _xamlExiting++;
        UpdateXamlBurn();
        // A title whose exit never completes is taken off after a maximum time.
        var guard = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // The guard isn't stopped when the storyboard completes. Its later tick reaches Retire,
        // where the removed flag turns it into a no-op.
        guard.Tick += (_, _) =>
        {
            guard.Stop();
            Retire("tiempo máximo de salida");
        };
        guard.Start();
        _logger.Info($"Plantilla fuera del aire: «{g.Name}» — título de vMix, salida: {xaml.Info.OutStoryboard}");
        return true;
    }

    /// <summary>Begins one named storyboard of the title; storyboards that end feed the moving
    /// count that keeps redraws going while anything still moves.</summary>
    private bool BeginXaml(LiveXaml xaml, string? key, bool entrance)
    {
        // When Board finds no storyboard for the key, nothing is begun and false is returned; the
        // entrance then falls back to a fade.
        var board = VmixTitle.Board(xaml.Root, key);
        if (board == null) return false;
        try
        {
            // Only storyboards that don't repeat forever get a Completed handler, since
            // forever-repeating ones never complete.
            if (board.RepeatBehavior != RepeatBehavior.Forever)
                board.Completed += (_, _) => { xaml.Moving = Math.Max(0, xaml.Moving - 1); UpdateXamlBurn(); };
            board.Begin(xaml.Root, HandoffBehavior.SnapshotAndReplace, true);
            xaml.Running.Add(board);
            // Moving rises for every storyboard begun here; Completed handlers lower it again,
            // floored at zero.
            xaml.Moving++;
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warn($"El storyboard «{key}» del título no anima ({ex.Message}){(entrance ? ": entra con fundido" : "")}.");
            return false;
        }
    }

    /// <summary>Entrada de reserva: fundido del conjunto.</summary>
    private static string FadeIn(FrameworkElement host, TitleTemplate t)
    {
        // The fade length is kept between 100 and 5000 ms. For example, an AnimationMs of 0 fades
        // over 100 ms and one of 8000 fades over 5000 ms.
        var ms = Math.Clamp(t.AnimationMs, 100, 5000);
        host.Opacity = 0;
        host.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        return "fundido";
    }

    /// <summary>
    /// Used for every template element, not only XAML titles. An element without a LiveXaml in its
    /// Tag is simply taken off the canvas.
    /// </summary>
    private void RemoveXamlElement(UIElement element)
    {
        _canvas?.Children.Remove(element);
        if (element is FrameworkElement fe && fe.Tag is LiveXaml xaml)
        {
            // Remove can throw when a storyboard no longer applies to the root; the error is
            // swallowed so the other storyboards still get removed.
            foreach (var sb in xaml.Running)
                try { sb.Remove(xaml.Root); } catch (Exception) { }
            xaml.Running.Clear();
            // Moving is zeroed because the Completed handlers of removed storyboards won't bring
            // it down.
            xaml.Moving = 0;
        }
        UpdateXamlBurn();
    }

    private void UpdateXamlBurn()
    {
        // Exiting titles have already left _liveTemplates through StopTemplate, which is why they
        // are counted apart in _xamlExiting.
        bool needed = _xamlExiting > 0 || _liveTemplates.Values.Any(l => l.Xaml is { Moving: > 0 });
        if (needed && _xamlBurn == null)
        {
            _xamlBurn = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            // Each tick calls this method again, so the timer stops on the first tick after
            // nothing is moving.
            _xamlBurn.Tick += (_, _) => UpdateXamlBurn();
            _xamlBurn.Start();
        }
        else if (!needed && _xamlBurn != null)
        {
            _xamlBurn.Stop();
            _xamlBurn = null;
            // A final non-animated change marks the end of the animated redraws.
            Changed(false);
        }
        // Every call made while something moves, each tick included, signals an animated redraw.
        if (needed) Changed(true);
    }
}
