/*
 * Wraps the base POS view model so that the primary order action, draft opening and cashier
 * changes pass through extra checks. Before an unpaid order moves on, its lines are grouped by
 * product and sent to a stock authorization endpoint. The answer only counts if an order
 * fingerprint taken before the call still matches the one taken after it. When the login or
 * endpoint is unavailable, a cached policy no older than five minutes can let the action continue,
 * but only if every stock-tracked product's cached quantity is above its threshold. Cashier status
 * from the server is saved to the local session and pushed into private base fields by reflection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Common;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services;
using BelreVia.Desktop.Views;

namespace BelreVia.Desktop.ViewModels;

/// <summary>
/// Desktop integration boundary that preserves the base MainPosViewModel
/// UI behavior while enforcing draft/order integrity.
/// </summary>
public sealed class OrderIntegrityMainPosViewModel : MainPosViewModel
{
    /// <summary>
    /// Policy older than this counts as missing for the offline fallback. For example, a policy
    /// loaded at 10:00 UTC allows the fallback through 10:05 inclusive, because the check uses a
    /// strict greater-than.
    /// </summary>
    private static readonly TimeSpan PolicyCacheLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Applies when the policy has no override for a product and its default is zero or negative.
    /// The product then needs more than 10 units cached to pass offline.
    /// </summary>
    private const decimal ConservativeFallbackThreshold = 10m;

    private readonly ILocalOrderDraftService _draftService;
    private readonly IStockAuthorizationApiClient? _stockAuthorizationApiClient;
    private readonly IAuthApiClient? _authApiClient;
    private readonly IBootstrapApiClient? _bootstrapApiClient;
    private readonly ILocalDatabase? _localDatabase;
    /// <summary>
    /// These hold the base class's original commands. The wrappers delegate execution to them and
    /// combine their CanExecute with the local guard flag.
    /// </summary>
    private readonly ICommand _basePrimaryOrderActionCommand;
    private readonly ICommand _baseOpenDraftCommand;

    // Last-known authoritative live-stock policy for safe offline threshold checks.
    private StockAuthorizationPolicyResponse? _cachedPolicy;
    /// <summary>
    /// MinValue makes the cache count as expired until a policy has actually been fetched.
    /// </summary>
    private DateTime _cachedPolicyAtUtc = DateTime.MinValue;
    /// <summary>
    /// Draft id believed to be on screen. ResolveCurrentDraftExternalId checks it against
    /// CurrentOrderNumber before using it, and overwrites it on every call.
    /// </summary>
    private string _currentDraftExternalId = string.Empty;

    /// <summary>
    /// Guards against re-entry while the stock check is awaited. It also disables the open-draft
    /// wrapper, so no draft can be switched mid-check.
    /// </summary>
    private bool _integrityActionRunning;
    /// <summary>
    /// A separate flag, so a cashier change in progress does not disable the order commands.
    /// </summary>
    private bool _cashierActionRunning;

    /// <summary>
    /// Parameterless constructor; drafts go to the SQLite draft service.
    /// </summary>
    public OrderIntegrityMainPosViewModel()
        : this(new SqliteLocalOrderDraftService())
    {
    }

    /// <summary>
    /// The same draft service instance goes to the base class and to this class, so both read the
    /// same stored drafts.
    /// </summary>
    private OrderIntegrityMainPosViewModel(ILocalOrderDraftService draftService)
        : base(draftService)
    {
        _draftService = draftService;
        // The base. qualifier reaches the base properties hidden by the new ones below. The
        // wrapped commands call these instances.
        _basePrimaryOrderActionCommand = base.PrimaryOrderActionCommand;
        _baseOpenDraftCommand = base.OpenDraftCommand;
        // Seeds the draft id from the latest active draft, so a check right after startup can bind
        // to the restored order. It is empty when there is none.
        _currentDraftExternalId = draftService.GetLatestActiveDraft()?.DraftId ?? string.Empty;

        // Each service is optional. A missing one leaves its field null, and each method then
        // returns early, blocks, or reports the service as unavailable.
        if (App.Services is not null)
        {
            _stockAuthorizationApiClient = App.Services.GetService(typeof(IStockAuthorizationApiClient)) as IStockAuthorizationApiClient;
            _authApiClient = App.Services.GetService(typeof(IAuthApiClient)) as IAuthApiClient;
            _bootstrapApiClient = App.Services.GetService(typeof(IBootstrapApiClient)) as IBootstrapApiClient;
            _localDatabase = App.Services.GetService(typeof(ILocalDatabase)) as ILocalDatabase;
        }

        // The returned task is discarded. ExecutePrimaryOrderActionWithIntegrityAsync catches its
        // own exceptions, so none escapes this fire-and-forget call.
        PrimaryOrderActionCommand = new RelayCommand(
            parameter => _ = ExecutePrimaryOrderActionWithIntegrityAsync(parameter),
            parameter => !_integrityActionRunning && _basePrimaryOrderActionCommand.CanExecute(parameter));

        OpenDraftCommand = new RelayCommand(
            ExecuteOpenDraftWithAuthoritativeContext,
            parameter => !_integrityActionRunning && _baseOpenDraftCommand.CanExecute(parameter));

        ChangeCashierCommand = new RelayCommand(
            _ => _ = ChangeEmployeeCashierAsync(),
            _ => !_cashierActionRunning);
    }

    /// <summary>
    /// Hides the base command. Callers using this type get the integrity wrapper, while the
    /// original stays in _basePrimaryOrderActionCommand.
    /// </summary>
    public new ICommand PrimaryOrderActionCommand { get; }
    public new ICommand OpenDraftCommand { get; }
    public ICommand ChangeCashierCommand { get; }

    /// <summary>
    /// Warms the last-known live-stock threshold policy from the local session.
    /// Intentionally tolerant: boot must continue even if the policy endpoint is down.
    /// </summary>
    public async Task InitializeOrderIntegrityAsync()
    {
        // Without the local database there is no session token, so neither the policy nor the
        // cashier status can be loaded.
        if (_localDatabase is null)
            return;

        var session = await _localDatabase.GetSessionAsync();

        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
            return;

        // A failed policy fetch is only logged. The cache stays empty, which keeps the offline
        // fallback closed, and the cashier refresh below still runs.
        if (_stockAuthorizationApiClient is not null)
        {
            try
            {
                _cachedPolicy = await _stockAuthorizationApiClient
                    .GetPolicyAsync(session.AccessToken);

                // This timestamp starts the five-minute window checked by
                // CanProceedOfflineFromCachedStock.
                _cachedPolicyAtUtc = DateTime.UtcNow;

                System.Diagnostics.Debug.WriteLine(
                    $"BelreVia: live-stock policy loaded enabled={_cachedPolicy.Enabled} " +
                    $"defaultThreshold={_cachedPolicy.DefaultThreshold:0.####} " +
                    $"ttlSeconds={_cachedPolicy.ReservationTtlSeconds} " +
                    $"overrides={_cachedPolicy.ProductThresholds?.Count ?? 0}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(
                    $"BelreVia: startup live-stock policy refresh failed: {ex}");
            }
        }

        // Refresh the server-issued POS session/cashier context at app start. This keeps the
        // staff actions endpoint aligned even after an app restart, instead of trusting a stale
        // local session snapshot forever.
        await RefreshCashierSessionStatusAsync(session);
    }

    /// <summary>
    /// Copies the server status onto the session, saves it, then pushes it into the base view. An
    /// exception at any step is logged and stops the steps after it.
    /// </summary>
    private async Task RefreshCashierSessionStatusAsync(UserSession session)
    {
        if (_authApiClient is null || _localDatabase is null)
            return;

        try
        {
            var status = await _authApiClient.GetPosSessionStatusAsync(session.AccessToken);
            ApplyCashierStatus(session, status);

            await _localDatabase.SaveSessionAsync(session);
            ApplyStatusToBaseViewModel(session, status);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"BelreVia: cashier/session refresh failed: {ex}");
        }
    }

    /// <summary>
    /// Checks services, the login session and the bootstrap settings before showing the employee
    /// dialog. Each failed check writes a reason to LocalDraftStatus and returns.
    /// </summary>
    private async Task ChangeEmployeeCashierAsync()
    {
        if (_cashierActionRunning)
            return;

        // The flag is set and the command refreshed before the first await, so a second click
        // cannot start another change.
        _cashierActionRunning = true;
        RaiseCashierCommandState();

        try
        {
            // All three are required: the database supplies the token, bootstrap supplies the
            // employee list and session id, and auth performs the login.
            if (_localDatabase is null || _authApiClient is null || _bootstrapApiClient is null)
            {
                LocalDraftStatus = "Cashier change service is unavailable.";
                return;
            }

            var session = await _localDatabase.GetSessionAsync();

            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
            {
                LocalDraftStatus = "Odoo user login is required before changing cashier.";
                return;
            }

            var bootstrap = await _bootstrapApiClient.GetBootstrapAsync(session.AccessToken);

            if (!bootstrap.EmployeeLoginEnabled)
            {
                LocalDraftStatus = "Employee cashier login is not enabled for this POS configuration.";
                return;
            }

            // The session id must be positive because it is sent with the login request.
            if (!bootstrap.HasOpenSession || bootstrap.SessionId <= 0)
            {
                LocalDraftStatus = "Start/open the POS session before selecting a cashier.";
                return;
            }

            // A null list is treated as empty. Entries with non-positive ids are dropped, and the
            // rest are sorted by name for the dialog.
            var employees = (bootstrap.AllowedEmployees ?? Array.Empty<AllowedCashierEmployee>())
                .Where(employee => employee.Id > 0)
                .OrderBy(employee => employee.Name)
                .ToList();

            if (employees.Count == 0)
            {
                LocalDraftStatus = "No allowed employee cashiers are configured for this POS.";
                return;
            }

            // After a failed login the dialog is shown again. Only a successful login or a cancel
            // leaves the loop.
            while (true)
            {
                // A new dialog is created on each pass because a WPF window cannot be shown again
                // once it has closed.
                var dialog = new EmployeeCashierLoginDialog(employees);

                var owner = System.Windows.Application.Current?.MainWindow;
                // The ReferenceEquals check avoids making the dialog its own owner.
                if (owner is not null && !ReferenceEquals(owner, dialog))
                    dialog.Owner = owner;

                // ShowDialog returns a nullable bool. False and null both count as a cancel.
                if (dialog.ShowDialog() != true || dialog.SelectedEmployee is null)
                {
                    LocalDraftStatus = "Cashier change cancelled.";
                    return;
                }

                try
                {
                    // Only a lowercase SHA-1 hex of the PIN is sent. An empty PIN yields an empty
                    // string.
                    var response = await _authApiClient.EmployeeCashierLoginAsync(
                        session.AccessToken,
                        new EmployeeCashierLoginRequest(
                            EmployeeId: dialog.SelectedEmployee.Id,
                            PinHash: ComputeSha1Hex(dialog.Pin),
                            SessionId: bootstrap.SessionId));

                    // Same order as in RefreshCashierSessionStatusAsync: update the session
                    // object, persist it, then refresh the view.
                    ApplyCashierStatus(session, response.Status);
                    await _localDatabase.SaveSessionAsync(session);
                    ApplyStatusToBaseViewModel(session, response.Status);

                    LocalDraftStatus = response.Message;

                    System.Diagnostics.Debug.WriteLine(
                        $"BelreVia: cashier changed employee={response.Status.CashierEmployeeId} " +
                        $"name={response.Status.CashierName} shift={response.Status.CashierShiftId}");

                    return;
                }
                catch (Exception ex)
                {
                    // Login failures are reported here and the loop continues. Failures in the
                    // bootstrap or database calls reach the outer catch and end the method.
                    LocalDraftStatus = ex.Message;

                    System.Windows.MessageBox.Show(
                        owner,
                        ex.Message,
                        "Cashier Login Failed",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "Cashier change failed: " + ex.Message;
            System.Diagnostics.Debug.WriteLine($"BelreVia: cashier change failed: {ex}");
        }
        finally
        {
            // Runs on early returns as well, so the command is always re-enabled.
            _cashierActionRunning = false;
            RaiseCashierCommandState();
        }
    }

    /// <summary>
    /// For a non-empty value this returns 40 lowercase hex characters, since SHA-1 gives 20 bytes
    /// and ToHexString produces uppercase.
    /// </summary>
    private static string ComputeSha1Hex(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        var hash = System.Security.Cryptography.SHA1.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Session and shift fields are always overwritten, and the closed time is cleared. Cashier
    /// identity fields change only when the server sends a non-blank or positive value, so earlier
    /// ids survive otherwise. The name falls back to CurrentCashierName, then to empty.
    /// </summary>
    private static void ApplyCashierStatus(UserSession session, PosSessionStatusResponse status)
    {
        session.SessionId = status.SessionId;
        session.SessionName = status.SessionName;
        session.SessionOpenedAt = status.SessionOpenedAt;
        session.CashierShiftId = status.CashierShiftId;
        session.CashierShiftOpenedAt = status.CashierShiftOpenedAt;
        session.CashierShiftClosedAt = null;
        session.CashierShiftState = status.CashierShiftState ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(status.CashierIdentityType))
            session.CashierIdentityType = status.CashierIdentityType;

        if (status.CashierUserId > 0)
            session.CashierUserId = status.CashierUserId;

        if (status.CashierEmployeeId > 0)
            session.CashierEmployeeId = status.CashierEmployeeId;

        if (!string.IsNullOrWhiteSpace(status.CashierUsername))
            session.CashierUsername = status.CashierUsername;

        session.CashierName = !string.IsNullOrWhiteSpace(status.CashierName)
            ? status.CashierName
            : (status.CurrentCashierName ?? string.Empty);
    }

    /// <summary>
    /// Field names must match the base class's private fields exactly. A name that does not match
    /// is skipped silently, because GetField returns null.
    /// </summary>
    private void ApplyStatusToBaseViewModel(UserSession session, PosSessionStatusResponse status)
    {
        // These fields are private in the base view model. Keep them synchronized with server truth.
        SetBaseField("_hasOpenPosSession", status.HasOpenSession);
        SetBaseField("_cashierShiftState", status.CashierShiftState ?? string.Empty);
        // For example, SessionName "Main" with SessionId 42 becomes "Main (42)". An id of zero or
        // less shows "No open session".
        SetBaseField(
            "_sessionName",
            status.SessionId > 0
                ? $"{status.SessionName} ({status.SessionId})"
                : "No open session");
        SetBaseField("_businessDate", status.BusinessDate ?? string.Empty);
        // Shows the cashier's name when one is set, otherwise the login username.
        SetBaseField(
            "_currentUsername",
            string.IsNullOrWhiteSpace(session.CashierName)
                ? session.Username
                : session.CashierName);

        // Reuse the base notification method without changing its UI paths.
        typeof(MainPosViewModel)
            .GetMethod("OnSessionStateChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.Invoke(this, null);

        // CurrentUsername is notified separately because its backing field was set directly and
        // raised no notification of its own.
        typeof(MainPosViewModel)
            .GetMethod("OnPropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.Invoke(this, new object?[] { nameof(CurrentUsername) });
    }

    /// <summary>
    /// SetValue throws when the value's type does not fit the field. Both callers run this inside
    /// try blocks that catch it.
    /// </summary>
    private void SetBaseField(string name, object value)
    {
        var field = typeof(MainPosViewModel).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        field?.SetValue(this, value);
    }

    /// <summary>
    /// Drafts that are not list items, or whose id no longer resolves, go straight to the base
    /// command without tracking.
    /// </summary>
    private void ExecuteOpenDraftWithAuthoritativeContext(object? parameter)
    {
        // For row drafts, look up the requested draft before opening it and bind its
        // draft id once the base command has shown it.
        if (parameter is not LocalOrderDraftListItem listItem)
        {
            _baseOpenDraftCommand.Execute(parameter);
            return;
        }

        var requestedDraft = _draftService.GetDraft(listItem.DraftId);
        if (requestedDraft is null)
        {
            _baseOpenDraftCommand.Execute(parameter);
            return;
        }

        // The state is Active while the base command runs. It is kept only if the base command
        // switched to the requested order number; otherwise the saved state is restored.
        var restoreState = OrderState;
        OrderState = "Active";
        _baseOpenDraftCommand.Execute(parameter);

        // Success is detected by a case-insensitive match of the order number, not by draft id.
        if (string.Equals(CurrentOrderNumber, requestedDraft.OrderNumber, StringComparison.OrdinalIgnoreCase))
        {
            _currentDraftExternalId = requestedDraft.DraftId;
        }
        else
        {
            // If the requested draft could not be opened, restore the previous order state.
            OrderState = restoreState;
        }
    }

    private async Task ExecutePrimaryOrderActionWithIntegrityAsync(object? parameter)
    {
        // The guard is checked and set before any await, so double clicks run the action once.
        if (_integrityActionRunning) return;
        _integrityActionRunning = true;
        RaiseIntegrityCommandState();
        try
        {
            // New dine-in orders are stopped until a table is chosen; the stock check happens only
            // after that.
            const string dineInCode = "DINE_IN";

            // POS protocol: a NEW dine-in tab must not move until a table is selected.
            if (string.Equals(SelectedOrderType?.Code, dineInCode, StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(TableId)
                && string.Equals(OrderState, "Active", StringComparison.OrdinalIgnoreCase))
            {
                LocalDraftStatus = "Select the table first; live stock will be confirmed before the order is sent.";
                // The table picker opens and the action ends. The user must trigger the action
                // again after choosing a table.
                OpenTablesCommand.Execute(null);
                return;
            }
            // The base action runs only when the gate returns true. A false result has already
            // written its reason to LocalDraftStatus.
            if (!await EnsureLiveStockAuthorizationBeforeUnpaidActionAsync()) return;
            _basePrimaryOrderActionCommand.Execute(parameter);
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "Live stock confirmation failed: " + CleanAuthorizationMessage(ex);
            System.Diagnostics.Debug.WriteLine($"BelreVia: desktop live-stock gate failed order={CurrentOrderNumber}: {ex}");
        }
        finally
        {
            _integrityActionRunning = false;
            RaiseIntegrityCommandState();
        }
    }

    /// <summary>
    /// Checks applicability, resolves the draft id and session, then sends grouped quantities. Only
    /// an approved answer for an unchanged order passes. Connection failures go to the offline
    /// fallback; rejections never do.
    /// </summary>
    private async Task<bool> EnsureLiveStockAuthorizationBeforeUnpaidActionAsync()
    {
        // Orders the gate does not cover pass through without a server call.
        if (!ShouldAuthorizeCurrentAction()) return true;

        var externalOrderId = ResolveCurrentDraftExternalId();
        if (string.IsNullOrWhiteSpace(externalOrderId))
        {
            LocalDraftStatus = "Live stock confirmation could not identify the current order. Nothing was committed or printed.";
            return false;
        }

        var session = _localDatabase is null ? null : await _localDatabase.GetSessionAsync();
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
            return HandleAuthorizationUnavailable("Live stock confirmation requires an active login session.");
        if (_stockAuthorizationApiClient is null)
            return HandleAuthorizationUnavailable("Live stock confirmation service is unavailable.");

        // For example, lines A×2, a×1 and B×0 become one request line ("A", 3). B is dropped, and
        // the group key comes from the first line in the group.
        var requestLines = OrderLines
            .Where(line => line.Quantity > 0 && !string.IsNullOrWhiteSpace(line.ProductId))
            .GroupBy(line => line.ProductId, StringComparer.OrdinalIgnoreCase)
            .Select(group => new StockAuthorizationLineRequest(group.Key, group.Sum(line => (decimal)line.Quantity)))
            .ToList();
        // With no positive, product-bearing lines there is nothing to reserve, so the action
        // proceeds.
        if (requestLines.Count == 0) return true;
        // Taken before the await and compared after it, so edits made while waiting discard the
        // approval.
        var authorizationFingerprint = BuildCurrentOrderFingerprint(externalOrderId);

        LocalDraftStatus = "Checking live stock with Odoo...";
        StockAuthorizationResponse response;
        try
        {
            // Only a thrown exception counts as the endpoint being unavailable.
            response = await _stockAuthorizationApiClient.AuthorizeAsync(
                new StockAuthorizationRequest(externalOrderId, requestLines),
                session.AccessToken);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"BelreVia: live-stock endpoint unavailable order={CurrentOrderNumber}/{externalOrderId}: {ex}");
            return HandleAuthorizationUnavailable("Live stock confirmation could not reach Odoo: " + CleanAuthorizationMessage(ex));
        }

        // Odoo answered, so the policy behind the offline fallback is refreshed and its five-minute
        // window starts again.
        try
        {
            // If this refresh fails, the previous policy and timestamp stay in place.
            _cachedPolicy = await _stockAuthorizationApiClient.GetPolicyAsync(session.AccessToken);
            _cachedPolicyAtUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"BelreVia: live-stock policy refresh failed: {ex}");
        }

        // Resolved again because the on-screen order may have changed during the awaits.
        var currentExternalOrderId = ResolveCurrentDraftExternalId();
        if (!string.Equals(authorizationFingerprint, BuildCurrentOrderFingerprint(currentExternalOrderId), StringComparison.Ordinal))
        {
            LocalDraftStatus = "Order changed during live stock confirmation. Review it and confirm again; nothing was committed or printed.";
            System.Diagnostics.Debug.WriteLine(
                "BelreVia: discarded stale live-stock approval order=" +
                CurrentOrderNumber + "/" + externalOrderId);
            return false;
        }

        // A rejection blocks the action even when cached stock would pass the offline check.
        if (!response.Approved)
        {
            LocalDraftStatus = string.IsNullOrWhiteSpace(response.Message)
                ? "Odoo rejected live stock availability. Nothing was committed, printed, or paid."
                : response.Message + " Nothing was committed, printed, or paid.";
            System.Diagnostics.Debug.WriteLine($"BelreVia: live-stock authorization rejected order={CurrentOrderNumber}/{externalOrderId} message={response.Message}");
            return false;
        }

        LocalDraftStatus = string.IsNullOrWhiteSpace(response.Message) ? "Live stock confirmed." : response.Message;
        System.Diagnostics.Debug.WriteLine(
            $"BelreVia: live-stock authorization approved order={CurrentOrderNumber}/{externalOrderId} " +
            $"token={response.ReservationToken} expires={response.ExpiresAtUtc:O}");
        return true;
    }

    /// <summary>
    /// Empty orders, paid orders, and any state other than the four listed skip authorization.
    /// </summary>
    private bool ShouldAuthorizeCurrentAction()
    {
        if (!OrderLines.Any()) return false;
        if (string.Equals(PaymentStatus, "paid", StringComparison.OrdinalIgnoreCase)) return false;
        return OrderState is "Active" or "Confirmed" or "Synced" or "SyncFailed";
    }

    private bool HandleAuthorizationUnavailable(string reason)
    {
        // End-to-end functionality is preserved during connectivity loss when cache proves the order
        // cannot affect a low-stock product. A cache miss/stale cache is still treated fail-closed.
        if (CanProceedOfflineFromCachedStock())
        {
            LocalDraftStatus = reason + " Cached stock is above the low-stock threshold; continuing offline.";
            System.Diagnostics.Debug.WriteLine($"BelreVia: live-stock gate offline fallback allowed order={CurrentOrderNumber}");
            return true;
        }

        LocalDraftStatus = reason + " Confirmation/payment is blocked until live stock can be verified.";
        System.Diagnostics.Debug.WriteLine($"BelreVia: live-stock gate fail-closed order={CurrentOrderNumber}: {reason}");
        return false;
    }

    private bool CanProceedOfflineFromCachedStock()
    {
        // A disabled policy never allows the fallback, however fresh it is.
        if (_cachedPolicy is null || !_cachedPolicy.Enabled) return false;
        if (DateTime.UtcNow - _cachedPolicyAtUtc > PolicyCacheLifetime) return false;

        // Lines whose product is missing from Products, is not stock-controlled, or has a quantity
        // of zero or less are ignored.
        var stockTrackedLines = OrderLines
            .Select(line => new
            {
                Line = line,
                Product = Products.FirstOrDefault(product => string.Equals(product.Id, line.ProductId, StringComparison.OrdinalIgnoreCase))
            })
            .Where(item => item.Product is not null && item.Product.StockControlEnabled && item.Line.Quantity > 0)
            .ToList();

        // With no tracked lines there is nothing to prove, so an order made only of untracked
        // items is blocked offline.
        if (stockTrackedLines.Count == 0) return false;

        // All tracked products must have cached stock above their threshold. Low or unknown stock blocks
        // the preserved offline path; a future authoritative response still makes the backend decisive.
        foreach (var entry in stockTrackedLines)
        {
            var threshold = ResolveThreshold(_cachedPolicy, entry.Product!.Id);
            // Compares available stock with the threshold, not with the ordered quantity. Stock
            // equal to the threshold blocks: 10 against 10 fails, while 10.5 passes.
            if (entry.Product.AvailableStockQty <= threshold)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Examples: override 3 gives 3; override -2 gives 0; no override with default 0 gives 10; no
    /// override with default 5 gives 5.
    /// </summary>
    private static decimal ResolveThreshold(StockAuthorizationPolicyResponse policy, string productExternalId)
    {
        if (policy.ProductThresholds is not null && policy.ProductThresholds.TryGetValue(productExternalId, out var threshold))
            return Math.Max(0, threshold);

        return Math.Max(0, policy.DefaultThreshold > 0 ? policy.DefaultThreshold : ConservativeFallbackThreshold);
    }
    /// <summary>
    /// Uses the tracked draft only if its order number still matches the screen; otherwise it takes
    /// the most recently updated draft with that order number.
    /// </summary>
    private string ResolveCurrentDraftExternalId()
    {
        LocalOrderDraft? draft = null;
        if (!string.IsNullOrWhiteSpace(_currentDraftExternalId))
        {
            var exactDraft = _draftService.GetDraft(_currentDraftExternalId);
            if (exactDraft is not null && string.Equals(exactDraft.OrderNumber, CurrentOrderNumber, StringComparison.OrdinalIgnoreCase))
                draft = exactDraft;
        }

        draft ??= _draftService.GetAllDrafts()
            .Where(d => string.Equals(d.OrderNumber, CurrentOrderNumber, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.UpdatedAtUtc)
            .FirstOrDefault();

        // Overwritten on every call, and cleared when nothing matches, so a stale id is not reused
        // later.
        _currentDraftExternalId = draft?.DraftId ?? string.Empty;

        if (draft is null || string.IsNullOrWhiteSpace(draft.DraftId))
            return string.Empty;

        // Normalize GUID-style draft ids; other ids are only trimmed.
        return Guid.TryParse(draft.DraftId, out var guid)
            ? guid.ToString("D")
            : draft.DraftId.Trim();
    }
    /// <summary>
    /// For example, id "x", order "A12", DINE_IN, no source or provider, table "T4", and lines P1×2
    /// and P2×1.5 give "x#A12#DINE_IN###T4#P1:2|P2:1.5". Invariant culture fixes the decimal point.
    /// </summary>
    private string BuildCurrentOrderFingerprint(string externalOrderId)
    {
        var quantityFingerprint = string.Join(
            "|",
            OrderLines
                .GroupBy(line => line.ProductId, StringComparer.OrdinalIgnoreCase)
                .Select(group => new
                {
                    ProductId = group.Key,
                    Quantity = group.Sum(line => (decimal)line.Quantity)
                })
                .OrderBy(item => item.ProductId, StringComparer.OrdinalIgnoreCase)
                .Select(item => item.ProductId + ":" + item.Quantity.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)));

        return string.Join(
            "#",
            externalOrderId ?? string.Empty,
            CurrentOrderNumber ?? string.Empty,
            SelectedOrderType?.Code ?? string.Empty,
            SelectedSourceMode?.Code ?? string.Empty,
            SelectedDeliveryProvider?.Code ?? string.Empty,
            TableId ?? string.Empty,
            quantityFingerprint);
    }
    private static string CleanAuthorizationMessage(Exception ex)
    {
        // A missing or blank exception message is replaced with a generic text.
        var message = ex.Message?.Trim();
        return string.IsNullOrWhiteSpace(message)
            ? "Odoo could not confirm stock availability."
            : message;
    }

    /// <summary>
    /// Both wrapped commands read _integrityActionRunning, so both must re-query CanExecute when it
    /// changes.
    /// </summary>
    private void RaiseIntegrityCommandState()
    {
        (PrimaryOrderActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenDraftCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void RaiseCashierCommandState()
    {
        (ChangeCashierCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
