/*
 * Implements IAuthApiClient in memory, answering login, logout and POS session calls with fixed
 * values and never contacting a server. Its only state is two flags: whether a session is open and
 * whether a cashier shift is open. The open, close, employee-login and logout methods change them
 * under one lock, and CurrentStatus rebuilds every reported status from them. A new instance
 * starts with both flags set, so selling is allowed until a logout or a session change clears the
 * shift.
 */
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Services;

namespace BelreVia.Infrastructure.Services;

public class FakeAuthApiClient : IAuthApiClient
{
    /// <summary>
    /// Guards both flags, so each write and each CurrentStatus read sees them as a consistent pair
    /// across concurrent calls.
    /// </summary>
    private readonly object _gate = new();
    private bool _hasOpenSession = true;
    private bool _hasOpenCashierShift = true;

    /// <summary>
    /// Only reports the flags and never changes them, so after a logout the status it returns still
    /// asks for a cashier login. The expiry is eight hours after now in UTC, and the branch code
    /// matches the one the bootstrap client returns.
    /// </summary>
    public Task<LoginResponse> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default)
    {
        var status = CurrentStatus(request.Username);
        return Task.FromResult(new LoginResponse(
            "demo-access-token",
            "demo-refresh-token",
            request.Username,
            "BR01",
            DateTime.UtcNow.AddHours(8),
            status.SessionId,
            status.SessionName,
            status.SessionOpenedAt,
            status.CashierShiftId,
            status.CashierShiftOpenedAt, null,
            status.CashierShiftState));
    }

    /// <summary>
    /// Closes only the shift and leaves the session open, so later status reads 'Cashier login is
    /// required before selling.' The response echoes the request's shift id.
    /// </summary>
    public Task<LogoutResponse> LogoutAsync(string accessToken, LogoutRequest request, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            _hasOpenCashierShift = false;
        }

        return Task.FromResult(new LogoutResponse(true, "Fake cashier shift closed.", request.CashierShiftId, DateTime.UtcNow, false));
    }

    public Task<PosSessionStatusResponse> GetPosSessionStatusAsync(string accessToken, string username = "", CancellationToken cancellationToken = default)
        => Task.FromResult(CurrentStatus(username));

    public Task<PosSessionActionResponse> EmployeeCashierLoginAsync(
        string accessToken,
        EmployeeCashierLoginRequest request,
        CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Copies the session flag, so an employee login opens a shift only while a session is
            // open.
            _hasOpenCashierShift = _hasOpenSession;
        }

        // The employee id overrides the username: id 7 gives operator 'Employee 7' and identity
        // 'employee:7'. An id of 0 falls back to the username passed here, giving 'employee:0'.
        return Task.FromResult(new PosSessionActionResponse(
            true,
            "Fake employee cashier logged in.",
            CurrentStatus($"employee:{request.EmployeeId}", request.EmployeeId)));
    }

    /// <summary>
    /// Opens the session but clears the shift, so selling stays off until EmployeeCashierLoginAsync
    /// runs. Calling it while a session is already open still drops the current shift.
    /// </summary>
    public Task<PosSessionActionResponse> OpenPosSessionAsync(string accessToken, PosSessionOpenRequest request, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            _hasOpenSession = true;
            _hasOpenCashierShift = false;
        }

        return Task.FromResult(new PosSessionActionResponse(
            true,
            "Fake POS session opened.",
            CurrentStatus(request.Username)));
    }

    /// <summary>
    /// Leaves the flags alone; identifiers, device, workstation, user and approval token come from
    /// the request, with a start two hours before now.
    /// </summary>
    public Task<PosSessionClosingReportResponse> GetPosSessionClosingReportAsync(
        string accessToken,
        PosSessionClosingReportRequest request,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new PosSessionClosingReportResponse(
            true,
            "Fake closure report prepared.",
            new PosSessionClosingReport(
                1,
                "full",
                request.SessionId,
                "Fake POS Session",
                DateTime.UtcNow.ToString("yyyy-MM-dd"),
                1,
                "Fake POS",
                1,
                request.DeviceCode,
                request.WorkstationName,
                request.CashierShiftId,
                "user",
                1,
                0,
                request.Username,
                request.Username,
                DateTime.UtcNow.AddHours(-2),
                DateTime.UtcNow,
                100,
                250,
                20,
                10,
                360,
                360,
                0,
                3,
                250,
                "Fake Manager",
                1,
                request.ManagerApprovalToken,
                string.Empty,
                string.Empty,
                Array.Empty<PosSessionPaymentMethodLine>())));
    }

    /// <summary>
    /// Clears both flags, so the returned status already shows no session, id 0 and state 'none'.
    /// </summary>
    public Task<PosSessionActionResponse> ClosePosSessionAsync(string accessToken, PosSessionCloseRequest request, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            _hasOpenSession = false;
            _hasOpenCashierShift = false;
        }

        return Task.FromResult(new PosSessionActionResponse(
            true,
            "Fake POS session closed.",
            CurrentStatus(request.Username),
            1));
    }

    /// <summary>
    /// Maps the shorter request onto PosSessionOpenRequest, passing 0 and an empty string for the
    /// two values it lacks. It therefore has the same effect on the flags.
    /// </summary>
    public Task<PosSessionActionResponse> OpenPosSessionAsync(string accessToken, PosSessionActionRequest request, CancellationToken cancellationToken = default)
        => OpenPosSessionAsync(accessToken, new PosSessionOpenRequest(request.Username, request.ManagerApprovalToken, 0, string.Empty, request.DeviceCode, request.WorkstationName), cancellationToken);

    public Task<PosSessionActionResponse> StartNewPosSessionAsync(string accessToken, PosSessionActionRequest request, CancellationToken cancellationToken = default)
        => OpenPosSessionAsync(accessToken, request, cancellationToken);

    /// <summary>
    /// Unlike the PosSessionCloseRequest overload, this one returns a false success flag and leaves
    /// both flags unchanged.
    /// </summary>
    public Task<PosSessionActionResponse> ClosePosSessionAsync(string accessToken, PosSessionActionRequest request, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new PosSessionActionResponse(
            false,
            "Use the POS Express session reconciliation flow to close this session.",
            CurrentStatus(request.Username)));
    }

    /// <summary>
    /// Builds the whole record from one locked read. sessionReady drives the session fields and
    /// canSell drives the shift and operator fields. For example, with a session open and no shift,
    /// the session id is 1, the shift id is 0 and the shift state is empty.
    /// </summary>
    private PosSessionStatusResponse CurrentStatus(string username = "cashier", int employeeId = 0)
    {
        lock (_gate)
        {
            var sessionReady = _hasOpenSession;
            var canSell = sessionReady && _hasOpenCashierShift;
            // A blank username becomes 'cashier', so the operator name is never empty. It is only
            // exposed, though, while selling is allowed.
            var operatorName = employeeId > 0 ? $"Employee {employeeId}" : (string.IsNullOrWhiteSpace(username) ? "cashier" : username);

            return new PosSessionStatusResponse(
                sessionReady,
                sessionReady,
                canSell,
                sessionReady ? (canSell ? "POS session is open." : "Cashier login is required before selling.") : "No POS session is open.",
                sessionReady ? 1 : 0,
                sessionReady ? "Fake POS Session" : "",
                sessionReady ? DateTime.UtcNow : null,
                sessionReady ? DateTime.UtcNow.ToString("yyyy-MM-dd") : "",
                canSell ? 1 : 0,
                canSell ? DateTime.UtcNow : null,
                canSell ? "open" : "",
                canSell ? operatorName : "",
                employeeId > 0 ? "employee" : "user",
                employeeId > 0 ? 0 : 1,
                employeeId,
                employeeId > 0 ? $"employee:{employeeId}" : operatorName,
                canSell ? operatorName : "",
                sessionReady ? "opened" : "none",
                !sessionReady,
                sessionReady,
                false,
                employeeId > 0);
        }
    }
}
