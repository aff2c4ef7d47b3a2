/*
 * Holds HLSL source for the GPU video path: one vertex shader that builds a quad from four vertex
 * IDs, plus pixel shaders that convert NV12 to RGB, draw BGRA images with opacity, remap images
 * through a UV map, fill a solid color, and turn an RGB program back into NV12 Y and UV planes.
 * Every shader reads the one Quad constant buffer at b0. Luma and Image share slot t0, so the
 * texture view bound there must match the pixel shader in use.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZenvaTec.Engine.Video.Gpu;

/// <summary>
/// Holds only the shader text, as one constant string; entry points such as VsQuad, PsNv12 and
/// PsToY are picked by name when it is compiled.
/// </summary>
internal static class GpuShaders
{
    /// <summary>
    /// VsQuad maps vertex IDs 0 to 3 to the corners (0,0), (1,0), (0,1) and (1,1) through id &amp;
    /// 1 and id &gt;&gt; 1, then lerps them across Dest and Src. When Extra.z is nonzero, it scales
    /// x by the aspect ratio Extra.w before rotating and divides it back afterwards, so a square
    /// stays square; Extra.w must therefore be nonzero whenever Extra.z is. PsToY uses BT.709
    /// weights in limited range: white gives (16 + 219) / 255 = 235/255, and black gives 16/255.
    /// PsToUV returns 128/255 for any gray, because each of its weight triples sums to zero.
    /// </summary>
    public const string Source = """
cbuffer Quad : register(b0)
{
    float4 Dest;    // x0, y0, x1, y1 en coordenadas de pantalla (-1..1, y hacia arriba)
    float4 Src;     // u0, v0, u1, v1 en la textura (0..1)
    float4 Coef;    // NV12 → RGB: cy, crv, cgu, cgv
    float4 Extra;   // cbu, opacidad, giro (radianes, y hacia arriba), ancho/alto del destino
    float4 Solid;   // color liso (fundido a negro)
    float4 Crop;    // mapa UV: la parte de la imagen que se ve (u0, v0, u1, v1)
    float4 Flags;   // mapa UV: x = la imagen trae transparencia
};

struct VsOut
{
    float4 pos : SV_Position;
    float2 uv  : TEXCOORD0;
};

VsOut VsQuad(uint id : SV_VertexID)
{
    float2 t = float2(id & 1, id >> 1);
    VsOut o;
    float2 p = float2(lerp(Dest.x, Dest.z, t.x), lerp(Dest.y, Dest.w, t.y));
    if (Extra.z != 0)
    {
        // Giro alrededor del centro, en proporciones reales (no en las de -1..1)
        float2 c = float2(Dest.x + Dest.z, Dest.y + Dest.w) * 0.5;
        float2 d = (p - c) * float2(Extra.w, 1);
        float s = sin(Extra.z), k = cos(Extra.z);
        d = float2(d.x * k - d.y * s, d.x * s + d.y * k);
        p = c + d * float2(1 / Extra.w, 1);
    }
    o.pos = float4(p, 0, 1);
    o.uv = float2(lerp(Src.x, Src.z, t.x), lerp(Src.y, Src.w, t.y));
    return o;
}

Texture2D<float>  Luma   : register(t0);
Texture2D<float2> Chroma : register(t1);
Texture2D<float4> Image  : register(t0);
Texture2D<float4> UvMap  : register(t2);
SamplerState Linear : register(s0);

float3 Nv12At(float2 uv)
{
    float y = Luma.Sample(Linear, uv) - 16.0 / 255.0;
    float2 c = Chroma.Sample(Linear, uv) - 128.0 / 255.0;
    return saturate(float3(
        Coef.x * y + Coef.y * c.y,
        Coef.x * y - Coef.z * c.x - Coef.w * c.y,
        Coef.x * y + Extra.x * c.x));
}

// Mapa UV: de qué punto de la imagen sale este (rojo = x, verde = y) y cuánto se ve (alfa)
float2 MapUv(float2 at, out float alpha)
{
    float4 m = UvMap.Sample(Linear, at);
    alpha = m.a * Extra.y;
    return lerp(Crop.xy, Crop.zw, m.rg);
}

// Cuadro NV12 de un decodificador → RGB
float4 PsNv12(VsOut i) : SV_Target
{
    float y = Luma.Sample(Linear, i.uv) - 16.0 / 255.0;
    float2 c = Chroma.Sample(Linear, i.uv) - 128.0 / 255.0;
    float3 rgb = float3(
        Coef.x * y + Coef.y * c.y,
        Coef.x * y - Coef.z * c.x - Coef.w * c.y,
        Coef.x * y + Extra.x * c.x);
    return float4(saturate(rgb), Extra.y);
}

// Imagen BGRA opaca (colores, imágenes, cuadros que ya vienen convertidos)
float4 PsImage(VsOut i) : SV_Target
{
    return float4(Image.Sample(Linear, i.uv).rgb, Extra.y);
}

// Imagen con transparencia (BGRA premultiplicado): marcos y mesas de un set virtual
float4 PsImageAlpha(VsOut i) : SV_Target
{
    return Image.Sample(Linear, i.uv) * Extra.y;
}

// A través de un mapa UV (resultado premultiplicado): video de un decodificador...
float4 PsUvNv12(VsOut i) : SV_Target
{
    float a;
    float2 uv = MapUv(i.uv, a);
    return float4(Nv12At(uv) * a, a);
}

// ...o imagen BGRA (con o sin transparencia)
float4 PsUvImage(VsOut i) : SV_Target
{
    float a;
    float2 uv = MapUv(i.uv, a);
    float4 c = Image.Sample(Linear, uv);
    if (Flags.x < 0.5) c.a = 1;
    return c * a;
}

// Capa de gráficos: BGRA premultiplicado (como lo entrega WPF)
float4 PsOverlay(VsOut i) : SV_Target
{
    return Image.Sample(Linear, i.uv);
}

float4 PsSolid(VsOut i) : SV_Target
{
    return Solid;
}

// Programa RGB → plano Y (mismo tamaño: cada píxel cae justo en uno del programa)
float PsToY(VsOut i) : SV_Target
{
    float3 c = Image.Sample(Linear, i.uv).rgb;
    return (16.0 + 219.0 * dot(c, float3(0.2126, 0.7152, 0.0722))) / 255.0;
}

// Programa RGB → plano UV (mitad de tamaño: la muestra bilineal en el centro de cada 2x2
// es el promedio de esos cuatro píxeles, como BgraToNv12)
float2 PsToUV(VsOut i) : SV_Target
{
    float3 c = Image.Sample(Linear, i.uv).rgb;
    float u = (128.0 + 224.0 * dot(c, float3(-0.1146, -0.3854, 0.5))) / 255.0;
    float v = (128.0 + 224.0 * dot(c, float3(0.5, -0.4542, -0.0458))) / 255.0;
    return float2(u, v);
}
""";
}
