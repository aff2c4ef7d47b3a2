using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Runtime.InteropServices;

namespace ZenvaTec.Engine.Audio;

/// <summary>
/// Keeps an audio output playing while the device comes and goes.
///
/// The chosen device is looked up by its id. If it is missing, the Windows default output may
/// stand in for it (only where allowed), and the chosen one is looked for again every five
/// seconds; when it comes back, playback moves back to it. An output that stops with an error
/// is reopened shortly after. Nothing is thrown to the caller: what happens goes to the log.
/// </summary>
internal sealed class ResilientOutput : IDisposable
{
    private readonly string _what;
    private readonly ISampleProvider _source;
    private readonly int _latencyMs;
    private readonly Func<string, bool>? _allowDefault;
    /// <summary>
    /// Created with no due time and always re-armed with an infinite period, so Retry runs once per
    /// Change.
    /// </summary>
    private readonly Timer _timer;
    private WasapiOut? _out;
    private string? _wanted;
    private string? _wantedName;
    /// <summary>
    /// Bumped by every Play and every CloseOutput; each output's stop handler compares its captured
    /// value against it.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Also set when nothing plays at all, which keeps the failure message from being logged again
    /// on every routine retry.
    /// </summary>
    private bool _onSubstitute;
    /// <summary>
    /// Set by Lost on the output's thread, then read and cleared by Retry to tell a crash from a
    /// routine check.
    /// </summary>
    private volatile bool _lost;
    private readonly object _sync = new();
    /// <summary>
    /// Starts true, so Lost and Retry do nothing before the first Open.
    /// </summary>
    private volatile bool _closed = true;

    /// <param name="allowDefault">Whether the Windows default output may stand in for the chosen
    /// one, given the default's id. Without it the default is never used in its place.</param>
    public ResilientOutput(string what, ISampleProvider source, int latencyMs,
                           Func<string, bool>? allowDefault)
    {
        _what = what; _source = source; _latencyMs = latencyMs; _allowDefault = allowDefault;
        _timer = new Timer(_ => Retry());
    }

    /// <summary>
    /// Only set after Play succeeds, so false means silence, not a pending start.
    /// </summary>
    public bool IsOpen => _out is not null;
    public string? DeviceName { get; private set; }
    public string? DeviceId { get; private set; }

    /// <summary>True while the chosen output is missing, whether or not something stands in for it.</summary>
    public bool OnSubstitute => _onSubstitute;

    /// <summary>
    /// Calling it again with another id tears down the current output first and forgets the cached
    /// name, so messages use the new device's name.
    /// </summary>
    public void Open(string? wanted)
    {
        lock (_sync)
        {
            CloseOutput();
            _closed = false;
            _wanted = wanted;
            _wantedName = null;
            _onSubstitute = false;
            // False: not recovery from a crash, so if nothing opens, the next try waits the full
            // five seconds.
            OpenBest(false);
        }
    }

    public void Close()
    {
        lock (_sync)
        {
            _closed = true;
            // Disarming under the lock, with _closed set, keeps a pending Retry from reopening the
            // output.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            CloseOutput();
        }
    }

    public void Dispose() { Close(); _timer.Dispose(); }

    // ── Election and opening ────────────────────────────────────────────────

    private bool WantsDefault => string.IsNullOrWhiteSpace(_wanted) || _wanted == "default";

