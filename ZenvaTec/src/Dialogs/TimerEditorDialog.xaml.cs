// Ventana de edición de un reloj: el formato, la cuenta hacia atrás y
// las distancias se escriben a mano y se revisan al guardar; el color
// se elige con la paleta.
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using System.Windows;
using System.Windows.Controls;

namespace ZenvaTec.Dialogs
{
    public partial class TimerEditorDialog : Window
    {
        /// <summary>
        /// The timer is edited in place. Only Save_Click writes to it, after validation, so leaving
        /// without saving changes nothing.
        /// </summary>
        private readonly TimerOverlay _timer;

        public TimerEditorDialog(TimerOverlay timer)
        {
            InitializeComponent();
            DialogHelper.AutoSize(this,
                0.32, 0.65,
                420, 420, 620, 760);
            _timer = timer;

            TxtName.Text = timer.Name;
            EditorFields.Select(CboType, timer.Type);
            // A blank stored format is shown as "HH:mm:ss", so the field never starts empty; an
            // empty format would fail ValidFormat on save.
            TxtFormat.Text = string.IsNullOrWhiteSpace(timer.Format)
                ? "HH:mm:ss"
                : timer.Format;
            TxtCountdownTarget.Text = timer.CountdownTarget;
            EditorFields.Select(CboPosition, timer.Position);
            TxtOffsetX.Text = timer.OffsetX.ToString();
            TxtOffsetY.Text = timer.OffsetY.ToString();

            ClrFont.Value = timer.FontColor;
            ClrBackground.Value = timer.BackgroundColor;
            EditorFields.FillFonts(CboFontFamily, timer.FontFamily);
            TxtFontSize.Text = timer.FontSize.ToString();
            // Sets the countdown panel's visibility once for the loaded type; later changes come
            // through CboType_SelectionChanged.
            UpdateCountdown();
        }

        private void CboType_SelectionChanged(
            object sender, SelectionChangedEventArgs e)
            => UpdateCountdown();

        // La hora hasta la que se cuenta atrás solo aplica a «Cuenta
        // hacia atrás».
        private void UpdateCountdown()
        {
            // SelectionChanged can fire while InitializeComponent is still building the window,
            // before PanelCountdown is assigned, so a null panel is skipped.
            if (PanelCountdown is null) return;
            PanelCountdown.Visibility =
                EditorFields.Value(CboType, "Clock") == "Countdown"
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        /// <summary>
        /// A pattern counts as valid if formatting the current time with it raises no
        /// FormatException. An empty string formats without error, so the length check rejects it
        /// explicitly. "HH:mm:ss" passes.
        /// </summary>
        private static bool ValidFormat(string format)
        {
            try
            {
                _ = DateTime.Now.ToString(format);
                return format.Length > 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Whole numbers are read as seconds and must be positive: "300" passes, while "0" and "-5"
        /// fail without being tried as dates. Anything else must parse as a date or time, such as
        /// "21:00".
        /// </summary>
        private static bool ValidTarget(string target)
        {
            if (int.TryParse(target, out int seconds))
                return seconds > 0;
            return DateTime.TryParse(target, out _);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The type is read once and used both to decide whether the countdown target is
            // checked and as the saved value.
            string type = EditorFields.Value(CboType, "Clock");
            // The X offset must be 0–1920 and the Y offset 0–1080, both whole numbers.
            bool offsetOk =
                EditorFields.TryInt(
                    TxtOffsetX, 0, 1920, out int offsetX);
            bool offsetYOk =
                EditorFields.TryInt(
                    TxtOffsetY, 0, 1080, out int offsetY);
            bool sizeOk =
                EditorFields.TryDouble(
                    TxtFontSize, 8, 300, out double size);

            // The first failing check wins. The countdown target is checked only when the type is
            // "Countdown", so a clock with leftover target text still saves.
            string? problem =
                string.IsNullOrWhiteSpace(TxtName.Text)
                    ? "Escribe un nombre."
                    : !ValidFormat(TxtFormat.Text.Trim())
                        ? "El formato no es válido " +
                          "(por ejemplo HH:mm:ss)."
                        : type == "Countdown" &&
                          !ValidTarget(TxtCountdownTarget.Text.Trim())
                            ? "«Hasta» tiene que ser una hora " +
                              "(21:00) o segundos (300)."
                            : !offsetOk || !offsetYOk
                                ? "Las distancias al borde van de 0 a " +
                                  "1920 (lados) y de 0 a 1080 " +
                                  "(arriba o abajo)."
                                : !ClrFont.IsValid ||
                                  !ClrBackground.IsValid
                                    ? "Un color no es válido: usa " +
                                      "#RRGGBB o #AARRGGBB."
                                    : !sizeOk
                                        ? "El tamaño va de 8 a 300."
                                        : null;
            if (problem != null)
            {
                EditorFields.Problem(this, problem,
                    "Revisa el reloj");
                return;
            }

            _timer.Name = TxtName.Text.Trim();
            _timer.Type = type;
            _timer.Format = TxtFormat.Text.Trim();
            // The target is saved even when the type is not Countdown, so it is still there if the
            // type is switched back.
            _timer.CountdownTarget = TxtCountdownTarget.Text.Trim();
            _timer.Position = EditorFields.Value(
                CboPosition, "TopLeft");
            _timer.OffsetX = offsetX;
            _timer.OffsetY = offsetY;
            _timer.FontColor = ClrFont.Value;
            _timer.BackgroundColor = ClrBackground.Value;
            // If the font picker yields nothing usable, the fallback passed is "Consolas".
            _timer.FontFamily = EditorFields.Font(
                CboFontFamily, "Consolas");
            _timer.FontSize = size;

            // Setting DialogResult to true closes the modal window and makes ShowDialog return
            // true.
            DialogResult = true;
        }
    }
}
