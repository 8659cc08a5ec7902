/*
 * Yields true when a password and its confirmation differ, and false when they are equal.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanvaTor.Helpers.Converters;

public sealed class PasswordMatchToBoolConverter : IMultiValueConverter
{
	public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
	{
		// Both values null returns false before any count or type check.
		if (values[0] == null && values[1] == null)
		{
			return false;
		}
		if (values?.Count != 2)
		{
			return BindingOperations.DoNothing;
		}

		if (values[0] is not string password
		    || values[1] is not string confirmPassword)
		{
			return BindingOperations.DoNothing;
		}

		// Plain ordinal string inequality: "abc" and "ABC" give true.
		return password != confirmPassword;
	}
}
