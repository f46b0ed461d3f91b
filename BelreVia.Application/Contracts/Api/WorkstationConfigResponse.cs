/*
 * Immutable positional record carrying one workstation's configuration to an API caller: device
 * and branch identity, pricing, order numbering, session, printers, dine-in service charge and
 * stock rules.
 */
using BelreVia.Core.Entities;

namespace BelreVia.Application.Contracts.Api;

/// <summary>
/// The first ten parameters are required; the rest default (null lists, empty strings, SessionId 0,
/// BlockSaleWhenOutOfStock true). Record equality compares the lists by reference, not by content.
/// </summary>
public record WorkstationConfigResponse(
    string DeviceCode,
    string WorkstationName,
    string BranchCode,
    string PosConfigCode,
    bool IsActive,
    string PriceListCode,
    string CurrencyCode,
    string OrderSequencePrefix,
    int OrderSequencePadding,
    int OrderSequenceNext,
    IReadOnlyList<PaymentMethod>? PaymentMethods = null,
    string BusinessDate = "",
    int SessionId = 0,
    string SessionName = "",
    DateTime? SessionOpenedAt = null,
    IReadOnlyList<PreparationPrinterConfigDto>? PreparationPrinters = null,
    string WorkstationType = "branch_pos",
    string RuntimeMode = "POS",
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
    bool BlockSaleWhenOutOfStock = true);
