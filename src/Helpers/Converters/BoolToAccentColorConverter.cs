/*
 * Turns a true flag into a brush in the theme's SystemAccentColor, with a fixed hex color as
 * fallback.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace LanvaTor.Helpers.Converters;

public class BoolToAccentColorConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		bool result;
		if (value is bool)
		{
			result = (bool)value;
			if (result)
			{
				// The resource is looked up for the current theme variant and must be a Color; a
				// missing application, a missing resource or another type falls through to the
				// fallback.
				if (Application.Current?.TryGetResource("SystemAccentColor",
						Application.Current.ActualThemeVariant, out var result2) == true
				    && result2 is Color color)
				{
					return new SolidColorBrush(color);
				}

				return new SolidColorBrush(Color.Parse("#0073cf"));
			}
		}

		// False, null and non-bool values all return DoNothing, so no brush is set for them.
		return BindingOperations.DoNothing;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		throw new NotImplementedException();
	}
}
