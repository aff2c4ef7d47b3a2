using ZenvaTec.Engine.Inputs;

namespace ZenvaTec.Engine.Audio;

/// <summary>
/// La salida independiente de una fuente: a su propia tarjeta, al cue o a la emisión.
/// </summary>
/// <remarks>
/// <para>Con destino Output abre su propia tarjeta, que no puede ser la del aire ni la del cue. Al
/// apagarla, la tarjeta se cierra tres segundos después si sigue apagada.</para>
/// </remarks>
public sealed class AuxRoute : IPcmTap, IDisposable
{
    private readonly InputSource _input;
    private readonly Func<long> _clockUs;
    private readonly Func<string?> _airDevice;
    private readonly Func<string?> _cueDevice;
    private readonly Func<bool> _masterRunning;
    private readonly object _sync = new();

    internal AuxRoute(InputSource input, Func<long> clockUs, Func<string?> airDevice,
        Func<string?> cueDevice, Func<bool> masterRunning)
    {
        _input = input;
        _clockUs = clockUs;
        _airDevice = airDevice;
        _cueDevice = cueDevice;
        _masterRunning = masterRunning;
        CueFeed = new TimedAudioQueue(clockUs, 1);
    }

    public AuxTarget Target { get; private set; }

    /// <summary>La tarjeta elegida para el destino Output.</summary>
    public string? DeviceId { get; private set; }

    /// <summary>El Aux está encendido. Target dice a dónde sale.</summary>
    public bool Active => _active;

    /// <summary>
    /// Volatile because the audio callbacks read it without taking _sync.
    /// </summary>
    private volatile bool _active;

    /// <summary>La tarjeta de la salida del Aux, mientras está abierta.</summary>
    internal AuxOutput? _output;
    private System.Threading.Timer? _closeTimer;

    /// <summary>El nombre de la tarjeta abierta del Aux.</summary>
    public string? OutputDeviceName => _output?.DeviceName;

    /// <summary>Cada bloque que pasa por el Aux.</summary>
    public event Action<float[], int, int>? Mixed;

    internal bool HasTap => Mixed != null;
    internal void RaiseMixed(float[] buffer, int offset, int count) => Mixed?.Invoke(buffer, offset, count);

    internal bool InAir => Target == AuxTarget.Air && _active;

    /// <summary>Lo que suena por la tarjeta del Aux con su CUE encendido, para la escucha previa
    /// que arma el máster.</summary>
    internal TimedAudioQueue CueFeed { get; }
    internal bool OutputOpen => _output?.IsOpen == true;

    /// <summary>Explica por qué el Aux no suena.</summary>
    public string? Problem => Target switch
    {
        AuxTarget.Output when string.IsNullOrEmpty(DeviceId) => "Elige la salida",
        AuxTarget.Output when _active && _output is { IsOpen: false } => "Salida no disponible",
        AuxTarget.Streaming when !_masterRunning() => "Sin tarjeta del máster",
        _ => null,
    };

    /// <summary>Cambia el destino en vivo. Una tarjeta reservada para el aire o el cue no se usa.</summary>
    public void SetTarget(AuxTarget target, string? deviceId)
    {
        lock (_sync)
        {
            if (target == AuxTarget.Output && IsReserved(deviceId))
            {
                EngineLog.Warn($"AUX «{_input.Name}»: esa salida es la del aire o la de Cue; no se usa");
                // The rejected card leaves DeviceId empty, so Problem asks for an output.
                deviceId = null;
            }
            // Card ids are compared ignoring case, as in IsReserved.
            bool changed = target != Target || !string.Equals(deviceId, DeviceId, StringComparison.OrdinalIgnoreCase);
            Target = target;
            DeviceId = deviceId;
            // An unchanged setting does nothing, except for an Output target with no card open,
            // which gets another attempt to open.
            if (!changed && (_output != null || target != AuxTarget.Output))
                return;
            // A change of target or card closes the card at once, without the three-second delay.
            CloseOutput();
            if (target == AuxTarget.Output && _active)
                OpenOutput();
        }
    }

    /// <summary>Enciende o apaga el Aux. Con destino Output abre la tarjeta al encender y la cierra
    /// con retraso al apagar.</summary>
    public void SetActive(bool active)
    {
        lock (_sync)
        {
            _active = active;
            if (Target != AuxTarget.Output)
                return;
            if (active)
            {
                _closeTimer?.Dispose();
                _closeTimer = null;
                // Switching back on within the delay cancels the timer and keeps the card that is
                // already open.
                if (_output == null)
                    OpenOutput();
            }
            else if (_output != null && _closeTimer == null)
                _closeTimer = new System.Threading.Timer(_ => CloseIfIdle(), null, CloseAfter, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Cierra la tarjeta si el Aux sigue apagado.</summary>
    private void CloseIfIdle()
    {
        lock (_sync)
        {
            _closeTimer?.Dispose();
            _closeTimer = null;
            // Checked again under the lock, because SetActive(true) may have run after the timer
            // fired.
            if (!_active)
                CloseOutput();
        }
    }

    /// <summary>La tarjeta del aire y la del cue no pueden ser la salida de un Aux.</summary>
    private bool IsReserved(string? id)
    {
        return !string.IsNullOrEmpty(id)
            && (string.Equals(id, _airDevice(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(id, _cueDevice(), StringComparison.OrdinalIgnoreCase));
    }

    private void OpenOutput()
    {
        if (string.IsNullOrEmpty(DeviceId))
            return;
        _output = new AuxOutput($"AUX «{_input.Name}»", _input, this, _clockUs,
            id => !IsReserved(id));
        _output.Open(DeviceId);
    }

    private void CloseOutput()
    {
        _closeTimer?.Dispose();
        _closeTimer = null;
        var output = _output;
        // Cleared before Dispose, so checks on _output already see the route closed.
        _output = null;
        output?.Dispose();
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _active = false;
            CloseOutput();
        }
    }

    private static readonly TimeSpan CloseAfter = TimeSpan.FromSeconds(3);
}