    private void OpenBest(bool fromFailure)
    {
        // A fresh enumerator per attempt, disposed on return.
        using var enumerator = new MMDeviceEnumerator();
        string? reason = null;

        if (!WantsDefault)
        {
            var wanted = Find(enumerator, _wanted!, out reason);
            if (wanted is not null && Play(wanted, out reason))
            {
                if (_onSubstitute)
                    EngineLog.Operator($"{_what}: la salida «{DeviceName}» volvió; suena por ella otra vez.");
                _onSubstitute = false;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }
        }

        MMDevice? fallback = null;
        try
        {
            fallback = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch (Exception ex)
        {
            // A reason from the chosen device is kept in preference to this one.
            reason ??= ex.Message;
        }

        // Asking for the default always allows it; for a named device it needs the callback's yes,
        // so without a callback a missing named device leads to silence.
        bool defaultAllowed = fallback is not null
            && (WantsDefault || (_allowDefault?.Invoke(fallback.ID) ?? false));
        string? defaultReason = null;
        if (defaultAllowed && Play(fallback!, out defaultReason))
        {
            if (!WantsDefault)
            {
                if (!_onSubstitute)
                    EngineLog.Operator($"{_what}: la salida {WantedText} no está; suena por la salida de Windows («{DeviceName}»).");
                _onSubstitute = true;
                _timer.Change(WatchEvery, Timeout.InfiniteTimeSpan);
                return;
            }
            _onSubstitute = false;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            return;
        }

        reason ??= defaultReason;
        if (!_onSubstitute || fromFailure)
        {
            string which = WantsDefault ? "de Windows" : WantedText;
            // The second message covers a default that exists but was refused by the callback.
            EngineLog.Operator(defaultAllowed || fallback is null || WantsDefault
                ? $"{_what}: la salida {which} no está ({reason}). Se vuelve a probar sola."
                : $"{_what}: la salida {which} no está y la de Windows es la del aire; queda en silencio hasta que vuelva.");
        }
        _onSubstitute = true;
        // After a crash the next try comes in one second; otherwise in five.
        _timer.Change(fromFailure ? TimeSpan.FromSeconds(1) : WatchEvery, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Falls back to a generic word when the friendly name was never read.
    /// </summary>
    private string WantedText => _wantedName is null ? "elegida" : $"«{_wantedName}»";

    private MMDevice? Find(MMDeviceEnumerator enumerator, string id, out string? reason)
    {
        reason = null;
        try
        {
            var device = enumerator.GetDevice(id);
            // Reading the name can throw; once read it is kept, so later messages still name a
            // device that has gone.
            try { _wantedName ??= device.FriendlyName; } catch { }
            // Disabled, unplugged or not-present devices are reported, not returned.
            if (device.State == DeviceState.Active) return device;
            reason = device.State switch
            {
                DeviceState.Disabled => "desactivada en Windows",
                DeviceState.Unplugged => "desenchufada",
                _ => "no presente"
            };
        }
        catch (Exception ex)
        {
            // 0x80070490: element not found.
            reason = ex is COMException com && com.HResult == unchecked((int)0x80070490)
                ? "no existe en esta PC"
                : ex.Message;
        }
        return null;
    }

    private bool Play(MMDevice device, out string? reason)
    {
        reason = null;
        WasapiOut? output = null;
        try
        {
            ISampleProvider source = _source;
            // E.g. a device mixing at 44,100 Hz gets the 48 kHz source through a resampler; at a
            // matching rate the source goes in directly.
            int rate = device.AudioClient.MixFormat.SampleRate;
            if (rate != _source.WaveFormat.SampleRate)
                source = new WdlResamplingSampleProvider(_source, rate);

            output = new WasapiOut(device, AudioClientShareMode.Shared, true, _latencyMs);
            // Captured before the handler is attached, so the handler belongs to this output only.
            int generation = ++_generation;
            output.PlaybackStopped += (_, e) =>
            {
                // A stop without an exception triggers nothing.
                if (e.Exception is not null) Lost(generation, e.Exception);
            };
            output.Init(source, false);
            output.Play();

            // Reached only when Init and Play succeed; on any throw the half-built output is
            // disposed and _out is left as it was.
            _out = output;
            DeviceName = device.FriendlyName;
            DeviceId = device.ID;
            EngineLog.Info($"{_what}: por «{DeviceName}» ({rate} Hz)");
            return true;
        }
        catch (Exception ex)
        {
            try { output?.Dispose(); } catch { }
            reason = $"{ex.GetType().Name}: {ex.Message}";
            EngineLog.Warn($"{_what}: no se pudo abrir «{SafeName(device)}» :: {reason}");
            return false;
        }
    }

    private void Lost(int generation, Exception ex)
    {
        // Runs without _sync, so it only flags and schedules; a stale generation or a closed
        // output is ignored.
        if (generation != Volatile.Read(in _generation) || _closed) return;
        EngineLog.Warn($"{_what}: «{DeviceName}» dejó de sonar ({ex.GetType().Name}: {ex.Message}); reabriendo");
        _lost = true;
        _timer.Change(ReopenAfter, Timeout.InfiniteTimeSpan);
    }

    private void Retry()
    {
        lock (_sync)
        {
            if (_closed) return;
            bool lost = _lost;
            _lost = false;

            // Playing through the stand-in: only switch when the chosen one is back.
            if (!lost && _out is not null && !WantsDefault)
            {
                using var enumerator = new MMDeviceEnumerator();
                if (Find(enumerator, _wanted!, out _) is null)
                {
                    _timer.Change(WatchEvery, Timeout.InfiniteTimeSpan);
                    return;
                }
            }

            CloseOutput();
            // Passing lost makes a failure log again and retry after one second.
            OpenBest(lost);
        }
    }

    private void CloseOutput()
    {
        // Invalidates the handler of the output being closed before it is stopped.
        _generation++;
        var output = _out;
        _out = null;
        DeviceName = DeviceId = null;
        if (output is null) return;
        // Each step is guarded, so a broken device can't stop the teardown.
        try { output.Stop(); } catch { }
        try { output.Dispose(); } catch { }
    }

    /// <summary>
    /// Falls back to the id when the friendly name can't be read.
    /// </summary>
    private static string SafeName(MMDevice device)
    {
        try { return device.FriendlyName; }
        catch { return device.ID; }
    }

    private static readonly TimeSpan WatchEvery = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ReopenAfter = TimeSpan.FromMilliseconds(200);
}
