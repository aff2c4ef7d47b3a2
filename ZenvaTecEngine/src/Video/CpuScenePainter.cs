using System;
using System.Collections.Generic;
using System.Linq;
using ZenvaTec.Engine.Inputs;

namespace ZenvaTec.Engine.Video;

/// CPU-side scene compositor: composites each source by its crop/scale/position and rotation, or
/// through a UV map, into the presented frame.
internal sealed class CpuScenePainter : IDisposable
{
    /// <summary>
    /// Cached entries unused for longer than this many milliseconds are dropped.
    /// </summary>
    const long KeepMs = 2000;

    FrameBuffer? _frame;
    readonly List<SceneLayer> _scene = new();
    readonly Dictionary<PlateKey, Plate> _plates = new();
    readonly Dictionary<UvKey, UvLookup> _uvs = new();
    long _lastEvict;

    /// Composites one tick into a cleared target: the layers behind, then the source's scene (or
    /// the source itself), then the layers in front.
    public void Paint(InputSource input, FrameBuffer target, Func<Guid, InputSource> find)
    {
        // Layers blend over what is already there, so each tick starts from a cleared target.
        target.Clear();
        List<InputLayer> overlays = input.Definition.Layers;
        foreach (InputLayer ov in overlays)
        {
            if (!ov.Behind) continue;
            InputSource? under = find(ov.Input);
            // A layer that resolves to the painted source is skipped. That source is drawn in the
            // middle step instead.
            if (under is not null && !ReferenceEquals(under, input)) Draw(under, ov.Layout, null, target);
        }

        // The list is reused across ticks, and BuildScene fills it afresh.
        _scene.Clear();
        if (input.BuildScene(_scene, find))
        {
            foreach (SceneLayer n in _scene) Draw(n.Source, n.Layout, n.Uv, target);
        }
        // A source with no scene paints itself by its image layout.
        else if (input.ImageLayout is { } layout) Draw(input, layout, null, target);

        foreach (InputLayer ov in overlays)
        {
            if (ov.Behind) continue;
            InputSource? over = find(ov.Input);
            if (over is not null && !ReferenceEquals(over, input)) Draw(over, ov.Layout, null, target);
        }

        // Eviction runs after drawing, so every entry used this tick has a fresh LastUsed.
        Evict();
    }

    /// The source's own pixels, cropped, scaled and placed by its layout and drawn into the
    /// target; with a UV map they are drawn through that map instead.
    public void Draw(InputSource source, InputLayout layout, UvMap? uv, FrameBuffer target)
    {
        if (!source.HasVideo) return;
        int tw = target.Width, th = target.Height;
        double scene = (double)tw / th;

        FrameBuffer frame; double ox = 0, oy = 0, w, h;
        StillImageSource? still = source as StillImageSource;
        if (still is not null) { frame = still.Image; w = frame.Width; h = frame.Height; }
        else
        {
            // Alpha clips copy into a frame at their clip size; everything else at its format size.
            (int fw, int fh) = source is AlphaClipSource { ClipSize.Width: > 0 } clip
                ? clip.ClipSize : (source.Format.Width, source.Format.Height);
            // The copy frame is shared by all non-still sources. It is reallocated only when the
            // needed size changes.
            if (_frame is null || _frame.Width != fw || _frame.Height != fh)
            {
                _frame?.Dispose();
                _frame = new FrameBuffer(fw, fh);
            }
            // With no frame available, the source draws nothing this tick.
            if (!source.TryCopyFrame(_frame)) return;
            (int sw, int sh) = source.SourceSize;
            (int dw, int dh) = FrameOps.FitInside(sw, sh, _frame.Width, _frame.Height);
            frame = _frame;
            (ox, oy) = ((_frame.Width - dw) / 2.0, (_frame.Height - dh) / 2.0);
            (w, h) = (dw, dh);
        }

        (double x0, double y0, double x1, double y1) = layout.Visible(w / h, scene);
        // With w 1000, x0 0.1 and x1 0.9, the crop starts at ox + 100 and is 800 wide.
        var src = new Rect(ox + w * x0, oy + h * y0, w * (x1 - x0), h * (y1 - y0));
        // Sub-pixel crops are dropped. This also keeps the aspect ratio passed to Place finite.
        if (src.W < 1 || src.H < 1) return;
        (double fx0, double fy0, double fx1, double fy1) = layout.Place(src.W / src.H, scene);
        var dest = new Rect(fx0 * tw, fy0 * th, (fx1 - fx0) * tw, (fy1 - fy0) * th);
        // A placement under one target pixel draws nothing.
        if (dest.W < 1 || dest.H < 1) return;

        if (uv is not null) DrawUv(frame, src, source.HasAlpha, uv, dest, target);
        else if (layout.Rotation != 0 || (still is null && source.HasAlpha))
            // Rotated layouts and moving sources with alpha go through the per-pixel path.
            DrawRotated(frame, src, source.HasAlpha, dest, layout.Rotation, target);
        else if (still is not null) DrawPlate(still, src, dest, target);
        else FrameOps.DrawScaled(frame, (int)src.X, (int)src.Y, (int)src.W, (int)src.H, target,
            (int)Math.Round(dest.X), (int)Math.Round(dest.Y), (int)Math.Round(dest.W), (int)Math.Round(dest.H));
    }

