/*
 * Holds call-center order notifications in two shapes. PosNotification is the stored record, and
 * PosNotificationListItem is a copy built by FromNotification that adds read-only display texts
 * for a list. From the copied fields, the list item works out the unread state, a local received
 * time, a customer summary and a fulfillment label.
 */
using System;
using System.Globalization;

namespace BelreVia.Desktop.Models;

public class PosNotification
{
    public long Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string SourceOrderId { get; set; } = string.Empty;
    public string CallCenterOrderId { get; set; } = string.Empty;
    public string SourceVersion { get; set; } = string.Empty;
    public string EventKey { get; set; } = string.Empty;
    public string OrderRef { get; set; } = string.Empty;
    public string FulfillmentType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    /// <summary>
    /// Both timestamps default to the moment the object is constructed, so a record that never sets
    /// them still carries a time.
    /// </summary>
    public DateTime ReceivedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ReadAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

public class PosNotificationListItem
{
    public long Id { get; set; }

    public string Type { get; set; } = string.Empty;

    public string SourceOrderId { get; set; } = string.Empty;

    public string CallCenterOrderId { get; set; } = string.Empty;

    public string SourceVersion { get; set; } = string.Empty;

    public string EventKey { get; set; } = string.Empty;

    public string OrderRef { get; set; } = string.Empty;

    public string FulfillmentType { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string CustomerName { get; set; } = string.Empty;

    public string CustomerPhone { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the record, this has no default: if left unset it stays default(DateTime), and
    /// ReceivedAtDisplay then shows nothing.
    /// </summary>
    public DateTime ReceivedAtUtc { get; set; }

    public DateTime? ReadAtUtc { get; set; }

    /// <summary>
    /// A null read time means the notification has not been marked read; ReadStateText follows from
    /// this.
    /// </summary>
    public bool IsUnread => ReadAtUtc is null;

    /// <summary>
    /// Formats as year-month-day hours:minutes in local time; default(DateTime) gives an empty
    /// string.
    /// </summary>
    public string ReceivedAtDisplay => ReceivedAtUtc == default
        ? string.Empty
        : ReceivedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);

    /// <summary>
    /// When both name and phone are present they are joined with " - "; otherwise whichever one is
    /// present is shown. If the name is blank, the phone is returned as it is, even when it is
    /// blank too.
    /// </summary>
    public string CustomerSummary => string.IsNullOrWhiteSpace(CustomerName)
        ? CustomerPhone
        : string.IsNullOrWhiteSpace(CustomerPhone)
            ? CustomerName
            : $"{CustomerName} - {CustomerPhone}";

    /// <summary>
    /// Trims, lowercases and title-cases the type, so " HOME DELIVERY" becomes "Home Delivery"; a
    /// blank type shows "Call Center".
    /// </summary>
    public string FulfillmentDisplay => string.IsNullOrWhiteSpace(FulfillmentType)
        ? "Call Center"
        : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(FulfillmentType.Trim().ToLowerInvariant());

    public string ReadStateText => IsUnread ? "Unread" : "Read";

    /// <summary>
    /// Copies every field except CreatedAtUtc, which the list item does not have.
    /// </summary>
    public static PosNotificationListItem FromNotification(PosNotification notification)
    {
        return new PosNotificationListItem
        {
            Id = notification.Id,
            Type = notification.Type,
            SourceOrderId = notification.SourceOrderId,
            CallCenterOrderId = notification.CallCenterOrderId,
            SourceVersion = notification.SourceVersion,
            EventKey = notification.EventKey,
            OrderRef = notification.OrderRef,
            FulfillmentType = notification.FulfillmentType,
            Title = notification.Title,
            Message = notification.Message,
            CustomerName = notification.CustomerName,
            CustomerPhone = notification.CustomerPhone,
            ReceivedAtUtc = notification.ReceivedAtUtc,
            ReadAtUtc = notification.ReadAtUtc
        };
    }
}
