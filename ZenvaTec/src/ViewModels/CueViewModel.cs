/*
 * Drives a single-file preview player on a cue bus and exposes its title, position, remaining
 * time, pause state, level meter and gain as bindable properties. A 100 ms dispatcher timer calls
 * Update, which reads meter levels and playback state from the bus into those properties. Commands
 * such as Listen, TogglePause and Seek also call Update so the view refreshes at once instead of
 * waiting for the next tick. Attach starts the polling. Detach stops it, closes the file, blanks
 * the meter and saves settings through the supplied callback.
 */
using System;
using System.IO;
using System.Windows.Threading;
using ZenvaTec.Engine.Audio;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;

namespace ZenvaTec.ViewModels
{
    public sealed class CueViewModel : ViewModelBase
    {
        private readonly CueBus _bus;
        private readonly LoggingService _logger;
        private readonly AppSettings _settings;
        private readonly Action _saveSettings;
        /// <summary>
        /// The timer ticks only after Attach starts it, and a DispatcherTimer raises Tick on the UI
        /// thread, so Update can set bound properties directly.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
        private readonly MeterBallistics _meter = new();

        private string _title = "";
        private string _folder = "";
        private string _positionText = "00:00";
        private string _remainingText = "";
        private double _positionSeconds;
        private double _lengthSeconds;
        private bool _hasFile;
        private bool _isPaused;
        private bool _ended;
        private MeterReading _meterReading = MeterReading.Off;

        public CueViewModel(CueBus bus, LoggingService logger, AppSettings settings, Action saveSettings)
        {
            _bus = bus;
            _logger = logger;
            _settings = settings;
            _saveSettings = saveSettings;
            _timer.Tick += (_, _) => Update();
        }

        public string Title { get => _title; private set => SetProperty(ref _title, value); }
        public string Folder { get => _folder; private set => SetProperty(ref _folder, value); }
        public string PositionText { get => _positionText; private set => SetProperty(ref _positionText, value); }
        public string RemainingText { get => _remainingText; private set => SetProperty(ref _remainingText, value); }
        public double PositionSeconds { get => _positionSeconds; private set => SetProperty(ref _positionSeconds, value); }
        public double LengthSeconds { get => _lengthSeconds; private set => SetProperty(ref _lengthSeconds, value); }
        public bool HasFile { get => _hasFile; private set => SetProperty(ref _hasFile, value); }
        public bool IsPaused { get => _isPaused; private set => SetProperty(ref _isPaused, value); }
        public bool Ended { get => _ended; private set => SetProperty(ref _ended, value); }
        public MeterReading Meter { get => _meterReading; private set => SetProperty(ref _meterReading, value); }

        public string DeviceText => _bus.IsAvailable
            ? "Por «" + _bus.DeviceName + "». No sale al aire."
            : "Sin auriculares configurados";

        public double GainDb
        {
            get => _settings.CueGainDb;
            set
            {
                // The value is rounded to whole decibels and clamped to -30..+10 before the
                // equality check, so setting 3.4 after 3.0 stores 3 again and returns without
                // raising a change.
                var clamped = Math.Clamp(Math.Round(value), -30, 10);
                if (_settings.CueGainDb == clamped) return;
                _settings.CueGainDb = clamped;
                // Converts decibels to linear amplitude as 10^(dB/20), so -6 dB gives about 0.501
                // and +10 dB gives about 3.16.
                _bus.Gain = (float)Math.Pow(10, clamped / 20);
                OnPropertyChanged(nameof(GainDb));
            }
        }

        /// <summary>
        /// Returns null on success or the exception message for the caller to show. If opening
        /// fails, the properties set here keep their earlier values.
        /// </summary>
        public string? Listen(string path)
        {
            try
            {
                var file = _bus.Open(path);
                Title = Path.GetFileNameWithoutExtension(path);
                Folder = Path.GetDirectoryName(path) ?? "";
                LengthSeconds = file.Length.TotalSeconds;
                HasFile = true;
                IsPaused = false;
                _logger.Info("Escucha previa: «" + Title + "»");
                Update();
                return null;
            }
            catch (Exception exception)
            {
                _logger.Warn($"Escucha previa: no se pudo abrir «{Path.GetFileName(path)}» ({exception.Message})");
                return exception.Message;
            }
        }

        public void TogglePause()
        {
            var file = _bus.File;
            if (file == null) return;
            // A file that has reached its end is rewound to zero and played rather than toggled,
            // so pressing play after the end replays the file.
            if (file.Ended)
            {
                file.Seek(TimeSpan.Zero);
                file.Paused = false;
            }
            else file.Paused = !file.Paused;
            Update();
        }

        public void Seek(double seconds)
        {
            _bus.File?.Seek(TimeSpan.FromSeconds(seconds));
            Update();
        }

        public void FromStart() => Seek(0);

        /// <summary>
        /// With a 95 s file and 10 seconds, this seeks to 85 s. A file shorter than the span seeks
        /// to 0.
        /// </summary>
        public void LastSeconds(int seconds) => Seek(Math.Max(0, LengthSeconds - seconds));

        public void Stop()
        {
            _bus.CloseFile();
            HasFile = false;
            // Only the display fields are cleared here. IsPaused, Ended and LengthSeconds keep
            // their last values.
            Title = Folder = RemainingText = "";
            PositionSeconds = 0;
            PositionText = "00:00";
        }

        public void Attach()
        {
            // DeviceText has no backing field and is computed from the bus, so its change is
            // raised here to make the view re-read it.
            OnPropertyChanged(nameof(DeviceText));
            _timer.Start();
        }

        public void Detach()
        {
            _timer.Stop();
            // The timer is stopped first so that a later tick cannot repopulate the fields that
            // Stop clears.
            Stop();
            Meter = MeterReading.Off;
            _saveSettings();
        }

        private void Update()
        {
            // The meter is refreshed before the file check, so it keeps updating even when no file
            // is open.
            Meter = _meter.Update(_bus.TakeLevels());

            var file = _bus.File;
            if (file == null) { HasFile = false; return; }

            var position = file.Position;
            PositionSeconds = position.TotalSeconds;
            PositionText = TimeFormatter.FormatDuration(position);
            // With a 180 s length at 75 s, the remaining 105 s is formatted with a leading minus.
            RemainingText = "-" + TimeFormatter.FormatDuration(file.Length - position);
            IsPaused = file.Paused;
            Ended = file.Ended;
        }
    }
}
