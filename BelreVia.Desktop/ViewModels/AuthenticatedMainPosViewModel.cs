/*
 * Wraps the base POS view model so that session lifecycle, cashier changes and the primary order
 * action all go through a remote server before the base logic runs. After construction,
 * InitializeAuthenticatedAsync loads the stock policy and the session status from the server.
 * Session commands re-read that status before branching, ask for manager approval and show
 * dialogs, and ApplySessionStatus writes the result into local flags, into the stored UserSession
 * and, by reflection, into private base fields. The primary order action first clears a live stock
 * check. When the server cannot be reached, a cached policy no older than five minutes decides
 * whether selling may go on.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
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
/// Keeps the existing MainPosWindow UI and code-behind. The constructor
/// forwards the normal dependencies, then these members override selling lifecycle
/// and live-stock submit/payment entry points with the authenticated equivalents.
/// </summary>
public sealed class AuthenticatedMainPosViewModel : MainPosViewModel
{
    /// <summary>
    /// Same draft service instance the base class receives, so draft lookups here see the drafts
    /// the base commands create and open.
    /// </summary>
    private readonly ILocalOrderDraftService _draftService;
    private readonly IStockAuthorizationApiClient? _stockAuthorizationApiClient;
    private readonly IAuthApiClient? _authApiClient;
    private readonly IBootstrapApiClient? _bootstrapApiClient;
    private readonly ILocalDatabase? _localDatabase;
    /// <summary>
    /// The approval service is created directly rather than taken from App.Services, so lifecycle
    /// approvals work even when the container is not set.
    /// </summary>
    private readonly IManagerApprovalService _managerApprovalService = new OdooManagerApprovalService();
    /// <summary>
    /// Captured from the base before this class installs its own wrappers; the wrappers delegate to
    /// these for the real work and for CanExecute.
    /// </summary>
    private readonly ICommand _basePrimaryOrderActionCommand;
    private readonly ICommand _baseOpenDraftCommand;

    /// <summary>
    /// How long a loaded policy may back the offline fallback; CanProceedOfflineFromCachedStock
    /// refuses once this has passed since _cachedPolicyAtUtc.
    /// </summary>
    private static readonly TimeSpan PolicyCacheLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Used by ResolveThreshold when the policy's default threshold is zero or negative, so a
    /// missing default never lets every quantity through.
    /// </summary>
    private static readonly decimal ConservativeFallbackThreshold = 10m;

    private StockAuthorizationPolicyResponse? _cachedPolicy;
    private DateTime _cachedPolicyAtUtc = DateTime.MinValue;
    /// <summary>
    /// Draft id of the order on screen, used as the external order id for stock checks;
    /// ResolveCurrentDraftExternalId rechecks it against the current order number before trusting
    /// it.
    /// </summary>
    private string _currentDraftExternalId = string.Empty;
    /// <summary>
    /// Set while the primary order action runs; both wrapped order commands report CanExecute false
    /// so a second click cannot start a parallel stock check.
    /// </summary>
    private bool _integrityActionRunning;
    private bool _cashierActionRunning;
    /// <summary>
    /// Normalized session state from CanonicalSessionState; "closing_control" alone is enough to
    /// enable Resume Closure.
    /// </summary>
    private string _sessionState = "none";
    /// <summary>
    /// Set only around the network part of open and close; it disables every session command and
    /// also the cashier change.
    /// </summary>
    private bool _sessionActionRunning;
    private bool _hasSession;
    private bool _hasOpenSession;
    private bool _canStartNew;
    private bool _canClose;
    private bool _canResumeClosing;
    private bool _employeeLoginEnabled;

    /// <summary>
    /// Parameterless entry point that builds a SQLite draft service and hands it to the private
    /// constructor so the same instance reaches both the base and this class.
    /// </summary>
    public AuthenticatedMainPosViewModel()
        : this(new SqliteLocalOrderDraftService())
    {
    }

    private AuthenticatedMainPosViewModel(ILocalOrderDraftService draftService)
        : base(draftService)
    {
        _draftService = draftService;
        // These two reads must come before the property assignments below; afterwards the names
        // refer to the wrapping commands.
        _basePrimaryOrderActionCommand = base.PrimaryOrderActionCommand;
        _baseOpenDraftCommand = base.OpenDraftCommand;
        // Starts from the newest active draft; the value is replaced whenever a draft is opened or
        // the current id is resolved again.
        _currentDraftExternalId = draftService.GetLatestActiveDraft()?.DraftId ?? string.Empty;

        // Every client is optional; each method checks for null and reports the service as
        // unavailable instead of throwing.
        if (App.Services is not null)
        {
            _stockAuthorizationApiClient = App.Services.GetService<IStockAuthorizationApiClient>();
            _authApiClient = App.Services.GetService<IAuthApiClient>();
            _bootstrapApiClient = App.Services.GetService<IBootstrapApiClient>();
            _localDatabase = App.Services.GetService<ILocalDatabase>();
        }

        // The task is discarded on purpose; the async method catches its own errors and reports
        // them through LocalDraftStatus.
        PrimaryOrderActionCommand = new RelayCommand(
            parameter => _ = ExecutePrimaryOrderActionWithIntegrityAsync(parameter),
            parameter => !_integrityActionRunning && _basePrimaryOrderActionCommand.CanExecute(parameter));

        OpenDraftCommand = new RelayCommand(
            ExecuteOpenDraftWithAuthoritativeContext,
            parameter => !_integrityActionRunning && _baseOpenDraftCommand.CanExecute(parameter));

        // Open and Start New share one handler that reads the server state first and then either
        // resumes a pending closure or opens a new session.
        OpenPosSessionCommand = new RelayCommand(
            _ => _ = ExecuteContextualSessionActionAsync(),
            _ => !_sessionActionRunning && (CanStartNewSession || CanResumeClosure));

        StartNewPosSessionCommand = new RelayCommand(
            _ => _ = ExecuteContextualSessionActionAsync(),
            _ => !_sessionActionRunning && (CanStartNewSession || CanResumeClosure));

        ClosePosSessionCommand = new RelayCommand(
            _ => _ = CloseOrResumeSessionAsync(false),
            _ => CanClosePosSession);

        ResumeClosureCommand = new RelayCommand(
            _ => _ = CloseOrResumeSessionAsync(true),
            _ => CanResumeClosure);

        ChangeCashierCommand = new RelayCommand(
            _ => _ = ChangeEmployeeCashierAsync(false),
            _ => CanChangeCashier);
    }

    /// <summary>
    /// Declared with the same names as the base members read above with base., so code that reaches
    /// them through this type gets the wrapped commands.
    /// </summary>
    public ICommand PrimaryOrderActionCommand { get; }
    public ICommand OpenDraftCommand { get; }
    public ICommand OpenPosSessionCommand { get; }
    public ICommand StartNewPosSessionCommand { get; }
    public ICommand ClosePosSessionCommand { get; }
    public ICommand ResumeClosureCommand { get; }
    public ICommand ChangeCashierCommand { get; }

    /// <summary>
    /// The server's flags decide availability; every Can property also turns false while a session
    /// action is running.
    /// </summary>
    public bool CanStartNewSession => !_sessionActionRunning && !_hasSession && _canStartNew;
    public bool CanClosePosSession => !_sessionActionRunning && _hasOpenSession && _canClose;
    /// <summary>
    /// Resume is available when the server says so or when the state is already closing_control,
    /// even if the flag is false.
    /// </summary>
    public bool CanResumeClosure => !_sessionActionRunning && (_canResumeClosing || string.Equals(_sessionState, "closing_control", StringComparison.OrdinalIgnoreCase));
    public bool IsResumeClosureActionVisible => _canResumeClosing || string.Equals(_sessionState, "closing_control", StringComparison.OrdinalIgnoreCase);
    public bool CanChangeCashier => !_sessionActionRunning && !_cashierActionRunning && _hasOpenSession && _employeeLoginEnabled;
    public string OdooSessionState => _sessionState;

    /// <summary>
    /// The constructor does not call this. Without a stored session that has an access token it
    /// returns early, leaving the policy empty and the session flags false.
    /// </summary>
    public async Task InitializeAuthenticatedAsync()
    {
        if (_localDatabase is null) return;
        var session = await _localDatabase.GetSessionAsync();
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken)) return;

        if (_stockAuthorizationApiClient is not null)
        {
            try
            {
                // A successful load also starts the five-minute window for the offline stock
                // fallback.
                _cachedPolicy = await _stockAuthorizationApiClient.GetPolicyAsync(session.AccessToken);
                _cachedPolicyAtUtc = DateTime.UtcNow;
                Debug.WriteLine(
                    $"BelreVia: live-stock policy loaded enabled={_cachedPolicy.Enabled} " +
                    $"defaultThreshold={_cachedPolicy.DefaultThreshold:0.####} " +
                    $"ttlSeconds={_cachedPolicy.ReservationTtlSeconds} " +
                    $"overrides={_cachedPolicy.ProductThresholds?.Count ?? 0}");
            }
            catch (Exception ex)
            {
                // Stock must not be committed on a stale cache when policy could not be refreshed.
                Debug.WriteLine($"BelreVia: startup live-stock policy refresh failed: {ex}");
            }
        }

        // Runs whether or not the policy load succeeded, so the session buttons still get the
        // server state.
        await RefreshAuthoritativeSessionStatusAsync(session, "startup");
    }

    /// <summary>
    /// Returns null when a client is missing or the call fails; on failure the flags keep their
    /// previous values and only the status message changes.
    /// </summary>
    private async Task<PosSessionStatusResponse?> RefreshAuthoritativeSessionStatusAsync(UserSession session, string source)
    {
        if (_authApiClient is null || _localDatabase is null) return null;
        try
        {
            var status = await _authApiClient.GetPosSessionStatusAsync(session.AccessToken, session.Username);
            ApplySessionStatus(session, status, source);
            // The updated session is saved right away, so later GetSessionAsync calls in other
            // actions read the new session and shift ids.
            await _localDatabase.SaveSessionAsync(session);
            return status;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"BelreVia: session status refresh failed source={source}: {ex}");
            LocalDraftStatus = "Session status refresh failed: " + CleanAuthorizationMessage(ex);
            return null;
        }
    }

    /// <summary>
    /// Copies one server status into the local flags, the stored session and the base class display
    /// fields, then raises change notices so bindings and commands re-evaluate.
    /// </summary>
    private void ApplySessionStatus(UserSession session, PosSessionStatusResponse status, string source)
    {
        // A positive session id counts as a session even when HasSession is false.
        _hasSession = status.HasSession || status.SessionId > 0;
        _hasOpenSession = status.HasOpenSession;
        _canStartNew = status.CanStartNew;
        _canClose = status.CanClose;
        _canResumeClosing = status.CanResumeClosing;
        _employeeLoginEnabled = status.EmployeeLoginEnabled;
        _sessionState = CanonicalSessionState(status.SessionState, _hasSession, _hasOpenSession);

        session.SessionId = status.SessionId;
        session.SessionName = status.SessionName ?? string.Empty;
        session.SessionOpenedAt = status.SessionOpenedAt;
        session.CashierShiftId = status.CashierShiftId;
        session.CashierShiftOpenedAt = status.CashierShiftOpenedAt;
        session.CashierShiftState = status.CashierShiftState ?? string.Empty;
        session.CashierIdentityType = status.CashierIdentityType ?? string.Empty;
        session.CashierUserId = status.CashierUserId;
        session.CashierEmployeeId = status.CashierEmployeeId;
        session.CashierUsername = status.CashierUsername ?? string.Empty;
        // Falls back to CurrentCashierName when CashierName is blank, and to an empty string when
        // both are null.
        session.CashierName = string.IsNullOrWhiteSpace(status.CashierName) ? status.CurrentCashierName ?? string.Empty : status.CashierName;
        // A positive shift id means the shift is running, so any closed time is cleared; without a
        // shift the closed time is stamped with the current UTC time.
        if (status.CashierShiftId > 0) session.CashierShiftClosedAt = null; else session.CashierShiftClosedAt = DateTime.UtcNow;

        // MainPosViewModel owns these private fields.
        SetBaseField("_hasOpenPosSession", status.HasOpenSession);
        SetBaseField("_cashierShiftState", status.CashierShiftState ?? string.Empty);
        // For example SessionName "POS/001" with id 42 shows "POS/001 (42)"; an id of zero shows
        // "No open session".
        SetBaseField("_sessionName", status.SessionId > 0 ? $"{status.SessionName} ({status.SessionId})" : "No open session");
        SetBaseField("_businessDate", status.BusinessDate ?? string.Empty);
        // Shows the cashier name when one is set, otherwise the logged-in username.
        SetBaseField("_currentUsername", string.IsNullOrWhiteSpace(session.CashierName) ? session.Username : session.CashierName);
        // A server message takes priority; otherwise the text is built from the flags just set.
        LocalDraftStatus = string.IsNullOrWhiteSpace(status.Message) ? SessionAvailabilityMessage() : status.Message;

        Debug.WriteLine(
            $"BelreVia session state source={source} odoo={_sessionState} " +
            $"hasSession={_hasSession} open={_hasOpenSession} canStart={_canStartNew} " +
            $"canClose={_canClose} canResume={_canResumeClosing} shift={status.CashierShiftId}/{status.CashierShiftState}");
        RaiseLifecycleState();
    }

    /// <summary>
    /// Lowercases, trims and turns hyphens into underscores, then maps short forms. For example "
    /// Closing " becomes "closing_control" and "opening-control" stays "opening_control". An empty
    /// state becomes "opened" if open, "unknown" if a session exists, else "none".
    /// </summary>
    private static string CanonicalSessionState(string state, bool hasSession, bool hasOpen)
    {
        var normalized = (state ?? string.Empty).Trim().ToLowerInvariant().Replace("-", "_");
        return normalized switch
        {
            "open" => "opened",
            "opening" => "opening_control",
            "closing" => "closing_control",
            "" when hasOpen => "opened",
            "" when hasSession => "unknown",
            "" => "none",
            _ => normalized
        };
    }

    /// <summary>
    /// The checks run in priority order, so a pending closure is reported before the option of
    /// starting a new session.
    /// </summary>
    private string SessionAvailabilityMessage()
    {
        if (CanResumeClosure) return "POS session is in closing control. Use Resume Closure before starting a new session.";
        if (CanStartNewSession) return "No POS session exists. Start a new session first.";
        if (_hasOpenSession && !_employeeLoginEnabled) return "POS session is open.";
        if (_hasOpenSession) return "Cashier login is required before selling.";
        return "POS session is not ready for selling.";
    }

    /// <summary>
    /// Writes a private base field by name. If no such field exists the null-conditional call does
    /// nothing, and no change notice is raised here; RaiseLifecycleState does that.
    /// </summary>
    private void SetBaseField(string name, object? value)
    {
        typeof(MainPosViewModel)
            .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
            ?.SetValue(this, value);
    }

    /// <summary>
    /// Calls the base class's non-public OnPropertyChanged by reflection; if the method is not
    /// found nothing is raised.
    /// </summary>
    private void RaiseBasePropertyChanged(string propertyName)
    {
        typeof(MainPosViewModel)
            .GetMethod("OnPropertyChanged", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.Invoke(this, [propertyName]);
    }

    private void RaiseLifecycleState()
    {
        // Includes base properties such as CanSell and SessionName because their values depend on
        // the fields written by SetBaseField.
        foreach (var name in new[]
        {
            nameof(CanStartNewSession), nameof(CanClosePosSession), nameof(CanResumeClosure),
            nameof(IsResumeClosureActionVisible), nameof(CanChangeCashier), nameof(OdooSessionState),
            nameof(CanSell), nameof(CanEditOrderLines), nameof(IsOrderLocked), nameof(OrderLockedMessage),
            nameof(CurrentUsername), nameof(SessionName), nameof(BusinessDate)
        })
        {
            RaiseBasePropertyChanged(name);
        }

        // OfType skips null entries and any command that is not a RelayCommand, which has no
        // RaiseCanExecuteChanged to call.
        foreach (var command in new ICommand?[] { OpenPosSessionCommand, StartNewPosSessionCommand, ClosePosSessionCommand, ResumeClosureCommand, ChangeCashierCommand }.OfType<RelayCommand>())
        {
            command.RaiseCanExecuteChanged();
        }
    }

    private async Task ExecuteContextualSessionActionAsync()
    {
        // The flag is only set later, after approval and the opening dialog, so it does not block
        // while those are shown.
        if (_sessionActionRunning) return;
        var session = _localDatabase is null ? null : await _localDatabase.GetSessionAsync();
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            LocalDraftStatus = "Odoo user login is required before session actions.";
            return;
        }
        // One passive status read after login. It decides the branch.
        await RefreshAuthoritativeSessionStatusAsync(session, "before-new-session");
        // A session left in closing control must be resumed before a new one can be opened, so
        // this branch goes to the closure flow.
        if (CanResumeClosure)
        {
            await CloseOrResumeSessionAsync(true);
            return;
        }
        if (!CanStartNewSession)
        {
            LocalDraftStatus = _hasSession ? "An Odoo POS session already exists for this workstation." : SessionAvailabilityMessage();
            return;
        }

        // Approval comes before the opening dialog; a rejection or cancel returns with the message
        // already set by RequestLifecycleApprovalAsync.
        var approval = await RequestLifecycleApprovalAsync("New POS session", "pos_session_open", "Manager approval is required to open a POS session.", session.SessionId);
        if (approval is null) return;
        var opening = new OpeningControlDialog(PosName, WorkstationCode + " / " + WorkstationName, session.Username, DateTime.Now);
        // The dialog owner comes from the visible POS window or the active window; see
        // ResolveDialogOwner.
        SetSafeOwner(opening);
        if (opening.ShowDialog() != true)
        {
            LocalDraftStatus = "New session cancelled.";
            return;
        }

        // Set only here, after the user has confirmed both dialogs, so a cancel never needs to
        // reset it.
        _sessionActionRunning = true;
        RaiseLifecycleState();
        try
        {
            if (_authApiClient is null || _localDatabase is null) throw new InvalidOperationException("POS session service is unavailable.");
            // A missing approval token is sent as an empty string, not null.
            var response = await _authApiClient.OpenPosSessionAsync(session.AccessToken, new PosSessionOpenRequest(session.Username, approval.ApprovalToken ?? string.Empty, opening.OpeningCashAmount, opening.OpeningNote, "", ""));
            ApplySessionStatus(session, response.Status, "new-session");
            await _localDatabase.SaveSessionAsync(session);
            LocalDraftStatus = response.Message;

            // Official Odoo POS: after creating the session, start its cashier shift.
            if (response.Status.HasOpenSession && response.Status.EmployeeLoginEnabled && response.Status.CashierShiftId <= 0)
            {
                await ChangeEmployeeCashierAsync(true);
            }
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "New session failed: " + CleanAuthorizationMessage(ex);
            Debug.WriteLine($"BelreVia: new session failed: {ex}");
            // A failed open is followed by a fresh status read, so the buttons match whatever the
            // server actually did.
            await RefreshAuthoritativeSessionStatusAsync(session, "new-session-failed");
        }
        finally
        {
            // Runs after the nested cashier login too, because that call is awaited inside the
            // try.
            _sessionActionRunning = false;
            RaiseLifecycleState();
        }
    }

    /// <summary>
    /// Returns true only after a successful employee login. It has its own guard flag, so it still
    /// runs when called from the new-session flow while _sessionActionRunning is set.
    /// </summary>
    private async Task<bool> ChangeEmployeeCashierAsync(bool requiredAfterSessionOpen)
    {
        if (_cashierActionRunning) return false;
        _cashierActionRunning = true;
        RaiseLifecycleState();
        try
        {
            if (_localDatabase is null || _authApiClient is null || _bootstrapApiClient is null)
            {
                LocalDraftStatus = "Cashier change service is unavailable.";
                return false;
            }
            var session = await _localDatabase.GetSessionAsync();
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
            {
                LocalDraftStatus = "Odoo user login is required before selecting a cashier.";
                return false;
            }
            // Employee login settings, the open session id and the allowed employees come from a
            // fresh bootstrap call, not from the cached flags.
            var bootstrap = await _bootstrapApiClient.GetBootstrapAsync(session.AccessToken);
            if (!bootstrap.EmployeeLoginEnabled)
            {
                LocalDraftStatus = "Employee cashier login is not enabled for this POS configuration.";
                return false;
            }
            if (!bootstrap.HasOpenSession || bootstrap.SessionId <= 0)
            {
                LocalDraftStatus = "Start/open the POS session before selecting a cashier.";
                return false;
            }
            // Entries with an id of zero or less are dropped and the rest are sorted by name for
            // the dialog.
            var employees = (bootstrap.AllowedEmployees ?? Array.Empty<AllowedCashierEmployee>())
                .Where(employee => employee.Id > 0)
                .OrderBy(employee => employee.Name)
                .ToList();
            if (employees.Count == 0)
            {
                LocalDraftStatus = "No allowed employee cashiers are configured for this POS.";
                return false;
            }
            // The loop reshows the dialog after each failed login; it ends only on success or when
            // the user cancels.
            while (true)
            {
                var dialog = new EmployeeCashierLoginDialog(employees);
                SetSafeOwner(dialog);
                if (dialog.ShowDialog() != true
                    || dialog.SelectedEmployee is null)
                {
                    LocalDraftStatus = requiredAfterSessionOpen
                        ? "Cashier login is required before selling."
                        : "Cashier change cancelled.";
                    return false;
                }
                try
                {
                    var response = await _authApiClient.EmployeeCashierLoginAsync(
                        session.AccessToken,
                        new EmployeeCashierLoginRequest(
                            dialog.SelectedEmployee.Id,
                            ComputeSha1Hex(dialog.Pin),
                            bootstrap.SessionId,
                            "",
                            ""));
                    ApplySessionStatus(session, response.Status, requiredAfterSessionOpen ? "employee-login" : "cashier-change");
                    await _localDatabase.SaveSessionAsync(session);
                    LocalDraftStatus = response.Message;
                    return true;
                }
                catch (Exception ex)
                {
                    LocalDraftStatus = CleanAuthorizationMessage(ex);
                    MessageBox.Show(ResolveDialogOwner(), LocalDraftStatus, "Cashier Login Failed",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
            }
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "Cashier change failed: " + ex.Message;
            Debug.WriteLine($"BelreVia: cashier change failed: {ex}");
            return false;
        }
        finally
        {
            // Reset on every exit path, including the early returns inside the try.
            _cashierActionRunning = false;
            RaiseLifecycleState();
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and formats them as 40 lowercase hex characters; null or empty input
    /// returns an empty string without hashing.
    /// </summary>
    private static string ComputeSha1Hex(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Handles both a normal close and resuming a closure left in closing control; forceResume only
    /// selects the resume path and then checks that the server allows it.
    /// </summary>
    private async Task CloseOrResumeSessionAsync(bool forceResume)
    {
        if (_sessionActionRunning) return;
        if (_localDatabase is null || _authApiClient is null)
        {
            LocalDraftStatus = "POS session close service is unavailable.";
            return;
        }
        var session = await _localDatabase.GetSessionAsync();
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            LocalDraftStatus = "Odoo user login is required before session actions.";
            return;
        }
        // A null status means the refresh failed or a client is missing; the refresh has already
        // set the message, so this returns silently.
        var status = await RefreshAuthoritativeSessionStatusAsync(session, forceResume ? "before-resume-close" : "before-close");
        if (status is null) return;
        // Without forceResume the server state still decides, so Close on a session in closing
        // control goes down the resume path.
        var isResume = forceResume || CanResumeClosure;
        if (isResume && !CanResumeClosure)
        {
            LocalDraftStatus = "No POS session is waiting for Resume Closure.";
            return;
        }
        if (!isResume && !CanClosePosSession)
        {
            LocalDraftStatus = "No open POS session is available to close.";
            return;
        }
        // Both close and resume use the pos_session_close reason code; only the dialog title
        // differs.
        var approval = await RequestLifecycleApprovalAsync(isResume ? "Resume POS session closure" : "Close POS session", "pos_session_close", "Manager approval is required to close the POS session.", session.SessionId);
        if (approval is null) return;

        _sessionActionRunning = true;
        RaiseLifecycleState();
        try
        {
            // A blank cashier username falls back to the logged-in username, here and in the close
            // request below.
            var reportResponse = await _authApiClient.GetPosSessionClosingReportAsync(
                session.AccessToken,
                new PosSessionClosingReportRequest(
                    session.Username,
                    approval.ApprovalToken ?? string.Empty,
                    session.SessionId,
                    session.CashierShiftId,
                    "",
                    "",
                    session.CashierIdentityType,
                    session.CashierUserId,
                    session.CashierEmployeeId,
                    string.IsNullOrWhiteSpace(session.CashierUsername) ? session.Username : session.CashierUsername));
            if (!reportResponse.Success)
            {
                LocalDraftStatus = reportResponse.Message;
            }
            else
            {
                var dialog = new SessionClosingDialog(reportResponse.Report);
                SetSafeOwner(dialog);
                if (dialog.ShowDialog() != true)
                {
                    LocalDraftStatus = isResume ? "Resume Closure cancelled." : "Session close cancelled.";
                }
                else
                {
                    // Local function that captures the main approval and the counted cash, note
                    // and per-method declarations from the dialog, so the close can be sent again
                    // with only a different discrepancy token.
                    Task<PosSessionActionResponse> CloseSessionAsync(string discrepancyApprovalToken) =>
                        _authApiClient.ClosePosSessionAsync(
                            session.AccessToken,
                            new PosSessionCloseRequest(
                                session.Username,
                                approval.ApprovalToken ?? string.Empty,
                                session.SessionId,
                                session.CashierShiftId,
                                dialog.CountedCash,
                                dialog.ClosingNote,
                                dialog.PaymentMethodDeclarations,
                                "",
                                "",
                                discrepancyApprovalToken,
                                session.CashierIdentityType,
                                session.CashierUserId,
                                session.CashierEmployeeId,
                                string.IsNullOrWhiteSpace(session.CashierUsername) ? session.Username : session.CashierUsername));

                    var differenceToken = string.Empty;
                    // Approval is asked before the first close when the report requires it, the
                    // closure mode is not blind and the counted amounts differ beyond the report's
                    // tolerance.
                    if (reportResponse.Report.RequireManagerApprovalForDifference &&
                        !string.Equals(reportResponse.Report.SessionClosureMode, "blind", StringComparison.OrdinalIgnoreCase) &&
                        dialog.HasDifferenceBeyondTolerance(reportResponse.Report.ClosingDifferenceTolerance))
                    {
                        var differenceApproval = await RequestLifecycleApprovalAsync(
                            "Approve POS session closure discrepancy",
                            "session_closure_difference",
                            "Manager approval is required for the session discrepancy.",
                            session.SessionId);
                        if (differenceApproval is null)
                        {
                            LocalDraftStatus = "Session close cancelled. Manager approval is required for the discrepancy.";
                            // This return is inside the try, so the finally still clears the
                            // running flag and refreshes the command state.
                            return;
                        }
                        differenceToken = differenceApproval.ApprovalToken ?? string.Empty;
                    }

                    var response = await CloseSessionAsync(differenceToken);
                    if (!response.Success)
                    {
                        // The server can still ask for discrepancy approval; the reason code it
                        // sends is used when present, and the close is retried once.
                        if (response.DifferenceApprovalRequired)
                        {
                            var differenceApproval = await RequestLifecycleApprovalAsync(
                                "Approve POS session closure discrepancy",
                                string.IsNullOrWhiteSpace(response.DifferenceApprovalReasonCode)
                                    ? "session_closure_difference"
                                    : response.DifferenceApprovalReasonCode,
                                "Manager approval is required for the session discrepancy.",
                                session.SessionId);
                            if (differenceApproval is null)
                            {
                                LocalDraftStatus = response.Message;
                                // On cancel the failed response's status is still applied and
                                // saved, so local state matches the server's.
                                ApplySessionStatus(session, response.Status, "difference-approval-cancelled");
                                await _localDatabase.SaveSessionAsync(session);
                                return;
                            }
                            response = await CloseSessionAsync(differenceApproval.ApprovalToken ?? string.Empty);
                        }
                    }
                    // Applied whether or not the close succeeded; a failed close may leave the
                    // session in closing control, which enables Resume Closure.
                    ApplySessionStatus(session, response.Status, response.Success ? "session-closed" : "session-close-incomplete");
                    await _localDatabase.SaveSessionAsync(session);
                    LocalDraftStatus = response.Message;
                    if (!response.Success && CanResumeClosure)
                        LocalDraftStatus = response.Message + " Use Resume Closure after resolving the blocking issue.";
                }
            }
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "Session closure failed: " + CleanAuthorizationMessage(ex);
            Debug.WriteLine($"BelreVia: session closure failed resume={isResume}: {ex}");
            // Resyncs the flags with the server after an exception, since the close may have
            // partly happened.
            await RefreshAuthoritativeSessionStatusAsync(session, "session-close-failed");
        }
        finally
        {
            _sessionActionRunning = false;
            RaiseLifecycleState();
        }
    }

    /// <summary>
    /// Shows the manager approval dialog; its callback sends the credential with a key of
    /// "session-{id}", or "new-session" when the id is zero, and zero amounts. Returns the result
    /// only when the dialog is confirmed and the result is approved; otherwise sets the status and
    /// returns null.
    /// </summary>
    private async Task<ManagerApprovalResult?> RequestLifecycleApprovalAsync(string reason, string reasonCode, string rejectedMessage, int sessionId)
    {
        ManagerApprovalResult? approval = null;
        var dialog = new ManagerApprovalDialog(reason, 0m, 0m, credential =>
            _managerApprovalService.ApproveAsync(new ManagerApprovalRequest(
                sessionId > 0 ? $"session-{sessionId}" : "new-session",
                reasonCode,
                reason,
                0m,
                0m,
                0m,
                credential)), ManagerApprovalPurpose.SettingsAccess);
        SetSafeOwner(dialog);
        if (dialog.ShowDialog() == true)
        {
            approval = dialog.ApprovalResult;
            if (approval is not null && approval.Approved) return approval;
        }
        // Prefers the dialog's own message, such as a rejection reason, over the fixed fallback
        // text.
        LocalDraftStatus = dialog.ApprovalResult?.Message ?? rejectedMessage;
        return null;
    }

    /// <summary>
    /// Picks the visible POS window first, then any active window, then the application's main
    /// window; null when there is no WPF application.
    /// </summary>
    private static Window? ResolveDialogOwner()
    {
        var application = System.Windows.Application.Current;
        if (application is null) return null;
        return application.Windows.OfType<MainPosWindow>().FirstOrDefault(window => window.IsVisible)
            ?? application.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
            ?? application.MainWindow;
    }

    private static void SetSafeOwner(Window dialog)
    {
        var owner = ResolveDialogOwner();
        // Skips assigning a window as its own owner, which WPF does not allow.
        if (owner is not null && !ReferenceEquals(owner, dialog)) dialog.Owner = owner;
    }

    /// <summary>
    /// Anything other than a draft list item, or a draft id that no longer exists, falls through to
    /// the base command unchanged.
    /// </summary>
    private void ExecuteOpenDraftWithAuthoritativeContext(object? parameter)
    {
        if (parameter is not LocalOrderDraftListItem selected)
        {
            _baseOpenDraftCommand.Execute(parameter);
            return;
        }

        var draft = _draftService.GetDraft(selected.DraftId);
        if (draft is null)
        {
            _baseOpenDraftCommand.Execute(parameter);
            return;
        }

        // The order state is set to Active before the base open runs; the old state is kept so it
        // can be restored if the open did not take.
        var previousState = OrderState;
        OrderState = nameof(PosOrderState.Active);
        _baseOpenDraftCommand.Execute(parameter);

        // The open only counts when the base command loaded the draft's order number; only then
        // does its id become the current external id.
        if (string.Equals(CurrentOrderNumber, draft.OrderNumber, StringComparison.OrdinalIgnoreCase))
        {
            _currentDraftExternalId = draft.DraftId;
        }
        else
        {
            OrderState = previousState;
        }
    }

    private async Task ExecutePrimaryOrderActionWithIntegrityAsync(object? parameter)
    {
        // Guard against reentry; CanExecute is also false while running, but a direct Execute call
        // would bypass it.
        if (_integrityActionRunning) return;
        _integrityActionRunning = true;
        RaiseIntegrityCommandState();

        try
        {
            // An active dine-in order without a table opens the table picker and stops before any
            // stock check or base action.
            if (string.Equals(SelectedOrderType?.Code, "DINE_IN", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(TableId)
                && string.Equals(OrderState, nameof(PosOrderState.Active), StringComparison.OrdinalIgnoreCase))
            {
                LocalDraftStatus = "Select the table first; live stock will be confirmed before the order is sent.";
                OpenTablesCommand.Execute(null);
                return;
            }

            // False means the stock check refused or failed, and the status already says why; the
            // base action is not run.
            if (!await EnsureLiveStockAuthorizationBeforeUnpaidActionAsync())
            {
                return;
            }

            _basePrimaryOrderActionCommand.Execute(parameter);
        }
        catch (Exception ex)
        {
            LocalDraftStatus = "Live stock confirmation failed: " + CleanAuthorizationMessage(ex);
            Debug.WriteLine($"BelreVia: desktop live-stock gate failed order={CurrentOrderNumber}: {ex}");
        }
        finally
        {
            _integrityActionRunning = false;
            RaiseIntegrityCommandState();
        }
    }

    private async Task<bool> EnsureLiveStockAuthorizationBeforeUnpaidActionAsync()
    {
        // Orders that are paid, empty or in other states skip the check and proceed.
        if (!ShouldAuthorizeCurrentAction()) return true;

        var externalOrderId = ResolveCurrentDraftExternalId();
        if (string.IsNullOrWhiteSpace(externalOrderId))
        {
            LocalDraftStatus = "Live stock confirmation could not identify the current order. Nothing was committed or printed.";
            return false;
        }

        var session = _localDatabase is null ? null : await _localDatabase.GetSessionAsync();
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            return HandleAuthorizationUnavailable("Live stock confirmation requires an active login session.");
        }

        if (_stockAuthorizationApiClient is null)
        {
            return HandleAuthorizationUnavailable("Live stock confirmation service is unavailable.");
        }

        // Lines are merged by product id, ignoring case, and quantities summed; for example P1 qty
        // 1 and p1 qty 2 become one line P1 with 3. Lines with zero quantity or no product id are
        // left out.
        var requestLines = OrderLines
            .Where(line => line.Quantity > 0 && !string.IsNullOrWhiteSpace(line.ProductId))
            .GroupBy(line => line.ProductId, StringComparer.OrdinalIgnoreCase)
            .Select(group => new StockAuthorizationLineRequest(
                group.Key,
                group.Sum(line => (decimal)line.Quantity)))
            .ToList();

        // With no stock-relevant lines there is nothing to reserve, so the action proceeds.
        if (requestLines.Count == 0) return true;

        // Taken before the await so any edit made while the request is pending can be detected
        // afterwards.
        var fingerprint = BuildCurrentOrderFingerprint(externalOrderId);
        LocalDraftStatus = "Checking live stock with Odoo...";

        StockAuthorizationResponse response;
        try
        {
            response = await _stockAuthorizationApiClient.AuthorizeAsync(
                new StockAuthorizationRequest(externalOrderId, requestLines),
                session.AccessToken);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"BelreVia: live-stock endpoint unavailable order={CurrentOrderNumber}/{externalOrderId}: {ex}");
            // Any network or server error goes to the offline fallback rather than straight to a
            // refusal.
            return HandleAuthorizationUnavailable("Live stock confirmation could not reach Odoo: " + CleanAuthorizationMessage(ex));
        }

        // Odoo answered, so the policy behind the offline fallback is refreshed and its five-minute
        // window starts again.
        try
        {
            // Refreshed after every server answer, approved or not; a failure keeps the old policy
            // and its old timestamp.
            _cachedPolicy = await _stockAuthorizationApiClient.GetPolicyAsync(session.AccessToken);
            _cachedPolicyAtUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"BelreVia: live-stock policy refresh failed: {ex}");
        }

        // Compared before the approval check, so an approved answer is still refused if lines,
        // table, order type, source, provider or draft id changed meanwhile.
        if (!string.Equals(fingerprint, BuildCurrentOrderFingerprint(ResolveCurrentDraftExternalId()), StringComparison.Ordinal))
        {
            LocalDraftStatus = "Order changed during live stock confirmation. Review it and confirm again; nothing was committed or printed.";
            return false;
        }

        if (!response.Approved)
        {
            LocalDraftStatus = string.IsNullOrWhiteSpace(response.Message)
                ? "Odoo rejected live stock availability. Nothing was committed, printed, or paid."
                : response.Message + " Nothing was committed, printed, or paid.";
            return false;
        }

        // Returning true lets the caller run the base action that commits the order.
        LocalDraftStatus = string.IsNullOrWhiteSpace(response.Message) ? "Live stock confirmed." : response.Message;
        return true;
    }

    private bool ShouldAuthorizeCurrentAction()
    {
        if (!OrderLines.Any()) return false;
        // A paid order needs no stock check.
        if (string.Equals(PaymentStatus, "paid", StringComparison.OrdinalIgnoreCase)) return false;
        return OrderState switch
        {
            nameof(PosOrderState.Active) => true,
            nameof(PosOrderState.Confirmed) => true,
            nameof(PosOrderState.Synced) => true,
            nameof(PosOrderState.SyncFailed) => true,
            _ => false,
        };
    }

    /// <summary>
    /// Used when no live check was possible. It lets the action go on only if the cached stock
    /// check passes, and writes a status saying which way it went.
    /// </summary>
    private bool HandleAuthorizationUnavailable(string reason)
    {
        if (CanProceedOfflineFromCachedStock())
        {
            LocalDraftStatus = reason + " Cached stock is above the low-stock threshold; continuing offline.";
            return true;
        }

        LocalDraftStatus = reason + " Confirmation/payment is blocked until live stock can be verified.";
        return false;
    }

    private bool CanProceedOfflineFromCachedStock()
    {
        // No policy, a disabled policy or one older than five minutes means no offline selling.
        if (_cachedPolicy is null || !_cachedPolicy.Enabled) return false;
        // The policy is fetched at startup and after each live stock answer, so this fallback can
        // only succeed within five minutes of the last load.
        if (DateTime.UtcNow - _cachedPolicyAtUtc > PolicyCacheLifetime) return false;

        // Lines are matched to loaded products by id, ignoring case; lines for unknown or
        // untracked products, or with zero quantity, are left out.
        var trackedItems = OrderLines
            .Select(line => new
            {
                Line = line,
                Product = Products.FirstOrDefault(product =>
                    string.Equals(product.Id, line.ProductId, StringComparison.OrdinalIgnoreCase))
            })
            .Where(item => item.Product is not null
                           && item.Product.StockControlEnabled
                           && item.Line.Quantity > 0)
            .ToList();
        // An order with no tracked products is blocked offline, not let through.
        if (trackedItems.Count == 0) return false;

        foreach (var item in trackedItems)
        {
            var threshold = ResolveThreshold(_cachedPolicy, item.Product!.Id);
            // Stock equal to the threshold already blocks; for example 10 available with a
            // threshold of 10 returns false, while 11 passes.
            if (item.Product.AvailableStockQty <= threshold) return false;
        }
        return true;
    }

    /// <summary>
    /// A per-product value wins and is clamped to zero or more, so -3 becomes 0. Otherwise a
    /// default of zero or less becomes 10, and a default of 4 stays 4.
    /// </summary>
    private static decimal ResolveThreshold(StockAuthorizationPolicyResponse policy, string productExternalId)
    {
        if (policy.ProductThresholds is not null && policy.ProductThresholds.TryGetValue(productExternalId, out var configured))
        {
            return Math.Max(0m, configured);
        }
        return Math.Max(0m, policy.DefaultThreshold <= 0m ? ConservativeFallbackThreshold : policy.DefaultThreshold);
    }

    /// <summary>
    /// Trusts the cached id only if that draft still has the current order number; otherwise takes
    /// the most recently updated draft with that number. The result is cached, even when empty.
    /// </summary>
    private string ResolveCurrentDraftExternalId()
    {
        LocalOrderDraft? active = null;
        if (!string.IsNullOrWhiteSpace(_currentDraftExternalId))
        {
            var byId = _draftService.GetDraft(_currentDraftExternalId);
            if (byId is not null && string.Equals(byId.OrderNumber, CurrentOrderNumber, StringComparison.OrdinalIgnoreCase))
            {
                active = byId;
            }
        }

        active ??= _draftService.GetAllDrafts()
            .Where(draft => string.Equals(draft.OrderNumber, CurrentOrderNumber, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(draft => draft.UpdatedAtUtc)
            .FirstOrDefault();

        _currentDraftExternalId = active?.DraftId ?? string.Empty;
        if (active is null || string.IsNullOrWhiteSpace(active.DraftId)) return string.Empty;

        // A GUID id is normalized to the lowercase hyphenated "D" form so the same draft always
        // yields the same text; other ids are only trimmed.
        return Guid.TryParse(active.DraftId, out var guid)
            ? guid.ToString("D")
            : active.DraftId.Trim();
    }

    /// <summary>
    /// Builds a comparison string such as "id#A001#DINE_IN#src#prov#T5#P1:3|P2:1.5", with lines
    /// grouped, summed and sorted by product id, ignoring case. Quantities use invariant formatting
    /// with up to four decimals, so culture does not change it.
    /// </summary>
    private string BuildCurrentOrderFingerprint(string externalOrderId)
    {
        var lines = string.Join("|", OrderLines
            .GroupBy(line => line.ProductId, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { ProductId = group.Key, Quantity = group.Sum(line => (decimal)line.Quantity) })
            .OrderBy(item => item.ProductId, StringComparer.OrdinalIgnoreCase)
            .Select(item => item.ProductId + ":" + item.Quantity.ToString("0.####", CultureInfo.InvariantCulture)));
        return string.Join("#",
            externalOrderId ?? string.Empty,
            CurrentOrderNumber ?? string.Empty,
            SelectedOrderType?.Code ?? string.Empty,
            SelectedSourceMode?.Code ?? string.Empty,
            SelectedDeliveryProvider?.Code ?? string.Empty,
            TableId ?? string.Empty,
            lines);
    }

    private static string CleanAuthorizationMessage(Exception ex)
    {
        // A null or blank exception message is replaced with a generic text so the status never
        // ends in an empty reason.
        var message = ex.Message?.Trim();
        return string.IsNullOrWhiteSpace(message)
            ? "Odoo could not complete the operation."
            : message;
    }

    /// <summary>
    /// Only the two wrapped order commands are refreshed; session commands go through
    /// RaiseLifecycleState.
    /// </summary>
    private void RaiseIntegrityCommandState()
    {
        if (PrimaryOrderActionCommand is RelayCommand primary) primary.RaiseCanExecuteChanged();
        if (OpenDraftCommand is RelayCommand open) open.RaiseCanExecuteChanged();
    }
}
