/*
 * Builds plain-text receipts and preparation tickets for thermal printers. Each public render
 * method first validates its input and picks the highest-version stored template of a matching
 * type. If the XML template renderer accepts that template, its text is returned; otherwise the
 * method lays out a fixed-width body itself. Every hand-built layout uses the same helpers: a
 * column width of 32 or 42 taken from the settings, then centered, label/value, wrapped and dashed
 * separator lines appended to one StringBuilder. Kitchen and routed tickets both end in the
 * preparation-ticket layout, and test prints reuse the receipt layout.
 */
using System.Globalization;
using System.Text;

namespace BelreVia.Desktop.Services.Printing;

/// <summary>
/// Deterministic plain-text renderer for 80mm or 58mm thermal printers.
/// </summary>
public class TextReceiptRenderer : IReceiptRenderer, IPrintTemplateRenderer
{
    public string RenderReceipt(PosPrintOrder order, PrintSettings settings)
    {
        // Throws before any template lookup when the order is null, has a blank order number or
        // has no lines.
        Validate(order);
        var template = GetTemplate(settings, "cashier_receipt");
        // When the template renderer returns false, its error output is discarded and the built-in
        // layout below is used instead.
        if (SafePrintXmlTemplateRenderer.TryRenderReceipt(template, order, settings, out var xmlText, out _))
            return xmlText!;

        var width = GetCharacterWidth(settings);
        var builder = new StringBuilder();

        AppendCentered(builder, order.BusinessName, width);
        AppendCentered(builder, "SALE RECEIPT", width);
        AppendSeparator(builder, width);

        AppendPair(builder, "Order Time", FormatDateTime(order.CreatedAt), width);
        // Reads the local clock at render time, so two renders of the same order differ in this
        // line.
        AppendPair(builder, "Print Time", FormatDateTime(DateTime.Now), width);
        AppendPair(builder, "Receipt", order.OrderNumber, width);
        AppendPair(builder, "Cashier", EmptyAsDash(order.CashierName), width);
        if (!string.IsNullOrWhiteSpace(order.OrderTypeName)) AppendPair(builder, "Order type", order.OrderTypeName, width);
        if (!string.IsNullOrWhiteSpace(order.TableNumber)) AppendPair(builder, "Table", order.TableNumber, width);
        AppendSeparator(builder, width);

        foreach (var line in order.Lines)
        {
            // A blank product name prints as "Item", the same fallback NormalizeItem gives on
            // tickets.
            var name = string.IsNullOrWhiteSpace(line.ProductName) ? "Item" : line.ProductName.Trim();
            AppendWrapped(builder, name, width);
            // The left side shows the quantity and unit price, and the right side shows the line
            // total. For example, 2 at 3.5 totalling 7 gives "2 x 3.50" left and "7.00"
            // right-aligned, with separators depending on the current culture.
            AppendPair(builder,
                $"{Quantity(line.Quantity)} x {Money(line.UnitPrice)}",
                Money(line.LineTotal),
                width);

            if (line.DiscountAmount > 0)
                AppendPair(builder, "Discount", "-" + Money(line.DiscountAmount), width);

            if (!string.IsNullOrWhiteSpace(line.ComboDetailsText))
                AppendWrapped(builder, NormalizeOptional(line.ComboDetailsText), width);

            // The modifier summary is skipped when, after trimming and ignoring case, it equals
            // the combo text, so identical text is not printed twice. A null combo text never
            // matches, so the summary prints.
            if (!string.IsNullOrWhiteSpace(line.ModifierSummary) && !string.Equals(line.ModifierSummary.Trim(), line.ComboDetailsText?.Trim(), StringComparison.OrdinalIgnoreCase))
                AppendWrapped(builder, NormalizeOptional(line.ModifierSummary), width);

            if (!string.IsNullOrWhiteSpace(line.LineNote))
                AppendWrapped(builder, $"Note: {NormalizeOptional(line.LineNote)}", width);
        }

        AppendSeparator(builder, width);
        AppendPair(builder, "Subtotal", Money(order.Subtotal), width);
        if (order.Discount > 0) AppendPair(builder, "Discount", "-" + Money(order.Discount), width);
        if (order.Taxes > 0) AppendPair(builder, "Tax", Money(order.Taxes), width);
        if (order.DeliveryFee > 0) AppendPair(builder, "Delivery Fee", Money(order.DeliveryFee), width);
        if (order.DineInServiceFee > 0) AppendPair(builder, "Service Charge", Money(order.DineInServiceFee), width);
        AppendPair(builder, "Total", Money(order.Total), width);
        AppendSeparator(builder, width);

        // Split payment lines take precedence. Without them, a single payment method is shown if
        // any money was paid or received; if none was, the item count is printed instead.
        if (order.PaymentLines.Count > 0)
        {
            foreach (var payment in order.PaymentLines)
            {
                var label = string.IsNullOrWhiteSpace(payment.Name) ? "Payment" : payment.Name;
                AppendPair(builder, label, Money(payment.Amount), width);
            }
        }
        else
        {
            if (order.AmountPaid > 0 || order.AmountReceived > 0)
                AppendPair(builder, "Payment", EmptyAsDash(order.PaymentMethod), width);
            else
                AppendPair(builder, "Items Count", Quantity(order.Lines.Where(line => line.Quantity > 0).Sum(line => line.Quantity)), width);
        }

        if (order.AmountReceived > 0) AppendPair(builder, "Received", Money(order.AmountReceived), width);
        if (order.ChangeAmount > 0) AppendPair(builder, "Change", Money(order.ChangeAmount), width);

        // Due is clamped at zero. With a total of 50, paid 60 gives 0 and no Due line, while paid
        // 30 prints a Due of 20.00.
        var due = Math.Max(0, order.Total - order.AmountPaid);
        if (due > 0)
            AppendPair(builder, "Due", Money(due), width);

        AppendSeparator(builder, width);
        // A non-blank footer on the order overrides the footer from the print settings.
        AppendCentered(builder, string.IsNullOrWhiteSpace(order.FooterText) ? settings.FooterText : order.FooterText, width);
        // Ends the text with an empty line after the footer.
        builder.AppendLine();
        return builder.ToString();
    }

