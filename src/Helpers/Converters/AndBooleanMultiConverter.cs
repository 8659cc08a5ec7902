/*
 * Combines the bound values into a logical AND over their boolean entries, ignoring entries of any
 * other type.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanvaTor.Helpers.Converters;

public class AndBooleanMultiConverter : IMultiValueConverter
{
	public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
	{
		// A null values list is handled as an empty list.
		List<bool> list = ((values != null) ? values.OfType<bool>().ToList() : null) ?? new List<bool>();
		// With no boolean entries, the result is false rather than the vacuous true of All: [true,
		// "x"] gives true, and [true, false] gives false.
		if (list.Count == 0)
		{
			return false;
		}
		return list.All((bool v) => v);
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotImplementedException();
	}
}
