using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ZenvaTec.Services;
using ZenvaTec.Engine.Inputs;
using ZenvaTec.Helpers;

namespace ZenvaTec.Views;

/// <summary>The YouTube page of the Add input window.</summary>
public partial class YouTubeInputPanel : UserControl
{
    /// <summary>
    /// The browser choice is set up after InitializeComponent so the saved preference can select it
    /// before any change handler is allowed to store anything.
    /// </summary>
    public YouTubeInputPanel()
    {
        InitializeComponent();
        TxtFolder.Text = YouTubeService.DefaultFolder;

        // The user's real browser instead of a second Google login
        // (YouTubeService.CookiesBrowser). The last pick is remembered.
        var browsers = YouTubeService.Browsers.ToList();
        CmbBrowser.ItemsSource = browsers.Select(b => b.Name).ToList();
        var chosen = YouTubeService.CookiesBrowser;
        // FindIndex gives -1 when the saved id is not in the list, for example when no browser was
        // chosen, so the first entry is selected instead.
        CmbBrowser.SelectedIndex = Math.Max(0, browsers.FindIndex(b => b.Id == chosen));
        ChkBrowser.IsChecked = chosen.Length > 0;
        // Set only after SelectedIndex and IsChecked are assigned, so the events those assignments
        // raise do not overwrite the saved preference.
        _browserReady = true;
    }

    private bool _browserReady;

    /// <summary>Remember the choice without making the form "dirty" — it is not part
    /// of a saved input, it is a preference the app keeps for itself.</summary>
    private void Browser_Changed(object sender, RoutedEventArgs e)
    {
        if (!_browserReady) return;
        // Unchecked stores an empty id, meaning no browser. Math.Max guards against SelectedIndex
        // being -1.
        var id = ChkBrowser.IsChecked == true ? YouTubeService.Browsers[Math.Max(0, CmbBrowser.SelectedIndex)].Id : "";
        YouTubeService.CookiesBrowser = id;
        YouTubeService.RememberBrowser?.Invoke(id);
    }

    private CancellationTokenSource? _work;
    private string? _detectedFor;

    public int ProgramHeight { get; set; } = 1080;

    /// <summary>The full detected video, if any — title, image, qualities.</summary>
    public YouTubeInfo? Info { get; private set; }

    /// <summary>The page's real title, once it is known — the Add input window uses it
    /// to replace the pasted link as the suggested name.</summary>
    public event Action<string>? TitleDetected;

    /// <summary>The selected quality's id — a height ("720"), a specific format, "audio_ogg"…</summary>
    public string Quality => (CmbQuality.SelectedItem as YouTubeQuality)?.Value ?? "";

    public bool Download => RdoDownload.IsChecked == true;
    public bool Loop => ChkYtLoop.IsChecked == true;
    public bool Busy => _work != null;

    /// <summary>Downloading a video from YouTube is a Pro feature. The
    /// choice falls back to streaming when this says no.</summary>
    public Func<bool>? AllowDownload { get; set; }

    /// <summary>Mark the download choice as "Pro".</summary>
    public void MarkDownloadPro() => RdoDownload.Content = RdoDownload.Content + " · Pro";

    /// <summary>The page to play: the channel's live stream when following, the
    /// exact video otherwise.</summary>
    public string Source => (Info?.IsLive == true && ChkFollow.IsChecked == true ? Info.ChannelLiveUrl : null) ?? Info?.Url ?? "";

    public void Load(InputDefinition existing)
    {
        TxtLink.Text = existing.Source;
        ChkYtLoop.IsChecked = existing.Loop;
        _ = DetectAsync(existing.Quality);
    }

    private void Link_Changed(object sender, TextChangedEventArgs e)
    {
        // A new link means the old video is no longer the one being asked about.
        if (Info != null && YouTubeLink.Normalize(TxtLink.Text) != _detectedFor)
        {
            Info = null;
            InfoPanel.Visibility = Visibility.Collapsed;
            TxtStatus.Text = "";
        }
    }

