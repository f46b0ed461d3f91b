/*
 * Tests for PosPrintingService, wired to a RecordingPrinter fake, an in-memory settings store and
 * TextReceiptRenderer. They cover customer receipts, XML receipt templates, kitchen tickets routed
 * to preparation printers, change tickets that compare two versions of an order, and the
 * session-closure receipt. The helpers M and Pair rebuild the expected lines: a label on the left
 * and a value right-aligned to the paper width. Several tests print while the printer is offline
 * first, which shows that failed jobs are not counted as printed and a later call still prints.
 */
#pragma warning disable CA1416 // the desktop assembly targets Windows; these classes need no WPF at run time
using BelreVia.Application.Contracts.Api;
using BelreVia.Desktop.Services.Printing;

namespace BelreVia.Tests.Printing;

public class PosPrintingServiceTests
{
    /// <summary>
    /// When Offline is set, the fake returns a failure and records nothing, so Jobs holds only the
    /// jobs that succeeded.
    /// </summary>
    private sealed class RecordingPrinter : IPrinterAdapter
    {
        public List<PrintJob> Jobs { get; } = new();
        public bool Offline { get; set; }
        public IReadOnlyList<string> GetAvailablePrinters() => new[] { "Receipt" };
        public Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken = default)
        {
            if (Offline)
                return Task.FromResult(PrintResult.Failure("offline"));
            Jobs.Add(job);
            return Task.FromResult(PrintResult.Success("printed"));
        }
    }

    /// <summary>
    /// The primary-constructor parameter is the stored state: Save replaces it, and both Load and
    /// Save go through Clone.
    /// </summary>
    private sealed class MemoryStore(PrintSettings settings) : IPrintSettingsStore
    {
        public PrintSettings Load() => settings.Clone();
        public void Save(PrintSettings value) => settings = value.Clone();
    }

    /// <summary>
    /// configure runs before the store is built, so its changes are what the service loads.
    /// </summary>
    private static (PosPrintingService Service, RecordingPrinter Printer) Create(Action<PrintSettings>? configure = null)
    {
        var settings = new PrintSettings { Enabled = true, PrinterName = "Receipt", BusinessName = "Belre Cafe" };
        configure?.Invoke(settings);
        var printer = new RecordingPrinter();
        return (new PosPrintingService(new MemoryStore(settings), new TextReceiptRenderer(), printer), printer);
    }

    /// <summary>
    /// Two decimals with the current culture's separators; for example 1234.5 becomes "1,234.50"
    /// under en-US.
    /// </summary>
    private static string M(decimal value) => value.ToString("N2");

    /// <summary>
    /// For example, Pair("Total", "105.00") at width 42 puts 31 spaces between the two parts. If
    /// the two parts together are longer than width, new string throws because the count is
    /// negative.
    /// </summary>
    private static string Pair(string left, string right, int width = 42) => left + new string(' ', width - left.Length - right.Length) + right;

    /// <summary>
    /// ProductId is the name in lower case, so "Fries" becomes "fries" and matches the product
    /// override in Routing.
    /// </summary>
    private static PosPrintLine Line(string id, string name, decimal qty, string category = "Burgers", decimal price = 10m)
        => new() { LineId = id, ProductId = name.ToLowerInvariant(), ProductName = name, CategoryName = category, Quantity = qty, UnitPrice = price, LineTotal = qty * price };

    /// <summary>
    /// The amounts add up: Burger 2 x 50 = 100, Cola 15 less a 5 line discount = 10, giving a
    /// subtotal of 115. The order discount of 10 brings the total to 105. Cash covers 60 of 100
    /// tendered, leaving 40 change, and card pays 45.
    /// </summary>
    private static PosPrintOrder SaleOrder() => new()
    {
        OrderId = "o-1", OrderNumber = "R-1001", CashierName = "Mona", CreatedAt = new DateTime(2025, 3, 1, 12, 30, 0),
        Subtotal = 115m, Discount = 10m, Total = 105m, AmountPaid = 105m, AmountReceived = 100m, ChangeAmount = 40m,
        Lines = new[]
        {
            Line("l1", "Burger", 2, price: 50m),
            new PosPrintLine { LineId = "l2", ProductName = "Cola", Quantity = 1, UnitPrice = 15m, DiscountAmount = 5m, LineTotal = 10m },
        },
        PaymentLines = new[]
        {
            new PosPrintPaymentLine { Name = "Cash", Amount = 60m, TenderedAmount = 100m },
            new PosPrintPaymentLine { Name = "Card", Amount = 45m },
        },
    };

    /// <summary>
    /// An 80 mm roll holds 42 characters and a 58 mm roll holds 32.
    /// </summary>
    [Theory]
    [InlineData(ReceiptWidth.Mm80, 42)]
    [InlineData(ReceiptWidth.Mm58, 32)]
    public async Task Receipt_prints_lines_discount_and_payments_at_the_paper_width(ReceiptWidth paper, int width)
    {
        var (service, printer) = Create(s => s.ReceiptWidth = paper);

        var result = await service.PrintReceiptAsync(SaleOrder(), manual: false);

        Assert.True(result.Succeeded);
        var job = Assert.Single(printer.Jobs);
        Assert.Equal(("Receipt", "POS receipt R-1001"), (job.PrinterName, job.JobName));
        var lines = job.Content.Split(Environment.NewLine);
        Assert.Equal("Belre Cafe", lines[0].Trim());
        // Every rendered line must fit the paper width.
        Assert.All(lines, line => Assert.True(line.Length <= width, line));
        Assert.Contains(Pair("2 x " + M(50), M(100), width), lines);
        // The line discount (5) and the order discount (10) each print as a separate negative
        // line.
        Assert.Contains(Pair("Discount", "-" + M(5), width), lines);
        Assert.Contains(Pair("Discount", "-" + M(10), width), lines);
        Assert.Contains(Pair("Total", M(105), width), lines);
        Assert.Contains(Pair("Cash", M(60), width), lines);
        Assert.Contains(Pair("Card", M(45), width), lines);
        Assert.Contains(Pair("Change", M(40), width), lines);
        // AmountPaid equals Total here, and the receipt shows no Due line.
        Assert.DoesNotContain(lines, line => line.StartsWith("Due"));

        // A second automatic print of the same order reports Skipped instead of printing again.
        Assert.True((await service.PrintReceiptAsync(SaleOrder(), manual: false)).Skipped);
    }

    [Fact]
    public async Task Receipt_uses_the_latest_cashier_receipt_template()
    {
        // ${...} placeholders are filled from the order; items repeats its rows over a source, and
        // a row with an if attribute prints only when that value is set.
        const string body = """
            <receipt>
              <text value="${company.name}" align="center"/>
              <items source="order.lines"><row><col value="${line.qty} x ${line.product_name}"/><col value="${line.total}"/></row></items>
              <row if="${order.discount}"><col value="Discount"/><col value="${order.discount}"/></row>
              <row><col value="TOTAL"/><col value="${order.total}"/></row>
              <table><items source="order.lines"><row if="${line.category}"><col value="From ${line.category}"/><col value="${line.product_name}"/></row></items></table>
              <items source="order.payments"><row><col value="${payment.name}"/><col value="${payment.amount}"/></row></items>
            </receipt>
            """;
        // Both templates are cashier receipts; the one with Version 2 is used, and the body "OLD"
        // never appears.
        var (service, printer) = Create(s => s.PrintTemplates = new()
        {
            new CachedPrintTemplate { Code = "new", TemplateType = "cashier_receipt", Version = 2, XmlBody = body },
            new CachedPrintTemplate { Code = "old", TemplateType = "cashier_receipt", Version = 1, XmlBody = "<receipt><text value=\"OLD\"/></receipt>" },
        });

        await service.PrintReceiptAsync(SaleOrder(), manual: true);

        var lines = Assert.Single(printer.Jobs).Content.Split(Environment.NewLine);
        Assert.Equal("Belre Cafe", lines[0].Trim());
        Assert.Contains(Pair("2 x Burger", M(100)), lines);
        // The template writes ${order.discount} with no sign, yet it comes out as -10.00.
        Assert.Contains(Pair("Discount", "-" + M(10)), lines);
        Assert.Contains(Pair("TOTAL", M(105)), lines);
        Assert.Contains(Pair("Cash", M(60)), lines);
        Assert.Contains(Pair("Card", M(45)), lines);
        // The table element becomes a single "[[POSX_TABLE|" line holding Base64 UTF-8 text,
        // followed by two closing characters, which the range ^2 strips.
        var tableToken = Assert.Single(lines, line => line.StartsWith("[[POSX_TABLE|"));
        var table = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(tableToken["[[POSX_TABLE|".Length..^2]));
        Assert.Contains("From Burgers", table);
        // Cola is built without a category, so its conditional table row is left out.
        Assert.DoesNotContain("Cola", table);
        // Neither the older template nor the built-in layout's "SALE RECEIPT" heading is used.
        Assert.DoesNotContain(lines, line => line.Contains("OLD") || line.Contains("SALE RECEIPT"));
    }

    /// <summary>
    /// One body declares a DTD entity and the other contains a script element; each is refused,
    /// printing falls back to the text layout, and the entity text "boom" never appears.
    /// </summary>
    [Theory]
    [InlineData("<!DOCTYPE receipt [<!ENTITY x \"boom\">]><receipt><text value=\"&x;\"/></receipt>")]
    [InlineData("<receipt><script>alert(1)</script></receipt>")]
    public async Task A_refused_template_falls_back_to_the_text_layout(string body)
    {
        var (service, printer) = Create(s => s.PrintTemplates = new() { new CachedPrintTemplate { TemplateType = "cashier_receipt", XmlBody = body } });

        var result = await service.PrintReceiptAsync(SaleOrder(), manual: true);

        Assert.True(result.Succeeded);
        var content = Assert.Single(printer.Jobs).Content;
        Assert.Contains("SALE RECEIPT", content);
        Assert.DoesNotContain("boom", content);
    }

    /// <summary>
    /// GRILL takes the Burgers category. BAR takes Drinks and also the product "fries", even though
    /// Fries is in Burgers.
    /// </summary>
    private static void Routing(PrintSettings settings)
    {
        settings.PreparationRoutingEnabled = true;
        settings.PreparationPrinters = new()
        {
            new PreparationPrinterConfig { Id = "p1", Name = "GRILL", WindowsPrinterName = "GrillPrinter", IsActive = true, Categories = new() { new PreparationRouteCategory { Name = "Burgers" } } },
            new PreparationPrinterConfig
            {
                Id = "p2", Name = "BAR", WindowsPrinterName = "BarPrinter", IsActive = true,
                Categories = new() { new PreparationRouteCategory { Name = "Drinks" } },
                ProductOverrides = new() { new PreparationRouteProduct { Id = "fries" } },
            },
        };
    }

    [Fact]
    public async Task Kitchen_tickets_go_to_preparation_printers_with_product_overrides_first()
    {
        var (service, printer) = Create(Routing);
        // Fries is a Burger-category line sent to BAR by its override. Soups has no printer, and
        // the two Burger lines have different ids.
        var order = new PosPrintOrder
        {
            OrderId = "o-2", OrderNumber = "K-7", CreatedAt = DateTime.Now,
            Lines = new[] { Line("l1", "Burger", 2), Line("l2", "Fries", 1), Line("l3", "Lemonade", 1, "Drinks"), Line("l4", "Soup", 1, "Soups"), Line("l5", "Burger", 2) },
        };
        printer.Offline = true;
        // While offline, every routed ticket reports a failure, not a skip.
        Assert.All(await service.PrintRoutedTicketsAsync(order), result => Assert.False(result.Succeeded || result.Skipped));
        printer.Offline = false;

        // The earlier failures were not recorded as printed, so this call prints.
        var results = await service.PrintRoutedTicketsAsync(order);

        Assert.All(results, result => Assert.True(result.Succeeded));
        var grill = Assert.Single(printer.Jobs, job => job.PrinterName == "GrillPrinter").Content;
        var bar = Assert.Single(printer.Jobs, job => job.PrinterName == "BarPrinter").Content;
        Assert.Equal(2, printer.Jobs.Count);
        Assert.Equal("GRILL", grill.Split(Environment.NewLine)[0].Trim());
        // The two Burger lines print separately and are not merged.
        Assert.Equal(2, grill.Split("2 x Burger").Length - 1);
        // The product override beats the category rule.
        Assert.DoesNotContain("Fries", grill);
        Assert.Contains("1 x Fries", bar);
        Assert.Contains("1 x Lemonade", bar);
        // A line whose category has no printer prints nowhere.
        Assert.DoesNotContain("Soup", grill + bar);

        // A third call for the same order skips every ticket and adds no jobs.
        Assert.All(await service.PrintRoutedTicketsAsync(order), result => Assert.True(result.Skipped));
        Assert.Equal(2, printer.Jobs.Count);
    }

    [Fact]
    public async Task A_change_ticket_lists_what_changed_between_two_versions_of_an_order()
    {
        var (service, printer) = Create(Routing);
        var previous = new PosPrintOrder { OrderId = "o-3", OrderNumber = "K-8", Lines = new[] { Line("l1", "Burger", 2), Line("l2", "Wings", 3), Line("l3", "Cheeseburger", 1) } };
        // Compared with the previous order, l1 goes from 2 to 3, l2 from 3 to 1, l3 is removed and
        // l4 is added. All are Burgers, so only GrillPrinter gets a ticket.
        var current = new PosPrintOrder { OrderId = "o-3", OrderNumber = "K-8", Lines = new[] { Line("l1", "Burger", 3), Line("l2", "Wings", 1), Line("l4", "Veggie Burger", 1) } };

        printer.Offline = true;
        // Failed while offline, so the same change is still printed afterwards.
        Assert.False(Assert.Single(await service.PrintPreparationDeltaTicketsAsync(previous, current)).Succeeded);
        printer.Offline = false;

        await service.PrintPreparationDeltaTicketsAsync(previous, current);

        var lines = Assert.Single(printer.Jobs, job => job.PrinterName == "GrillPrinter").Content.Split(Environment.NewLine);
        Assert.Single(printer.Jobs);
        Assert.Equal("PREPARATION DELTA", lines[1].Trim());
        // Each change label is followed by a Qty line. An increase reads "ADD" with +1 (2->3), a
        // decrease reads "QTY CHANGE" with -2 (3->1), and a removed line reads "VOID/CANCEL" with
        // its quantity dropping to 0.
        Assert.Equal(Pair("Qty", "+1 (2->3)"), lines[lines.ToList().IndexOf("ADD Burger") + 1]);
        Assert.Equal(Pair("Qty", "-2 (3->1)"), lines[lines.ToList().IndexOf("QTY CHANGE Wings") + 1]);
        Assert.Equal(Pair("Qty", "1"), lines[lines.ToList().IndexOf("NEW Veggie Burger") + 1]);
        Assert.Equal(Pair("Qty", "-1 (1->0)"), lines[lines.ToList().IndexOf("VOID/CANCEL Cheeseburger") + 1]);

        // Each further order-note edit is a change of its own and prints.
        var noted = new PosPrintOrder { OrderId = "o-3", OrderNumber = "K-8", OrderNote = "No onions", Lines = current.Lines };
        var renoted = new PosPrintOrder { OrderId = "o-3", OrderNumber = "K-8", OrderNote = "Extra spicy", Lines = current.Lines };
        // The lines are the same and only the order note differs, yet a ticket still prints.
        Assert.True(Assert.Single(await service.PrintPreparationDeltaTicketsAsync(current, noted)).Succeeded);
        Assert.True(Assert.Single(await service.PrintPreparationDeltaTicketsAsync(noted, renoted)).Succeeded);
        // The latest ticket carries the new note.
        Assert.Contains("Extra spicy", printer.Jobs[^1].Content);
    }

    [Fact]
    public async Task The_staged_session_closure_receipt_prints_once_after_the_close()
    {
        var (service, printer) = Create();
        var report = new PosSessionClosingReport(
            12, "normal", 5, "POS/S/0005", "2025-03-01", 1, "Main POS", 2, "WS-1", "Till 1", 3, "user", 4, 0, "mona", "Mona",
            null, null, 100m, 400m, 50m, 50m, 500m, null, null, 9, 650m, "Sara", 1, "token", "", "", Array.Empty<PosSessionPaymentMethodLine>());
        // For Card the expected amount is 150 and the counted amount is 140; the receipt prints
        // 140 and a difference of -10.
        var declarations = new[] { new PosSessionPaymentMethodDeclaration(7, "Card", 150m, 140m) };

        // Stage holds the report on the static coordinator until a print call takes it. The
        // counted cash of 480 against 500 expected gives a difference of -20.
        SessionClosureReceiptCoordinator.Stage(report, 480m, declarations, "Short by twenty");
        var result = await SessionClosureReceiptCoordinator.PrintPendingAfterSuccessfulCloseAsync(service);

        Assert.True(result!.Succeeded);
        var job = Assert.Single(printer.Jobs);
        Assert.Equal("POS session closure POS/S/0005", job.JobName);
        var lines = job.Content.Split(Environment.NewLine);
        // lines[1] is the title; lines[0] is the header above it.
        Assert.Equal("SESSION CLOSURE", lines[1].Trim());
        Assert.Contains(Pair("Cashier", "Mona"), lines);
        Assert.Contains(Pair("Expected cash", "EGP " + M(500)), lines);
        Assert.Contains(Pair("Counted cash", "EGP " + M(480)), lines);
        Assert.Contains(Pair("Cash difference", "EGP " + M(-20)), lines);
        Assert.Contains(Pair("Card", "EGP " + M(140)), lines);
        Assert.Contains(Pair("Difference", "EGP " + M(-10)), lines);
        Assert.Contains(Pair("Note", "Short by twenty"), lines);
        // Once printed, nothing is pending, so a second call returns null and prints nothing.
        Assert.Null(await SessionClosureReceiptCoordinator.PrintPendingAfterSuccessfulCloseAsync(service));
    }
}