    /// <summary>
    /// Wraps every order line into a routed ticket with a fixed destination title and reuses the
    /// preparation layout. Unlike routed tickets, validation here requires the order itself to have
    /// lines.
    /// </summary>
    public string RenderKitchenTicket(PosPrintOrder order, PrintSettings settings)
    {
        Validate(order);
        var ticket = new RoutedPrintTicket
        {
            DestinationName = "KITCHEN TICKET",
            Order = order,
            Lines = order.Lines,
        };

        return RenderRoutedTicket(ticket, settings);
    }

    public string RenderRoutedTicket(RoutedPrintTicket ticket, PrintSettings settings)
        => RenderPreparationTicket(ticket, settings);

    /// <summary>
    /// The ticket must carry at least one line of its own. This check is separate from the order's
    /// lines, which Validate also requires.
    /// </summary>
    public string RenderPreparationTicket(RoutedPrintTicket ticket, PrintSettings settings)
    {
        if (ticket is null) throw new ArgumentNullException(nameof(ticket));
        Validate(ticket.Order);
        if (ticket.Lines.Count == 0) throw new InvalidOperationException("Routed ticket has no order lines.");

        // A "preparation_ticket" template wins; a "kitchen_ticket" template is only the fallback
        // when none exists.
        var template = GetTemplate(settings, "preparation_ticket") ?? GetTemplate(settings, "kitchen_ticket");
        if (SafePrintXmlTemplateRenderer.TryRenderPreparationTicket(template, ticket, settings, out var xmlText, out _))
            return xmlText!;

        var width = GetCharacterWidth(settings);
        var builder = new StringBuilder();

        AppendCentered(builder, string.IsNullOrWhiteSpace(ticket.DestinationName) ? "ORDER TICKET" : ticket.DestinationName, width);
        // Reprints get an extra centered banner under the destination title.
        if (ticket.IsReprint)
            AppendCentered(builder, "KITCHEN REPRINT", width);
        AppendSeparator(builder, width);
        AppendPair(builder, "Order", ticket.Order.OrderNumber, width);
        AppendPair(builder, "Order Time", FormatDateTime(ticket.Order.CreatedAt), width);
        AppendPair(builder, "Print Time", FormatDateTime(DateTime.Now), width);
        AppendPair(builder, "Cashier", EmptyAsDash(ticket.Order.CashierName), width);
        AppendPair(builder, "Type", EmptyAsDash(ticket.Order.OrderTypeName), width);
        if (!string.IsNullOrWhiteSpace(ticket.Order.TableNumber))
            AppendPair(builder, "Table", ticket.Order.TableNumber, width);
        if (!string.IsNullOrWhiteSpace(ticket.Order.CustomerName))
            AppendPair(builder, "Customer", ticket.Order.CustomerName, width);
        AppendSeparator(builder, width);

        foreach (var line in ticket.Lines)
        {
            AppendWrapped(builder, Quantity(line.Quantity) + " x " + NormalizeItem(line.ProductName), width);
            if (!string.IsNullOrWhiteSpace(line.CategoryName))
                AppendWrapped(builder, "Category: " + NormalizeOptional(line.CategoryName), width);
            // Prefers the kitchen-specific combo text and falls back to the general combo text
            // when it is blank.
            var comboText = string.IsNullOrWhiteSpace(line.ComboDetailsKitchenText) ? line.ComboDetailsText : line.ComboDetailsKitchenText;
            if (!string.IsNullOrWhiteSpace(comboText))
                AppendWrapped(builder, NormalizeOptional(comboText), width);
            // Suppresses the modifier line when it repeats the combo text.
            if (!string.IsNullOrWhiteSpace(line.ModifierSummary) && !string.Equals(line.ModifierSummary.Trim(), comboText?.Trim(), StringComparison.OrdinalIgnoreCase))
                AppendWrapped(builder, NormalizeOptional(line.ModifierSummary), width);
            if (!string.IsNullOrWhiteSpace(line.LineNote))
                AppendWrapped(builder, "Note: " + NormalizeOptional(line.LineNote), width);
        }

        builder.AppendLine();
        return builder.ToString();
    }

