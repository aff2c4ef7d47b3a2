/*
 * Holds a commercial break: its spots, client, optional date window, weekdays, play mode, what
 * happens after it, and the times of day it fires. IsActive checks the optional start and end
 * dates against the local clock. Times() merges the main trigger time with the free-text extra
 * times. WithSpots builds a copy that keeps the Id, client, AfterBreak and rewind, but leaves
 * dates, days, times and play mode at their defaults.
 */
namespace ZenvaTec.Models
{
    public class CommercialBreak
    {
        public long Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Client { get; set; } = string.Empty;

        public System.Collections.Generic.List<CommercialSpot> Spots { get; set; } = new();

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public double TotalDuration { get; set; }

        public TimeSpan TriggerTime { get; set; }

        public Services.CommercialPlayMode PlayMode { get; set; }

        public AfterBreak AfterBreak { get; set; }

        public System.Collections.Generic.List<DayOfWeek> Days { get; set; } = new();

        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// A null bound leaves that side open, and both bounds are inclusive.
        /// </summary>
        public bool IsActive =>
            (StartDate == null || DateTime.Now >= StartDate.Value) &&
            (EndDate == null || DateTime.Now <= EndDate.Value);

        public int RewindSeconds { get; set; } = 2;

        /// <summary>Tiempos del bloque: el principal y los extra («09:00, 15:30»).</summary>
        public List<TimeSpan> Times()
        {
            var list = new List<TimeSpan>();
            // A zero TriggerTime counts as unset, so midnight can only be scheduled through
            // ExtraTimes.
            if (TriggerTime != TimeSpan.Zero) list.Add(TriggerTime);
            // Entries split on commas, semicolons or spaces. Entries without a colon, values
            // outside 00:00–23:59:59 and duplicates are dropped. For example, TriggerTime 12:00
            // with "15:30, 09:00;15:30" sorts to 09:00, 12:00, 15:30.
            foreach (var p in (ExtraTimes ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (p.Contains(':') && TimeSpan.TryParse(p.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var t)
                    && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1) && !list.Contains(t))
                    list.Add(t);
            list.Sort();
            return list;
        }

        /// <summary>Copia con sus cuñas cambiadas (se usa al insertar el bloque).</summary>
        public CommercialBreak WithSpots(string name, System.Collections.Generic.List<CommercialSpot> spots)
            => new()
            {
                Id = Id, Name = name, Client = Client, Spots = spots,
                AfterBreak = AfterBreak, RewindSeconds = RewindSeconds
            };

        public string ExtraTimes { get; set; } = string.Empty;        // más horas del mismo bloque, «HH:mm» separadas por coma
    }
}