    /// Composites a still picture through a plate sampled once for the rectangle it lands in and
    /// then cached, so each frame only copies or blends the plate's visible rows.
    unsafe void DrawPlate(StillImageSource still, Rect src, Rect dest, FrameBuffer target)
    {
        int tw = target.Width, th = target.Height;
        int x0 = (int)Math.Round(dest.X), y0 = (int)Math.Round(dest.Y);
        int w = (int)Math.Round(dest.W), h = (int)Math.Round(dest.H);
        int cx0 = Math.Max(0, x0), cy0 = Math.Max(0, y0);
        int cx1 = Math.Min(tw, x0 + w), cy1 = Math.Min(th, y0 + h);
        if (cx0 >= cx1 || cy0 >= cy1) return;

        // The key holds the unrounded crop, the placement and the target size. Any change builds a
        // new plate, and the old one ages out in Evict.
        var key = new PlateKey(still, src, x0, y0, w, h, tw, th);
        if (!_plates.TryGetValue(key, out Plate? plate)) _plates[key] = plate = BuildPlate(still.Image, still.HasAlpha, src, x0, y0, w, h, cx0, cy0, cx1, cy1);
        plate.LastUsed = Environment.TickCount64;
        int pw = plate.Pixels.Width;
        uint* plateSrc = (uint*)plate.Pixels.Data;
        uint* target32 = (uint*)target.Data;
        bool alpha = still.HasAlpha;

        for (int py = 0; py < plate.Pixels.Height; py++)
        {
            if (!plate.Rows[py]) continue;
            // Plate X and Y are the clipped origin and pw is the clipped width, so every row lies
            // inside the target.
            uint* dst = target32 + (long)(plate.Y + py) * tw + plate.X;
            uint* line = plateSrc + (long)py * pw;
            if (alpha) FrameOps.AlphaOverRow(dst, line, pw);
            else Buffer.MemoryCopy(line, dst, pw * 4L, pw * 4L);
        }
    }