    private void Link_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        e.Handled = true;
        _ = DetectAsync(null);
    }

    private void Detect_Click(object sender, RoutedEventArgs e) => _ = DetectAsync(null);

    /// <summary>Ask YouTube what is at the link. Returns false when the answer was
    /// not obtained, so the caller knows not to close the window or to go on.</summary>
    public async Task<bool> DetectAsync(string? quality)
    {
        var url = YouTubeLink.Normalize(TxtLink.Text);
        if (url == null)
        {
            Status("Eso no parece un enlace de YouTube. Copia la dirección del video, del en vivo o del canal.", true);
            return false;
        }

        // The same normalized link was already detected, so no new request is made and the caller
        // may go on.
        if (Info != null && url == _detectedFor) return true;

        // Only the latest detection may show its result; an earlier request still running is
        // cancelled.
        _work?.Cancel();
        _work = new CancellationTokenSource();
        var token = _work.Token;

        BtnDetect.IsEnabled = false;
        Status(YouTubeLink.IsChannelLive(url) ? "Buscando la transmisión en vivo del canal…" : "Preguntando a YouTube…");
        try
        {
            var info = await YouTubeService.DetectAsync(url, token);
            _detectedFor = url;
            Show(info, quality);
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            Status("No se pudo: " + ex.Message + ".", true);
            return false;
        }
        finally
        {
            BtnDetect.IsEnabled = true;
            // A newer detection may have replaced _work while this one awaited, and it must stay
            // in place so Busy and Cancel still reach it.
            if (_work?.Token == token) _work = null;
        }
    }

    private void Show(YouTubeInfo info, string? quality)
    {
        Info = info;
        InfoPanel.Visibility = Visibility.Visible;

        TxtVideoTitle.Text = info.Title;
        LiveBadge.Visibility = info.IsLive ? Visibility.Visible : Visibility.Collapsed;

        var time = TimeSpan.FromSeconds(info.DurationSeconds);
        // For example, 3725 seconds shows as "1:02:05" and 95 seconds as "1:35". Live videos show
        // only the channel.
        TxtVideoMeta.Text = info.Channel + (info.IsLive ? "" : info.IsUpcoming ? " · todavía no empezó" : " · " + (time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss")));

        // A malformed thumbnail address makes the Uri constructor throw; the video is still shown,
        // just without a picture.
        try { Thumb.Source = string.IsNullOrEmpty(info.Thumbnail) ? null : new BitmapImage(new Uri(info.Thumbnail)); }
        catch { Thumb.Source = null; }

        CmbQuality.ItemsSource = info.Qualities;
        // Order: the saved quality, then the first H.264 height not above the program height, then
        // any such height, then the first entry. An empty list leaves nothing selected.
        CmbQuality.SelectedItem = info.Qualities.FirstOrDefault(q => q.Value == quality)
            ?? info.Qualities.FirstOrDefault(q => int.TryParse(q.Value, out var h) && h <= ProgramHeight && q.Label.Contains("H.264"))
            ?? info.Qualities.FirstOrDefault(q => int.TryParse(q.Value, out var h) && h <= ProgramHeight)
            ?? info.Qualities.FirstOrDefault();

        // A live stream cannot be downloaded.
        RdoDownload.IsEnabled = !info.IsLive;
        if (info.IsLive) RdoStream.IsChecked = true;

        // The live stream belongs to a channel: offer to follow it live.
        ChkFollow.Visibility = info.IsLive && info.ChannelLiveUrl != null ? Visibility.Visible : Visibility.Collapsed;
        // Following is on only when the pasted link was already the channel's live link.
        ChkFollow.IsChecked = _detectedFor != null && YouTubeLink.IsChannelLive(_detectedFor);

        ChkYtLoop.Visibility = info.IsLive ? Visibility.Collapsed : Visibility.Visible;

        // The sender is not RdoDownload, so this only refreshes the folder row and skips the Pro
        // check.
        Mode_Changed(this, null!);
        Status(info.IsLive ? "Transmisión en vivo encontrada." : "Video encontrado.");
        TitleDetected?.Invoke(info.Title);
    }

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        if (FolderRow == null) return;   // during InitializeComponent

        // Downloading is Pro.
        if (sender == RdoDownload && RdoDownload.IsChecked == true && AllowDownload?.Invoke() == false)
        {
            RdoStream.IsChecked = true;
            return;
        }

        FolderRow.IsEnabled = RdoDownload.IsChecked == true;
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Carpeta para los videos de YouTube", InitialDirectory = TxtFolder.Text };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        TxtFolder.Text = dialog.FolderName;
        YouTubeService.ChosenFolder = dialog.FolderName;
        YouTubeService.RememberFolder?.Invoke(dialog.FolderName);
    }

    /// <summary>Download the video and return the file, or null if it did not happen.</summary>
    public async Task<string?> DownloadAsync()
    {
        if (Info == null) return null;

        var folder = FolderGuard.Ensure(Window.GetWindow(this), TxtFolder.Text.Trim(), "los videos de YouTube");
        if (folder == null)
        {
            Status("Elige una carpeta para la descarga.", true);
            return null;
        }
        // FolderGuard may return a different folder. The box and the remembered choice follow it,
        // and the download below reads the box.
        if (folder != TxtFolder.Text.Trim())
        {
            TxtFolder.Text = folder;
            YouTubeService.ChosenFolder = folder;
            YouTubeService.RememberFolder?.Invoke(folder);
        }

        _work = new CancellationTokenSource();
        Progress.Visibility = Visibility.Visible;
        Progress.Value = 0;
        Status("Descargando…");

        // Progress<T> created here runs its callback on the UI thread, so it may touch controls.
        // Values are percent, matching the bar's Maximum of 100.
        var report = new Progress<double>(p =>
        {
            Progress.Value = p;
            Status($"Descargando… {p:0} %");
        });

        try
        {
            var file = await YouTubeService.DownloadAsync(Info.Url, Quality, ProgramHeight, TxtFolder.Text.Trim(), report, _work.Token);
            Status("Descargado: " + System.IO.Path.GetFileName(file));
            return file;
        }
        catch (OperationCanceledException)
        {
            Status("Descarga cancelada.", true);
            return null;
        }
        catch (Exception ex)
        {
            Status("No se pudo descargar: " + ex.Message + ".", true);
            return null;
        }
        finally
        {
            // Busy turns false again whatever the outcome.
            _work = null;
            Progress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Stops whichever detection or download is running; does nothing when idle.
    /// </summary>
    public void Cancel() => _work?.Cancel();

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        BtnUpdate.IsEnabled = false;
        Status("Actualizando yt-dlp…");
        try
        {
            Status("yt-dlp: " + await YouTubeService.UpdateAsync());
        }
        catch (Exception ex) { Status("No se pudo actualizar: " + ex.Message, true); }
        finally { BtnUpdate.IsEnabled = true; }
    }

    private void Status(string text, bool warn = false)
    {
        TxtStatus.Text = text;
        // A resource reference, not a fixed brush, so the colour follows a theme change.
        TxtStatus.SetResourceReference(TextBlock.ForegroundProperty, warn ? "WarningBrush" : "SecondaryText");
    }
}
