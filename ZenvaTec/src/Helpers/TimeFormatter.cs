/*
 * Formats times for display: mm:ss, or hh:mm:ss from one hour up; remaining time gets a leading
 * minus; clock and day/month/year strings.
 */
namespace ZenvaTec.Helpers;

public static class TimeFormatter
{
    public static string FormatDuration(TimeSpan ts)
    {
        return ts.TotalHours >= 1
            ? ts.ToString(@"hh\:mm\:ss")
            : ts.ToString(@"mm\:ss");
    }

    public static string FormatRemaining(TimeSpan ts)
    {
        return "-" + FormatDuration(ts);
    }

    public static string FormatClock(DateTime dt)
    {
        return dt.ToString("HH:mm:ss");
    }

    public static string FormatDate(DateTime dt)
    {
        return dt.ToString("dd/MM/yyyy");
    }
}