    /// Samples the still at each target pixel of the visible region, averaging the source span it
    /// lands on. Transparent plates record their empty rows.
    static unsafe Plate BuildPlate(FrameBuffer image, bool alpha, Rect src, int ix, int iy, int iw, int ih, int cx0, int cy0, int cx1, int cy1)
    {
        int pw = cx1 - cx0, ph = cy1 - cy0;
        var pixels = new FrameBuffer(pw, ph);
        bool[] rows = new bool[ph];
        int[] x0s = new int[pw], x1s = new int[pw];
        // Horizontal spans are the same for every row, so they are worked out once per column.
        for (int px = 0; px < pw; px++) (x0s[px], x1s[px]) = Span(src.X, src.W, px + cx0 - ix, iw, image.Width);

        uint* s = (uint*)image.Data, d = (uint*)pixels.Data;
        for (int py = 0; py < ph; py++)
        {
            (int y0, int y1) = Span(src.Y, src.H, py + cy0 - iy, ih, image.Height);
            uint or = 0;
            for (int px = 0; px < pw; px++)
            {
                uint sb = 0, sg = 0, sr = 0, sa = 0, n = 0;
                for (int y = y0; y < y1; y++)
                {
                    uint* row = s + (long)y * image.Width;
                    for (int x = x0s[px]; x < x1s[px]; x++)
                    {
                        uint pixel = row[x];
                        sb += pixel & 0xFF; sg += (pixel >> 8) & 0xFF; sr += (pixel >> 16) & 0xFF; sa += pixel >> 24; n++;
                    }
                }
                // Each channel is the truncated mean over the span; for example, blue values 10
                // and 13 give 11. A span with no samples yields transparent black.
                uint p = n == 0 ? 0 : (sa / n) << 24 | (sr / n) << 16 | (sg / n) << 8 | sb / n;
                d[(long)py * pw + px] = p;
                or |= p;
            }
            // Opaque plates copy every row. Alpha plates skip a row only when every pixel in it is
            // zero, because ORing the packed pixels leaves zero only then.
            rows[py] = !alpha || or != 0;
        }
        return new Plate(pixels, cx0, cy0, rows);
    }

    /// Source indices spanned by a canvas pixel that maps across length source pixels starting at
    /// start; at least one and at most four, clamped to the image.
    static (int From, int To) Span(double start, double length, int i, int n, int limit)
    {
        // Canvas pixel i covers source pixels from start + i·length/n up to the next step. For
        // start 10, length 100, n 50 and i 3, the span is 16..18.
        int a = (int)Math.Floor(start + i * length / n);
        int b = (int)Math.Floor(start + (i + 1) * length / n);
        a = Math.Clamp(a, 0, limit - 1);
        // When upscaling, a and b can floor to the same pixel. b is forced past a so the span
        // holds at least one pixel: length 10, n 50, i 3 gives 10..11.
        b = Math.Clamp(Math.Max(b, a + 1), a + 1, limit);
        if (b - a > 4)
        {
            // Wider spans average only their middle four pixels.
            int first = a + (b - a - 4) / 2;
            return (first, first + 4);
        }
        return (a, b);
    }

    /// Composites the image through the UV map: each listed target pixel names where in the source
    /// to sample and how much it covers, and is blended over the canvas. The lookup it builds is
    /// cached per map and placement.
    unsafe void DrawUv(FrameBuffer image, Rect src, bool sourceAlpha, UvMap map, Rect dest, FrameBuffer target)
    {
        if (map.IsEmpty) return;
        int tw = target.Width, th = target.Height;
        int x0 = (int)Math.Round(dest.X), y0 = (int)Math.Round(dest.Y);
        int w = (int)Math.Round(dest.W), h = (int)Math.Round(dest.H);
        var key = new UvKey(map, x0, y0, w, h, tw, th);
        if (!_uvs.TryGetValue(key, out UvLookup? lookup)) _uvs[key] = lookup = BuildLookup(map, x0, y0, w, h, tw, th);
        lookup.LastUsed = Environment.TickCount64;
        uint* s = (uint*)image.Data, d = (uint*)target.Data;
        int iw = image.Width, ix1 = image.Width - 1, iy1 = image.Height - 1;
        // U and V are Q16 fractions of the source area. With src.W 1280, a U of 32768 samples 640
        // pixels past src.X.
        double sx = src.W / 65536, sy = src.H / 65536;
        int[] targets = lookup.Target;

        for (int i = 0; i < targets.Length; i++)
        {
            int x = Math.Clamp((int)(src.X + lookup.U[i] * sx), 0, ix1);
            int y = Math.Clamp((int)(src.Y + lookup.V[i] * sy), 0, iy1);
            // Opaque sources get full alpha; the texel's coverage then scales the pixel before it
            // is blended over the canvas.
            uint p = *(s + (long)y * iw + x);
            // Forced full alpha makes an opaque source cover before the texel coverage scales it.
            if (!sourceAlpha) p |= 0xFF000000;
            uint a = lookup.Alpha[i];
            // Coverage is rounded to nearest: 200 at a coverage of 128 becomes 100.
            if (a != 255) p = Scale(p, a);
            FrameOps.AlphaOverRow(d + targets[i], &p, 1);
        }
    }

