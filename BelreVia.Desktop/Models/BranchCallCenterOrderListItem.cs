/*
 * Turns call-center order and order-line DTOs from the API contracts into flat desktop view models
 * whose computed properties produce display strings. Each class copies its DTO once in a static
 * FromDto; every summary, status and tooltip property is then recomputed from the stored fields on
 * each read, so changing a field changes what is shown without further calls.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Desktop.Models;

/// <summary>
/// Display row for a single order line; FromDto is the only place that derives its text.
/// </summary>
public class BranchCallCenterOrderLineItem
{
    public string ProductName { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal PriceUnit { get; set; }
    public string Note { get; set; } = string.Empty;
    public string ComboDetailsText { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public bool IsComboParent { get; set; }
    /// <summary>
    /// True when the combo text is non-blank; Note may also hold this same combo text, since
    /// FromDto copies ComboDetailsText into both.
    /// </summary>
    public bool HasComboDetails => !string.IsNullOrWhiteSpace(ComboDetailsText);

    /// <summary>
    /// Note gets the combined text from BuildDetailText rather than the raw DTO note, while
    /// ComboDetailsText keeps the untrimmed DTO value.
    /// </summary>
    public static BranchCallCenterOrderLineItem FromDto(BranchCallCenterOrderLineDto dto) => new()
    {
        ProductName = dto.ProductName,
        Qty = dto.Qty,
        PriceUnit = dto.PriceUnit,
        Note = BuildDetailText(dto),
        Total = dto.Total,
        IsComboParent = dto.IsComboParent,
        ComboDetailsText = dto.ComboDetailsText
    };

    /// <summary>
    /// Joins the trimmed combo details and a prefixed note with " | ", skipping blanks; combo "
    /// Fries, Cola " plus note "no ice" gives "Fries, Cola | Note: no ice", a note alone gives
    /// "Note: no ice", and two blanks give an empty string.
    /// </summary>
    private static string BuildDetailText(BranchCallCenterOrderLineDto dto)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(dto.ComboDetailsText))
            parts.Add(dto.ComboDetailsText.Trim());
        if (!string.IsNullOrWhiteSpace(dto.Note))
            parts.Add("Note: " + dto.Note.Trim());
        return string.Join(" | ", parts);
    }
}

/// <summary>
/// Display row for one order summary, with string and money fields copied from the DTO and several
/// read-only properties composed from them for the list.
/// </summary>
public class BranchCallCenterOrderListItem
{
    public string Id { get; set; } = string.Empty;
    public string OrderNumber { get; set; } = string.Empty;
    public string FulfillmentMode { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string CustomerAddress { get; set; } = string.Empty;
    public string TargetBranchCode { get; set; } = string.Empty;
    public string TargetBranchName { get; set; } = string.Empty;
    public string DeliveryZoneName { get; set; } = string.Empty;
    public string DeliveryAgentName { get; set; } = string.Empty;
    public string DeliveryAgentPhone { get; set; } = string.Empty;
    public string AssignedAt { get; set; } = string.Empty;
    public string AssignedBy { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal AmountReceived { get; set; }
    public decimal ChangeAmount { get; set; }
    public string PaymentStatus { get; set; } = string.Empty;
    public string OperationalBranchStatus { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = string.Empty;
    public string TransferredAt { get; set; } = string.Empty;
    public int RevisionNumber { get; set; }
    /// <summary>
    /// These defaults last only until FromDto, which overwrites both with the DTO values.
    /// </summary>
    public string KitchenPrintStatus { get; set; } = "not_required";
    public string KitchenPrintStatusLabel { get; set; } = "Not Required";
    public int KitchenPrintJobCount { get; set; }
    public int KitchenPrintRevision { get; set; }
    public string KitchenPrintPrintedAt { get; set; } = string.Empty;
    public string KitchenPrintError { get; set; } = string.Empty;
    /// <summary>
    /// Two lines: the operational status, then "KITCHEN: " plus the label, or the raw status when
    /// the label is blank, upper-cased; "Preparing" with a blank label and status "pending" reads
    /// "Preparing" then "KITCHEN: PENDING".
    /// </summary>
    public string BranchStatus => string.Join(Environment.NewLine, new[]
    {
        OperationalBranchStatus,
        "KITCHEN: " + (string.IsNullOrWhiteSpace(KitchenPrintStatusLabel) ? KitchenPrintStatus : KitchenPrintStatusLabel).ToUpperInvariant()
    });

    /// <summary>
    /// A blank phone leaves just the name; otherwise the result is "name - phone".
    /// </summary>
    public string CustomerSummary => string.IsNullOrWhiteSpace(CustomerPhone)
        ? CustomerName
        : CustomerName + " - " + CustomerPhone;

    /// <summary>
    /// Delivery is matched case-insensitively, so "Delivery" shows the address; any other mode
    /// reads "Pickup - " followed by the branch name, or the branch code when the name is blank.
    /// </summary>
    public string LocationSummary => FulfillmentMode.Equals("delivery", StringComparison.OrdinalIgnoreCase)
        ? CustomerAddress
        : "Pickup - " + (string.IsNullOrWhiteSpace(TargetBranchName) ? TargetBranchCode : TargetBranchName);

    public string DeliveryAssignmentSummary
    {
        get
        {
            // Non-delivery orders show no assignment at all, not the placeholders.
            if (!FulfillmentMode.Equals("delivery", StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            var zone = string.IsNullOrWhiteSpace(DeliveryZoneName) ? "No zone" : DeliveryZoneName;
            var agent = string.IsNullOrWhiteSpace(DeliveryAgentName) ? "No agent" : DeliveryAgentName;
            // Missing parts get placeholders, so zone "North" with no agent reads "North / No
            // agent".
            return zone + " / " + agent;
        }
    }

    public string KitchenPrintDisplay => "Kitchen: " + (string.IsNullOrWhiteSpace(KitchenPrintStatusLabel) ? KitchenPrintStatus : KitchenPrintStatusLabel);

    /// <summary>
    /// Chooses a colour string by lower-cased status; "partial", "pending" and "printing" share one
    /// value, and "cancelled" matches the fallback used for unknown values such as "not_required".
    /// </summary>
    public string KitchenPrintForeground => KitchenPrintStatus.ToLowerInvariant() switch
    {
        "printed" => "#15803D",
        "failed" => "#B91C1C",
        "partial" => "#B45309",
        "pending" or "printing" => "#B45309",
        "cancelled" => "#6B7280",
        _ => "#6B7280"
    };

    /// <summary>
    /// Starts from KitchenPrintDisplay and appends only the parts that are set: revision 2 with a
    /// print time and no error reads "Kitchen: &lt;label&gt; · Revision 2 · Printed &lt;time&gt;".
    /// </summary>
    public string KitchenPrintToolTip
    {
        get
        {
            var text = KitchenPrintDisplay;
            if (KitchenPrintRevision > 0)
                text += $" · Revision {KitchenPrintRevision}";
            if (!string.IsNullOrWhiteSpace(KitchenPrintPrintedAt))
                text += " · Printed " + KitchenPrintPrintedAt;
            if (!string.IsNullOrWhiteSpace(KitchenPrintError))
                text += " · " + KitchenPrintError;
            return text;
        }
    }

    /// <summary>
    /// Renames while copying: dto.Name becomes OrderNumber, AmountTotal becomes Total, and
    /// dto.BranchStatus becomes OperationalBranchStatus, which the computed BranchStatus then
    /// builds on.
    /// </summary>
    public static BranchCallCenterOrderListItem FromDto(BranchCallCenterOrderSummaryDto dto) => new()
    {
        Id = dto.Id,
        OrderNumber = dto.Name,
        FulfillmentMode = dto.FulfillmentMode,
        CustomerName = dto.CustomerName,
        CustomerPhone = dto.CustomerPhone,
        CustomerAddress = dto.CustomerAddress,
        TargetBranchCode = dto.TargetBranchCode,
        TargetBranchName = dto.TargetBranchName,
        DeliveryZoneName = dto.DeliveryZoneName,
        DeliveryAgentName = dto.DeliveryAgentName,
        DeliveryAgentPhone = dto.DeliveryAgentPhone,
        AssignedAt = dto.AssignedAt,
        AssignedBy = dto.AssignedBy,
        Total = dto.AmountTotal,
        DeliveryFee = dto.DeliveryFee,
        AmountPaid = dto.AmountPaid,
        AmountReceived = dto.AmountReceived,
        ChangeAmount = dto.ChangeAmount,
        PaymentStatus = dto.PaymentStatus,
        OperationalBranchStatus = dto.BranchStatus,
        CreatedAt = dto.CreatedAt,
        TransferredAt = dto.TransferredAt,
        RevisionNumber = dto.RevisionNumber,
        KitchenPrintStatus = dto.KitchenPrintStatus,
        KitchenPrintStatusLabel = dto.KitchenPrintStatusLabel,
        KitchenPrintJobCount = dto.KitchenPrintJobCount,
        KitchenPrintRevision = dto.KitchenPrintRevision,
        KitchenPrintPrintedAt = dto.KitchenPrintPrintedAt,
        KitchenPrintError = dto.KitchenPrintError
    };
}
