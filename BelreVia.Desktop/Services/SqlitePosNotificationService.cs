/*
 * Stores POS notifications in a SQLite file under local application data and creates the table at
 * construction, so later calls can assume it exists. Each public method opens its own connection
 * and closes it on return, so calls share no connection state. ObserveCallCenterOrder decides
 * whether an incoming order snapshot is new or updated and inserts at most one row. The remaining
 * methods list rows newest first, count unread rows, and mark every unread row as read. Times are
 * written as round-trip "O" strings.
 */
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using BelreVia.Desktop.Models;

namespace BelreVia.Desktop.Services;

/// <summary>
/// POS notifications kept in SQLite beside the drafts database. A call-center order gives one
/// "new" notification the first time it is seen, and one "updated" notification per later state
/// (its UpdateEventKey); the unique event key keeps the same state from being notified twice.
/// </summary>
public class SqlitePosNotificationService
{
    /// <summary>
    /// These type strings are written into each row and returned in the observation result.
    /// </summary>
    private const string NewOrderType = "call_center_order_new";
    private const string UpdatedOrderType = "call_center_order_updated";

    private readonly string _connectionString;

    public SqlitePosNotificationService()
    {
        string appDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelreVia");

        Directory.CreateDirectory(appDataDirectory);

        _connectionString = $"Data Source={Path.Combine(appDataDirectory, "belrevia_ui_notifications.db")}";

        EnsureDatabase();
    }

