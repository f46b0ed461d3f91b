/*
 * Keeps the terminal's local data in a SQLite file, opening a new connection for each call and
 * closing it when the call ends. Session and bootstrap go through SaveStateAsync and
 * LoadStateAsync as whole JSON documents, and the branch and catalog reads reparse the stored
 * bootstrap each time. Orders move through a queue: CreateLocalOrderAsync queues one,
 * GetDueSyncOrdersAsync lists those whose retry time has come, TryMarkOrderSyncInProgressAsync
 * claims one, and MarkOrderAsSyncedAsync or MarkOrderSyncFailedAsync records the outcome.
 * InitializeAsync must run first, since the other methods expect its tables.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Core.Entities;

namespace BelreVia.Infrastructure.Persistence;

/// <summary>
/// The device's SQLite store. The session and the bootstrap payload are kept as JSON rows of
/// local_state; each local order is kept as JSON with its lines and payment lines, next to the
/// sync columns the queue queries. An order counts as unsynced (pending and unsafe alike) until it
/// has a remote order id.
/// </summary>
public class SqliteLocalDatabase : ILocalDatabase
{
    /// <summary>
    /// Written by TryMarkOrderSyncInProgressAsync; a row already in this state is not claimed
    /// again.
    /// </summary>
    private const string SyncInProgress = "SyncInProgress";
    /// <summary>
    /// Set by MarkOrderSyncFailedAsync, which puts the next attempt at the last attempt plus
    /// RetryBaseTicks times 2^(attempts - 1), with attempts capped at 6. A third attempt at time T
    /// waits until T + 120 s, and the sixth and later attempts wait until T + 960 s. The formula
    /// relies on a prior claim having set the attempt count and time.
    /// </summary>
    private const string SyncFailed = "SyncFailed";

    /// <summary>
    /// A failed order waits 30 seconds after its attempt, doubling with each attempt up to 32 times
    /// that.
    /// </summary>
    private static readonly long RetryBaseTicks = TimeSpan.FromSeconds(30).Ticks;

    /// <summary>
    /// Each call opens its own connection from this string, so no connection is shared between
    /// calls.
    /// </summary>
    private readonly string _connectionString;

    public SqliteLocalDatabase(string databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
    }

    /// <summary>
    /// Can run on every start: tables are created only if absent and the seed row is inserted only
    /// if missing, so an existing sequence keeps its next number. The CHECK limits order_sequence
    /// to the single row id 1.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default) =>
        ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS local_state (name TEXT PRIMARY KEY, json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS order_sequence (id INTEGER PRIMARY KEY CHECK (id = 1), prefix TEXT NOT NULL, padding INTEGER NOT NULL, next_value INTEGER NOT NULL);
            INSERT OR IGNORE INTO order_sequence (id, prefix, padding, next_value) VALUES (1, '', 0, 1);
            CREATE TABLE IF NOT EXISTS local_orders (
                id TEXT PRIMARY KEY,
                created_at_ticks INTEGER NOT NULL,
                sync_state TEXT NOT NULL,
                remote_order_id TEXT NULL,
                last_error TEXT NULL,
                sync_attempts INTEGER NOT NULL DEFAULT 0,
                last_attempt_ticks INTEGER NULL,
                next_attempt_ticks INTEGER NULL,
                order_json TEXT NOT NULL);
            """, cancellationToken);

    public Task SaveSessionAsync(UserSession session, CancellationToken cancellationToken = default) =>
        SaveStateAsync("session", session, cancellationToken);

    public Task<UserSession?> GetSessionAsync(CancellationToken cancellationToken = default) =>
        LoadStateAsync<UserSession>("session", cancellationToken);

    /// <summary>
    /// Replaces the stored payload. The order sequence takes the payload's prefix and padding, but
    /// never moves back below a number already reserved here.
    /// </summary>
    public async Task SaveBootstrapAsync(BootstrapPayload payload, CancellationToken cancellationToken = default)
    {
        // The payload is saved first, then the sequence row. A stored next_value of 12 with a
        // payload next of 10 stays 12, while a payload next of 20 moves it to 20.
        await SaveStateAsync("bootstrap", payload, cancellationToken);
        await ExecuteAsync(
            "UPDATE order_sequence SET prefix = $prefix, padding = $padding, next_value = max(next_value, $next) WHERE id = 1",
            cancellationToken,
            ("$prefix", payload.OrderSequencePrefix),
            ("$padding", payload.OrderSequencePadding),
            ("$next", payload.OrderSequenceNext));
    }

    public async Task<BranchProfile?> GetBranchProfileAsync(CancellationToken cancellationToken = default)
    {
        // Null until a bootstrap payload has been saved.
        var payload = await LoadStateAsync<BootstrapPayload>("bootstrap", cancellationToken);
        return payload is null ? null : new BranchProfile
        {
            BranchCode = payload.BranchCode,
            BranchName = payload.BranchName,
            PosConfigCode = payload.PosConfigCode,
            BusinessDate = payload.BusinessDate,
            SessionId = payload.SessionId,
            SessionName = payload.SessionName,
            ShowAvailableStockOnItems = payload.ShowAvailableStockOnItems,
            BlockSaleWhenOutOfStock = payload.BlockSaleWhenOutOfStock
        };
    }

    public async Task<(string OrderNumber, int Sequence)> ReserveNextOrderNumberAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Incrementing and returning in one statement keeps two reservations from getting the same
        // number; next_value - 1 is the value before the increment.
        command.CommandText = "UPDATE order_sequence SET next_value = next_value + 1 WHERE id = 1 RETURNING prefix, padding, next_value - 1";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        await reader.ReadAsync(cancellationToken);
        var sequence = reader.GetInt32(2);
        // Example: prefix POS-, padding 4 and next_value 7 give (POS-0007, 7) and leave 8. PadLeft
        // never truncates, so the seed row's empty prefix and padding 0 give plain 1.
        return (reader.GetString(0) + sequence.ToString().PadLeft(reader.GetInt32(1), '0'), sequence);
    }

    /// <summary>
    /// Each catalog read reparses the stored bootstrap and returns an empty list when none is saved
    /// or its list is null.
    /// </summary>
    public async Task<IReadOnlyList<Category>> GetCategoriesAsync(CancellationToken cancellationToken = default) =>
        (await LoadStateAsync<BootstrapPayload>("bootstrap", cancellationToken))?.Categories ?? Array.Empty<Category>();

    public async Task<IReadOnlyList<Product>> GetProductsAsync(CancellationToken cancellationToken = default) =>
        (await LoadStateAsync<BootstrapPayload>("bootstrap", cancellationToken))?.Products ?? Array.Empty<Product>();

    public async Task<IReadOnlyList<ComboGroup>> GetComboGroupsAsync(CancellationToken cancellationToken = default) =>
        (await LoadStateAsync<BootstrapPayload>("bootstrap", cancellationToken))?.ComboGroups ?? Array.Empty<ComboGroup>();

    public async Task<IReadOnlyList<PaymentMethod>> GetPaymentMethodsAsync(CancellationToken cancellationToken = default) =>
        (await LoadStateAsync<BootstrapPayload>("bootstrap", cancellationToken))?.PaymentMethods ?? Array.Empty<PaymentMethod>();

    /// <summary>
    /// Same count as the unsafe count: every order without a remote id, whatever its sync state.
    /// </summary>
    public Task<int> GetPendingQueueCountAsync(CancellationToken cancellationToken = default) =>
        GetUnsafeLocalOrderCountAsync(cancellationToken);

    public async Task<int> GetUnsafeLocalOrderCountAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM local_orders WHERE remote_order_id IS NULL";
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));
    }

    public async Task<UnsafeLocalOrderSummary> GetUnsafeLocalOrderSummaryAsync(CancellationToken cancellationToken = default)
    {
        var orders = await GetUnsafeLocalOrdersAsync(cancellationToken);
        // Deserializes every unsynced order and sums TotalAmount in memory; with none queued the
        // summary is (0, 0).
        return new UnsafeLocalOrderSummary(orders.Count, orders.Sum(x => x.TotalAmount));
    }

    public Task<IReadOnlyList<LocalOrder>> GetUnsafeLocalOrdersAsync(CancellationToken cancellationToken = default) =>
        QueryOrdersAsync("remote_order_id IS NULL", cancellationToken);

    /// <summary>
    /// Only unsynced orders are deleted; rows with a remote id stay.
    /// </summary>
    public Task ClearUnsafeLocalOrdersAsync(CancellationToken cancellationToken = default) =>
        ExecuteAsync("DELETE FROM local_orders WHERE remote_order_id IS NULL", cancellationToken);

    /// <summary>
    /// Queuing an order id again (the same draft after a payment or an update) replaces the stored
    /// order and puts it back in the queue as never attempted.
    /// </summary>
    public async Task<LocalOrder> CreateLocalOrderAsync(LocalOrder order, CancellationToken cancellationToken = default)
    {
        // On conflict, created_at_ticks keeps its first value, so a requeued order holds its place
        // in the queue. Every sync column is reset, so even a synced order becomes unsynced again.
        await ExecuteAsync(
            """
            INSERT INTO local_orders (id, created_at_ticks, sync_state, order_json) VALUES ($id, $created, $state, $json)
            ON CONFLICT(id) DO UPDATE SET sync_state = excluded.sync_state, order_json = excluded.order_json,
                remote_order_id = NULL, last_error = NULL, sync_attempts = 0, last_attempt_ticks = NULL, next_attempt_ticks = NULL
            """,
            cancellationToken,
            ("$id", order.Id.ToString()),
            ("$created", order.CreatedAtUtc.Ticks),
            ("$state", order.SyncState),
            ("$json", JsonSerializer.Serialize(order)));
        return order;
    }

    public Task<IReadOnlyList<LocalOrder>> GetPendingOrdersAsync(CancellationToken cancellationToken = default) =>
        GetUnsafeLocalOrdersAsync(cancellationToken);

    /// <summary>
    /// Not filtered by state, so an order already in progress can be listed; the claim in
    /// TryMarkOrderSyncInProgressAsync keeps it from being sent twice. next_attempt_ticks is set
    /// only by a failure, so a newly queued order is due at once.
    /// </summary>
    public Task<IReadOnlyList<LocalOrder>> GetDueSyncOrdersAsync(DateTime utcNow, CancellationToken cancellationToken = default) =>
        QueryOrdersAsync(
            "remote_order_id IS NULL AND (next_attempt_ticks IS NULL OR next_attempt_ticks <= $now)",
            cancellationToken,
            ("$now", utcNow.Ticks));

    /// <summary>
    /// The claim is one conditional update, so of two callers only one sees the row change.
    /// </summary>
    public async Task<bool> TryMarkOrderSyncInProgressAsync(Guid localOrderId, DateTime attemptedAtUtc, CancellationToken cancellationToken = default) =>
        await ExecuteAsync(
            "UPDATE local_orders SET sync_state = $state, sync_attempts = sync_attempts + 1, last_attempt_ticks = $at " +
            "WHERE id = $id AND remote_order_id IS NULL AND sync_state <> $state",
            cancellationToken,
            ("$state", SyncInProgress),
            ("$at", attemptedAtUtc.Ticks),
            ("$id", localOrderId.ToString())) == 1;

    /// <summary>
    /// Setting remote_order_id removes the order from every unsynced query; attempt counters are
    /// left as they were.
    /// </summary>
    public Task MarkOrderAsSyncedAsync(Guid localOrderId, string remoteOrderId, string syncState, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            "UPDATE local_orders SET sync_state = $state, remote_order_id = $remote, last_error = NULL, next_attempt_ticks = NULL WHERE id = $id",
            cancellationToken,
            ("$state", syncState),
            ("$remote", remoteOrderId),
            ("$id", localOrderId.ToString()));

    /// <summary>
    /// The next attempt is counted from the claimed attempt's time, so the store never reads the
    /// clock.
    /// </summary>
    public Task MarkOrderSyncFailedAsync(Guid localOrderId, string errorMessage, CancellationToken cancellationToken = default) =>
        ExecuteAsync(
            "UPDATE local_orders SET sync_state = $state, last_error = $error, " +
            "next_attempt_ticks = last_attempt_ticks + $base * (1 << (min(sync_attempts, 6) - 1)) WHERE id = $id",
            cancellationToken,
            ("$state", SyncFailed),
            ("$error", errorMessage),
            ("$base", RetryBaseTicks),
            ("$id", localOrderId.ToString()));

    /// <summary>
    /// The where fragment is pasted into the SQL text, so callers pass fixed fragments with
    /// $-parameters. Rows come oldest first, with rowid breaking ties on equal ticks.
    /// </summary>
    private async Task<IReadOnlyList<LocalOrder>> QueryOrdersAsync(string where, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT order_json, sync_state FROM local_orders WHERE {where} ORDER BY created_at_ticks, rowid";
        AddParameters(command, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var orders = new List<LocalOrder>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var order = JsonSerializer.Deserialize<LocalOrder>(reader.GetString(0))!;
            // The column wins over the state inside order_json, which stays as it was when queued
            // because the mark methods update only the column.
            order.SyncState = reader.GetString(1);
            orders.Add(order);
        }

        return orders;
    }

    /// <summary>
    /// Upserts one named JSON document, using the same default serializer options as LoadStateAsync
    /// so values round-trip.
    /// </summary>
    private Task SaveStateAsync<T>(string name, T value, CancellationToken cancellationToken) =>
        ExecuteAsync(
            "INSERT INTO local_state (name, json) VALUES ($name, $json) ON CONFLICT(name) DO UPDATE SET json = excluded.json",
            cancellationToken,
            ("$name", name),
            ("$json", JsonSerializer.Serialize(value)));

    private async Task<T?> LoadStateAsync<T>(string name, CancellationToken cancellationToken) where T : class
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM local_state WHERE name = $name";
        command.Parameters.AddWithValue("$name", name);
        // A missing row makes the scalar null, so the result is null rather than an exception.
        return await command.ExecuteScalarAsync(cancellationToken) is string json ? JsonSerializer.Deserialize<T>(json) : null;
    }

    private async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        AddParameters(command, parameters);
        // TryMarkOrderSyncInProgressAsync compares this affected row count with 1; other callers
        // ignore it.
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static void AddParameters(SqliteCommand command, (string Name, object? Value)[] parameters)
    {
        foreach (var (name, value) in parameters)
        {
            // A null value is bound as DBNull so it reaches SQLite as NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
    }

    /// <summary>
    /// The caller owns the open connection and disposes it, as each caller here does with await
    /// using.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }
}
