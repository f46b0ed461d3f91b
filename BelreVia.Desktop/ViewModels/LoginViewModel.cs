using System.Windows;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Configuration;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Application.UseCases.Bootstrap;
using BelreVia.Application.UseCases.Login;
using BelreVia.Application.UseCases.Orders;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services;
using BelreVia.Desktop.Services.Printing;
using BelreVia.Desktop.Views;
using BelreVia.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelreVia.Desktop.ViewModels;

public class LoginViewModel : BaseViewModel
{
    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _statusMessage = "Ready";
    private bool _isLoading = false;
    private readonly IErrorDialogService _errorDialogService = new WpfErrorDialogService();
    
    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public async Task<bool> LoginAsync(Window currentWindow)
    {
        if (IsLoading)
        {
            return false;
        }

        IsLoading = true;
        try
        {
            StatusMessage = "Signing in...";
            var loginUseCase = App.Services.GetRequiredService<LoginUseCase>();
            var bootstrapUseCase = App.Services.GetRequiredService<BootstrapLocalStoreUseCase>();
            var preparationPrintConfigRefreshService = App.Services.GetRequiredService<PreparationPrintConfigRefreshService>();
            var localDb = App.Services.GetRequiredService<ILocalDatabase>();
            var deviceOptions = App.Services.GetRequiredService<IOptions<DeviceOptions>>().Value;

            var loginResult = await loginUseCase.ExecuteAsync(
                Username,
                Password,
                deviceOptions.Code,
                deviceOptions.WorkstationName);

            var startupMessage = loginResult.Message;
            var session = await localDb.GetSessionAsync();
            if (session is null)
            {
                StatusMessage = "Login failed: no session generated.";
                return false;
            }

            StatusMessage = "Syncing bootstrap data...";
            var draftService = new SqliteLocalOrderDraftService();
            var bootstrapResult = await ExecuteBootstrapWithBusinessDateHandlingAsync(
                currentWindow,
                bootstrapUseCase,
                localDb,
                draftService,
                session.AccessToken);

            if (bootstrapResult.EmployeeLoginEnabled && bootstrapResult.HasOpenSession && bootstrapResult.SessionId > 0)
            {
                StatusMessage = "Cashier login required...";
                var employeeLoggedIn = await PromptEmployeeCashierLoginAsync(currentWindow, bootstrapResult, localDb, session.AccessToken);
                if (!employeeLoggedIn)
                {
                    StatusMessage = "Cashier login required.";
                    return false;
                }

                session = await localDb.GetSessionAsync()
                    ?? throw new InvalidOperationException("Employee cashier login completed but no local session was saved.");
                startupMessage = string.IsNullOrWhiteSpace(session.CashierName)
                    ? "Cashier logged in"
                    : $"Welcome {session.CashierName}";
            }
            else if (bootstrapResult.EmployeeLoginEnabled && !bootstrapResult.HasOpenSession)
            {
                startupMessage = bootstrapResult.CanStartNew
                    ? "Odoo login complete. Start a POS session, then select the cashier."
                    : "Odoo login complete. POS session is not ready for cashier login.";
            }

            StatusMessage = "Syncing Odoo preparation printers...";
            session = await localDb.GetSessionAsync()
                ?? throw new InvalidOperationException("Login completed but no local session is available for startup synchronization.");

            try
            {
                var printConfigResult = await preparationPrintConfigRefreshService.RefreshAsync(session.AccessToken);
                StatusMessage = $"{startupMessage}. {bootstrapResult.CategoryCount} categories, {bootstrapResult.ProductCount} products, and {printConfigResult.PrinterCount} preparation printer(s) synced.";
            }
            catch (Exception printConfigEx)
            {
                preparationPrintConfigRefreshService.MarkRefreshFailed(printConfigEx);
                throw new InvalidOperationException("Mandatory preparation printer config refresh failed during startup.", printConfigEx);
            }

            var mainWindow = new BelreVia.Desktop.Views.MainPosWindow();
            mainWindow.Show();

            currentWindow.Close();
            return true;
        }
        catch (Exception ex)
        {
            if (ex is BusinessDateLoginBlockedException)
            {
                StatusMessage = ex.Message;
                Debug.WriteLine($"BelreVia startup blocked: {ex.Message}");
                return false;
            }

            StatusMessage = ex.Message;
            Debug.WriteLine($"BelreVia startup failure: {ex}");
            _errorDialogService.ShowError(currentWindow, "Startup Failed", ex.Message, BuildErrorDetails(ex));
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task<bool> PromptEmployeeCashierLoginAsync(
        Window owner,
        BootstrapResult bootstrapResult,
        ILocalDatabase localDb,
        string accessToken)
    {
        var employees = (bootstrapResult.AllowedEmployees ?? Array.Empty<AllowedCashierEmployee>())
            .Where(employee => employee.Id > 0)
            .OrderBy(employee => employee.Name)
            .ToList();
        if (employees.Count == 0)
        {
            throw new InvalidOperationException("Employee cashier login is enabled, but no allowed employees were returned for this POS configuration.");
        }

        while (true)
        {
            var dialog = new EmployeeCashierLoginDialog(employees)
            {
                Owner = owner
            };
            if (dialog.ShowDialog() != true || dialog.SelectedEmployee is null)
            {
                return false;
            }

            try
            {
                var authClient = App.Services.GetRequiredService<IAuthApiClient>();
                var session = await localDb.GetSessionAsync()
                    ?? throw new InvalidOperationException("No workstation session exists for employee cashier login.");
                var response = await authClient.EmployeeCashierLoginAsync(
                    accessToken,
                    new EmployeeCashierLoginRequest(
                        dialog.SelectedEmployee.Id,
                        ComputeSha1Hex(dialog.Pin),
                        session.SessionId));

                ApplySessionStatus(session, response.Status);
                await localDb.SaveSessionAsync(session);
                StatusMessage = response.Message;
                return true;
            }
            catch (Exception ex)
            {
                StatusMessage = ex.Message;
                _errorDialogService.ShowError(owner, "Cashier Login Failed", ex.Message, BuildErrorDetails(ex));
            }
        }
    }

    private static void ApplySessionStatus(UserSession session, PosSessionStatusResponse status)
    {
        session.SessionId = status.SessionId;
        session.SessionName = status.SessionName;
        session.SessionOpenedAt = status.SessionOpenedAt;
        session.CashierShiftId = status.CashierShiftId;
        session.CashierShiftOpenedAt = status.CashierShiftOpenedAt;
        session.CashierShiftClosedAt = null;
        session.CashierShiftState = status.CashierShiftState ?? string.Empty;
        session.CashierIdentityType = string.IsNullOrWhiteSpace(status.CashierIdentityType) ? session.CashierIdentityType : status.CashierIdentityType;
        if (status.CashierUserId > 0)
        {
            session.CashierUserId = status.CashierUserId;
        }

        if (status.CashierEmployeeId > 0)
        {
            session.CashierEmployeeId = status.CashierEmployeeId;
        }

        if (!string.IsNullOrWhiteSpace(status.CashierUsername))
        {
            session.CashierUsername = status.CashierUsername;
        }

        session.CashierName = string.IsNullOrWhiteSpace(status.CashierName)
            ? status.CurrentCashierName ?? string.Empty
            : status.CashierName;
    }

    private static string ComputeSha1Hex(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string BuildErrorDetails(Exception ex)
    {
        var odooException = TryFindOdooException(ex);
        if (odooException is not null && odooException.ResponseBody.TrimStart().StartsWith("<", StringComparison.Ordinal))
        {
            return odooException.Message;
        }

        return ex.ToString();
    }

    private async Task<BootstrapResult> ExecuteBootstrapWithBusinessDateHandlingAsync(
        Window owner,
        BootstrapLocalStoreUseCase bootstrapUseCase,
        ILocalDatabase localDb,
        SqliteLocalOrderDraftService draftService,
        string accessToken)
    {
        while (true)
        {
            try
            {
                return await bootstrapUseCase.ExecuteAsync(
                    accessToken,
                    (_, _) => draftService.HasUnsafeBusinessDayDrafts(),
                    (_, _) => draftService.ResetBusinessDayCache());
            }
            catch (BusinessDateChangeBlockedException ex)
            {
                StatusMessage = "Business date changed. Action is required before login can continue.";
                var action = ShowBusinessDateChangedDialog(owner, ex);
                if (action == BusinessDateChangeAction.None)
                {
                    throw new BusinessDateLoginBlockedException("Login blocked until unsynced previous business date orders are synced or exported.");
                }

                if (action == BusinessDateChangeAction.RetrySync)
                {
                    await RetrySyncAsync();
                    continue;
                }

                if (action == BusinessDateChangeAction.ExportUnsyncedOrders)
                {
                    if (!CaptureManagerApproval(owner, "Export unsynced previous business date orders", ex))
                    {
                        continue;
                    }

                    var exportPath = await ExportUnsafeLocalCacheAsync(localDb, draftService);
                    await localDb.ClearUnsafeLocalOrdersAsync();
                    draftService.ClearUnsafeBusinessDayDrafts();
                    draftService.ResetBusinessDayCache();
                    StatusMessage = $"Unsynced orders exported to {exportPath}. Reloading bootstrap...";
                    continue;
                }

                if (action == BusinessDateChangeAction.ForceReset)
                {
                    if (!CanForceResetWithoutManager() && !CaptureManagerApproval(owner, "Clear local test cache / force reset", ex))
                    {
                        continue;
                    }

                    await LogForceResetAsync(accessToken, ex);
                    await localDb.ClearUnsafeLocalOrdersAsync();
                    draftService.ClearUnsafeBusinessDayDrafts();
                    draftService.ResetBusinessDayCache();
                    StatusMessage = "Local business date cache cleared. Reloading bootstrap...";
                }
            }
        }
    }

    private static BusinessDateChangeAction ShowBusinessDateChangedDialog(
        Window owner,
        BusinessDateChangeBlockedException exception)
    {
        var dialog = new BusinessDateChangedDialog(
            exception.PreviousBusinessDate,
            exception.CurrentBusinessDate,
            exception.UnsyncedOrderCount,
            exception.UnsyncedOrderTotal,
            CanShowForceReset())
        {
            Owner = owner
        };

        dialog.ShowDialog();
        return dialog.SelectedAction;
    }

    private async Task RetrySyncAsync()
    {
        StatusMessage = "Retrying unsynced order sync...";
        var syncUseCase = App.Services.GetRequiredService<SyncQueuedOrdersUseCase>();
        var result = await syncUseCase.ExecuteAsync();
        StatusMessage = $"Retry sync completed. {result.Succeeded} synced, {result.Failed} failed.";
    }

    private static async Task<string> ExportUnsafeLocalCacheAsync(
        ILocalDatabase localDb,
        SqliteLocalOrderDraftService draftService)
    {
        var unsafeOrders = await localDb.GetUnsafeLocalOrdersAsync();
        var unsafeDrafts = draftService.GetAllDrafts()
            .Where(draft => draft.Lines.Count > 0
                && draft.State is "Active" or "Confirmed" or "SyncPending" or "SyncInProgress" or "SyncFailed"
                && draft.PaymentStatus is "unpaid" or "partial" or "paid"
                && draft.State != "Synced")
            .ToList();

        var exportRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "BelreVia",
            "Exports");
        Directory.CreateDirectory(exportRoot);

        var exportPath = Path.Combine(
            exportRoot,
            $"unsynced-orders-{DateTime.Now:yyyyMMdd-HHmmss}.json");

        var payload = JsonSerializer.Serialize(
            new
            {
                ExportedAtUtc = DateTime.UtcNow,
                UnsyncedOrders = unsafeOrders,
                UnsafeDrafts = unsafeDrafts
            },
            new JsonSerializerOptions { WriteIndented = true });

        await File.WriteAllTextAsync(exportPath, payload);
        return exportPath;
    }

    private static bool CanShowForceReset()
    {
        var options = App.Services.GetRequiredService<IOptions<BusinessDateChangeOptions>>().Value;
        return options.AllowForceReset || (IsDebugBuild() && options.AllowDevelopmentCacheClear);
    }

    private static bool CanForceResetWithoutManager()
    {
        var options = App.Services.GetRequiredService<IOptions<BusinessDateChangeOptions>>().Value;
        return IsDebugBuild()
            && options.AllowDevelopmentCacheClear
            && !options.AllowForceReset;
    }

    private static bool IsDebugBuild()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }

    private static bool CaptureManagerApproval(
        Window owner,
        string reason,
        BusinessDateChangeBlockedException exception)
    {
        var approvalService = new OdooManagerApprovalService();
        var dialog = new ManagerApprovalDialog(
            reason,
            exception.UnsyncedOrderTotal ?? 0m,
            0m,
            credential => approvalService.ApproveAsync(new ManagerApprovalRequest(
                Guid.Empty.ToString(),
                "business_date_change",
                reason,
                exception.UnsyncedOrderTotal ?? 0m,
                0m,
                exception.UnsyncedOrderTotal ?? 0m,
                credential)))
        {
            Owner = owner
        };

        return dialog.ShowDialog() == true && dialog.ApprovalResult?.Approved == true;
    }

    private static async Task LogForceResetAsync(
        string accessToken,
        BusinessDateChangeBlockedException exception)
    {
        try
        {
            var eventLogClient = App.Services.GetRequiredService<IEventLogApiClient>();
            await eventLogClient.LogAsync(new EventLogRequest(
                "Business Date Force Reset",
                "system",
                "warning",
                "Local business date cache force reset was approved from POS Express.",
                $"Previous business date: {exception.PreviousBusinessDate}; current business date: {exception.CurrentBusinessDate}; unsynced order count: {exception.UnsyncedOrderCount}; total: {exception.UnsyncedOrderTotal?.ToString("0.00") ?? "n/a"}.",
                JsonSerializer.Serialize(new
                {
                    exception.PreviousBusinessDate,
                    exception.CurrentBusinessDate,
                    exception.UnsyncedOrderCount,
                    exception.UnsyncedOrderTotal,
                    exception.HasUnsafeDrafts
                }),
                true),
                accessToken);
        }
        catch (Exception logEx)
        {
            Debug.WriteLine($"BelreVia business date force reset audit log failed: {logEx}");
        }
    }

    private sealed class BusinessDateLoginBlockedException : Exception
    {
        public BusinessDateLoginBlockedException(string message) : base(message)
        {
        }
    }

    private static OdooHttpException? TryFindOdooException(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is OdooHttpException odooHttpException)
            {
                return odooHttpException;
            }
        }

        return null;
    }
}
