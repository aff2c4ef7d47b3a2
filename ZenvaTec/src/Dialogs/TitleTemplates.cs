// Plantillas de título: atajos con los ajustes más habituales, para
// hacer un zócalo en pocos clics. Cada una coloca y estiliza un CG
// vacío; el resto se escribe encima.
using ZenvaTec.Models;

namespace ZenvaTec.Dialogs
{
    /// <summary>
    /// Each entry pairs a menu label with an action that overwrites position, margins, width and
    /// colours. Other CGText fields are left as they are.
    /// </summary>
    public static class TitleTemplates
    {
        private static void Set(
            CGText cg,
            string position,
            int left,
            int edge,
            int width,
            string font,
            string background)
        {
            cg.Position = position;
            cg.MarginLeft = left;
            // Zócalo y barras se pegan al borde: MarginBottom
            // aplica también a los CG colocados arriba.
            cg.MarginBottom = edge;
            cg.Width = width;
            cg.FontColor = font;
            cg.BackgroundColor = background;
        }

        /// <summary>
        /// Eight-digit colours carry alpha first. "#B3000000" is black at 179/255, about 70%
        /// opaque, and "#00000000" is fully transparent.
        /// </summary>
        public static IReadOnlyList<
            (string Label, Action<CGText> Apply)> All { get; } =
            new (string, Action<CGText>)[]
            {
                ("Zócalo inferior",
                 cg => Set(cg, "LowerThird",
                     96, 86, 1100,
                     "#FFFFFF", "#E60D2340")),
                ("Barra inferior",
                 cg => Set(cg, "LowerThird",
                     0, 0, 1920,
                     "#FFFFFF", "#C62828")),
                ("Barra superior",
                 cg => Set(cg, "Upper",
                     0, 0, 1920,
                     "#FFFFFF", "#B3000000")),
                ("Centro",
                 cg => Set(cg, "Center",
                     0, 0, 0,
                     "#FFFFFF", "#99000000")),
                ("Crédito arriba",
                 cg => Set(cg, "Upper",
                     96, 54, 0,
                     "#FFFFFF", "#00000000")),
            };
    }
}
