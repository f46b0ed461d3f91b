/*
 * Computes the current order's money figures and keeps the point-of-sale screen's state in step
 * with them. RecalculateTotals spreads the order discount across lines by value, works out each
 * line's tax, adds the dine-in service fee and delivery fee, and then publishes subtotal, taxes
 * and total. SaveCurrentDraft recalculates first, then writes a full snapshot of the order to the
 * draft service, keeping a few fields from the stored draft that this view model does not track.
 * Other helpers seed sample catalog data and order types, reserve order numbers from the local
 * database and raise property-change notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services.Printing;

namespace BelreVia.Desktop.ViewModels;

public partial class MainPosViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Treats the two lists as equal when they hold the same group/item/product triples in any
    /// order, with the ids compared case-insensitively. A count mismatch returns false before any
    /// keys are built.
    /// </summary>
    private static bool SameComboSelections(IReadOnlyList<ComboOrderSelection> left, IReadOnlyList<ComboOrderSelection> right)
    {
        if (left.Count != right.Count) return false;

        // Each selection becomes one composite key, and both key arrays are sorted so that order
        // does not matter. For example, [A:1:x, B:2:y] and [B:2:y, A:1:x] sort to the same array.
        var leftKeys = left
            .Select(selection => $"{selection.GroupExternalId}:{selection.ComboItemExternalId}:{selection.ProductExternalId}")
            .OrderBy(value => value)
            .ToArray();

        var rightKeys = right
            .Select(selection => $"{selection.GroupExternalId}:{selection.ComboItemExternalId}:{selection.ProductExternalId}")
            .OrderBy(value => value)
            .ToArray();

        return leftKeys.SequenceEqual(rightKeys, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Derives every fiscal amount from OrderLines. Each line's fiscal amounts must be written
    /// before Subtotal and Taxes are summed from them, and the service fee must be set before Total
    /// reads DineInServiceFee.
    /// </summary>
    private void RecalculateTotals()
    {
        var grossSubtotal = OrderLines.Sum(x => x.Quantity * x.UnitPrice);
        // The discount is capped at the gross subtotal, so it can never exceed the goods total.
        // For example, a 50 discount on a 30 order is recorded as 30.
        Discount = Math.Min(DiscountAmount, grossSubtotal);

        var discount = Math.Min(DiscountAmount, grossSubtotal);

        foreach (var line in OrderLines)
        {
            var grossLineTotal = line.Quantity * line.UnitPrice;
            // Each line takes a share of the discount in proportion to its gross value, rounded to
            // cents. With a discount of 10 and lines of 60 and 40, the shares are 6 and 4. A zero
            // or negative gross subtotal gives every line no discount, which also avoids dividing
            // by zero.
            var lineDiscount = grossSubtotal <= 0
                ? 0m
                : decimal.Round(discount * grossLineTotal / grossSubtotal, 2);

            // The floor at zero keeps a line's base from going negative when its discount share is
            // larger than its gross value.
            var taxableBase = Math.Max(0m, grossLineTotal - lineDiscount);
            // With a zero tax rate, the excluded and included subtotals both equal the discounted
            // base and the tax is 0.
            var subtotalExcl = taxableBase;
            var taxAmount = 0m;
            var subtotalIncl = taxableBase;

            if (line.TaxRatePercent > 0m)
            {
                var taxRateMultiplier = line.TaxRatePercent / 100m;

                // When the price already includes tax, the net amount is taken out of the base.
                // For example, a base of 115 at 15% gives 100 net and 15 tax, with the tax taken
                // as the remainder so that net plus tax equals the base exactly. decimal.Round
                // here uses the default banker's rounding.
                if (line.PriceIncludesTax)
                {
                    subtotalExcl = decimal.Round(taxableBase / (1m + taxRateMultiplier), 2);
                    taxAmount = taxableBase - subtotalExcl;
                    subtotalIncl = taxableBase;
                }
                else
                {
                    // When the price excludes tax, tax is added on top. For example, a base of 100
                    // at 15% gives 15 tax and 115 included.
                    taxAmount = decimal.Round(taxableBase * taxRateMultiplier, 2);
                    subtotalIncl = taxableBase + taxAmount;
                }
            }

            line.SetFiscalAmounts(lineDiscount, subtotalExcl, taxAmount, subtotalIncl);
        }

        Subtotal = OrderLines.Sum(x => x.SubtotalExcl);
        Taxes = OrderLines.Sum(x => x.TaxAmount);
        // Without a printing service, default PrintSettings are used, so the fee follows whatever
        // those defaults contain.
        var printSettings = _printingService?.Settings ?? new PrintSettings();
        // The fee is computed from the gross subtotal and the capped Discount, not from the
        // per-line rounded amounts, and it goes through the setter below so that a change
        // notification is raised only when the value differs.
        SetDineInServiceFeeFromCalculation(CalculateDineInServiceFee(
            SelectedOrderType?.Code ?? string.Empty,
            grossSubtotal,
            Discount,
            printSettings.DineInServiceEnabled,
            printSettings.DineInServiceMode,
            printSettings.DineInServiceFixedAmount,
            printSettings.DineInServicePercent,
            printSettings.DineInServiceApplyOn));

        // The total is the lines' tax-inclusive subtotals plus the delivery fee and the dine-in
        // service fee. Neither fee is discounted or taxed here.
        Total = OrderLines.Sum(x => x.SubtotalIncl) + DeliveryFee + DineInServiceFee;
        // Called after Total is set, so any action state that depends on the total sees the new
        // value.
        OnOperationalActionStateChanged();

        var taxRates = OrderLines.Select(x => x.TaxRatePercent).Distinct().ToList();
        // A single rate is shown only when every line shares it. Mixed rates, or an empty order
        // (no rates at all), give 0.
        TaxRatePercent = taxRates.Count == 1 ? taxRates[0] : 0m;
    }

    /// <summary>
    /// A pure function, so it can be called without a view model. It returns 0 unless the order
    /// type is DINE_IN (case-insensitive) and the fee is enabled.
    /// </summary>
    public static decimal CalculateDineInServiceFee(
        string orderTypeCode,
        decimal itemsSubtotal,
        decimal discount,
        bool enabled,
        string mode,
        decimal fixedAmount,
        decimal percent,
        string applyOn)
    {
        if (!string.Equals(orderTypeCode, "DINE_IN", StringComparison.OrdinalIgnoreCase) || !enabled)
        {
            return 0m;
        }

        // Only a mode of "fixed" uses the fixed amount, with negative amounts clamped to 0. Any
        // other mode string, including null, falls through to the percentage calculation.
        if (string.Equals(mode, "fixed", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Round(Math.Max(0m, fixedAmount), 2, MidpointRounding.AwayFromZero);
        }

        // With applyOn "items_subtotal", the fee is charged on the undiscounted subtotal. Any
        // other value charges it on the subtotal minus the discount, floored at 0. For example,
        // with a subtotal of 200, a discount of 20 and 10%, the fee is 18.00 on the net base, or
        // 20.00 on the items subtotal.
        var baseAmount = string.Equals(applyOn, "items_subtotal", StringComparison.OrdinalIgnoreCase)
            ? itemsSubtotal
            : Math.Max(0m, itemsSubtotal - discount);

        // Negative bases and percentages are clamped to zero. Unlike the line math, the result is
        // rounded to cents with midpoints going away from zero, so 0.125 becomes 0.13.
        return Math.Round(Math.Max(0m, baseAmount) * Math.Max(0m, percent) / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Writes the backing field directly, because the calculated value bypasses whatever the public
    /// property does. Negative values are stored as 0, and an unchanged value raises no
    /// notification.
    /// </summary>
    private void SetDineInServiceFeeFromCalculation(decimal value)
    {
        var normalized = value < 0m ? 0m : value;
        if (_dineInServiceFee == normalized)
        {
            return;
        }

        _dineInServiceFee = normalized;
        OnPropertyChanged(nameof(DineInServiceFee));
    }

    /// <summary>
    /// Fills the category and product collections with fixed sample tiles. Each ProductCount is a
    /// literal set here, not counted from the products added below.
    /// </summary>
    private void SeedDummyData()
    {
        Categories.Add(new PosCategoryTile { Name = "BURGERS", ProductCount = 4, ImageUrl = "https://images.unsplash.com/photo-1568901346375-23c9450c58cd?w=300" });
        Categories.Add(new PosCategoryTile { Name = "APPETIZERS", ProductCount = 4, ImageUrl = "https://images.unsplash.com/photo-1541014741259-de529411b96a?w=300" });
        Categories.Add(new PosCategoryTile { Name = "SEA FOOD", ProductCount = 4, ImageUrl = "https://images.unsplash.com/photo-1559737558-2f5a35f4523b?w=300" });
        Categories.Add(new PosCategoryTile { Name = "SOUPS", ProductCount = 4, ImageUrl = "https://images.unsplash.com/photo-1547592180-85f173990554?w=300" });
        Categories.Add(new PosCategoryTile { Name = "SODA", ProductCount = 4, ImageUrl = "https://images.unsplash.com/photo-1581006852262-e4307cf6283a?w=300" });
        Categories.Add(new PosCategoryTile { Name = "COLD DRINKS", ProductCount = 4, ImageUrl = "https://images.unsplash.com/photo-1544145945-f90425340c7e?w=300" });
        Categories.Add(new PosCategoryTile { Name = "HOT DRINKS", ProductCount = 4, ImageUrl = "https://images.unsplash.com/photo-1509042239860-f550ce710b93?w=300" });
        Categories.Add(new PosCategoryTile { Name = "FRESH JUICE", ProductCount = 4, ImageUrl = "https://images.unsplash.com/photo-1613478223719-2ab802602423?w=300" });
        Categories.Add(new PosCategoryTile { Name = "SALADS", ProductCount = 4, ImageUrl = "https://images.unsplash.com/photo-1512621776951-a57141f2eefd?w=300" });
        Categories.Add(new PosCategoryTile { Name = "PIZZA", ProductCount = 4, ImageUrl = "https://images.unsplash.com/photo-1513104890138-7c749659a591?w=300" });
        Categories.Add(new PosCategoryTile { Name = "BARBECUE", ProductCount = 4, ImageUrl = "https://images.unsplash.com/photo-1529193591184-b1d58069ecdd?w=300" });
        Categories.Add(new PosCategoryTile { Name = "SWEETS", ProductCount = 4, ImageUrl = "https://images.unsplash.com/photo-1551024506-0bccd828d307?w=300" });
        Categories.Add(new PosCategoryTile { Name = "SERVICES", ProductCount = 2, ImageUrl = "https://images.unsplash.com/photo-1556741533-6e6a62bd8b49?w=300" });

        // Burgers
        AddProductSeed("BRG-001", "BURGERS", "Classic Burger", 120m, "https://images.unsplash.com/photo-1568901346375-23c9450c58cd?w=300");
        AddProductSeed("BRG-002", "BURGERS", "Cheese Burger", 145m, "https://images.unsplash.com/photo-1550547660-d9450f859349?w=300");
        AddProductSeed("BRG-003", "BURGERS", "Mushroom Burger", 165m, "https://images.unsplash.com/photo-1594212699903-ec8a3eca50f5?w=300");
        AddProductSeed("BRG-004", "BURGERS", "Double Beef Burger", 190m, "https://images.unsplash.com/photo-1571091718767-18b5b1457add?w=300");

        // Appetizers
        AddProductSeed("APP-001", "APPETIZERS", "French Fries", 45m, "https://images.unsplash.com/photo-1576107232684-1279f390859f?w=300");
        AddProductSeed("APP-002", "APPETIZERS", "Chicken Wings", 95m, "https://images.unsplash.com/photo-1527477396000-e27163b481c2?w=300");
        AddProductSeed("APP-003", "APPETIZERS", "Mozzarella Sticks", 85m, "https://images.unsplash.com/photo-1548340748-6d2b7d7da280?w=300");
        AddProductSeed("APP-004", "APPETIZERS", "Onion Rings", 55m, "https://images.unsplash.com/photo-1639024471283-03518883512d?w=300");

        // Sea Food
        AddProductSeed("SEA-001", "SEA FOOD", "Grilled Shrimp", 260m, "https://images.unsplash.com/photo-1565680018434-b513d5e5fd47?w=300");
        AddProductSeed("SEA-002", "SEA FOOD", "Fried Calamari", 210m, "https://images.unsplash.com/photo-1559737558-2f5a35f4523b?w=300");
        AddProductSeed("SEA-003", "SEA FOOD", "Fish Fillet", 230m, "https://images.unsplash.com/photo-1519708227418-c8fd9a32b7a2?w=300");
        AddProductSeed("SEA-004", "SEA FOOD", "Seafood Platter", 390m, "https://images.unsplash.com/photo-1606850780554-b55ea4dd0b70?w=300");

        // Soups
        AddProductSeed("SOU-001", "SOUPS", "Broccoli Soup", 75m, "https://images.unsplash.com/photo-1547592180-85f173990554?w=300");
        AddProductSeed("SOU-002", "SOUPS", "Chicken Soup", 70m, "https://images.unsplash.com/photo-1547592166-23ac45744acd?w=300");
        AddProductSeed("SOU-003", "SOUPS", "Seafood Soup", 110m, "https://images.unsplash.com/photo-1603105037880-880cd4edfb0d?w=300");
        AddProductSeed("SOU-004", "SOUPS", "Mushroom Soup", 80m, "https://images.unsplash.com/photo-1476718406336-bb5a9690ee2a?w=300");

        // Soda
        AddProductSeed("SOD-001", "SODA", "Pepsi", 25m, "https://images.unsplash.com/photo-1622483767028-3f66f32aef97?w=300");
        AddProductSeed("SOD-002", "SODA", "7UP", 25m, "https://images.unsplash.com/photo-1581006852262-e4307cf6283a?w=300");
        AddProductSeed("SOD-003", "SODA", "Mirinda", 25m, "https://images.unsplash.com/photo-1581636625402-29b2a704ef13?w=300");
        AddProductSeed("SOD-004", "SODA", "Mineral Water", 15m, "https://images.unsplash.com/photo-1548839140-29a749e1cf4d?w=300");

        // Hot Drinks
        AddProductSeed("HOT-001", "HOT DRINKS", "Espresso", 45m, "https://images.unsplash.com/photo-1510707577719-ae7c14805e3a?w=300");
        AddProductSeed("HOT-002", "HOT DRINKS", "Cappuccino", 65m, "https://images.unsplash.com/photo-1509042239860-f550ce710b93?w=300");
        AddProductSeed("HOT-003", "HOT DRINKS", "Tea", 30m, "https://images.unsplash.com/photo-1544787219-7f47ccb76574?w=300");
        AddProductSeed("HOT-004", "HOT DRINKS", "Hot Chocolate", 70m, "https://images.unsplash.com/photo-1542990253-0d0f5be5f0ed?w=300");

        // Pizza
        AddProductSeed("PIZ-001", "PIZZA", "Margherita Pizza", 140m, "https://images.unsplash.com/photo-1513104890138-7c749659a591?w=300");
        AddProductSeed("PIZ-002", "PIZZA", "Chicken Pizza", 175m, "https://images.unsplash.com/photo-1565299624946-b28f40a0ae38?w=300");
        AddProductSeed("PIZ-003", "PIZZA", "Pepperoni Pizza", 185m, "https://images.unsplash.com/photo-1628840042765-356cda07504e?w=300");
        AddProductSeed("PIZ-004", "PIZZA", "Seafood Pizza", 240m, "https://images.unsplash.com/photo-1601924582975-7e2c89b35789?w=300");

        // Sweets
        AddProductSeed("SWT-001", "SWEETS", "Cupcake", 55m, "https://images.unsplash.com/photo-1551024506-0bccd828d307?w=300");
        AddProductSeed("SWT-002", "SWEETS", "Chocolate Cake", 85m, "https://images.unsplash.com/photo-1578985545062-69928b1d9587?w=300");
        AddProductSeed("SWT-003", "SWEETS", "Cheesecake", 90m, "https://images.unsplash.com/photo-1533134242443-d4fd215305ad?w=300");
        AddProductSeed("SWT-004", "SWEETS", "Ice Cream", 60m, "https://images.unsplash.com/photo-1560008581-09826d1de69e?w=300");
    }

    /// <summary>
    /// Adds DINE_IN and TAKEAWAY and selects DINE_IN, so the dine-in service fee can apply from the
    /// start. DELIVERY and PICKUP are not added here. ResolveOrderTypeOption creates them on
    /// demand.
    /// </summary>
    private void SeedOrderTypes()
    {
        var defaultOrderType = CreateOrderTypeOption("DINE_IN", "DINE IN", "TABLE 2", "Table 2 · Captain not selected");
        OrderTypes.Add(defaultOrderType);
        OrderTypes.Add(CreateOrderTypeOption("TAKEAWAY", "TAKEAWAY", "COUNTER", "Counter order · No customer required"));
        SelectedOrderType = defaultOrderType;
    }

    /// <summary>
    /// A command handler: it ignores any parameter that is not an OrderTypeOption, or that is not
    /// already in OrderTypes, so the selection always points at a listed option.
    /// </summary>
    private void SelectOrderType(object parameter)
    {
        if (parameter is not OrderTypeOption orderType)
        {
            return;
        }

        if (OrderTypes.Contains(orderType))
        {
            SelectedOrderType = orderType;
        }
    }

    /// <summary>
    /// Looks up an existing option by its trimmed code, ignoring case, and returns that same
    /// instance. For example, " delivery " matches a listed DELIVERY option.
    /// </summary>
    private OrderTypeOption ResolveOrderTypeOption(string code, string displayName)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        var normalizedCode = code.Trim();
        var existing = OrderTypes.FirstOrDefault(x => x.Code.Equals(normalizedCode, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        // When the code is not listed, only DELIVERY and PICKUP produce a new option, and that
        // option is not added to OrderTypes. A blank displayName falls back to the code. Any other
        // code, or a blank code, returns null.
        return normalizedCode.ToUpperInvariant() switch
        {
            "DELIVERY" => CreateOrderTypeOption("DELIVERY", string.IsNullOrWhiteSpace(displayName) ? "DELIVERY" : displayName, "CUSTOMER", "Customer phone and address required"),
            "PICKUP" => CreateOrderTypeOption("PICKUP", string.IsNullOrWhiteSpace(displayName) ? "PICKUP" : displayName, "CUSTOMER", "Customer optional · Pickup time pending"),
            _ => null
        };
    }

    /// <summary>
    /// Builds an option from the four text fields and adds it to no collection.
    /// </summary>
    private static OrderTypeOption CreateOrderTypeOption(string code, string displayName, string detailsLabel, string contextHint) => new()
    {
        Code = code,
        DisplayName = displayName,
        DetailsLabel = detailsLabel,
        ContextHint = contextHint
    };

    /// <summary>
    /// Sample products have no tax rate or category id set here, so they carry the tile's default
    /// values for those fields.
    /// </summary>
    private void AddProductSeed(string id, string categoryName, string name, decimal price, string imageUrl)
    {
        Products.Add(new PosProductTile
        {
            Id = id,
            CategoryName = categoryName,
            Name = name,
            Price = price,
            ImageUrl = imageUrl
        });
    }

    /// <summary>
    /// Does nothing when there is no local database, leaving the current number in place. The async
    /// reservation is waited on synchronously, so the calling thread blocks until it completes.
    /// </summary>
    private void ReserveNextOrderNumber()
    {
        if (_localDatabase is null)
        {
            return;
        }

        try
        {
            // The order number and the sequence are taken from the same reservation so that they
            // stay paired. Only CurrentOrderNumber gets an explicit change notification here.
            var reservation = _localDatabase.ReserveNextOrderNumberAsync().GetAwaiter().GetResult();
            CurrentOrderNumber = reservation.OrderNumber;
            _currentSequenceNumber = reservation.Sequence;
            OnPropertyChanged(nameof(CurrentOrderNumber));
            System.Diagnostics.Debug.WriteLine($"BelreVia: reserved local order number {CurrentOrderNumber} (sequence {_currentSequenceNumber}) draftId={_currentDraftId}");
        }
        catch (Exception ex)
        {
            LocalDraftStatus = $"Sequence reservation failed: {ex.Message}";
            System.Diagnostics.Debug.WriteLine($"BelreVia sequence reservation failed: {ex}");
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Sets a status-related field and, only when its value changed, raises change notifications
    /// for that property and for every derived status text, so the status bar bindings re-read
    /// their composed strings. A new status text property has to be added to this list to refresh.
    /// </summary>
    private void SetStatusProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return;
        storage = value;
        OnPropertyChanged(propertyName);
        OnPropertyChanged(nameof(CompactStatusText));
        OnPropertyChanged(nameof(CurrentUserStatusText));
        OnPropertyChanged(nameof(WorkstationStatusText));
        OnPropertyChanged(nameof(PosStatusText));
        OnPropertyChanged(nameof(SessionStatusText));
        OnPropertyChanged(nameof(CashierShiftStatusText));
        OnPropertyChanged(nameof(BusinessDateStatusText));
        OnPropertyChanged(nameof(ProductsLoadedStatusText));
        OnPropertyChanged(nameof(SyncPendingStatusText));
        OnPropertyChanged(nameof(SyncFailedStatusText));
        OnPropertyChanged(nameof(LastSyncStatusText));
        OnPropertyChanged(nameof(ManagerAttemptsStatusText));
        OnPropertyChanged(nameof(ManagerApprovalCountsStatusText));
        OnPropertyChanged(nameof(LastManagerApprovalStatusText));
        OnPropertyChanged(nameof(LastApprovedManagerStatusText));
        OnPropertyChanged(nameof(ApiConnectionStatusText));
        OnPropertyChanged(nameof(SyncInProgressStatusText));
    }

    /// <summary>
    /// Skipped while a draft is loading or the view model is initializing, so the half-applied
    /// state produced during those steps is not written back over the stored draft.
    /// </summary>
    private void SaveCurrentDraft()
    {
        if (_isLoadingDraft || _isInitializing) return;

        // Totals are recomputed first, so the saved line and order amounts match the current lines
        // and settings.
        RecalculateTotals();

        // The stored draft is read only to keep fields that this view model does not hold:
        // table-change notification markers, the sync reason, the preparation-void timestamp and
        // the printed preparation lines. If no draft is stored yet, these become null or empty.
        var existingDraft = _draftService.GetDraft(_currentDraftId);

        // Missing source mode and delivery provider selections are saved as POS_EXPRESS and NONE,
        // with matching display names.
        var draft = new LocalOrderDraft
        {
            DraftId = _currentDraftId,
            OrderNumber = CurrentOrderNumber,
            SequenceNumber = _currentSequenceNumber,
            OrderTypeCode = SelectedOrderType?.Code ?? string.Empty,
            OrderTypeName = SelectedOrderType?.DisplayName ?? OrderMode,
            SourceModeCode = SelectedSourceMode?.Code ?? "POS_EXPRESS",
            SourceModeName = SelectedSourceMode?.DisplayName ?? "POS Express",
            DeliveryProviderCode = SelectedDeliveryProvider?.Code ?? "NONE",
            DeliveryProviderName = SelectedDeliveryProvider?.DisplayName ?? "No Integration",
            CustomerName = CustomerName,
            CustomerPhone = CustomerPhone,
            CustomerAddress = CustomerAddress,
            PartnerExternalId = PartnerExternalId,
            TableId = TableId,
            TableNumber = TableNumber,
            LastNotifiedTableId = existingDraft?.LastNotifiedTableId,
            LastNotifiedTableNumber = existingDraft?.LastNotifiedTableNumber,
            PendingTableChangeFromId = existingDraft?.PendingTableChangeFromId,
            PendingTableChangeFromNumber = existingDraft?.PendingTableChangeFromNumber,
            FloorId = FloorId,
            FloorName = FloorName,
            CaptainId = CaptainId,
            CaptainName = CaptainName,
            CustomerNote = CustomerNote,
            OrderContextHint = OrderContextHint,
            OrderNote = OrderNote,
            SyncReason = existingDraft?.SyncReason ?? string.Empty,
            Subtotal = Subtotal,
            Discount = Discount,
            TaxRatePercent = TaxRatePercent,
            Taxes = Taxes,
            DeliveryFee = DeliveryFee,
            DineInServiceFee = DineInServiceFee,
            Total = Total,
            PaymentState = PaymentStatus,
            PaymentStatus = PaymentStatus,
            PaymentMethodCode = SelectedPaymentMethodCode,
            AmountPaid = AmountPaid,
            AmountReceived = AmountReceived,
            ChangeAmount = ChangeAmount,
            PaymentLines = PaymentLines.Select(ClonePaymentLine).ToList(),
            RequiresManagerApproval = RequiresManagerApproval,
            ManagerApprovalStatus = ManagerApprovalStatus,
            ManagerId = ManagerId,
            ManagerName = ManagerName,
            ApprovalToken = ApprovalToken,
            ApprovedBy = ApprovedBy,
            ApprovedAtUtc = ApprovedAtUtc,
            ApprovalReason = ApprovalReason,
            State = OrderState,
            VoidReason = VoidReason,
            PreparationVoidNotifiedAtUtc = existingDraft?.PreparationVoidNotifiedAtUtc,
            Lines = OrderLines.Select(line => new LocalOrderDraftLine
            {
                LineId = line.LineId,
                ProductId = line.ProductId,
                ProductName = line.ProductName,
                CategoryId = line.CategoryId,
                CategoryName = line.CategoryName,
                ModifierSummary = line.ModifierSummary,
                LineNote = line.LineNote,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                DiscountAmount = line.DiscountAmount,
                TaxRatePercent = line.TaxRatePercent,
                TaxAmount = line.TaxAmount,
                SubtotalExcl = line.SubtotalExcl,
                SubtotalIncl = line.SubtotalIncl,
                TaxIds = line.TaxIds,
                TaxNames = line.TaxNames,
                PriceIncludesTax = line.PriceIncludesTax,
                IsComboParent = line.IsComboParent,
                ComboSelections = line.ComboSelections.Select(CloneComboSelection).ToList(),
                LineTotal = line.LineTotal
            }).ToList(),
            PreparationPrintedLines = existingDraft?.PreparationPrintedLines
                .Select(CloneDraftLine)
                .ToList() ?? new List<LocalOrderDraftLine>()
        };

        _draftService.SaveDraft(draft);
        // The status shows the local time of the save as hours and minutes.
        LocalDraftStatus = $"Draft saved in SQLite · {DateTime.Now:hh:mm tt}";
    }

    /// <summary>
    /// Returns false without changing anything when the draft service has no active draft.
    /// Otherwise it loads the latest one into the current order and reports the restore time.
    /// </summary>
    private bool TryLoadLatestActiveDraft()
    {
        var latestDraft = _draftService.GetLatestActiveDraft();
        if (latestDraft is null)
        {
            return false;
        }

        LoadDraftIntoCurrentOrder(latestDraft);
        LocalDraftStatus = $"Restored from SQLite · {DateTime.Now:hh:mm:ss tt}";
        return true;
    }

    private void ShowCatalog()
    {
        CurrentViewMode = MainPosViewMode.Catalog;
    }

    /// <summary>
    /// The drafts list is reloaded before switching the view, so the orders view opens with current
    /// data.
    /// </summary>
    private void ShowOrders()
    {
        LoadLocalDraftsList();
        CurrentViewMode = MainPosViewMode.Orders;
    }
}
