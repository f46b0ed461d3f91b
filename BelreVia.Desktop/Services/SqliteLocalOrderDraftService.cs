/*
 * Keeps order drafts for the desktop app in a local SQLite file, one row per draft keyed by
 * draft_id. The constructor fixes the file path and calls EnsureDatabase, which creates the table,
 * adds any missing columns and fills NULLs before any other method runs. SaveDraft upserts a whole
 * draft and flattens its three line lists to JSON text; the readers select the shared column list
 * and rebuild drafts through ReadDraft, which maps columns by position and supplies defaults for
 * NULLs. Every public method opens and disposes its own connection, so no connection or
 * transaction is shared between calls. The business-day methods choose which drafts to report or
 * delete by state, payment status and whether the line list is empty.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BelreVia.Desktop.Models;
using BelreVia.Core.Entities;

namespace BelreVia.Desktop.Services;

public class SqliteLocalOrderDraftService : ILocalOrderDraftService
{
    /// <summary>
    /// Full path of the database file; it is used only to build the connection string.
    /// </summary>
    private readonly string _databasePath;
    /// <summary>
    /// Each method builds a fresh SqliteConnection from this string, so the service holds no open
    /// connection between calls.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Column list shared by GetDraft, GetAllDrafts and GetLatestActiveDraft. ReadDraft reads by
    /// position, so the order here fixes the ordinals 0 to 58: draft_id is 0, payment_method_code
    /// 39, amount_received 41, created_at_utc 54 and lines_json 56. Adding, removing or moving a
    /// column here means shifting every ordinal in ReadDraft to match.
    /// </summary>
    private const string SelectDraftColumns = """
draft_id,
order_number,
sequence_number,
order_type_code,
order_type_name,
source_mode_code,
source_mode_name,
delivery_provider_code,
delivery_provider_name,
external_delivery_task_id,
external_delivery_status,
delivery_instructions,
customer_name,
customer_phone,
customer_address,
partner_external_id,
table_id,
last_notified_table_id,
last_notified_table_number,
pending_table_change_from_id,
pending_table_change_from_number,
table_number,
floor_id,
floor_name,
captain_id,
captain_name,
customer_note,
order_context_hint,
order_note,
sync_reason,
subtotal,
discount,
tax_rate_percent,
taxes,
delivery_fee,
dine_in_service_fee,
total,
payment_state,
payment_status,
payment_method_code,
amount_paid,
amount_received,
change_amount,
requires_manager_approval,
manager_approval_status,
manager_id,
manager_name,
approval_token,
approved_by,
approved_at_utc,
approval_reason,
state,
void_reason,
preparation_void_notified_at_utc,
created_at_utc,
updated_at_utc,
lines_json,
preparation_printed_lines_json,
payment_lines_json
""";

    /// <summary>
    /// Builds the per-user file path and prepares the schema, so any method can run right after
    /// construction.
    /// </summary>
    public SqliteLocalOrderDraftService()
    {
        string appDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelreVia");

        // CreateDirectory does nothing when the folder already exists. It has to run before the
        // first connection opens, because SQLite can create a missing file but not a missing
        // folder.
        Directory.CreateDirectory(appDataDirectory);

        _databasePath = Path.Combine(appDataDirectory, "belrevia_ui_drafts.db");
        _connectionString = $"Data Source={_databasePath}";

        // Runs schema creation and column upgrades once per instance, before any read or write
        // uses the table.
        EnsureDatabase();
    }

    /// <summary>
    /// Inserts the draft or, when its draft_id already exists, overwrites every stored column
    /// except created_at_utc. The object passed in is changed and then returned, so the caller's
    /// instance carries the new UpdatedAtUtc.
    /// </summary>
    public LocalOrderDraft SaveDraft(LocalOrderDraft draft)
    {
        // The timestamp is set on the object before it is written, so the row and the returned
        // instance hold the same value. GetAllDrafts and GetLatestActiveDraft sort on this column.
        draft.UpdatedAtUtc = DateTime.UtcNow;

        // The three lists are stored as JSON text in lines_json, preparation_printed_lines_json
        // and payment_lines_json, and ReadDraft turns them back into lists. An empty list is
        // written as "[]", the literal that GetLatestActiveDraft and the business-day queries
        // compare against.
        var linesJson = JsonSerializer.Serialize(draft.Lines);
        var preparationPrintedLinesJson = JsonSerializer.Serialize(draft.PreparationPrintedLines);
        var paymentLinesJson = JsonSerializer.Serialize(draft.PaymentLines);

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        // This upsert uses draft_id as the conflict key. created_at_utc is absent from the SET
        // list, so the creation time written on the first save is kept on every later save, even
        // if the object carries a different value.
        command.CommandText = """
INSERT INTO local_order_drafts
(
    draft_id,
    order_number,
    sequence_number,
    order_type_code,
    order_type_name,

    source_mode_code,
    source_mode_name,
    delivery_provider_code,
    delivery_provider_name,
    external_delivery_task_id,
    external_delivery_status,
    delivery_instructions,
    customer_name,
    customer_phone,
    customer_address,
    partner_external_id,
    table_id,
    last_notified_table_id,
    last_notified_table_number,
    pending_table_change_from_id,
    pending_table_change_from_number,

    table_number,
    floor_id,
    floor_name,
    captain_id,
    captain_name,
    customer_note,

    order_context_hint,
    order_note,
    sync_reason,
    subtotal,
    discount,
    tax_rate_percent,
    taxes,
    delivery_fee,
    dine_in_service_fee,
    total,
    payment_state,
    payment_status,
    payment_method_code,
    amount_paid,
    amount_received,
    change_amount,
    requires_manager_approval,
    manager_approval_status,
    manager_id,
    manager_name,
    approval_token,
    approved_by,
    approved_at_utc,
    approval_reason,
    state,
    void_reason,
    preparation_void_notified_at_utc,
    created_at_utc,
    updated_at_utc,
    lines_json,
    preparation_printed_lines_json,
    payment_lines_json
)
VALUES
(
    $draft_id,
    $order_number,
    $sequence_number,
    $order_type_code,
    $order_type_name,

    $source_mode_code,
    $source_mode_name,
    $delivery_provider_code,
    $delivery_provider_name,
    $external_delivery_task_id,
    $external_delivery_status,
    $delivery_instructions,
    $customer_name,
    $customer_phone,
    $customer_address,
    $partner_external_id,
    $table_id,
    $last_notified_table_id,
    $last_notified_table_number,
    $pending_table_change_from_id,
    $pending_table_change_from_number,

    $table_number,
    $floor_id,
    $floor_name,
    $captain_id,
    $captain_name,
    $customer_note,

    $order_context_hint,
    $order_note,
    $sync_reason,
    $subtotal,
    $discount,
    $tax_rate_percent,
    $taxes,
    $delivery_fee,
    $dine_in_service_fee,
    $total,
    $payment_state,
    $payment_status,
    $payment_method_code,
    $amount_paid,
    $amount_received,
    $change_amount,
    $requires_manager_approval,
    $manager_approval_status,
    $manager_id,
    $manager_name,
    $approval_token,
    $approved_by,
    $approved_at_utc,
    $approval_reason,
    $state,
    $void_reason,
    $preparation_void_notified_at_utc,
    $created_at_utc,
    $updated_at_utc,
    $lines_json,
    $preparation_printed_lines_json,
    $payment_lines_json
)
ON CONFLICT(draft_id) DO UPDATE SET
    order_number = excluded.order_number,
    sequence_number = excluded.sequence_number,
    order_type_code = excluded.order_type_code,
    order_type_name = excluded.order_type_name,

    source_mode_code = excluded.source_mode_code,
    source_mode_name = excluded.source_mode_name,
    delivery_provider_code = excluded.delivery_provider_code,
    delivery_provider_name = excluded.delivery_provider_name,
    external_delivery_task_id = excluded.external_delivery_task_id,
    external_delivery_status = excluded.external_delivery_status,
    delivery_instructions = excluded.delivery_instructions,
    customer_name = excluded.customer_name,
    customer_phone = excluded.customer_phone,
    customer_address = excluded.customer_address,
    partner_external_id = excluded.partner_external_id,
    table_id = excluded.table_id,
    last_notified_table_id = excluded.last_notified_table_id,
    last_notified_table_number = excluded.last_notified_table_number,
    pending_table_change_from_id = excluded.pending_table_change_from_id,
    pending_table_change_from_number = excluded.pending_table_change_from_number,

    table_number = excluded.table_number,
    floor_id = excluded.floor_id,
    floor_name = excluded.floor_name,
    captain_id = excluded.captain_id,
    captain_name = excluded.captain_name,
    customer_note = excluded.customer_note,

    order_context_hint = excluded.order_context_hint,
    order_note = excluded.order_note,
    sync_reason = excluded.sync_reason,
    subtotal = excluded.subtotal,
    discount = excluded.discount,
    tax_rate_percent = excluded.tax_rate_percent,
    taxes = excluded.taxes,
    delivery_fee = excluded.delivery_fee,
    dine_in_service_fee = excluded.dine_in_service_fee,
    total = excluded.total,
    payment_state = excluded.payment_state,
    payment_status = excluded.payment_status,
    payment_method_code = excluded.payment_method_code,
    amount_paid = excluded.amount_paid,
    amount_received = excluded.amount_received,
    change_amount = excluded.change_amount,
    requires_manager_approval = excluded.requires_manager_approval,
    manager_approval_status = excluded.manager_approval_status,
    manager_id = excluded.manager_id,
    manager_name = excluded.manager_name,
    approval_token = excluded.approval_token,
    approved_by = excluded.approved_by,
    approved_at_utc = excluded.approved_at_utc,
    approval_reason = excluded.approval_reason,
    state = excluded.state,
    void_reason = excluded.void_reason,
    preparation_void_notified_at_utc = excluded.preparation_void_notified_at_utc,
    updated_at_utc = excluded.updated_at_utc,
    lines_json = excluded.lines_json,
    preparation_printed_lines_json = excluded.preparation_printed_lines_json,
    payment_lines_json = excluded.payment_lines_json;
""";

        // Parameter names must match the $names in the SQL text exactly. A name that is missing
        // leaves that placeholder without a value.
        command.Parameters.AddWithValue("$draft_id", draft.DraftId);
        command.Parameters.AddWithValue("$order_number", draft.OrderNumber);
        command.Parameters.AddWithValue("$sequence_number", draft.SequenceNumber);
        command.Parameters.AddWithValue("$order_type_code", draft.OrderTypeCode);
        command.Parameters.AddWithValue("$order_type_name", draft.OrderTypeName);

        command.Parameters.AddWithValue("$source_mode_code", draft.SourceModeCode);
        command.Parameters.AddWithValue("$source_mode_name", draft.SourceModeName);
        command.Parameters.AddWithValue("$delivery_provider_code", draft.DeliveryProviderCode);
        command.Parameters.AddWithValue("$delivery_provider_name", draft.DeliveryProviderName);
        // Nullable values are passed as DBNull.Value so the column stores SQL NULL. ReadDraft
        // turns that NULL back into a C# null through GetNullableString.
        command.Parameters.AddWithValue("$external_delivery_task_id", (object?)draft.ExternalDeliveryTaskId ?? DBNull.Value);
        command.Parameters.AddWithValue("$external_delivery_status", (object?)draft.ExternalDeliveryStatus ?? DBNull.Value);
        command.Parameters.AddWithValue("$delivery_instructions", (object?)draft.DeliveryInstructions ?? DBNull.Value);
        command.Parameters.AddWithValue("$customer_name", (object?)draft.CustomerName ?? DBNull.Value);
        command.Parameters.AddWithValue("$customer_phone", (object?)draft.CustomerPhone ?? DBNull.Value);
        command.Parameters.AddWithValue("$customer_address", (object?)draft.CustomerAddress ?? DBNull.Value);
        command.Parameters.AddWithValue("$partner_external_id", (object?)draft.PartnerExternalId ?? DBNull.Value);
        command.Parameters.AddWithValue("$table_id", (object?)draft.TableId ?? DBNull.Value);
        command.Parameters.AddWithValue("$last_notified_table_id", (object?)draft.LastNotifiedTableId ?? DBNull.Value);
        command.Parameters.AddWithValue("$last_notified_table_number", (object?)draft.LastNotifiedTableNumber ?? DBNull.Value);
        command.Parameters.AddWithValue("$pending_table_change_from_id", (object?)draft.PendingTableChangeFromId ?? DBNull.Value);
        command.Parameters.AddWithValue("$pending_table_change_from_number", (object?)draft.PendingTableChangeFromNumber ?? DBNull.Value);

        command.Parameters.AddWithValue("$table_number", (object?)draft.TableNumber ?? DBNull.Value);
        command.Parameters.AddWithValue("$floor_id", (object?)draft.FloorId ?? DBNull.Value);
        command.Parameters.AddWithValue("$floor_name", (object?)draft.FloorName ?? DBNull.Value);
        command.Parameters.AddWithValue("$captain_id", (object?)draft.CaptainId ?? DBNull.Value);
        command.Parameters.AddWithValue("$captain_name", (object?)draft.CaptainName ?? DBNull.Value);
        command.Parameters.AddWithValue("$customer_note", (object?)draft.CustomerNote ?? DBNull.Value);

        // OrderContextHint and SyncReason are bound as they are, without a DBNull fallback,
        // because their columns are NOT NULL.
        command.Parameters.AddWithValue("$order_context_hint", draft.OrderContextHint);
        command.Parameters.AddWithValue("$order_note", (object?)draft.OrderNote ?? DBNull.Value);
        command.Parameters.AddWithValue("$sync_reason", draft.SyncReason);

        // Money and rate values go into REAL columns. GetDecimalOrDefault reads them back through
        // double.
        command.Parameters.AddWithValue("$subtotal", draft.Subtotal);
        command.Parameters.AddWithValue("$discount", draft.Discount);
        command.Parameters.AddWithValue("$tax_rate_percent", draft.TaxRatePercent);
        command.Parameters.AddWithValue("$taxes", draft.Taxes);
        command.Parameters.AddWithValue("$delivery_fee", draft.DeliveryFee);
        command.Parameters.AddWithValue("$dine_in_service_fee", draft.DineInServiceFee);
        command.Parameters.AddWithValue("$total", draft.Total);
        command.Parameters.AddWithValue("$payment_state", draft.PaymentState);
        command.Parameters.AddWithValue("$payment_status", draft.PaymentStatus);
        command.Parameters.AddWithValue("$payment_method_code", draft.PaymentMethodCode);
        command.Parameters.AddWithValue("$amount_paid", draft.AmountPaid);
        command.Parameters.AddWithValue("$amount_received", draft.AmountReceived);
        command.Parameters.AddWithValue("$change_amount", draft.ChangeAmount);
        // The flag is stored as 1 or 0. GetBoolOrDefault treats any non-zero value as true.
        command.Parameters.AddWithValue("$requires_manager_approval", draft.RequiresManagerApproval ? 1 : 0);
        command.Parameters.AddWithValue("$manager_approval_status", draft.ManagerApprovalStatus);
        command.Parameters.AddWithValue("$manager_id", (object?)draft.ManagerId ?? DBNull.Value);
        command.Parameters.AddWithValue("$manager_name", (object?)draft.ManagerName ?? DBNull.Value);
        command.Parameters.AddWithValue("$approval_token", (object?)draft.ApprovalToken ?? DBNull.Value);
        command.Parameters.AddWithValue("$approved_by", (object?)draft.ApprovedBy ?? DBNull.Value);
        // Dates are stored as round-trip "O" text. GetNullableDateTime parses that text with
        // RoundtripKind, so a UTC value comes back with Kind Utc.
        command.Parameters.AddWithValue("$approved_at_utc", draft.ApprovedAtUtc.HasValue ? draft.ApprovedAtUtc.Value.ToString("O") : DBNull.Value);
        command.Parameters.AddWithValue("$approval_reason", (object?)draft.ApprovalReason ?? DBNull.Value);
        command.Parameters.AddWithValue("$state", draft.State);
        command.Parameters.AddWithValue("$void_reason", (object?)draft.VoidReason ?? DBNull.Value);
        command.Parameters.AddWithValue("$preparation_void_notified_at_utc", draft.PreparationVoidNotifiedAtUtc.HasValue ? draft.PreparationVoidNotifiedAtUtc.Value.ToString("O") : DBNull.Value);
        // created_at_utc is sent on every save, but the upsert uses it only when the row is first
        // inserted.
        command.Parameters.AddWithValue("$created_at_utc", draft.CreatedAtUtc.ToString("O"));
        command.Parameters.AddWithValue("$updated_at_utc", draft.UpdatedAtUtc.ToString("O"));
        command.Parameters.AddWithValue("$lines_json", linesJson);
        command.Parameters.AddWithValue("$preparation_printed_lines_json", preparationPrintedLinesJson);
        command.Parameters.AddWithValue("$payment_lines_json", paymentLinesJson);

        // The number of affected rows is not checked. The upsert writes exactly one row whether or
        // not it already existed.
        command.ExecuteNonQuery();

        return draft;
    }

    /// <summary>
    /// Returns the draft with this id, or null when no row matches. The id is compared exactly as
    /// stored text.
    /// </summary>
    public LocalOrderDraft? GetDraft(string draftId)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = $"""
SELECT
    {SelectDraftColumns}
FROM local_order_drafts
WHERE draft_id = $draft_id
LIMIT 1;
""";
        command.Parameters.AddWithValue("$draft_id", draftId);

        using var reader = command.ExecuteReader();

        // No row means the id is unknown. The caller gets null instead of an exception.
        if (!reader.Read())
        {
            return null;
        }

        return ReadDraft(reader);
    }

    /// <summary>
    /// Loads every stored draft, whatever its state, with the most recently updated first. Every
    /// call reads the whole table and deserializes all line JSON.
    /// </summary>
    public IReadOnlyCollection<LocalOrderDraft> GetAllDrafts()
    {
        var drafts = new List<LocalOrderDraft>();

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        // Every write stores updated_at_utc as DateTime.UtcNow in the fixed-width "O" format.
        // Sorting that text gives time order, which is why ORDER BY works on a TEXT column.
        command.CommandText = $"""
SELECT
    {SelectDraftColumns}
FROM local_order_drafts
ORDER BY updated_at_utc DESC;
""";

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            drafts.Add(ReadDraft(reader));
        }

        return drafts;
    }

    /// <summary>
    /// Changes a draft to 'Cancelled' only while its state is 'Active'. For an unknown id or any
    /// other state it updates nothing and reports nothing.
    /// </summary>
    public void CancelDraft(string draftId)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        // The AND state = 'Active' guard stops this from moving a draft out of a sync or confirmed
        // state. UpdateDraftState has no such guard.
        command.CommandText = """
UPDATE local_order_drafts
SET
    state = 'Cancelled',
    updated_at_utc = $updated_at_utc
WHERE draft_id = $draft_id
  AND state = 'Active';
""";

        command.Parameters.AddWithValue("$draft_id", draftId);
        command.Parameters.AddWithValue("$updated_at_utc", DateTime.UtcNow.ToString("O"));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Makes the table usable with the current column list, both in a new file and in an existing
    /// one. It runs on every start and can be repeated safely, because each step either checks
    /// first or uses IF NOT EXISTS.
    /// </summary>
    private void EnsureDatabase()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, which is why the
        // TryAddColumn calls below are still needed. The two indexes support filtering on state
        // and sorting on updated_at_utc.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS local_order_drafts
(
    draft_id TEXT PRIMARY KEY,
    order_number TEXT NOT NULL,
    sequence_number INTEGER NOT NULL DEFAULT 0,
    order_type_code TEXT NOT NULL,
    order_type_name TEXT NOT NULL,

    source_mode_code TEXT NOT NULL DEFAULT 'POS_EXPRESS',
    source_mode_name TEXT NOT NULL DEFAULT 'POS Express',
    delivery_provider_code TEXT NOT NULL DEFAULT 'NONE',
    delivery_provider_name TEXT NOT NULL DEFAULT 'No Integration',
    external_delivery_task_id TEXT NULL,
    external_delivery_status TEXT NULL,
    delivery_instructions TEXT NULL,
    customer_name TEXT NULL,
    customer_phone TEXT NULL,
    customer_address TEXT NULL,
    partner_external_id TEXT NULL,
    table_id TEXT NULL,
    last_notified_table_id TEXT NULL,
    last_notified_table_number TEXT NULL,
    pending_table_change_from_id TEXT NULL,
    pending_table_change_from_number TEXT NULL,

    table_number TEXT NULL,
    floor_id TEXT NULL,
    floor_name TEXT NULL,
    captain_id TEXT NULL,
    captain_name TEXT NULL,
    customer_note TEXT NULL,

    order_context_hint TEXT NOT NULL,
    order_note TEXT NULL,
    sync_reason TEXT NOT NULL DEFAULT '',

    subtotal REAL NOT NULL DEFAULT 0,
    discount REAL NOT NULL DEFAULT 0,
    tax_rate_percent REAL NOT NULL DEFAULT 14,
    taxes REAL NOT NULL DEFAULT 0,
    delivery_fee REAL NOT NULL DEFAULT 0,
    dine_in_service_fee REAL NOT NULL DEFAULT 0,
    total REAL NOT NULL DEFAULT 0,
    payment_state TEXT NOT NULL DEFAULT 'unpaid',
    payment_status TEXT NOT NULL DEFAULT 'unpaid',
    payment_method_code TEXT NOT NULL DEFAULT 'CASH',
    amount_paid REAL NOT NULL DEFAULT 0,
    amount_received REAL NOT NULL DEFAULT 0,
    change_amount REAL NOT NULL DEFAULT 0,
    requires_manager_approval INTEGER NOT NULL DEFAULT 0,
    manager_approval_status TEXT NOT NULL DEFAULT 'none',
    manager_id TEXT NULL,
    manager_name TEXT NULL,
    approval_token TEXT NULL,
    approved_by TEXT NULL,
    approved_at_utc TEXT NULL,
    approval_reason TEXT NULL,

    state TEXT NOT NULL DEFAULT 'Active',
    void_reason TEXT NULL,
    preparation_void_notified_at_utc TEXT NULL,

    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,

    lines_json TEXT NOT NULL DEFAULT '[]',
    preparation_printed_lines_json TEXT NOT NULL DEFAULT '[]',
    payment_lines_json TEXT NOT NULL DEFAULT '[]'
);

CREATE INDEX IF NOT EXISTS ix_local_order_drafts_state
    ON local_order_drafts(state);

CREATE INDEX IF NOT EXISTS ix_local_order_drafts_updated_at
    ON local_order_drafts(updated_at_utc);
""";

        command.ExecuteNonQuery();

        // Adds each column the existing table lacks. SQLite refuses to add a NOT NULL column
        // without a default, so each NOT NULL definition here carries a DEFAULT, and rows already
        // in the table take that default.
        TryAddColumn(connection, "order_note", "TEXT NULL");
        TryAddColumn(connection, "sync_reason", "TEXT NOT NULL DEFAULT ''");
        TryAddColumn(connection, "sequence_number", "INTEGER NOT NULL DEFAULT 0");
        TryAddColumn(connection, "tax_rate_percent", "REAL NOT NULL DEFAULT 14");
        TryAddColumn(connection, "delivery_fee", "REAL NOT NULL DEFAULT 0");
        TryAddColumn(connection, "dine_in_service_fee", "REAL NOT NULL DEFAULT 0");
        TryAddColumn(connection, "payment_state", "TEXT NOT NULL DEFAULT 'unpaid'");
        TryAddColumn(connection, "payment_status", "TEXT NOT NULL DEFAULT 'unpaid'");
        TryAddColumn(connection, "payment_method_code", "TEXT NOT NULL DEFAULT 'CASH'");
        TryAddColumn(connection, "amount_paid", "REAL NOT NULL DEFAULT 0");
        TryAddColumn(connection, "amount_received", "REAL NOT NULL DEFAULT 0");
        TryAddColumn(connection, "change_amount", "REAL NOT NULL DEFAULT 0");
        TryAddColumn(connection, "requires_manager_approval", "INTEGER NOT NULL DEFAULT 0");
        TryAddColumn(connection, "manager_approval_status", "TEXT NOT NULL DEFAULT 'none'");
        TryAddColumn(connection, "manager_id", "TEXT NULL");
        TryAddColumn(connection, "manager_name", "TEXT NULL");
        TryAddColumn(connection, "approval_token", "TEXT NULL");
        TryAddColumn(connection, "approved_by", "TEXT NULL");
        TryAddColumn(connection, "approved_at_utc", "TEXT NULL");
        TryAddColumn(connection, "approval_reason", "TEXT NULL");
        TryAddColumn(connection, "void_reason", "TEXT NULL");
        TryAddColumn(connection, "preparation_void_notified_at_utc", "TEXT NULL");
        TryAddColumn(connection, "payment_lines_json", "TEXT NOT NULL DEFAULT '[]'");
        TryAddColumn(connection, "preparation_printed_lines_json", "TEXT NOT NULL DEFAULT '[]'");
        TryAddColumn(connection, "source_mode_code", "TEXT NOT NULL DEFAULT 'POS_EXPRESS'");
        TryAddColumn(connection, "source_mode_name", "TEXT NOT NULL DEFAULT 'POS Express'");
        TryAddColumn(connection, "delivery_provider_code", "TEXT NOT NULL DEFAULT 'NONE'");
        TryAddColumn(connection, "delivery_provider_name", "TEXT NOT NULL DEFAULT 'No Integration'");
        TryAddColumn(connection, "external_delivery_task_id", "TEXT NULL");
        TryAddColumn(connection, "external_delivery_status", "TEXT NULL");
        TryAddColumn(connection, "delivery_instructions", "TEXT NULL");
        TryAddColumn(connection, "customer_name", "TEXT NULL");
        TryAddColumn(connection, "customer_phone", "TEXT NULL");
        TryAddColumn(connection, "customer_address", "TEXT NULL");
        TryAddColumn(connection, "partner_external_id", "TEXT NULL");
        TryAddColumn(connection, "table_id", "TEXT NULL");
        TryAddColumn(connection, "last_notified_table_id", "TEXT NULL");
        TryAddColumn(connection, "last_notified_table_number", "TEXT NULL");
        TryAddColumn(connection, "pending_table_change_from_id", "TEXT NULL");
        TryAddColumn(connection, "pending_table_change_from_number", "TEXT NULL");
        TryAddColumn(connection, "table_number", "TEXT NULL");
        TryAddColumn(connection, "floor_id", "TEXT NULL");
        TryAddColumn(connection, "floor_name", "TEXT NULL");
        TryAddColumn(connection, "captain_id", "TEXT NULL");
        TryAddColumn(connection, "captain_name", "TEXT NULL");
        TryAddColumn(connection, "customer_note", "TEXT NULL");

        // Replaces any NULL left in these columns across all rows. payment_status falls back to
        // payment_state before 'unpaid', and amount_received falls back to amount_paid before 0.
        // For example, a row with payment_status NULL and payment_state 'partial' ends up with
        // payment_status 'partial'.
        using var migrationCommand = connection.CreateCommand();
        migrationCommand.CommandText = """
UPDATE local_order_drafts
SET
    source_mode_code = COALESCE(source_mode_code, 'POS_EXPRESS'),
    source_mode_name = COALESCE(source_mode_name, 'POS Express'),
    delivery_provider_code = COALESCE(delivery_provider_code, 'NONE'),
    delivery_provider_name = COALESCE(delivery_provider_name, 'No Integration'),
    order_context_hint = COALESCE(order_context_hint, ''),
    sync_reason = COALESCE(sync_reason, ''),
    tax_rate_percent = COALESCE(tax_rate_percent, 14),
    payment_state = COALESCE(payment_state, 'unpaid'),
    payment_status = COALESCE(payment_status, payment_state, 'unpaid'),
    payment_method_code = COALESCE(payment_method_code, 'CASH'),
    amount_paid = COALESCE(amount_paid, 0),
    amount_received = COALESCE(amount_received, amount_paid, 0),
    change_amount = COALESCE(change_amount, 0),
    requires_manager_approval = COALESCE(requires_manager_approval, 0),
    manager_approval_status = COALESCE(manager_approval_status, 'none'),
    state = COALESCE(state, 'Active'),
    lines_json = COALESCE(lines_json, '[]'),
    preparation_printed_lines_json = COALESCE(preparation_printed_lines_json, '[]'),
    payment_lines_json = COALESCE(payment_lines_json, '[]');
""";

        migrationCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds a draft from the current reader row using the ordinals fixed by SelectDraftColumns.
    /// For columns that may be NULL it uses the same defaults as the schema, such as 14 for
    /// tax_rate_percent and 'Active' for state.
    /// </summary>
    private static LocalOrderDraft ReadDraft(SqliteDataReader reader)
    {
        // A NULL JSON column is read as "[]". If the stored text is the JSON literal null,
        // Deserialize returns null and the ?? below replaces it with an empty list.
        var linesJson = GetStringOrDefault(reader, 56, "[]");
        var preparationPrintedLinesJson = GetStringOrDefault(reader, 57, "[]");
        var paymentLinesJson = GetStringOrDefault(reader, 58, "[]");

        var lines = JsonSerializer.Deserialize<List<LocalOrderDraftLine>>(linesJson)
                    ?? new List<LocalOrderDraftLine>();

        var preparationPrintedLines = JsonSerializer.Deserialize<List<LocalOrderDraftLine>>(preparationPrintedLinesJson)
                                      ?? new List<LocalOrderDraftLine>();

        var paymentLines = JsonSerializer.Deserialize<List<LocalOrderPaymentLine>>(paymentLinesJson)
                           ?? new List<LocalOrderPaymentLine>();

        return new LocalOrderDraft
        {
            DraftId = GetStringOrDefault(reader, 0, string.Empty),
            OrderNumber = GetStringOrDefault(reader, 1, string.Empty),
            SequenceNumber = GetIntOrDefault(reader, 2, 0),
            OrderTypeCode = GetStringOrDefault(reader, 3, string.Empty),
            OrderTypeName = GetStringOrDefault(reader, 4, string.Empty),
            SourceModeCode = GetStringOrDefault(reader, 5, "POS_EXPRESS"),
            SourceModeName = GetStringOrDefault(reader, 6, "POS Express"),
            DeliveryProviderCode = GetStringOrDefault(reader, 7, "NONE"),
            DeliveryProviderName = GetStringOrDefault(reader, 8, "No Integration"),
            ExternalDeliveryTaskId = GetNullableString(reader, 9),
            ExternalDeliveryStatus = GetNullableString(reader, 10),
            DeliveryInstructions = GetNullableString(reader, 11),
            CustomerName = GetNullableString(reader, 12),
            CustomerPhone = GetNullableString(reader, 13),
            CustomerAddress = GetNullableString(reader, 14),
            PartnerExternalId = GetNullableString(reader, 15),
            TableId = GetNullableString(reader, 16),
            LastNotifiedTableId = GetNullableString(reader, 17),
            LastNotifiedTableNumber = GetNullableString(reader, 18),
            PendingTableChangeFromId = GetNullableString(reader, 19),
            PendingTableChangeFromNumber = GetNullableString(reader, 20),
            TableNumber = GetNullableString(reader, 21),
            FloorId = GetNullableString(reader, 22),
            FloorName = GetNullableString(reader, 23),
            CaptainId = GetNullableString(reader, 24),
            CaptainName = GetNullableString(reader, 25),
            CustomerNote = GetNullableString(reader, 26),
            OrderContextHint = GetStringOrDefault(reader, 27, string.Empty),
            OrderNote = GetNullableString(reader, 28),
            SyncReason = GetStringOrDefault(reader, 29, string.Empty),
            Subtotal = GetDecimalOrDefault(reader, 30),
            Discount = GetDecimalOrDefault(reader, 31),
            TaxRatePercent = GetDecimalOrDefault(reader, 32, 14),
            Taxes = GetDecimalOrDefault(reader, 33),
            DeliveryFee = GetDecimalOrDefault(reader, 34),
            DineInServiceFee = GetDecimalOrDefault(reader, 35),
            Total = GetDecimalOrDefault(reader, 36),
            PaymentState = GetStringOrDefault(reader, 37, "unpaid"),
            PaymentStatus = GetStringOrDefault(reader, 38, GetStringOrDefault(reader, 37, "unpaid")),
            PaymentMethodCode = GetStringOrDefault(reader, 39, "CASH"),
            AmountPaid = GetDecimalOrDefault(reader, 40),
            AmountReceived = GetDecimalOrDefault(reader, 41),
            ChangeAmount = GetDecimalOrDefault(reader, 42),
            RequiresManagerApproval = GetBoolOrDefault(reader, 43),
            ManagerApprovalStatus = GetStringOrDefault(reader, 44, "none"),
            ManagerId = GetNullableString(reader, 45),
            ManagerName = GetNullableString(reader, 46),
            ApprovalToken = GetNullableString(reader, 47),
            ApprovedBy = GetNullableString(reader, 48),
            ApprovedAtUtc = GetNullableDateTime(reader, 49),
            ApprovalReason = GetNullableString(reader, 50),
            State = GetStringOrDefault(reader, 51, "Active"),
            VoidReason = GetNullableString(reader, 52),
            PreparationVoidNotifiedAtUtc = GetNullableDateTime(reader, 53),
            CreatedAtUtc = GetDateTimeOrDefault(reader, 54),
            UpdatedAtUtc = GetDateTimeOrDefault(reader, 55),
            Lines = lines,
            PreparationPrintedLines = preparationPrintedLines,
            PaymentLines = paymentLines.Count > 0
                ? paymentLines
                : BuildLegacyPaymentLines(GetStringOrDefault(reader, 39, "CASH"), GetDecimalOrDefault(reader, 41))
        };
    }

    /// <summary>
    /// Turns the single method code and received amount into a one-element payment list. For
    /// example, code "CASH" with 120 received gives one line with name "CASH", tendered 120, amount
    /// 120 and IsCash true.
    /// </summary>
    private static List<LocalOrderPaymentLine> BuildLegacyPaymentLines(string paymentMethodCode, decimal amountReceived)
    {
        // Zero or a negative amount gives an empty list, so a draft with nothing received shows no
        // payment line.
        if (amountReceived <= 0)
        {
            return new List<LocalOrderPaymentLine>();
        }

        // A blank or whitespace-only code falls back to "CASH", and IsCash below is then true.
        var code = string.IsNullOrWhiteSpace(paymentMethodCode)
            ? "CASH"
            : paymentMethodCode;

        return new List<LocalOrderPaymentLine>
        {
            new LocalOrderPaymentLine
            {
                PaymentMethodCode = code,
                PaymentMethodName = code,
                TenderedAmount = amountReceived,
                Amount = amountReceived,
                IsCash = code.Equals("CASH", StringComparison.OrdinalIgnoreCase)
            }
        };
    }

    /// <summary>
    /// Returns the default only for SQL NULL. An empty string stored in the column is returned as
    /// it is.
    /// </summary>
    private static string GetStringOrDefault(SqliteDataReader reader, int ordinal, string defaultValue = "")
    {
        return reader.IsDBNull(ordinal) ? defaultValue : reader.GetString(ordinal);
    }

    private static string? GetNullableString(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    /// <summary>
    /// The value is read as double and then converted, so every amount passes through double
    /// precision on the way back to decimal.
    /// </summary>
    private static decimal GetDecimalOrDefault(SqliteDataReader reader, int ordinal, decimal defaultValue = 0m)
    {
        return reader.IsDBNull(ordinal) ? defaultValue : Convert.ToDecimal(reader.GetDouble(ordinal));
    }

    /// <summary>
    /// Used for sequence_number, which the schema stores as INTEGER.
    /// </summary>
    private static int GetIntOrDefault(SqliteDataReader reader, int ordinal, int defaultValue = 0)
    {
        return reader.IsDBNull(ordinal) ? defaultValue : reader.GetInt32(ordinal);
    }

    private static bool GetBoolOrDefault(SqliteDataReader reader, int ordinal, bool defaultValue = false)
    {
        return reader.IsDBNull(ordinal) ? defaultValue : reader.GetInt32(ordinal) != 0;
    }

    /// <summary>
    /// For a NULL column, the current UTC time in "O" format becomes the text to parse, so the
    /// result is now rather than DateTime.MinValue. Parsing with RoundtripKind keeps the Kind
    /// encoded in the text.
    /// </summary>
    private static DateTime GetDateTimeOrDefault(SqliteDataReader reader, int ordinal)
    {
        var value = GetStringOrDefault(reader, ordinal, DateTime.UtcNow.ToString("O"));
        return DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
    }

    /// <summary>
    /// Returns null for NULL, empty or whitespace text. Any other text must parse as a date, or
    /// DateTime.Parse throws.
    /// </summary>
    private static DateTime? GetNullableDateTime(SqliteDataReader reader, int ordinal)
    {
        var value = GetNullableString(reader, ordinal);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
    }

    /// <summary>
    /// Returns the most recently updated draft that is 'Active' and has at least one line, or null.
    /// The check for lines compares the stored JSON text with "[]", the form SaveDraft writes for
    /// an empty list.
    /// </summary>
    public LocalOrderDraft? GetLatestActiveDraft()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = $@"
SELECT
    {SelectDraftColumns}
FROM local_order_drafts
WHERE state = 'Active'
    AND lines_json IS NOT NULL
    AND lines_json <> '[]'
ORDER BY updated_at_utc DESC
LIMIT 1;
";

        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return ReadDraft(reader);
    }

    /// <summary>
    /// Sets any state on the matching row, without checking the current state, and refreshes
    /// updated_at_utc. An unknown id updates nothing and raises no error.
    /// </summary>
    public void UpdateDraftState(string draftId, string state)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"
UPDATE local_order_drafts
SET
    state = $state,
    updated_at_utc = $updated_at_utc
WHERE draft_id = $draft_id;
";

        command.Parameters.AddWithValue("$draft_id", draftId);
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$updated_at_utc", DateTime.UtcNow.ToString("O"));

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reports whether any draft has lines, a state among Active, Confirmed or the three sync
    /// states, and a payment status of unpaid, partial or paid. It loads every draft through
    /// GetAllDrafts and tests them in memory. ClearUnsafeBusinessDayDrafts deletes by the same rule
    /// in SQL, so the two must be changed together.
    /// </summary>
    public bool HasUnsafeBusinessDayDrafts()
    {
        var drafts = GetAllDrafts();

        // Lines.Count is checked after deserialization, while the SQL in
        // ClearUnsafeBusinessDayDrafts checks the text against "[]". A draft with status
        // 'refunded', for example, never counts here, whatever its state.
        return drafts.Any(draft =>
            draft.Lines.Count > 0 &&
            draft.State is "Active" or "Confirmed" or "SyncPending" or "SyncInProgress" or "SyncFailed" &&
            draft.PaymentStatus is "unpaid" or "partial" or "paid" &&
            draft.State != "Synced");
    }

    /// <summary>
    /// Deletes drafts while keeping two kinds: every draft in SyncPending, SyncInProgress or
    /// SyncFailed, and every draft that is unpaid or partial with a non-empty line list. For
    /// example, an Active paid draft with lines is deleted, and an Active unpaid draft with lines
    /// is kept.
    /// </summary>
    public void ResetBusinessDayCache()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        // Under SQL NULL rules, a row whose state is NULL never matches, so it is kept. A row with
        // lines_json NULL fails the inner check, so it is deleted unless it is in a sync state.
        command.CommandText = @"
DELETE FROM local_order_drafts
WHERE state NOT IN ('SyncPending', 'SyncInProgress', 'SyncFailed')
  AND NOT (payment_status IN ('unpaid', 'partial') AND lines_json IS NOT NULL AND lines_json <> '[]');
";

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes exactly the drafts that HasUnsafeBusinessDayDrafts reports: a listed state, a listed
    /// payment status and a line list that is not the "[]" text. Drafts in other states, such as
    /// Cancelled, stay.
    /// </summary>
    public void ClearUnsafeBusinessDayDrafts()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"
DELETE FROM local_order_drafts
WHERE state IN ('Active', 'Confirmed', 'SyncPending', 'SyncInProgress', 'SyncFailed')
  AND payment_status IN ('unpaid', 'partial', 'paid')
  AND lines_json IS NOT NULL
  AND lines_json <> '[]';
";

        command.ExecuteNonQuery();
    }
    private static void TryAddColumn(SqliteConnection connection, string columnName, string definition)
    {
        if (ColumnExists(connection, columnName))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = $"ALTER TABLE local_order_drafts ADD COLUMN {columnName} {definition};";
        command.ExecuteNonQuery();
    }

    private static bool ColumnExists(SqliteConnection connection, string columnName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(local_order_drafts);";

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