    /// <summary>
    /// The order may have no lines here, but the list of changed lines must not be empty. The void
    /// flag chooses both the template type and the banner text.
    /// </summary>
    public string RenderPreparationDeltaTicket(PreparationDeltaPrintTicket ticket, PrintSettings settings)
    {
        if (ticket is null) throw new ArgumentNullException(nameof(ticket));
        Validate(ticket.Order, requireLines: false);
        if (ticket.Lines.Count == 0) throw new InvalidOperationException("Preparation delta ticket has no changed lines.");

        var templateType = ticket.IsOrderVoid ? "void_ticket" : "order_update_ticket";
        if (SafePrintXmlTemplateRenderer.TryRenderPreparationDeltaTicket(GetTemplate(settings, templateType), ticket, settings, out var xmlText, out _))
            return xmlText!;

        var width = GetCharacterWidth(settings);
        var builder = new StringBuilder();
        AppendCentered(builder, string.IsNullOrWhiteSpace(ticket.DestinationName) ? "ORDER CHANGES" : ticket.DestinationName, width);
        AppendCentered(builder, ticket.IsOrderVoid ? "ORDER VOID" : "PREPARATION DELTA", width);
        // Void tickets get a second banner line and, further down, the voiding user and any void
        // reason.
        if (ticket.IsOrderVoid)
            AppendCentered(builder, "PREPARATION CANCEL", width);
        AppendSeparator(builder, width);
        AppendPair(builder, "Order", ticket.Order.OrderNumber, width);
        AppendPair(builder, "Order Time", FormatDateTime(ticket.Order.CreatedAt), width);
        AppendPair(builder, "Print Time", FormatDateTime(DateTime.Now), width);
        AppendPair(builder, "Cashier", EmptyAsDash(ticket.Order.CashierName), width);
        if (ticket.IsOrderVoid)
            AppendPair(builder, "Voided by", EmptyAsDash(ticket.VoidingUser), width);
        AppendPair(builder, "Type", EmptyAsDash(ticket.Order.OrderTypeName), width);
        if (!string.IsNullOrWhiteSpace(ticket.Order.TableNumber))
            AppendPair(builder, "Table", ticket.Order.TableNumber, width);
        if (!string.IsNullOrWhiteSpace(ticket.Order.CustomerName))
            AppendPair(builder, "Customer", ticket.Order.CustomerName, width);
        if (ticket.IsOrderVoid && !string.IsNullOrWhiteSpace(ticket.VoidReason))
            AppendWrapped(builder, "Void reason: " + NormalizeOptional(ticket.VoidReason), width);
        AppendSeparator(builder, width);

        foreach (var delta in ticket.Lines)
        {
            // Each change starts with its label, such as "ADD Burger", wrapped to the width.
            AppendWrapped(builder, DeltaLabel(delta.DeltaType) + " " + NormalizeItem(delta.Line.ProductName), width);
            AppendPair(builder, "Qty", DeltaQuantity(delta), width);
            if (!string.IsNullOrWhiteSpace(delta.Line.CategoryName))
                AppendWrapped(builder, "Category: " + NormalizeOptional(delta.Line.CategoryName), width);
            var comboText = string.IsNullOrWhiteSpace(delta.Line.ComboDetailsKitchenText) ? delta.Line.ComboDetailsText : delta.Line.ComboDetailsKitchenText;
            if (!string.IsNullOrWhiteSpace(comboText))
                AppendWrapped(builder, "Now: " + NormalizeOptional(comboText), width);
            // Same duplicate-suppression rule as the preparation ticket.
            if (!string.IsNullOrWhiteSpace(delta.Line.ModifierSummary) && !string.Equals(delta.Line.ModifierSummary.Trim(), comboText?.Trim(), StringComparison.OrdinalIgnoreCase))
                AppendWrapped(builder, "Now: " + NormalizeOptional(delta.Line.ModifierSummary), width);
            // Current modifiers and combo text print as "Now:" and the earlier modifiers as
            // "Was:", so the kitchen sees both states.
            if (!string.IsNullOrWhiteSpace(delta.PreviousModifierSummary))
                AppendWrapped(builder, "Was: " + NormalizeOptional(delta.PreviousModifierSummary), width);
            if (!string.IsNullOrWhiteSpace(delta.Line.LineNote))
                AppendWrapped(builder, "Note: " + NormalizeOptional(delta.Line.LineNote), width);
            if (!string.IsNullOrWhiteSpace(delta.PreviousLineNote))
                AppendWrapped(builder, "Previous note: " + NormalizeOptional(delta.PreviousLineNote), width);
            // Only order-note changes print the previous and current order note, because that note
            // belongs to the order rather than the line.
            if (delta.DeltaType == PreparationDeltaType.OrderNoteChange)
            {
                if (!string.IsNullOrWhiteSpace(delta.PreviousOrderNote))
                    AppendWrapped(builder, "Previous order note: " + NormalizeOptional(delta.PreviousOrderNote), width);
                if (!string.IsNullOrWhiteSpace(ticket.Order.OrderNote))
                    AppendWrapped(builder, "Order note: " + NormalizeOptional(ticket.Order.OrderNote), width);
            }
            // A separator follows every changed line, so the ticket ends on a separator before the
            // blank line.
            AppendSeparator(builder, width);
        }

        builder.AppendLine();
        return builder.ToString();
    }

