/*
 * Describes a text title shown on screen: its content, font, colours, outline, placement, timing
 * and animations, plus flags for showing the current track, next track or clock, and a template.
 * Two read-only properties derive short text for display.
 */
namespace ZenvaTec.Models
{
    public class CGText : ScreenGraphic
    {
        public override string KindName => "Título";

        public string Content { get; set; } = string.Empty;

        public string FontFamily { get; set; } = "Segoe UI";

        public double FontSize { get; set; } = 24;

        public string FontWeight { get; set; } = "Bold";

        public string FontColor { get; set; } = "#FFFFFF";

        public string BackgroundColor { get; set; } = "#80000000";

        public string OutlineColor { get; set; } = "#000000";

        public double OutlineWidth { get; set; } = 1.0;

        public string Position { get; set; } = "LowerThird";

        public int MarginLeft { get; set; } = 0;

        public int MarginBottom { get; set; } = 60;

        public int Width { get; set; } = 0;

        public int Height { get; set; } = 0;

        public double DurationSec { get; set; } = 10.0;

        public string AnimationIn { get; set; } = "SlideUp";

        public string AnimationOut { get; set; } = "SlideDown";

        public int AnimationMs { get; set; } = 400;

        public double ScrollSpeed { get; set; } = 0;   // >0: desplaza el rótulo horizontal en bucle (capsular)

        public bool ShowNowPlaying { get; set; } = false;  // muestra {now}

        public bool ShowNextTrack { get; set; } = false;   // muestra {next}

        public bool ShowClock { get; set; } = false;       // muestra {time}

        public bool IsEnabled { get; set; } = true;

        public string Template { get; set; } = string.Empty;

        // Propiedades para la UI
        public string PreviewText => Content.Length > 50 ? Content.Substring(0, 50) + "..." : Content;
        /// <summary>
        /// A DurationSec of zero or below reads as "Permanente". Otherwise the value is formatted
        /// with the current culture, so 10.0 gives "10s" and 2.5 may show a comma under a Spanish
        /// culture.
        /// </summary>
        public string DurationText => DurationSec > 0 ? $"{DurationSec}s" : "Permanente";
    }
}
