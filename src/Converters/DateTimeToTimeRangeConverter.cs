/*
 * Formats two bound DateTime values as a twelve-hour range such as "09:05AM - 05:30PM" with an
 * en-US culture, or returns an empty string.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanvaTor.Converters;

public sealed class DateTimeToTimeRangeConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Both of the first two positions must hold DateTime values; null or any other type gives
        // the empty string.
        if (values[0] is DateTime startDateTime && values[1] is DateTime endDateTime)
        {
            var startTime = startDateTime.ToString("hh:mmtt", culture);
            var endTime = endDateTime.ToString("hh:mmtt", culture);

            return $"{startTime} - {endTime}";
        }
        return string.Empty;
    }
}
