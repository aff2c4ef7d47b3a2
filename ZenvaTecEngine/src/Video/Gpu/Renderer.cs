/*
 * Declares an unsafe callback that receives a raw row pointer and its pitch.
 */
using System.Numerics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZenvaTec.Engine.Video.Gpu;

internal unsafe delegate void ReadRows(byte* data, int pitch);
