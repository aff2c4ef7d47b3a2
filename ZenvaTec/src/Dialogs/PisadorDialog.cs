using System;
using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Models;

namespace ZenvaTec.Dialogs
{
    // El pisador explicado. La profundidad dice cuánto baja la radio. La envolvente y el umbral
    // deciden *cuándo* cae del todo, cuándo vuelve y si baja de golpe o despacio. Los apoyos dicen
    // qué va bien con qué. "Probar" pisa la radio tal cual queda ahora y la suelta sola.
    public partial class PisadorDialog : Window
    {
        private readonly AppSettings _settings;
        private readonly Action _apply;
        private readonly Action<bool> _duck;
        private readonly bool _duckWasOn;

        private bool _tried;
        private bool _closed;

        // Lo que había al entrar: se usa si se cierra sin "Listo".
        private readonly (int Db, int Attack, int Hold, int Release, int Threshold) _original;
        private bool _loading;

        public PisadorDialog(AppSettings settings, Action apply, Action<bool> duck, bool duckIsOn)
        {
            InitializeComponent();
            _settings = settings;
            _apply = apply;
            _duck = duck;
            _duckWasOn = duckIsOn;
            _original = (settings.DuckDb, settings.DuckAttackMs, settings.DuckHoldMs,
                         settings.DuckReleaseMs, settings.DuckThresholdDb);

            foreach (var (label, db, attack, hold, release, note) in Styles)
            {
                var b = new Button
                {
                    Content = label,
                    Style = (Style)FindResource("SegmentButton"),
                    Margin = new Thickness(0, 0, 6, 4),
                    Padding = new Thickness(10, 3, 10, 3)
                };
                b.Click += (_, _) => Load(db, attack, hold, release,
                                          (int)SldThreshold.Value); // el umbral es del equipo, no de la forma
                Presets.Children.Add(b);
            }

            // Fills the sliders from the stored values, which also runs one apply.
            Load(settings.DuckDb, settings.DuckAttackMs, settings.DuckHoldMs, settings.DuckReleaseMs,
                 settings.DuckThresholdDb);
        }

        // Cada forma con su historia: lo que hay aquí no son palabras vacías, es lo que uno le
        // pediría a la radio según lo que está pasando.
        private static readonly (string Label, int Db, int Attack, int Hold, int Release, string Note)[] Styles =
        {
            ("Corte seco", 18, 20, 250, 150,
             "La música cae y vuelve casi al instante: deportes, campañas, avisos urgentes."),
            ("Rápido", 14, 60, 350, 300,
             "Baja enseguida y vuelve pronto: programas ágiles, locutores que hablan corto."),
            ("Normal", 12, 150, 500, 600,
             "El de fábrica: natural para la mayoría de programas."),
            ("Suave", 10, 600, 900, 2000,
             "Baja y sube despacio, casi sin notarse: programas musicales y tranquilos.")
        };

        private void Load(int db, int attack, int hold, int release, int threshold)
        {
            // Suppresses the per-slider handler so the five values land together and the engine
            // gets one apply with all of them, not five with a mix of old and new values.
            _loading = true;
            SldDepth.Value = db;
            SldAttack.Value = attack;
            SldHold.Value = hold;
            SldRelease.Value = release;
            SldThreshold.Value = threshold;
            _loading = false;
            // The handler never reads its arguments, so null is fine here.
            Value_Changed(this, null);
        }

        private void Value_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged also fires while the window is still being built; those calls are
            // skipped.
            if (_loading || !IsInitialized)
                return;

            TxtDepth.Text = $"{SldDepth.Value:0} dB";
            TxtAttack.Text = $"{SldAttack.Value:0} ms";
            TxtHold.Text = $"{SldHold.Value:0} ms";
            TxtRelease.Text = $"{SldRelease.Value:0} ms";
            TxtThreshold.Text = $"{SldThreshold.Value:0} dB";

            // Threshold is left out of the match, so a preset stays recognised at any threshold.
            // No match gives the default tuple, whose Label is null.
            var hit = Array.Find(Styles, s => s.Db == (int)SldDepth.Value && s.Attack == (int)SldAttack.Value
                                              && s.Hold == (int)SldHold.Value && s.Release == (int)SldRelease.Value);
            TxtDescription.Text = hit.Label != null ? hit.Label + ": " + hit.Note : "A tu gusto.";

            // El motor lee el ajustes vivo: así se oye el resultado mientras se mueve una barra,
            // no hay que darle a nada.
            _settings.DuckDb = (int)SldDepth.Value;
            _settings.DuckAttackMs = (int)SldAttack.Value;
            _settings.DuckHoldMs = (int)SldHold.Value;
            _settings.DuckReleaseMs = (int)SldRelease.Value;
            _settings.DuckThresholdDb = (int)SldThreshold.Value;
            _apply();
        }

        /// <summary>
        /// The button stays disabled until the test ends so two tests cannot overlap. It ducks for
        /// 3 s, releases, then waits hold + release + 300 ms, capped at 6000: Normal gives 500 +
        /// 600 + 300 = 1400 ms, Suave 3200 ms.
        /// </summary>
        private async void Try_Click(object sender, RoutedEventArgs e)
        {
            BtnTry.IsEnabled = false;
            // Tells OnClosed to put ducking back to the state it had on entry.
            _tried = true;
            _duck(true);
            await System.Threading.Tasks.Task.Delay(3000);
            if (_closed)
                return;
            _duck(false);
            await System.Threading.Tasks.Task.Delay(
                Math.Min(6000, (int)(SldHold.Value + SldRelease.Value) + 300));
            BtnTry.IsEnabled = true;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Si había probado, que el pisado vuelva a estar como estaba; y si
            // se cierra sin "Listo", que vuelvan los números de antes.
            _closed = true;
            if (_tried)
                _duck(_duckWasOn);
            // Covers both false and null, so closing with the window's X also restores the entry
            // values.
            if (DialogResult != true)
            {
                _settings.DuckDb = _original.Db;
                _settings.DuckAttackMs = _original.Attack;
                _settings.DuckHoldMs = _original.Hold;
                _settings.DuckReleaseMs = _original.Release;
                _settings.DuckThresholdDb = _original.Threshold;
                _apply();
            }
            base.OnClosed(e);
        }
    }
}
