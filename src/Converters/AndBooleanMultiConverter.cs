/*
 * Reduces the bound values to one flag that is true only when none of the boolean inputs is true.
 */
using Avalonia.Data.Converters;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System;

namespace LanvaTor.Converters;

public class AndBooleanMultiConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var flags = values.OfType<bool>();
        // Non-bool and null entries are skipped, so an empty or all-false list yields true, while
        // any true entry yields false.
        return !flags.Any(flag => flag);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
