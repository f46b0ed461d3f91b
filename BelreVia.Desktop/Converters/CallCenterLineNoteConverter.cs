/*
 * Formats a note for a call-center line in a binding: the bound value's text is the key passed to
 * CallCenterLineNoteContext.Get, and a null value becomes an empty key. A blank note yields an
 * empty string rather than a bare "Note: " prefix.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Desktop.Converters;

public class CallCenterLineNoteConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var key = value?.ToString() ?? string.Empty;
        var note = CallCenterLineNoteContext.Get(key);
        return string.IsNullOrWhiteSpace(note) ? string.Empty : $"Note: {note}";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
