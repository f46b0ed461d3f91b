using BelreVia.Application.Contracts.Api;

namespace BelreVia.Desktop.Services.Printing;

public static class SessionClosureReceiptFormatter
{
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    private static string FormatDateTime(DateTime? value)
    {
        return value?.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
    }

    private static void AppendMoney(System.Text.StringBuilder builder, string label, decimal? value, int width)
    {
        if (value is null)
            return;

        AppendPair(builder, label, $"EGP {value.Value:N2}", width);
    }

    private static void AppendPair(System.Text.StringBuilder builder, string label, string value, int width)
    {
        var normalizedLabel = (label ?? string.Empty).Trim();
        var normalizedValue = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedValue))
            return;

        // One column is reserved for the gap; with width 32 and label "Cash" (4), the value may be
        // up to 27 characters.
        var available = width - normalizedLabel.Length - 1;
        // Too narrow or too long a value moves to its own wrapped lines below the label.
        if (available < 8 || normalizedValue.Length > available)
        {
            builder.AppendLine(TrimToWidth(normalizedLabel + ":", width));
            AppendWrapped(builder, normalizedValue, width);
            return;
        }

        builder.Append(normalizedLabel);
        // At least one space always separates label and value.
        builder.Append(' ', Math.Max(1, width - normalizedLabel.Length - normalizedValue.Length));
        builder.AppendLine(normalizedValue);
    }

    private static void AppendCentered(System.Text.StringBuilder builder, string text, int width)
    {
        var value = TrimToWidth(text, width);
        var left = Math.Max(0, (width - value.Length) / 2);
        builder.Append(' ', left);
        builder.AppendLine(value);
    }

    private static void AppendWrapped(System.Text.StringBuilder builder, string text, int width)
    {
        var remaining = text.Trim();
        while (remaining.Length > width)
        {
            // Breaks at the last space within the width; a leading space or no space forces a hard
            // cut at the width.
            var split = remaining.LastIndexOf(' ', width);
            if (split <= 0)
                split = width;

            builder.AppendLine(remaining[..split].TrimEnd());
            remaining = remaining[split..].TrimStart();
        }

        if (remaining.Length > 0)
            builder.AppendLine(remaining);
    }

    private static string TrimToWidth(string text, int width) =>
        text.Length <= width ? text : text[..Math.Max(0, width - 1)] + "…";
}
