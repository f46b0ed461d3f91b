/*
 * Bundles into one immutable positional record the branch, currency, order numbering, catalog,
 * session status, tables, print templates, dine-in service charge, stock, closing and cashier
 * settings that an API response carries.
 */
using BelreVia.Core.Entities;

namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// Only the first nine parameters are required; every later one has a default, so callers may omit
/// them. The optional lists default to null rather than empty, so readers must check for null.
/// Record equality compares the list members by reference, not by content.
/// </summary>
public record BootstrapResponse(
    string BranchCode,
    string BranchName,
    string CurrencyCode,
    string PosConfigCode,
    string OrderSequencePrefix,
    int OrderSequencePadding,
    int OrderSequenceNext,
    IReadOnlyList<Category> Categories,
    IReadOnlyList<Product> Products,
    IReadOnlyList<PaymentMethod>? PaymentMethods = null,
    string BusinessDate = "",
    int SessionId = 0,
    string SessionName = "",
    DateTime? SessionOpenedAt = null,
    string SessionState = "",
    bool HasSession = false,
    bool HasOpenSession = false,
    bool CanStartNew = false,
    bool CanResumeClosing = false,
    IReadOnlyList<PosTable>? Tables = null,
    IReadOnlyList<PrintTemplateDto>? PrintTemplates = null,
    bool DineInServiceEnabled = false,
    string DineInServiceMode = "fixed",
    decimal DineInServiceFixedAmount = 0m,
    decimal DineInServicePercent = 0m,
    string DineInServiceApplyOn = "subtotal_after_discount",
    bool EnableReceiptReprint = false,
    bool StockControlEnabled = false,
    int StockLocationId = 0,
    string StockLocationName = "",
    bool ShowAvailableStockOnItems = true,
    bool BlockSaleWhenOutOfStock = true,
    IReadOnlyList<ComboGroup>? ComboGroups = null,
    string SessionClosureMode = "full",
    decimal ClosingDifferenceTolerance = 0m,
    bool RequireManagerApprovalForDifference = false,
    bool EmployeeLoginEnabled = false,
    IReadOnlyList<AllowedCashierEmployee>? AllowedEmployees = null,
    string WorkstationType = "branch_pos",
    string RuntimeMode = "POS"
);