    /// <summary>
    /// Newest first, at most <paramref name="limit"/> rows.
    /// </summary>
    public IReadOnlyList<PosNotification> GetNotifications(int limit)
    {
        var notifications = new List<PosNotification>();

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id, type, source_order_id, call_center_order_id, source_version, event_key, order_ref,
       fulfillment_type, title, message, customer_name, customer_phone, received_at_utc,
       read_at_utc, created_at_utc
FROM pos_notifications
ORDER BY id DESC
LIMIT $limit;
""";
        // The limit is bound as a parameter, and SQLite treats a negative LIMIT as no limit, so -1
        // returns every row.
        command.Parameters.AddWithValue("$limit", limit);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Columns are read by position, so their order must match the SELECT list. Every text
            // column except read_at_utc is NOT NULL, so only read_at_utc needs the DBNull check.
            notifications.Add(new PosNotification
            {
                Id = reader.GetInt64(0),
                Type = reader.GetString(1),
                SourceOrderId = reader.GetString(2),
                CallCenterOrderId = reader.GetString(3),
                SourceVersion = reader.GetString(4),
                EventKey = reader.GetString(5),
                OrderRef = reader.GetString(6),
                FulfillmentType = reader.GetString(7),
                Title = reader.GetString(8),
                Message = reader.GetString(9),
                CustomerName = reader.GetString(10),
                CustomerPhone = reader.GetString(11),
                ReceivedAtUtc = ParseUtc(reader.GetString(12)),
                ReadAtUtc = reader.IsDBNull(13) ? null : ParseUtc(reader.GetString(13)),
                CreatedAtUtc = ParseUtc(reader.GetString(14))
            });
        }

        return notifications;
    }

    public int GetUnreadCount()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM pos_notifications WHERE read_at_utc IS NULL;";
        // COUNT(*) comes back as a 64-bit integer, which is converted using the invariant culture.
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public void MarkAllRead(DateTime readAtUtc)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE pos_notifications SET read_at_utc = $read_at_utc WHERE read_at_utc IS NULL;";
        // Only rows that are still unread get stamped, so a row's first read time is kept across
        // later calls.
        command.Parameters.AddWithValue("$read_at_utc", readAtUtc.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// An order never seen before is notified as new. An order seen before is notified as updated
    /// only when its SourceVersion differs from the one first seen and that update key was not
    /// stored yet.
    /// </summary>
    public PosNotificationObservationResult ObserveCallCenterOrder(BranchCallCenterOrderSnapshot order)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var lookup = connection.CreateCommand();
        lookup.CommandText = "SELECT source_version FROM pos_notifications WHERE event_key = $event_key LIMIT 1;";
        lookup.Parameters.AddWithValue("$event_key", order.NewEventKey);
        // Looks up the row stored under the order's new-event key. A null result means no such row
        // exists, so the order is treated as never seen.
        var firstSeenVersion = lookup.ExecuteScalar() as string;

        var isNew = firstSeenVersion is null;
        var type = isNew ? NewOrderType : UpdatedOrderType;
        var eventKey = isNew ? order.NewEventKey : order.UpdateEventKey;

        var inserted = false;
        // For example, an order first seen at version A: a later snapshot at A inserts nothing,
        // while one at B attempts an insert under its update key.
        if (isNew || firstSeenVersion != order.SourceVersion)
        {
            var now = DateTime.UtcNow.ToString("O");
            using var insert = connection.CreateCommand();
            // INSERT OR IGNORE lets the unique event_key reject a repeat without raising an
            // exception, so the same update key seen twice inserts nothing.
            insert.CommandText = """
INSERT OR IGNORE INTO pos_notifications
(type, source_order_id, call_center_order_id, source_version, event_key, order_ref, fulfillment_type,
 title, message, customer_name, customer_phone, received_at_utc, read_at_utc, created_at_utc)
VALUES
($type, $source_order_id, $call_center_order_id, $source_version, $event_key, $order_ref, $fulfillment_type,
 $title, $message, $customer_name, $customer_phone, $received_at_utc, NULL, $created_at_utc);
""";
            insert.Parameters.AddWithValue("$type", type);
            insert.Parameters.AddWithValue("$source_order_id", order.EventIdentity);
            insert.Parameters.AddWithValue("$call_center_order_id", order.Id ?? string.Empty);
            insert.Parameters.AddWithValue("$source_version", order.SourceVersion);
            insert.Parameters.AddWithValue("$event_key", eventKey);
            insert.Parameters.AddWithValue("$order_ref", order.Name ?? string.Empty);
            insert.Parameters.AddWithValue("$fulfillment_type", order.FulfillmentMode ?? string.Empty);
            insert.Parameters.AddWithValue("$title", isNew ? "New call-center order" : "Call-center order updated");
            insert.Parameters.AddWithValue("$message", isNew ? $"Order {order.Name} was received." : $"Order {order.Name} was changed.");
            insert.Parameters.AddWithValue("$customer_name", order.CustomerName ?? string.Empty);
            insert.Parameters.AddWithValue("$customer_phone", order.CustomerPhone ?? string.Empty);
            insert.Parameters.AddWithValue("$received_at_utc", now);
            insert.Parameters.AddWithValue("$created_at_utc", now);
            // ExecuteNonQuery reports zero affected rows when the insert was ignored, so inserted
            // is true only for a fresh row.
            inserted = insert.ExecuteNonQuery() > 0;
        }

        // The unread count is read after the insert, through a second connection that
        // GetUnreadCount opens. When no insert was attempted, type and key still describe the case
        // that was chosen.
        return new PosNotificationObservationResult(inserted, type, GetUnreadCount(), eventKey);
    }

    private void EnsureDatabase()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        // event_key is UNIQUE, and that constraint is what lets the insert in
        // ObserveCallCenterOrder skip duplicates. Times are stored as TEXT holding ISO 8601
        // strings.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS pos_notifications
(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    type TEXT NOT NULL,
    source_order_id TEXT NOT NULL,
    call_center_order_id TEXT NOT NULL,
    source_version TEXT NOT NULL,
    event_key TEXT NOT NULL UNIQUE,
    order_ref TEXT NOT NULL,
    fulfillment_type TEXT NOT NULL,
    title TEXT NOT NULL,
    message TEXT NOT NULL,
    customer_name TEXT NOT NULL,
    customer_phone TEXT NOT NULL,
    received_at_utc TEXT NOT NULL,
    read_at_utc TEXT NULL,
    created_at_utc TEXT NOT NULL
);
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// RoundtripKind keeps the kind encoded in the string, so values written from UtcNow with "O"
    /// come back as UTC. A null provider means the current culture is used.
    /// </summary>
    private static DateTime ParseUtc(string value)
        => DateTime.Parse(value, null, DateTimeStyles.RoundtripKind);
}