    /// <summary>
    /// Has no line-count check at all, since a table move concerns the whole order.
    /// </summary>
    public string RenderTableChangeTicket(TableChangePrintTicket ticket, PrintSettings settings)
    {
        if (ticket is null) throw new ArgumentNullException(nameof(ticket));
        Validate(ticket.Order, requireLines: false);

        var template = GetTemplate(settings, "table_transfer_ticket");
        if (SafePrintXmlTemplateRenderer.TryRenderTableChangeTicket(template, ticket, settings, out var xmlText, out _))
            return xmlText!;

        var width = GetCharacterWidth(settings);
        var builder = new StringBuilder();

        AppendCentered(builder, string.IsNullOrWhiteSpace(ticket.DestinationName) ? "TABLE CHANGE" : ticket.DestinationName, width);
        AppendCentered(builder, "TABLE CHANGE NOTIFICATION", width);
        AppendSeparator(builder, width);
        AppendPair(builder, "Order", ticket.Order.OrderNumber, width);
        AppendPair(builder, "Order Time", FormatDateTime(ticket.Order.CreatedAt), width);
        AppendPair(builder, "Print Time", FormatDateTime(DateTime.Now), width);
        AppendPair(builder, "Cashier", EmptyAsDash(ticket.Order.CashierName), width);
        AppendPair(builder, "Type", EmptyAsDash(ticket.Order.OrderTypeName), width);
        if (!string.IsNullOrWhiteSpace(ticket.Order.CustomerName))
            AppendPair(builder, "Customer", ticket.Order.CustomerName, width);
        AppendSeparator(builder, width);
        AppendPair(builder, "Old table", EmptyAsDash(ticket.OldTableNumber), width);
        AppendPair(builder, "New table", EmptyAsDash(ticket.NewTableNumber), width);
        AppendSeparator(builder, width);
        builder.AppendLine();
        return builder.ToString();
    }