    /// Multiplies every channel (premultiplied included) by a/255.
    static uint Scale(uint c, uint a) =>
        ((c >> 24) * a + 127) / 255 << 24 | ((c >> 16 & 0xFF) * a + 127) / 255 << 16 |
        ((c >> 8 & 0xFF) * a + 127) / 255 << 8 | ((c & 0xFF) * a + 127) / 255;

    /// Walks every target pixel within the map's bounds once, keeping those whose texel has any
    /// coverage. u and v are Q16 coordinates into the source area.
    static UvLookup BuildLookup(UvMap map, int ix, int iy, int iw, int ih, int W, int H)
    {
        (double bx, double by, double bx1, double by1) = map.Bounds;
        // Map bounds are fractions of the placed rectangle. They are widened to whole pixels, then
        // clipped to the target.
        int x0 = Math.Max(0, ix + (int)Math.Floor(bx * iw)), x1 = Math.Min(W, ix + (int)Math.Ceiling(bx1 * iw));
        int y0 = Math.Max(0, iy + (int)Math.Floor(by * ih)), y1 = Math.Min(H, iy + (int)Math.Ceiling(by1 * ih));
        var target = new List<int>();
        var us = new List<ushort>();
        var vs = new List<ushort>();
        var alphas = new List<byte>();
        ushort[] data = map.Data;
        for (int y = y0; y < y1; y++)
        {
            // The texel under the pixel's centre.
            int ty = Math.Clamp((int)((y + .5 - iy) * map.Height / ih), 0, map.Height - 1);
            for (int x = x0; x < x1; x++)
            {
                int tx = Math.Clamp((int)((x + .5 - ix) * map.Width / iw), 0, map.Width - 1);
                // Each texel is four ushorts: u at 0, v at 1 and alpha at 3.
                int t = (ty * map.Width + tx) * 4;
                // The 16-bit map alpha keeps its high byte, so a texel alpha below 256 counts as
                // no coverage and the pixel is dropped.
                int a = data[t + 3] >> 8;
                if (a == 0) continue;
                // Targets are stored as linear offsets y·W + x. They are only valid for this
                // target size, which is why the key includes it.
                target.Add(y * W + x);
                us.Add(data[t]);
                vs.Add(data[t + 1]);
                alphas.Add((byte)a);
            }
        }
        return new UvLookup(target.ToArray(), us.ToArray(), vs.ToArray(), alphas.ToArray());
    }

