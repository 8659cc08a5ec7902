/*
 * Returns the color that a main view model's ColorMapper assigns to a bound email id.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using LanvaTor.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanvaTor.Helpers.Converters;

public sealed class EmailToColorConverter : IMultiValueConverter
{
	public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
	{
		// A null list or any count other than two throws NotSupportedException.
		if (values?.Count != 2)
		{
			throw new NotSupportedException();
		}

		if (values[0] is not MainViewModel main
		    || values[1] is not string emailId)
		{
			// If the first value is not a MainViewModel or the second is not a string, the target
			// keeps its value.
			return BindingOperations.DoNothing;
		}

		return main.ColorMapper.GetColorForEmail(emailId);
	}
}
