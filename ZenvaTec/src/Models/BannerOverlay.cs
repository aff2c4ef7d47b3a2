/*
 * Describes a banner graphic laid over the screen: an image file with its position, size, offsets,
 * opacity, on-screen time, in and out animations, and the time and days that trigger it. It also
 * exposes read-only text for display.
 */
using System.IO;

namespace ZenvaTec.Models
{
    public class BannerOverlay : ScreenGraphic
    {
        public override string KindName => "Banner";

        public string FilePath { get; set; } = string.Empty;

        public string Position { get; set; } = "Bottom";

        public int Height { get; set; } = 80;

        public double Opacity { get; set; } = 1.0;

        public double DurationSec { get; set; } = 15.0;

        public string AnimationIn { get; set; } = "FadeIn";

        public string AnimationOut { get; set; } = "FadeOut";

        public int AnimationMs { get; set; } = 500;

        public string TriggerTime { get; set; } = string.Empty;

        public string Days { get; set; } = string.Empty;

        public bool IsEnabled { get; set; } = true;

        
        public int OffsetX { get; set; } = 0;

        public int OffsetY { get; set; } = 0;

        public int Width { get; set; } = 0;

        public string LinkUrl { get; set; } = string.Empty;   // si lo hay, clicar el cuadro lo abre

        public string Client { get; set; } = string.Empty;    // anunciante/publicidad, para filtrar el log por cliente

        // Propiedades para la UI
        public string FileName => System.IO.Path.GetFileName(FilePath);
        /// <summary>
        /// A DurationSec of zero or below reads as "Permanente". Otherwise the number is printed
        /// with the current culture and an "s" appended, so 15.0 gives "15s".
        /// </summary>
        public string DurationText => DurationSec > 0 ? $"{DurationSec}s" : "Permanente";
    }
}
