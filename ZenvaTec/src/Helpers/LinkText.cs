/*
 * Turns plain text, set through an attached property, into TextBlock content where each http or
 * https address is a clickable link. OnTextChanged rebuilds the inlines on every change, copying
 * the text between matches as plain runs. Open hands a clicked address to the shell.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ZenvaTec.Helpers;

/// <summary>
/// Texto simple con direcciones web visibles y pulsables. Permite etiquetas
/// cortas, pero siempre mantiene visible la URL real usada al abrirla.
/// </summary>
public static class LinkText
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(LinkText),
            new PropertyMetadata(string.Empty, OnTextChanged));

    private static readonly Regex Url = new(@"https?://[^\s<>""'«»]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string value) => d.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The property is ignored on any element that is not a TextBlock.
        if (d is not TextBlock block) return;
        block.Inlines.Clear();
        string text = e.NewValue as string ?? "";
        int position = 0;
        foreach (Match match in Url.Matches(text))
        {
            // Trailing punctuation is cut from the match, so a URL ending a sentence or a bracket
            // keeps ".", ")" and similar characters out of the link. Position then advances only
            // by the trimmed length, so those characters are emitted by the next plain run.
            string visible = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']');
            if (match.Index > position)
            {
                block.Inlines.Add(new Run(text[position..match.Index]));
            }
            // A match that does not parse as an absolute http or https address is shown as plain
            // text.
            if (Uri.TryCreate(visible, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                var link = new Hyperlink(new Run(visible)) { NavigateUri = uri, ToolTip = visible };
                // A resource reference, so the link colour follows later theme changes.
                link.SetResourceReference(TextElement.ForegroundProperty, "PrimaryText");
                link.RequestNavigate += (_, args) => Open(args.Uri);
                block.Inlines.Add(link);
            }
            else
            {
                block.Inlines.Add(new Run(visible));
            }
            position = match.Index + visible.Length;
        }
        if (position < text.Length) block.Inlines.Add(new Run(text[position..]));
    }

    private static void Open(Uri uri)
    {
        // Launch failures are ignored, and the click simply does nothing.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }
}
