/*
 * Formats a start and an end DateTime from two bound values as "hh:mmtt - hh:mmtt" in the
 * binding's culture.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanvaTor.Helpers.Converters;

public sealed class DateTimeToTimeRangeConverter : IMultiValueConverter
{
	public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
	{
		// The list needs at least two entries; if they are not both DateTime, the result is an
		// empty string.
		if (values[0] is DateTime startDateTime && values[1] is DateTime endDateTime)
		{
			var startTime = startDateTime.ToString("hh:mmtt", culture);
			var endTime = endDateTime.ToString("hh:mmtt", culture);

			return $"{startTime} - {endTime}";
		}

		return string.Empty;
	}
}
