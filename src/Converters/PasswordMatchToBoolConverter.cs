/*
 * Compares a password with its confirmation and yields true when they differ, so true means a
 * mismatch.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanvaTor.Converters;

public sealed class PasswordMatchToBoolConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Two nulls count as matching and give false; this check indexes the list before the count
        // is checked.
        if (values[0] == null && values[1] == null)
        {
            return false;
        }
        if (values?.Count != 2)
        {
            return BindingOperations.DoNothing;
        }

        // One null and one string, or any non-string value, returns DoNothing rather than a
        // result.
        if (values[0] is not string password
            || values[1] is not string confirmPassword)
        {
            return BindingOperations.DoNothing;
        }

        return password != confirmPassword;
    }
}
