/*
 * Reports a bootstrap outcome as an immutable record, always with a success flag, message and
 * catalog counts.
 */
using BelreVia.Core.Entities;

namespace BelreVia.Application.UseCases.Bootstrap;

/// <summary>
/// Omitted session fields default to zero, empty or false, and AllowedEmployees defaults to null.
/// </summary>
public record BootstrapResult(
    bool Success,
    string Message,
    int CategoryCount,
    int ProductCount,
    int SessionId = 0,
    string SessionState = "",
    bool HasSession = false,
    bool HasOpenSession = false,
    bool CanStartNew = false,
    bool CanResumeClosing = false,
    bool EmployeeLoginEnabled = false,
    IReadOnlyList<AllowedCashierEmployee>? AllowedEmployees = null,
    string WorkstationType = "branch_pos",
    string RuntimeMode = "POS");
