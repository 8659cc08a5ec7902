/*
 * Produces the HTML to display for a message's DisplayBody, chosen by the application's current
 * theme variant.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using LanvaTor.Helpers;
using LanvaTor.Models;
using System;
using System.Globalization;

namespace LanvaTor.Converters;

public sealed class MailBodyThemeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is MessageInfo message)
        {
            // In the dark variant, the body is passed to MBOXHelper.ConvertToDarkTheme with three
            // hex color strings, even when it is empty.
            if (Avalonia.Application.Current.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark)
            {
                return MBOXHelper.ConvertToDarkTheme(message.DisplayBody, "#000000", "#ffffff", "#D3D3D3");
            }
            // In other variants, a null or empty body is replaced by a minimal HTML page with a
            // white background, and any other body is returned unchanged.
            return string.IsNullOrEmpty(message.DisplayBody) 
                ? "<html><body style=\"background-color: #ffffff;\"></body></html>" 
                : message.DisplayBody;
        }
        // Values that are not a MessageInfo leave the target unchanged.
        return BindingOperations.DoNothing;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
