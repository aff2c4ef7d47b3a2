/*
 * Edits a copy of a brand theme (four colours, a logo path and a font) and shows a live 1920×1080
 * preview using the first built-in title template. Every picker, the logo box and the font box
 * call `OnChanged`, which copies the controls into `_work` and rebuilds the preview. `_loading`
 * keeps `OnChanged` from running while the constructor fills the controls. The single call at the
 * end of the constructor then draws the first preview.
 */
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace ZenvaTec.Dialogs;

public partial class BrandThemeDialog : Window
{
    /// <summary>
    /// The same object the dialog edits, so it also holds any changes made before a cancel.
    /// </summary>
    public BrandTheme Result => _work;
    private readonly BrandTheme _work;
    private readonly TitleTemplate _sample = BuiltInTemplates.Create()[0];
    private bool _loading = true;

    public BrandThemeDialog(BrandTheme theme)
    {
        InitializeComponent();
        _work = new BrandTheme
        {
            Primary = theme.Primary,
            Secondary = theme.Secondary,
            Accent = theme.Accent,
            Text = theme.Text,
            LogoPath = theme.LogoPath,
            FontFamily = theme.FontFamily
        };
        Set(PickPrimary, _work.Primary);
        Set(PickSecondary, _work.Secondary);
        Set(PickAccent, _work.Accent);
        Set(PickText, _work.Text);
        foreach (var pick in new[] { PickPrimary, PickSecondary, PickAccent, PickText })
            pick.Changed += OnChanged;
        TxtLogo.Text = _work.LogoPath;
        TxtLogo.TextChanged += (_, _) => OnChanged();
        CmbFont.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies
            .Select(f => f.Source).OrderBy(n => n).ToList();
        CmbFont.Text = _work.FontFamily;
        // Deferred with `BeginInvoke` so that `CmbFont.Text` holds the newly selected item when
        // `OnChanged` reads it.
        CmbFont.SelectionChanged += (_, _) => Dispatcher.BeginInvoke((Action)OnChanged);
        // Catches typing in the editable combo box, which does not raise `SelectionChanged`.
        CmbFont.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
            new System.Windows.Controls.TextChangedEventHandler((_, _) => OnChanged()));
        _loading = false;
        OnChanged();
    }

    private static void Set(ZenvaTec.Controls.ColorSwatches pick, string hex)
    {
        // A colour string that cannot be parsed shows as white instead of failing the dialog.
        try { pick.Set((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)); }
        catch { pick.Set(System.Windows.Media.Colors.White); }
    }

    private static string Hex(ZenvaTec.Controls.ColorSwatches pick, string fallback) =>
        pick.Rgb is { } c ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : fallback;

    private void OnChanged()
    {
        if (_loading)
            return;
        _work.Primary = Hex(PickPrimary, _work.Primary);
        _work.Secondary = Hex(PickSecondary, _work.Secondary);
        _work.Accent = Hex(PickAccent, _work.Accent);
        _work.Text = Hex(PickText, _work.Text);
        _work.LogoPath = TxtLogo.Text.Trim();
        var font = CmbFont.Text?.Trim();
        // An empty font box falls back to Segoe UI, so the theme never stores a blank family.
        _work.FontFamily = string.IsNullOrEmpty(font) ? "Segoe UI" : font;
        // The preview is rebuilt from scratch on every change, at full frame size.
        Sample.Child = new System.Windows.Controls.Border
        {
            Width = 1920,
            Height = 1080,
            Background = TemplateThumbnails.Backdrop,
            Child = TemplateRenderer.Build(_sample, null, _work, null)
        };
    }

    private void BrowseLogo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic;*.heif;*.avif|Todos|*.*",
            Title = "Logo de la emisora"
        };
        if (dialog.ShowDialog(this) == true && SafeImage.Accept(this, dialog.FileName))
            TxtLogo.Text = dialog.FileName;
    }

    private void ClearLogo_Click(object sender, RoutedEventArgs e) => TxtLogo.Text = string.Empty;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Pulls the latest control values into `_work` before checking them.
        OnChanged();
        // An empty logo path is allowed and means no logo; a non-empty path must point to an
        // existing file.
        if (!string.IsNullOrEmpty(_work.LogoPath) && !File.Exists(_work.LogoPath))
        {
            ThemedMessageBox.Show(this, "No se encuentra el archivo del logo.", Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }
}
