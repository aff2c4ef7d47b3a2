/*
 * Value converter that negates a double in both directions, so applying it twice restores the
 * value. Null input or input that can't be converted becomes 0, which negates to negative zero.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZenvaTec.Controls.VmixCompat;

/// <summary>
/// Negates a double, in both directions.
/// </summary>
public sealed class DoubleReverseConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        -ToDouble(value, culture);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        -ToDouble(value, culture);

    private static double ToDouble(object? value, CultureInfo culture)
    {
        try
        {
            // Conversion uses the binding culture, so the string "1,5" under a comma-decimal
            // culture reads as 1.5 and yields -1.5.
            return value is null ? 0d : System.Convert.ToDouble(value, culture);
        }
        catch (Exception)
        {
            // Format, cast and overflow failures all fall back to 0 instead of breaking the
            // binding.
            return 0d;
        }
    }
}
