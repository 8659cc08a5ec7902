/*
 * Maps a main view model and an email id to the color that the view model's ColorMapper returns
 * for that email.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using LanvaTor.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanvaTor.Converters;

public sealed class EmailToColorConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null list or any count other than two throws rather than leaving the binding
        // unchanged.
        if (values?.Count != 2)
        {
            throw new NotSupportedException();
        }

        if (values[0] is not MainViewModel main
            || values[1] is not string emailId)
        {
            // A wrong-typed or null entry makes the binding keep its current value.
            return BindingOperations.DoNothing;
        }

        return main.ColorMapper.GetColorForEmail(emailId);
    }
}
