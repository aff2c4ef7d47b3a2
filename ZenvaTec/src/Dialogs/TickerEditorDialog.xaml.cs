// Ventana de edición de una marquesina: los valores se revisan al
// guardar y el color se elige con la paleta.
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using System.Windows;
using System.Windows.Controls;

namespace ZenvaTec.Dialogs
{
    public partial class TickerEditorDialog : Window
    {
        /// <summary>
        /// The ticker is edited in place. Only Save_Click writes to it, and only after every check
        /// passes, so closing without saving leaves it unchanged.
        /// </summary>
        private readonly TickerOverlay _ticker;

        public TickerEditorDialog(TickerOverlay ticker)
        {
            InitializeComponent();
            DialogHelper.AutoSize(this,
                0.32, 0.65,
                420, 420, 620, 760);
            _ticker = ticker;

            TxtName.Text = ticker.Name;
            TxtContent.Text = ticker.Content;
            EditorFields.Select(CboPosition, ticker.Position);
            EditorFields.Select(CboDirection, ticker.Direction);

            ClrFont.Value = ticker.FontColor;
            ClrBackground.Value = ticker.BackgroundColor;
            EditorFields.FillFonts(CboFontFamily, ticker.FontFamily);
            TxtFontSize.Text = ticker.FontSize.ToString();
            TxtScrollSpeed.Text = ticker.ScrollSpeed.ToString();
            TxtHeight.Text = ticker.Height.ToString();

            ChkIsLoop.IsChecked = ticker.IsLoop;
            TxtDurationSec.Text = ticker.DurationSec.ToString();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // All four fields are parsed before the message chain, so each out value is ready
            // whatever fails. The ranges are: size 8–300, speed 10–2000, height 16–400 as a whole
            // number, duration 0–86400 seconds.
            bool sizeOk =
                EditorFields.TryDouble(
                    TxtFontSize, 8, 300, out double size);
            bool scrollOk =
                EditorFields.TryDouble(
                    TxtScrollSpeed, 10, 2000,
                    out double scroll);
            bool heightOk =
                EditorFields.TryInt(
                    TxtHeight, 16, 400, out int height);
            bool durationOk =
                EditorFields.TryDouble(
                    TxtDurationSec, 0, 86400,
                    out double duration);

            // The checks run in a fixed order and only the first failure is reported. For example,
            // an empty name together with a bad colour shows only the name message. A null result
            // means every check passed.
            string? problem =
                string.IsNullOrWhiteSpace(TxtName.Text)
                    ? "Escribe un nombre."
                    : string.IsNullOrWhiteSpace(TxtContent.Text)
                        ? "Escribe el texto."
                        : !ClrFont.IsValid ||
                          !ClrBackground.IsValid
                            ? "Un color no es válido: usa #RRGGBB " +
                              "o #AARRGGBB."
                            : !sizeOk
                                ? "El tamaño va de 8 a 300."
                                : !scrollOk
                                    ? "La velocidad va de 10 a 2000 " +
                                      "píxeles por segundo."
                                    : !heightOk
                                        ? "El alto de la barra va de " +
                                          "16 a 400 píxeles."
                                        : !durationOk
                                            ? "El tiempo en pantalla " +
                                              "es en segundos (0 = " +
                                              "hasta sacarla)."
                                            : null;
            // On a problem the window stays open and DialogResult stays unset, so the user can
            // correct the field and save again.
            if (problem != null)
            {
                EditorFields.Problem(this, problem,
                    "Revisa la marquesina");
                return;
            }

            // Name and text are stored trimmed; whitespace-only values were already rejected
            // above.
            _ticker.Name = TxtName.Text.Trim();
            _ticker.Content = TxtContent.Text.Trim();
            _ticker.Position = EditorFields.Value(
                CboPosition, "Bottom");
            _ticker.Direction = EditorFields.Value(
                CboDirection, "RightToLeft");
            _ticker.FontColor = ClrFont.Value;
            _ticker.BackgroundColor = ClrBackground.Value;
            // If the font picker yields nothing usable, the fallback passed is "Segoe UI".
            _ticker.FontFamily = EditorFields.Font(
                CboFontFamily, "Segoe UI");
            _ticker.FontSize = size;
            _ticker.ScrollSpeed = scroll;
            _ticker.Height = height;
            // IsChecked is bool?, so an indeterminate (null) checkbox is saved as false.
            _ticker.IsLoop = ChkIsLoop.IsChecked == true;
            // Per the validation message, a duration of 0 keeps the ticker on screen until it is
            // taken down.
            _ticker.DurationSec = duration;

            // Setting DialogResult to true closes the modal window and makes ShowDialog return
            // true to the caller.
            DialogResult = true;
        }
    }
}
