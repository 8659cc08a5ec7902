/*
 * Chooses the HTML shown for a message body according to whether the application runs in the dark
 * theme variant.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using LanvaTor.Helpers;
using LanvaTor.Models;
using System;
using System.Globalization;

namespace LanvaTor.Helpers.Converters;

public sealed class MailBodyThemeConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is MessageInfo message)
		{
			// Dark mode always routes the body through MBOXHelper.ConvertToDarkTheme with three
			// hex color arguments.
			if (Avalonia.Application.Current.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark)
			{
				return MBOXHelper.ConvertToDarkTheme(message.DisplayBody, "#000000", "#ffffff", "#D3D3D3");
			}
			// Outside dark mode, a null or empty body becomes a bare HTML page with a white
			// background.
			return string.IsNullOrEmpty(message.DisplayBody) 
				? "<html><body style=\"background-color: #ffffff;\"></body></html>" 
				: message.DisplayBody;
		}
		// Values that are not a MessageInfo return DoNothing.
		return BindingOperations.DoNothing;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		throw new NotImplementedException();
}
