/*
 * Describes one spot in a commercial break, linked to its break by BreakId, with its file, order
 * and length in seconds. LogType is excluded from the mapped columns.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZenvaTec.Models
{
    public class CommercialSpot
    {
        public long Id { get; set; }

        public long BreakId { get; set; }

        public string FilePath { get; set; } = string.Empty;

        public string FileName => System.IO.Path.GetFileName(FilePath);

        public int SortOrder { get; set; }

        public double Duration { get; set; }

        /// <summary>
        /// Duration is in seconds, so 30.5 becomes 00:00:30.5.
        /// </summary>
        public TimeSpan DurationSpan => TimeSpan.FromSeconds(Duration);

        public string Client { get; set; } = string.Empty;

        public string SpotCode { get; set; } = string.Empty;

        [NotMapped]
        public string LogType { get; set; } = "Comercial";
    }
}
