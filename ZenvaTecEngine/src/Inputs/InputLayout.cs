namespace ZenvaTec.Engine.Inputs;

public sealed record InputLayout
{
    // El rectángulo donde va el input, en el plano (fracciones 0..1 del lienzo).
    public double X { get; init; }
    public double Y { get; init; }
    public double Width { get; init; } = 1;
    public double Height { get; init; } = 1;

    // Zoom: qué parte de la fuente se ve (fracciones, recortadas a cada lado).
    public double CropLeft { get; init; }
    public double CropTop { get; init; }
    public double CropRight { get; init; }
    public double CropBottom { get; init; }

    // Cómo cabe la imagen en el rectángulo.
    public LayoutFit Fit { get; init; }

    // Giro horario de la imagen dentro de su caja, en grados.
    public double Rotation { get; init; }

    public static readonly InputLayout Full = new();

    /// <summary>
    /// Fit must also be at its default value, so a layout that only changes Fit is not treated as
    /// full.
    /// </summary>
    public bool IsFull => X == 0 && Y == 0 && Width == 1 && Height == 1
        && !HasCrop && Fit == default && Rotation == 0;

    public bool HasCrop => CropLeft > 0 || CropTop > 0 || CropRight > 0 || CropBottom > 0;

    // La parte de la imagen que se ve, en coordenadas de la IMAGEN (0..1 de
    // cada eje).
    public (double Left, double Top, double Right, double Bottom) Visible(
        double imageAspect,
        double programAspect)
    {
        double x0 = CropLeft;
        double y0 = CropTop;
        double x1 = 1 - CropRight;
        double y1 = 1 - CropBottom;

        // Only Fill trims the image. An empty crop or a zero height returns the crop as it is,
        // which also keeps the aspect math below from dividing by zero.
        if (Fit != LayoutFit.Fill || x1 <= x0 || y1 <= y0 || Height <= 0)
        {
            return (x0, y0, x1, y1);
        }

        // Lo que NO cabe en el rectángulo se recorta de la IMAGEN por el
        // lado largo: el rectángulo queda fijo.
        double rectAspect = Width / Height * programAspect;
        // Example: a 16:9 image in a box of Width 0.5 and Height 1 on a 16:9 program gives
        // rectAspect 0.889 against 1.778, so the visible width is 0.5, centred, (0.25, 0, 0.75,
        // 1).
        double visibleAspect = imageAspect * (x1 - x0) / (y1 - y0);
        if (visibleAspect > rectAspect)
        {
            double width = (x1 - x0) * rectAspect / visibleAspect;
            double cx = (x0 + x1) / 2;
            return (cx - (width / 2), y0, cx + (width / 2), y1);
        }

        double height = (y1 - y0) * visibleAspect / rectAspect;
        double cy = (y0 + y1) / 2;
        return (x0, cy - (height / 2), x1, cy + (height / 2));
    }

    // Dónde cae la imagen en coordenadas del lienzo.
    public (double Left, double Top, double Right, double Bottom) Place(
        double imageAspect,
        double programAspect)
    {
        // Stretch keeps the whole box scale and moves the cropped edges inward, so cropping
        // shrinks the placed area instead of enlarging the rest.
        if (Fit == LayoutFit.Stretch)
        {
            return (X + (Width * CropLeft), Y + (Height * CropTop),
                X + (Width * (1 - CropRight)), Y + (Height * (1 - CropBottom)));
        }

        if (Fit == LayoutFit.Fill)
        {
            return (X, Y, X + Width, Y + Height);
        }

        // La imagen entera dentro de la caja, con su proporción y centrada.
        double boxAspect = Width / Height * programAspect;
        // Fits the image inside the box. Example: a 4:3 image in a full 16:9 box gives w = 1.333 /
        // 1.778 = 0.75, so left is 0.125.
        double w = Width;
        double h = Height;
        if (imageAspect > boxAspect) { h = Width * programAspect / imageAspect; }
        else { w = Height * imageAspect / programAspect; }

        double left = X + ((Width - w) / 2);
        double top = Y + ((Height - h) / 2);
        return (left, top, left + w, top + h);
    }
}