    /// Samples the source through the inverse rotation at each target pixel within the rotated
    /// rectangle's bounds; alpha sources blend over, opaque ones overwrite.
    static unsafe void DrawRotated(FrameBuffer image, Rect src, bool alpha, Rect dest, double degrees, FrameBuffer target)
    {
        int tw = target.Width, th = target.Height;
        double rad = degrees * Math.PI / 180;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        double cx = dest.X + dest.W / 2, cy = dest.Y + dest.H / 2;
        double hw = dest.W / 2, hh = dest.H / 2;
        // These are the half-extents of the rotated rectangle's bounding box. A 100×50 rectangle
        // at 90° gives ex 25 and ey 50.
        double ex = Math.Abs(hw * cos) + Math.Abs(hh * sin);
        double ey = Math.Abs(hw * sin) + Math.Abs(hh * cos);
        int x0 = Math.Max(0, (int)Math.Floor(cx - ex)), x1 = Math.Min(tw, (int)Math.Ceiling(cx + ex));
        int y0 = Math.Max(0, (int)Math.Floor(cy - ey)), y1 = Math.Min(th, (int)Math.Ceiling(cy + ey));
        uint* s = (uint*)image.Data, d = (uint*)target.Data;
        int ix1 = image.Width - 1, iy1 = image.Height - 1;

        for (int y = y0; y < y1; y++)
        {
            double dy = y + .5 - cy;
            for (int x = x0; x < x1; x++)
            {
                double dx = x + .5 - cx;
                // Inverse rotation takes the pixel centre back into the unrotated rectangle's
                // frame.
                double u = dx * cos + dy * sin;
                double v = -dx * sin + dy * cos;
                // The test is half-open, so corners of the bounding box outside the rotated
                // rectangle are skipped.
                if (u < -hw || u >= hw || v < -hh || v >= hh) continue;
                int sx = Math.Clamp((int)(src.X + (u + hw) / dest.W * src.W), 0, ix1);
                int sy = Math.Clamp((int)(src.Y + (v + hh) / dest.H * src.H), 0, iy1);
                uint p = *(s + (long)sy * image.Width + sx);
                uint* dst = d + (long)y * tw + x;
                if (alpha) FrameOps.AlphaOverRow(dst, &p, 1);
                else *dst = p | 0xFF000000;
            }
        }
    }

    readonly record struct Rect(double X, double Y, double W, double H);

    readonly record struct PlateKey(StillImageSource Still, Rect Src, int X, int Y, int W, int H, int TargetW, int TargetH);

    sealed class Plate : IDisposable
    {
        public Plate(FrameBuffer pixels, int x, int y, bool[] rows) { Pixels = pixels; X = x; Y = y; Rows = rows; }
        public FrameBuffer Pixels { get; }
        public int X { get; }
        public int Y { get; }
        public bool[] Rows { get; }
        public long LastUsed { get; set; }
        public void Dispose() => Pixels.Dispose();
    }

    readonly record struct UvKey(UvMap Map, int X, int Y, int W, int H, int TargetW, int TargetH);

    /// What one draw blends: the target pixels it reaches, where the source is to be found within
    /// the picture for each, and its coverage taken from the texel's alpha.
    sealed class UvLookup(int[] target, ushort[] u, ushort[] v, byte[] alpha)
    {
        public int[] Target { get; } = target;
        public ushort[] U { get; } = u;
        public ushort[] V { get; } = v;
        public byte[] Alpha { get; } = alpha;
        public long LastUsed { get; set; }
    }

    /// Drops cached plates and lookups nobody has read for a while. Swept at most every half
    /// second, not per frame.
    void Evict()
    {
        long now = Environment.TickCount64;
        // The sweep runs at most every 500 ms.
        if (now - _lastEvict < 500) return;
        _lastEvict = now;
        // Keys are listed before removal because the dictionary cannot change while it is being
        // enumerated.
        foreach (PlateKey key in _plates.Where(p => now - p.Value.LastUsed > KeepMs).Select(p => p.Key).ToList()) { _plates[key].Dispose(); _plates.Remove(key); }
        foreach (UvKey key in _uvs.Where(p => now - p.Value.LastUsed > KeepMs).Select(p => p.Key).ToList()) _uvs.Remove(key);
    }

    /// Releases the caches and the decode frame.
    public void Dispose()
    {
        foreach (Plate plate in _plates.Values) plate.Dispose();
        _plates.Clear();
        _uvs.Clear();
        _frame?.Dispose();
        _frame = null;
    }
}