    public string RenderTestPrint(PosPrintOrder order, PrintSettings settings)
    {
        // Test-print uses the cashier receipt layout by default.
        return RenderReceipt(order, settings);
    }

    /// <summary>
    /// Order lines are required by default; the delta and table-change tickets pass false.
    /// </summary>
    private static void Validate(PosPrintOrder order, bool requireLines = true)
    {
        if (order is null) throw new ArgumentNullException(nameof(order));
        if (string.IsNullOrWhiteSpace(order.OrderNumber))
            throw new InvalidOperationException("Receipt data is missing an order number.");
        if (requireLines && order.Lines.Count == 0)
            throw new InvalidOperationException("Receipt data has no order lines.");
    }

    /// <summary>
    /// 58 mm paper gives 32 columns; any other width setting, including 80 mm, gives 42.
    /// </summary>
    private static int GetCharacterWidth(PrintSettings settings)
        => settings.ReceiptWidth == ReceiptWidth.Mm58 ? 32 : 42;

    /// <summary>
    /// Matches the type ignoring case and returns the highest Version, or null when no template of
    /// that type exists. Among equal versions the earliest in the list wins, because
    /// OrderByDescending keeps the original order.
    /// </summary>
    private static CachedPrintTemplate? GetTemplate(PrintSettings settings, string templateType)
        => settings.PrintTemplates
            .Where(template => template.TemplateType.Equals(templateType, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(template => template.Version)
            .FirstOrDefault();

    private static void AppendSeparator(StringBuilder builder, int width)
        => builder.AppendLine(new string('-', width));

    /// <summary>
    /// Blank text becomes an empty line padded to the width. Text at least as wide as the line is
    /// wrapped without centering.
    /// </summary>
    private static void AppendCentered(StringBuilder builder, string? text, int width)
    {
        text = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
        if (text.Length >= width)
        {
            AppendWrapped(builder, text, width);
            return;
        }

        // Any odd extra space goes to the right. With width 32, "SALE RECEIPT" (12 characters)
        // gets padding 10: 10 spaces, the text, then 10 spaces. An 11-character text gets 10
        // spaces on the left and 11 on the right.
        var padding = (width - text.Length) / 2;
        builder.AppendLine(text.PadLeft(padding + text.Length).PadRight(width));
    }

    /// <summary>
    /// Puts the label flush left and the value flush right with at least one space between. With
    /// width 32, "Subtotal" and "1,234.50" (8 characters each) get a gap of 16. When both do not
    /// fit, the label is wrapped and the value goes right-aligned on the next line.
    /// </summary>
    private static void AppendPair(StringBuilder builder, string left, string right, int width)
    {
        left = left.Trim();
        right = right.Trim();
        var gap = width - left.Length - right.Length;
        if (gap < 1)
        {
            AppendWrapped(builder, left, width);
            builder.AppendLine(right.PadLeft(width));
            return;
        }

        builder.AppendLine(left + new string(' ', gap) + right);
    }

    /// <summary>
    /// Hard-wraps at exactly the width, not at word boundaries, and trims leading spaces from each
    /// continuation. A 70-character text at width 32 gives lines of 32, 32 and 6 characters, or
    /// fewer if spaces are trimmed. Empty text still appends a blank line.
    /// </summary>
    private static void AppendWrapped(StringBuilder builder, string text, int width)
    {
        text = text.Trim();
        while (text.Length > width)
        {
            builder.AppendLine(text[..width]);
            text = text[width..].TrimStart();
        }
        builder.AppendLine(text);
    }

    /// <summary>
    /// Two decimals with culture group separators, so 1234.5 becomes "1,234.50" under an English
    /// culture.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>
    /// Drops trailing zeros and keeps up to two decimals: 2 gives "2", 1.5 gives "1.5", and 0.333
    /// gives "0.33".
    /// </summary>
    private static string Quantity(decimal value) => value.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Fixed year-month-day pattern with a 24-hour clock, to the minute.
    /// </summary>
    private static string FormatDateTime(DateTime value) => value.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);

    private static string EmptyAsDash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    private static string NormalizeItem(string? value) => string.IsNullOrWhiteSpace(value) ? "Item" : value.Trim();
    private static string NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();

    /// <summary>
    /// Any delta type not listed here, such as a plain quantity change, is labeled "QTY CHANGE".
    /// </summary>
    private static string DeltaLabel(PreparationDeltaType deltaType) => deltaType switch
    {
        PreparationDeltaType.New => "NEW",
        PreparationDeltaType.Add => "ADD",
        PreparationDeltaType.Void => "VOID/CANCEL",
        PreparationDeltaType.NoteModifierChange => "NOTE/MODIFIER CHANGE",
        PreparationDeltaType.OrderNoteChange => "ORDER NOTE UPDATE",
        _ => "QTY CHANGE",
    };

    /// <summary>
    /// New and note/modifier changes show only the new quantity. Add and Void always use the
    /// absolute change with a fixed sign: an Add from 2 to 5 with a change of 3 gives "+3
    /// (2-&gt;5)", and a Void from 3 to 0 gives "-3 (3-&gt;0)" whatever sign the stored change has.
    /// </summary>
    private static string DeltaQuantity(PreparationDeltaPrintLine delta)
    {
        if (delta.DeltaType == PreparationDeltaType.New)
            return Quantity(delta.NewQuantity);
        if (delta.DeltaType == PreparationDeltaType.Add)
            return $"+{Quantity(Math.Abs(delta.ChangedQuantity))} ({Quantity(delta.PreviousQuantity)}->{Quantity(delta.NewQuantity)})";
        if (delta.DeltaType == PreparationDeltaType.Void)
            return $"-{Quantity(Math.Abs(delta.ChangedQuantity))} ({Quantity(delta.PreviousQuantity)}->{Quantity(delta.NewQuantity)})";
        if (delta.DeltaType == PreparationDeltaType.NoteModifierChange)
            return Quantity(delta.NewQuantity);

        // Other types take their sign from the change itself, and zero counts as positive: a
        // change of -1 from 4 to 3 gives "-1 (4->3)", and 0 gives "+0".
        var sign = delta.ChangedQuantity >= 0 ? "+" : "-";
        return $"{sign}{Quantity(Math.Abs(delta.ChangedQuantity))} ({Quantity(delta.PreviousQuantity)}->{Quantity(delta.NewQuantity)})";
    }
}
