/*
 * Gathers the recording settings: folder, automatic or typed name, format, and video bitrate.
 * Refresh keeps the name field, the bitrate row and the path preview in step as fields change.
 * Ok_Click validates the form. Only when validation passes does it fill Options and Bitrate and
 * set DialogResult, so callers should read those only after a true result.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZenvaTec.Helpers;
using ZenvaTec.Models;

namespace ZenvaTec.Dialogs
{
    public partial class RecordDialog : Window
    {
        /// <summary>
        /// Set at the end of the constructor, so Refresh does nothing while the constructor is
        /// still filling the controls.
        /// </summary>
        private readonly bool _ready;

        public string Folder => TxtFolder.Text.Trim();
        public RecordingOptions Options { get; } = new RecordingOptions();

        public RecordDialog(string folder, RecordingOptions last, int bitrate)
        {
            InitializeComponent();
            TxtFolder.Text = folder;
            RbManual.IsChecked = last.ManualName;
            RbAuto.IsChecked = !last.ManualName;
            // A stored manual name is reused only if it isn't empty. Otherwise the field starts
            // with an automatic name for the current time.
            TxtName.Text = last.ManualName && last.Name.Length > 0
                ? last.Name
                : RecordingOptions.AutoName(DateTime.Now);

            // Selects the item whose Tag equals the last format, or the first item when none
            // matches.
            CboFormat.SelectedItem =
                CboFormat.Items.Cast<ComboBoxItem>().FirstOrDefault(
                    i => i.Tag as string == last.Format)
                ?? CboFormat.Items[0];

            TxtBitrate.Text = bitrate.ToString();
            _ready = true;
            Refresh();
        }

        /// <summary>
        /// Falls back to mp4 when nothing is selected or the item has no string Tag.
        /// </summary>
        private string Format => (CboFormat.SelectedItem as ComboBoxItem)?.Tag as string ?? "mp4";

        /// <summary>
        /// Stays 0 for audio-only formats, because Ok_Click only parses the bitrate when there is
        /// video.
        /// </summary>
        public int Bitrate { get; private set; }

        private void Any_Changed(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        private void Refresh()
        {
            if (!_ready)
                return;

            TxtError.Visibility = Visibility.Collapsed;
            bool manual = RbManual.IsChecked == true;
            TxtName.IsEnabled = manual;

            bool hasVideo = !RecordingOptions.IsAudioOnly(Format);
            LblBitrate.Visibility = PnlBitrate.Visibility = hasVideo ? Visibility.Visible : Visibility.Collapsed;

            // The preview uses the same cleaned name that Ok_Click stores, or a fresh automatic
            // name.
            string name = manual ? RecordingOptions.Clean(TxtName.Text) : RecordingOptions.AutoName(DateTime.Now);
            string preview;
            // An exception while building the path only blanks the preview, so a half-typed folder
            // doesn't break the form.
            try
            {
                preview = name.Length == 0 || Folder.Length == 0
                    ? ""
                    : RecordingOptions.FreePath(Folder, name, Format);
            }
            catch
            {
                preview = "";
            }

            TxtPreview.Text = "Se guardará como: " + (preview.Length == 0 ? "—" : preview);
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Carpeta para la grabación", InitialDirectory = Folder };
            if (dlg.ShowDialog(this) == true)
                TxtFolder.Text = dlg.FolderName;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            bool manual = RbManual.IsChecked == true;
            bool hasVideo = !RecordingOptions.IsAudioOnly(Format);
            int bitrate = 0;

            // Checks run in order and only the first failure is shown. For video formats, "abc" or
            // 400 gives the quality message, while 800 passes.
            string error =
                  Folder.Length == 0 || !Path.IsPathFullyQualified(Folder) ? "Elige una carpeta."
                : !FolderGuard.Usable(Folder) ? "No se puede guardar en esa carpeta. Elige otra."
                : manual && RecordingOptions.Clean(TxtName.Text).Length == 0 ? "Escribe un nombre."
                : hasVideo && (!int.TryParse(TxtBitrate.Text, out bitrate) || bitrate < 500 || bitrate > 50000)
                    ? "Calidad: de 500 a 50000 kbps."
                : "";

            if (error.Length > 0)
            {
                TxtError.Text = error;
                TxtError.Visibility = Visibility.Visible;
                return;
            }

            Options.Format = Format;
            Options.ManualName = manual;
            // In automatic mode Name is stored empty and ManualName is false.
            Options.Name = manual ? RecordingOptions.Clean(TxtName.Text) : "";
            Options.Chosen = true;
            Bitrate = bitrate;
            DialogResult = true;
        }
    }
}
