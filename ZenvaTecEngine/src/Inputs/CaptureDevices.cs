/*
 * Lists DirectShow video and audio capture devices by friendly name, reads the frame formats and
 * rates a named video device offers, picks a default mode from them and opens the device's own
 * property pages. List and WithFilter both walk the system device enumerator's monikers for a
 * category and read each moniker's property bag. WithFilter, used by Modes and ShowProperties,
 * binds the first video device whose name matches and releases it once the callback returns. Modes
 * passes that filter through CapturePinConfig and ReadCaps to fill a map keyed by resolution and
 * format; AutoMode then ranks the resulting list. Every COM object and unmanaged buffer is
 * released or freed in finally blocks, so early returns and exceptions leave nothing held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ZenvaTec.Engine.Inputs;

/// <summary>
/// Enumeración y propiedades de las tarjetas de entrada de vídeo y audio
/// por DirectShow.
/// </summary>
public static class CaptureDevices
{
    private static readonly Guid SystemDeviceEnum = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
    private static readonly Guid VideoInputCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    private static readonly Guid AudioInputCategory = new("33D9A762-90C8-11D0-BD43-00A0C911CE86");
    /// <summary>
    /// Not readonly because it is passed by ref to BindToStorage, and C# does not allow a readonly
    /// static field to be passed by ref outside the static constructor.
    /// </summary>
    private static Guid _propertyBagId = new("55272A00-42CB-11CE-8135-00AA004BB851");

    private static readonly Guid IidBaseFilter = new("56A86895-0AD4-11CE-B03A-0020AF0BA770");
    private static readonly Guid IidStreamConfig = new("C6E13340-30AC-11D0-A18C-00A0C9118956");
    private static readonly Guid FormatVideoInfo = new("05589F80-C356-11CE-BF01-00AA0055595A");
    private static readonly Guid FormatVideoInfo2 = new("F72A76A0-EB0A-11D0-ACE4-0000C0CC16BA");
    private static readonly Guid PinCategoryCapture = new("FB6C4281-0353-11D1-905F-0000C0CC16BA");
    private static readonly Guid PropSetPin = new("9B00F101-1567-11D1-B3F1-00AA003761C5");
    private static readonly Guid SubtypeRgb24 = new("E436EB7D-524F-11CE-9F53-0020AF0BA770");
    private static readonly Guid SubtypeRgb32 = new("E436EB7E-524F-11CE-9F53-0020AF0BA770");

    /// <summary>Tasas con y sin factor 1000/1001, de mayor a menor.</summary>
    private static readonly double[] CommonFps = { 60, 59.94, 50, 30, 29.97, 25, 24, 20, 15, 10, 5 };

    /// <summary>
    /// Shows the pages whose CLSIDs are given for the single object passed, with the device name as
    /// caption; the page array stays owned by the caller.
    /// </summary>
    [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int OleCreatePropertyFrame(
        nint hwndOwner, int x, int y, string caption, int cObjects,
        [MarshalAs(UnmanagedType.Interface)] ref object ppUnk,
        uint cPages, nint pPageClsId, int lcid, int dwReserved, nint pvReserved);

    /// <summary>Tarjetas de vídeo conectadas, por nombre para la interfaz.</summary>
    public static IReadOnlyList<string> VideoDevices() => List(VideoInputCategory);

    /// <summary>Tarjetas de audio a las que se podrá enlazar el PCM.</summary>
    public static IReadOnlyList<string> AudioDevices() => List(AudioInputCategory);

    /// <summary>
    /// Both public lists use this loop. A device whose property bag cannot be read is logged and
    /// skipped, and a failure of the enumerator itself returns whatever names were gathered so far,
    /// so callers get a list and never an exception.
    /// </summary>
    private static IReadOnlyList<string> List(Guid category)
    {
        var names = new List<string>();
        object? enumerator = null;
        IEnumMoniker? monikers = null;
        try
        {
            var type = Type.GetTypeFromCLSID(SystemDeviceEnum);
            if (type is null)
            {
                return names;
            }
            enumerator = Activator.CreateInstance(type);
            if (enumerator is not ICreateDevEnum createDev)
            {
                return names;
            }
            // CreateClassEnumerator can report success with a null enumerator; a nonzero result is
            // treated the same way, so both give an empty list.
            if (createDev.CreateClassEnumerator(ref category, out monikers, 0) != 0 || monikers is null)
            {
                return names;   // categoría vacía
            }

            var one = new IMoniker[1];
            // Next returns 0 only when it fetched the one requested moniker. The fetched-count
            // pointer is left null, which is allowed when a single item is requested.
            while (monikers.Next(1, one, IntPtr.Zero) == 0)
            {
                var moniker = one[0];
                try
                {
                    moniker.BindToStorage(null, null, ref _propertyBagId, out var bag);
                    // Names that are missing, not strings, or only whitespace are dropped, so the
                    // UI never shows a blank entry.
                    if (bag is IPropertyBag propertyBag &&
                        propertyBag.Read("FriendlyName", out var value, IntPtr.Zero) == 0 &&
                        value is string name &&
                        !string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name);
                    }
                    if (bag is not null)
                    {
                        Marshal.ReleaseComObject(bag);
                    }
                }
#pragma warning disable CA1031 // un dispositivo defectuoso no oculta el resto
                catch (Exception ex)
                {
                    EngineLog.Warn($"No se pudo leer un dispositivo de captura: {ex.Message}");
                }
#pragma warning restore CA1031
                finally
                {
                    // Runs even when BindToStorage throws, so each moniker is released exactly
                    // once.
                    Marshal.ReleaseComObject(moniker);
                }
            }
        }
#pragma warning disable CA1031 // listar lo posible
        catch (Exception ex)
        {
            EngineLog.Error("No se pudieron listar los dispositivos de captura", ex);
        }
#pragma warning restore CA1031
        finally
        {
            if (monikers is not null)
            {
                Marshal.ReleaseComObject(monikers);
            }
            if (enumerator is not null)
            {
                Marshal.ReleaseComObject(enumerator);
            }
        }
        return names;
    }

    /// <summary>Formatos con los que expone cuadros la tarjeta indicada,
    /// agrupados por resolución y formato, con sus tasas soportadas de mayor
    /// a menor. Vacía si el filtro no responde.</summary>
    public static IReadOnlyList<CameraMode> Modes(string device)
    {
        // Keyed by width, height and format; rates go into a SortedSet, so a rate reported by
        // several capabilities is stored once.
        var raw = new Dictionary<(int W, int H, string Format), SortedSet<double>>();
        try
        {
            // WithFilter returns without calling back when no device matches, so an unknown name
            // yields an empty list, as does any exception caught below.
            WithFilter(device, filter =>
            {
                var config = CapturePinConfig(filter);
                if (config is null)
                {
                    return;
                }
                try
                {
                    ReadCaps(config, raw);
                }
                finally
                {
                    Marshal.ReleaseComObject(config);
                }
            });
        }
#pragma warning disable CA1031 // cualquier fallo: modos vacíos
        catch (Exception ex)
        {
            EngineLog.Error($"No se pudieron leer los formatos de la cámara «{device}»", ex);
        }
#pragma warning restore CA1031
        // The SortedSet is ascending, so Reverse gives rates from high to low. Modes are ordered
        // by pixel count descending, then by FormatRank; for example, 1920x1080 NV12 comes before
        // 1920x1080 MJPG, which comes before 1280x720 NV12.
        return raw
            .Select(kv => new CameraMode(kv.Key.W, kv.Key.H, kv.Key.Format, kv.Value.Reverse().ToList()))
            .OrderByDescending(m => m.Width * m.Height)
            .ThenBy(m => FormatRank(m.Format))
            .ToList();
    }

    /// <summary>Modo de partida razonable: primero los modos que declaren
    /// alguna tasa >= 25, luego la mayor resolución, la mayor tasa hasta 30 y
    /// el formato preferido; como tasa, la mayor que no pase de 30 (o la
    /// máxima si no hay ninguna).
    /// </summary>
    public static (CameraMode Mode, double Fps)? AutoMode(IReadOnlyList<CameraMode> modes)
    {
        // Se descarta H264 y se exige una resolución de hasta 1920x1080; si
        // no queda ninguno con cuadros se relaja y cuenta cualquier formato.
        var pool = modes
            .Where(m => m.Format != "H264" && m.Width * m.Height <= 1920 * 1080 && m.Fps.Count > 0)
            .ToList();
        // ReadCaps can create a key without any rate, so modes with an empty Fps list are excluded
        // in both passes.
        if (pool.Count == 0)
        {
            pool = modes.Where(m => m.Fps.Count > 0).ToList();
        }
        if (pool.Count == 0)
        {
            return null;
        }
        // The first key puts modes reaching about 25 fps ahead of all others. Example: 3840x2160
        // NV12 at 15 is excluded by the size filter; between 1920x1080 MJPG at 30 and 1920x1080
        // YUY2 at 5, MJPG wins on the first key despite its worse format rank.
        var mode = pool
            .OrderByDescending(m => m.Fps.Max() >= 24.9)
            .ThenByDescending(m => m.Width * m.Height)
            .ThenByDescending(m => Math.Min(m.Fps.Max(), 30))
            .ThenBy(m => FormatRank(m.Format))
            .First();
        // The 0.01 margin keeps 30.0 after rounding. Rates {60, 30, 15} give 30; {60} alone has no
        // rate up to 30, so DefaultIfEmpty makes it 60.
        var fps = mode.Fps.Where(f => f <= 30.01).DefaultIfEmpty(mode.Fps.Max()).Max();
        return (mode, fps);
    }

    /// <summary>
    /// Lower is preferred; AutoMode and Modes both use this as a tie-breaker. A format not listed
    /// ranks 7, after MJPG and RGB but ahead of H264.
    /// </summary>
    private static int FormatRank(string format) => format switch
    {
        "NV12" => 0,
        "YUY2" => 1,
        "I420" => 2,
        "UYVY" => 3,
        "MJPG" => 5,
        "RGB24" or "RGB32" => 6,
        "H264" => 8,
        _ => 7,
    };

    /// <summary>Abre la página de propiedades propia del dispositivo (modo de
    /// la tarjeta, color, etc.). Devuelve true si la mostró.</summary>
    public static bool ShowProperties(string device, nint owner)
    {
        // Set only inside the callback, so it stays false when the device is not found, has no
        // pages, or anything throws.
        var shown = false;
        try
        {
            WithFilter(device, filter =>
            {
                // A nonzero result or an empty page list means there is nothing to show, and
                // returns before the try below, so the free in its finally is skipped.
                if (filter is not ISpecifyPropertyPages specify ||
                    specify.GetPages(out var pages) != 0 || pages.cElems == 0)
                {
                    return;
                }
                try
                {
                    // OleCreatePropertyFrame takes the object by ref, so the filter is copied into
                    // a local of type object first.
                    object obj = filter;
                    OleCreatePropertyFrame(
                        owner, 0, 0, device, 1, ref obj, pages.cElems, pages.pElems,
                        0, 0, IntPtr.Zero);
                    shown = true;
                }
                finally
                {
                    // The CLSID array returned by GetPages belongs to the caller and is freed with
                    // the COM task allocator after the frame closes.
                    Marshal.FreeCoTaskMem(pages.pElems);
                }
            });
        }
#pragma warning disable CA1031 // un fallo: no se muestra nada
        catch (Exception ex)
        {
            EngineLog.Error($"No se pudieron abrir las propiedades de «{device}»", ex);
        }
#pragma warning restore CA1031
        return shown;
    }

    /// <summary>Localiza el moniker con el nombre amigable indicado y entrega
    /// su filtro enlazado. El filtro sólo vive dentro de la devolución de
    /// llamada y se libera al volver de ella.
    /// </summary>
    private static void WithFilter(string device, Action<object> use)
    {
        // Only the video input category is searched, so an audio device name never matches. The
        // category is copied into a local because CreateClassEnumerator takes it by ref.
        var category = VideoInputCategory;
        var type = Type.GetTypeFromCLSID(SystemDeviceEnum);
        if (type is null)
        {
            return;
        }
        // Unlike List, exceptions here are not caught; Modes and ShowProperties catch them.
        var enumerator = Activator.CreateInstance(type);
        IEnumMoniker? monikers = null;
        try
        {
            if (enumerator is not ICreateDevEnum createDev ||
                createDev.CreateClassEnumerator(ref category, out monikers, 0) != 0 || monikers is null)
            {
                return;
            }

            var one = new IMoniker[1];
            while (monikers.Next(1, one, IntPtr.Zero) == 0)
            {
                var moniker = one[0];
                try
                {
                    moniker.BindToStorage(null, null, ref _propertyBagId, out var bag);
                    string? name = null;
                    if (bag is IPropertyBag propertyBag &&
                        propertyBag.Read("FriendlyName", out var value, IntPtr.Zero) == 0)
                    {
                        name = value as string;
                    }
                    if (bag is not null)
                    {
                        Marshal.ReleaseComObject(bag);
                    }
                    // The comparison is ordinal, so the name must be exactly what List returned.
                    // When several devices share a name, only the first one enumerated is bound.
                    if (!string.Equals(name, device, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var iid = IidBaseFilter;
                    // The IID is copied into a local for the same by-ref reason as the category
                    // above.
                    moniker.BindToObject(null, null, ref iid, out var obj);
                    try
                    {
                        use(obj);
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(obj);
                    }
                    // Leaving from inside the try still runs both finally blocks, releasing this
                    // moniker, the enumerator and the device enumerator.
                    return;
                }
                finally
                {
                    Marshal.ReleaseComObject(moniker);
                }
            }
        }
        finally
        {
            if (monikers is not null)
            {
                Marshal.ReleaseComObject(monikers);
            }
            Marshal.ReleaseComObject(enumerator);
        }
    }

    /// <summary>El filtro puede exponer varios pines; nos quedamos con el de
    /// salida que declare la categoría de captura o, si no hay, con el primero
    /// de salida.</summary>
    private static IAMStreamConfig? CapturePinConfig(object filter)
    {
        // The caller owns the returned config and must release it, as Modes does.
        if (filter is not IBaseFilter baseFilter || baseFilter.EnumPins(out var pins) != 0 || pins is null)
        {
            return null;
        }
        IAMStreamConfig? first = null;
        try
        {
            var one = new IPin[1];
            while (pins.Next(1, one, IntPtr.Zero) == 0)
            {
                var pin = one[0];
                // Direction 1 is PINDIR_OUTPUT. Input pins and pins without IAMStreamConfig are
                // released at once.
                if (pin.QueryDirection(out var direction) != 0 || direction != 1 ||
                    pin is not IAMStreamConfig config)
                {
                    Marshal.ReleaseComObject(pin);
                    continue;
                }
                // A capture pin wins as soon as it is seen; any earlier fallback pin is released
                // so that only the returned one stays alive.
                if (IsCapturePin(pin))
                {
                    if (first is not null)
                    {
                        Marshal.ReleaseComObject(first);
                    }
                    return config;
                }
                if (first is null)
                {
                    // config and pin are the same runtime wrapper, so keeping config keeps the
                    // pin. Later non-capture output pins are released.
                    first = config;
                }
                else
                {
                    Marshal.ReleaseComObject(pin);
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(pins);
        }
        return first;
    }

    /// <summary>
    /// Asks the pin's property set for property 0 of PropSetPin, which returns the pin category as
    /// a 16-byte GUID. A pin without IKsPropertySet, or a failed Get, counts as not a capture pin.
    /// </summary>
    private static bool IsCapturePin(IPin pin)
    {
        if (pin is not IKsPropertySet ksPropertySet)
        {
            return false;
        }
        var propSet = PropSetPin;
        var data = Marshal.AllocCoTaskMem(16);
        try
        {
            return ksPropertySet.Get(ref propSet, 0, IntPtr.Zero, 0, data, 16, out _) == 0 &&
                Marshal.PtrToStructure<Guid>(data) == PinCategoryCapture;
        }
        finally
        {
            Marshal.FreeCoTaskMem(data);
        }
    }

    /// <summary>VIDEO_STREAM_CONFIG_CAPS ocupa 128 bytes, con los intervalos
    /// mínimo y máximo (en unidades de 100 ns) en los desplazamientos 104 y
    /// 112; el de menor intervalo es el de mayor tasa. Sólo se procesan
    /// VIDEOINFOHEADER y VIDEOINFOHEADER2.</summary>
    private static void ReadCaps(
        IAMStreamConfig config, Dictionary<(int W, int H, string Format), SortedSet<double>> into)
    {
        // capSize is the size the filter will write per capability. Below 128 the offsets read
        // later would lie outside the buffer.
        if (config.GetNumberOfCapabilities(out var count, out var capSize) != 0 || capSize < 128)
        {
            return;   // un byte de menos y GetStreamCaps escribe fuera: 128 reservados
        }
        // One buffer is reused for every index, because each GetStreamCaps call overwrites it.
        var caps = Marshal.AllocCoTaskMem(capSize);
        try
        {
            for (var index = 0; index < count; index++)
            {
                // Failed indexes are skipped, so one bad capability does not hide the rest.
                if (config.GetStreamCaps(index, out var mtPtr, caps) != 0 || mtPtr == IntPtr.Zero)
                {
                    continue;
                }
                try
                {
                    var mt = Marshal.PtrToStructure<AmMediaType>(mtPtr);
                    if (mt.pbFormat == IntPtr.Zero)
                    {
                        continue;
                    }
                    int headerOffset;
                    // The minimum sizes are the bitmap header offset plus the 40-byte
                    // BITMAPINFOHEADER: 48 + 40 = 88 and 72 + 40 = 112.
                    if (mt.formattype == FormatVideoInfo && mt.cbFormat >= 88)
                    {
                        headerOffset = 48;
                    }
                    else if (mt.formattype == FormatVideoInfo2 && mt.cbFormat >= 112)
                    {
                        headerOffset = 72;
                    }
                    else
                    {
                        continue;
                    }
                    // biWidth and biHeight sit 4 and 8 bytes into the bitmap header. A negative
                    // height marks a top-down bitmap, so its absolute value is the real height.
                    var width = Marshal.ReadInt32(mt.pbFormat, headerOffset + 4);
                    var height = Math.Abs(Marshal.ReadInt32(mt.pbFormat, headerOffset + 8));
                    // AvgTimePerFrame has the same offset, 40, in both header types.
                    var interval = Marshal.ReadInt64(mt.pbFormat, 40); // AvgTimePerFrame
                    if (width <= 0 || height <= 0)
                    {
                        continue;
                    }
                    var format = FormatName(mt.subtype);
                    // The key is created even when no rate is added below, which is why AutoMode
                    // checks for modes with an empty Fps list.
                    if (!into.TryGetValue((width, height, format), out var rates))
                    {
                        into[(width, height, format)] = rates = new SortedSet<double>();
                    }
                    var minInterval = Marshal.ReadInt64(caps, 104);  // MinFrameInterval
                    var maxInterval = Marshal.ReadInt64(caps, 112);  // MaxFrameInterval
                    if (interval > 0)
                    {
                        rates.Add(Fps(interval));
                    }
                    // Example: min 333333 and max 2000000 give low 30 and high 5. That adds 30,
                    // plus every CommonFps entry between 4.99 and 30.01: 29.97, 25, 24, 20, 15, 10
                    // and 5.
                    if (minInterval > 0 && maxInterval >= minInterval)
                    {
                        // El rango declarado, más las tasas estándar que entren
                        // en él: algunas tarjetas anuncian un único valor y
                        // aceptan muchos más.
                        var low = Fps(minInterval);   // mayor tasa
                        var high = Fps(maxInterval);  // menor tasa
                        rates.Add(low);
                        foreach (var fps in CommonFps)
                        {
                            if (fps <= low + 0.01 && fps >= high - 0.01)
                            {
                                rates.Add(fps);
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on every continue inside the try as well, so each media type from
                    // GetStreamCaps is freed.
                    FreeMediaType(mtPtr);
                }
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(caps);
        }
    }

    /// <summary>
    /// Turns an interval in 100 ns units into frames per second, rounded to two decimals: 333333
    /// gives 30.0 and 333667 gives 29.97.
    /// </summary>
    private static double Fps(long interval) => Math.Round(10_000_000.0 / interval, 2);

    private static string FormatName(Guid subtype)
    {
        if (subtype == SubtypeRgb24)
        {
            return "RGB24";
        }
        if (subtype == SubtypeRgb32)
        {
            return "RGB32";
        }
        // FOURCC-based subtypes keep the four characters in the GUID's first four bytes.
        // Non-printable bytes give "?", and trailing spaces are trimmed.
        var bytes = subtype.ToByteArray().Take(4).Select(x => (char)x).ToArray();
        return bytes.All(c => c is >= ' ' and < (char)127) ? new string(bytes).Trim().ToUpperInvariant() : "?";
    }

    /// <summary>Etiqueta legible de un modo para la interfaz.</summary>
    public static string Describe(int w, int h, string format, double fps)
        => $"{w}x{h} {format} {fps.ToString("0.##", CultureInfo.InvariantCulture)} cps";

    /// <summary>
    /// Frees the format block, releases the optional IUnknown, then frees the structure itself; the
    /// order matters because the first two pointers are read from that structure.
    /// </summary>
    private static void FreeMediaType(nint pmt)
    {
        var mt = Marshal.PtrToStructure<AmMediaType>(pmt);
        if (mt.cbFormat != 0 && mt.pbFormat != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(mt.pbFormat);
        }
        if (mt.pUnk != IntPtr.Zero)
        {
            Marshal.Release(mt.pUnk);
        }
        Marshal.FreeCoTaskMem(pmt);
    }

    /// <summary>
    /// Sequential layout mirrors AM_MEDIA_TYPE field by field, with Win32 BOOL fields as int, so
    /// PtrToStructure can read it in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AmMediaType
    {
        public Guid majortype;
        public Guid subtype;
        public int bFixedSizeSamples;
        public int bTemporalCompression;
        public uint lSampleSize;
        public Guid formattype;
        public nint pUnk;
        public uint cbFormat;
        public nint pbFormat;
    }

    /// <summary>
    /// Mirrors CAUUID: a count and a pointer to a callee-allocated GUID array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CaUuid
    {
        public uint cElems;
        public nint pElems;
    }

    // Interfaces COM mínimas: sólo los métodos hasta el último que se usa,
    // con punteros crudos donde no hace falta más.

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        /// <summary>
        /// Listed in vtable order: COM calls go by slot position, so the declared methods must line
        /// up with the native interface up to the last one used.
        /// </summary>
        [PreserveSig]
        int CreateClassEnumerator(
            [In] ref Guid clsidDeviceClass, out IEnumMoniker? ppEnumMoniker, int dwFlags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        /// <summary>
        /// The value comes back as a VARIANT and is marshalled to an object; FriendlyName arrives
        /// as a string.
        /// </summary>
        [PreserveSig]
        int Read(
            [MarshalAs(UnmanagedType.LPWStr)] string propName,
            [MarshalAs(UnmanagedType.Struct)] out object? value,
            nint errorLog);

        [PreserveSig]
        int Write(
            [MarshalAs(UnmanagedType.LPWStr)] string propName,
            [MarshalAs(UnmanagedType.Struct)] ref object value);
    }

    /// <summary>
    /// Stop, Pause, Run, GetState, SetSyncSource, GetSyncSource and GetClassID come from the base
    /// interfaces. ComImport interfaces do not inherit slots, so they are listed flat, which keeps
    /// EnumPins at its real vtable position.
    /// </summary>
    [ComImport, Guid("56A86895-0AD4-11CE-B03A-0020AF0BA770"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IBaseFilter
    {
        [PreserveSig]
        int GetClassID(out Guid id);

        [PreserveSig]
        int Stop();

        [PreserveSig]
        int Pause();

        [PreserveSig]
        int Run(long start);

        [PreserveSig]
        int GetState(int ms, out int state);

        [PreserveSig]
        int SetSyncSource(nint clock);

        [PreserveSig]
        int GetSyncSource(out nint clock);

        [PreserveSig]
        int EnumPins(out IEnumPins? pins);
    }

    [ComImport, Guid("56A86892-0AD4-11CE-B03A-0020AF0BA770"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumPins
    {
        /// <summary>
        /// Called with a count of 1 and a null fetched pointer, and returns 0 only when a pin was
        /// fetched.
        /// </summary>
        [PreserveSig]
        int Next(
            int count,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] IPin?[] pins,
            nint fetched);
    }

    [ComImport, Guid("56A86891-0AD4-11CE-B03A-0020AF0BA770"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPin
    {
        [PreserveSig]
        int Connect(nint pin, nint mt);

        [PreserveSig]
        int ReceiveConnection(nint pin, nint mt);

        [PreserveSig]
        int Disconnect();

        [PreserveSig]
        int ConnectedTo(out nint pin);

        [PreserveSig]
        int ConnectionMediaType(nint mt);

        [PreserveSig]
        int QueryPinInfo(nint info);

        /// <summary>
        /// Seventh slot after IUnknown; the six methods before it are declared with raw pointers
        /// only to hold its position.
        /// </summary>
        [PreserveSig]
        int QueryDirection(out int direction);
    }

    [ComImport, Guid("C6E13340-30AC-11D0-A18C-00A0C9118956"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAMStreamConfig
    {
        [PreserveSig]
        int SetFormat(nint mt);

        [PreserveSig]
        int GetFormat(out nint mt);

        [PreserveSig]
        int GetNumberOfCapabilities(out int count, out int size);

        /// <summary>
        /// The caller supplies the caps buffer; the media type is allocated by the filter and must
        /// be freed, as FreeMediaType does.
        /// </summary>
        [PreserveSig]
        int GetStreamCaps(int index, out nint mt, nint caps);
    }

    [ComImport, Guid("31EFAC30-515C-11D0-A9AA-00AA0061BE93"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IKsPropertySet
    {
        [PreserveSig]
        int Set(ref Guid set, int id, nint instance, int instanceLength, nint data, int dataLength);

        /// <summary>
        /// dataLength bounds how many bytes the filter may write; IsCapturePin passes exactly 16.
        /// </summary>
        [PreserveSig]
        int Get(
            ref Guid set, int id, nint instance, int instanceLength,
            nint data, int dataLength, out int returned);
    }

    [ComImport, Guid("B196B28B-BAB4-101A-B69C-00AA00341D07"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpecifyPropertyPages
    {
        /// <summary>
        /// The returned array is allocated by the filter and freed by ShowProperties once the frame
        /// has been shown.
        /// </summary>
        [PreserveSig]
        int GetPages(out CaUuid pages);
    }
}
