using System.Collections;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using LanvaTor.Models;

namespace LanvaTor.Helpers.Converters;

/// <summary>True gives the first colour of the parameter ("Green,Gray"), false the second.</summary>
public class BooleanToColorConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		var colors = (parameter as string ?? "SeaGreen,Gray").Split(',');
		return new SolidColorBrush(Color.Parse(value is true ? colors[0] : colors[^1]));
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Formats a date with the parameter as format string, "g" by default.</summary>
public class DateTimeToStringConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
	{
		DateTime date => date.ToString(parameter as string ?? "g", culture),
		DateTimeOffset date => date.ToString(parameter as string ?? "g", culture),
		_ => ""
	};

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A folder's name, followed by its message count in brackets where the count is shown.</summary>
public class TreeNodeToTitleConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		value is TreeNode node ? (node.IsCountVisible ? $"{node.Name} ({node.Count})" : node.Name) : "";

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>True gives the horizontal offset in the parameter (20 by default), false gives 0.</summary>
public class BooleanToTranslateXConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		value is true ? double.Parse(parameter as string ?? "20", CultureInfo.InvariantCulture) : 0d;

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>The icon for a file's type: "Document" + extension + "Regular" where the app has one, else the attachment icon.</summary>
public class FileNameToIconConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		var extension = Path.GetExtension(value as string ?? "").TrimStart('.').ToLowerInvariant();
		var key = extension.Length > 0 ? "Document" + char.ToUpperInvariant(extension[0]) + extension[1..] + "Regular" : "";
		return Application.Current?.TryFindResource(key, out var icon) == true || Application.Current?.TryFindResource("AttachRegular", out icon) == true
			? icon
			: null;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class IsNullConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is null;

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class IsNotNullConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not null;

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>True for a list with no items; no list at all counts as empty.</summary>
public class IsListEmptyConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		value is not IEnumerable list || !list.GetEnumerator().MoveNext();

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class IsListNotEmptyConverter : IsListEmptyConverter, IValueConverter
{
	object IValueConverter.Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		!(bool)Convert(value, targetType, parameter, culture);
}

/// <summary>An attachment's decoded size, or a byte count, as text such as "12.5 KB".</summary>
public class AttachmentToSizeConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		double size;
		if (value is Aspose.Email.Attachment attachment)
		{
			using var content = new MemoryStream();
			attachment.Save(content);
			size = content.Length;
		}
		else if (value is IConvertible number && value is not string)
		{
			size = number.ToDouble(culture);
		}
		else
		{
			return "";
		}
		string[] units = ["B", "KB", "MB", "GB"];
		var unit = 0;
		for (; size >= 1024 && unit < units.Length - 1; unit++) size /= 1024;
		return unit == 0 ? $"{size} {units[0]}" : $"{size:0.#} {units[unit]}";
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>The size text of a MAPI attachment's content, given as an attachment or a byte count.</summary>
public class MapiAttachmentToSizeConverter : AttachmentToSizeConverter
{
}

/// <summary>True where the load type equals the parameter, such as "Mbox".</summary>
public class LoadTypeToBooleanConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		string.Equals(value as string, parameter as string, StringComparison.Ordinal);

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		value is true ? parameter : Avalonia.Data.BindingOperations.DoNothing;
}

/// <summary>True gives semi-bold (unread mail is emphasised), false normal weight.</summary>
public class BoolToFontWeightConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		value is true ? FontWeight.SemiBold : FontWeight.Normal;

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
