/*
 * Declares the authentication and POS-session API client. Every call except login takes an access
 * token first. OpenPosSessionAsync and ClosePosSessionAsync are each overloaded, and the request
 * argument's type picks which one runs.
 */
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Application.Contracts.Services;

public interface IAuthApiClient
{
    Task<LoginResponse> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default);
    Task<LogoutResponse> LogoutAsync(string accessToken, LogoutRequest request, CancellationToken cancellationToken = default);
    Task<PosSessionActionResponse> EmployeeCashierLoginAsync(string accessToken, EmployeeCashierLoginRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The username defaults to an empty string when omitted.
    /// </summary>
    Task<PosSessionStatusResponse> GetPosSessionStatusAsync(string accessToken, string username = "", CancellationToken cancellationToken = default);
    Task<PosSessionActionResponse> OpenPosSessionAsync(string accessToken, PosSessionOpenRequest request, CancellationToken cancellationToken = default);
    Task<PosSessionClosingReportResponse> GetPosSessionClosingReportAsync(string accessToken, PosSessionClosingReportRequest request, CancellationToken cancellationToken = default);
    Task<PosSessionActionResponse> ClosePosSessionAsync(string accessToken, PosSessionCloseRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// This overload takes the generic PosSessionActionRequest instead of PosSessionOpenRequest, so
    /// callers choose it by the type of request they pass.
    /// </summary>
    Task<PosSessionActionResponse> OpenPosSessionAsync(string accessToken, PosSessionActionRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// This is the PosSessionActionRequest overload of the PosSessionCloseRequest variant declared
    /// above.
    /// </summary>
    Task<PosSessionActionResponse> ClosePosSessionAsync(string accessToken, PosSessionActionRequest request, CancellationToken cancellationToken = default);
    Task<PosSessionActionResponse> StartNewPosSessionAsync(string accessToken, PosSessionActionRequest request, CancellationToken cancellationToken = default);
}
