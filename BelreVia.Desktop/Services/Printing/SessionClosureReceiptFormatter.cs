/*
 * Builds the fixed-width text of a session closure receipt from the closing report, the counted
 * cash, the payment method declarations and the note. Render sets the line width from the receipt
 * width setting and sends each row through AppendPair. AppendPair drops blank values, right-aligns
 * values that fit, and otherwise wraps them under the label. AppendMoney skips null amounts, so
 * absent figures leave no row.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Desktop.Services.Printing;

public static class SessionClosureReceiptFormatter
{
    /// <summary>
    /// Plain-text closure receipt: session header, the report's cash figures with the counted cash,
    /// each declared payment method and the closing note. Missing figures are left out.
    /// </summary>
    public static string Render(
        PosSessionClosingReport report,
        decimal countedCash,
        IReadOnlyList<PosSessionPaymentMethodDeclaration> declarations,
        string closingNote,
        int reportId,
        PrintSettings settings,
        DateTime printedAt)
    {
        // Mm58 gives 32 characters per line, and any other setting gives 42.
        var width = settings.ReceiptWidth == ReceiptWidth.Mm58 ? 32 : 42;
        var separator = new string('-', width);
        var builder = new System.Text.StringBuilder();

        AppendCentered(builder, FirstNonEmpty(settings.BusinessName, report.PosConfigName), width);
        AppendCentered(builder, "SESSION CLOSURE", width);
        builder.AppendLine(separator);
        // A report id of zero or less becomes an empty value, which AppendPair skips, so no Report
        // row is printed.
        AppendPair(builder, "Report", reportId > 0 ? reportId.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty, width);
        AppendPair(builder, "Session", FirstNonEmpty(report.SessionName, report.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture)), width);
        AppendPair(builder, "Business date", report.BusinessDate, width);
        AppendPair(builder, "POS", report.PosConfigName, width);
        AppendPair(builder, "Workstation", FirstNonEmpty(report.WorkstationName, report.WorkstationCode), width);
        AppendPair(builder, "Cashier", FirstNonEmpty(report.CashierName, report.CashierUsername), width);
        AppendPair(builder, "Manager", report.ManagerName, width);
        AppendPair(builder, "Opened", FormatDateTime(report.OpeningAt), width);
        AppendPair(builder, "Closed", FormatDateTime(report.ClosingAt), width);
        AppendPair(builder, "Printed", FormatDateTime(printedAt), width);
        builder.AppendLine(separator);
        AppendPair(builder, "Orders", report.TotalOrders?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty, width);
        AppendMoney(builder, "Total sales", report.TotalSales, width);
        AppendMoney(builder, "Opening cash", report.OpeningCash, width);
        AppendMoney(builder, "Cash sales", report.CashSalesTotal, width);
        AppendMoney(builder, "Cash in", report.CashInTotal, width);
        AppendMoney(builder, "Cash out", report.CashOutTotal, width);
        AppendMoney(builder, "Expected cash", report.ExpectedCash, width);
        AppendMoney(builder, "Counted cash", countedCash, width);
        // The difference is counted minus expected; for example, counted 950 against expected 1000
        // prints -50.00.
        AppendMoney(builder, "Cash difference", countedCash - report.ExpectedCash, width);

        // Each declaration adds up to three rows: the declared amount under the method name, the
        // expected amount, and declared minus expected.
        if (declarations.Count > 0)
        {
            builder.AppendLine(separator);
            foreach (var declaration in declarations)
            {
                AppendMoney(builder, FirstNonEmpty(declaration.PaymentMethodName, "Payment"), declaration.DeclaredAmount, width);
                AppendMoney(builder, "Expected", declaration.ExpectedAmount, width);
                AppendMoney(builder, "Difference", declaration.DeclaredAmount - declaration.ExpectedAmount, width);
            }
        }

        if (!string.IsNullOrWhiteSpace(closingNote))
        {
            builder.AppendLine(separator);
            AppendPair(builder, "Note", closingNote, width);
        }

        builder.AppendLine(separator);
        builder.AppendLine();
        return builder.ToString();
    }

    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    private static string FormatDateTime(DateTime? value)
    {
        // ToLocalTime treats an Unspecified kind as UTC. The "g" format prints short date plus
        // short time in the current culture.
        return value?.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
    }

    private static void AppendMoney(System.Text.StringBuilder builder, string label, decimal? value, int width)
    {
        if (value is null)
            return;

        // N2 gives two decimals with culture group separators; for example, 1234.5 prints as "EGP
        // 1,234.50" under en-US.
        AppendPair(builder, label, $"EGP {value.Value:N2}", width);
    }

    private static void AppendPair(System.Text.StringBuilder builder, string label, string value, int width)
    {
        var normalizedLabel = (label ?? string.Empty).Trim();
        var normalizedValue = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedValue))
            return;

        // Room for the value is the width minus the label and one space. At width 32, "Cashier"
        // (7) leaves 24, so a 30-character name moves to its own wrapped lines under "Cashier:".
        var available = width - normalizedLabel.Length - 1;
        if (available < 8 || normalizedValue.Length > available)
        {
            builder.AppendLine(TrimToWidth(normalizedLabel + ":", width));
            AppendWrapped(builder, normalizedValue, width);
            return;
        }

        builder.Append(normalizedLabel);
        // The padding puts the value's last character at the width edge, with at least one space.
        // For example, "Orders" (6) and "12" (2) at width 32 get 24 spaces.
        builder.Append(' ', Math.Max(1, width - normalizedLabel.Length - normalizedValue.Length));
        builder.AppendLine(normalizedValue);
    }

    private static void AppendCentered(System.Text.StringBuilder builder, string text, int width)
    {
        var value = TrimToWidth(text, width);
        // Integer division rounds the left margin down; "SESSION CLOSURE" (15) at width 32 gets 8
        // spaces.
        var left = Math.Max(0, (width - value.Length) / 2);
        builder.Append(' ', left);
        builder.AppendLine(value);
    }

    private static void AppendWrapped(System.Text.StringBuilder builder, string text, int width)
    {
        var remaining = text.Trim();
        while (remaining.Length > width)
        {
            // The search runs backward from index width, so the break falls at the last space
            // within the line. With no usable space, or only one at position 0, the text is cut
            // hard at width.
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
