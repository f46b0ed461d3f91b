/*
 * Refreshes the locally stored branch setup from the server bootstrap and guards against a
 * business-day change that would strand unsynced local work. It reads the stored branch profile
 * before it fetches the bootstrap, so it can compare the old and new business dates. It checks for
 * unsafe orders and drafts only when both dates are present and differ, and either one aborts with
 * an exception before anything is written. If the check passes, it runs the optional cache reset,
 * saves the full payload with defaults filled in, and returns a summary of counts and session
 * flags.
 */
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;

namespace BelreVia.Application.UseCases.Bootstrap;

public class BootstrapLocalStoreUseCase
{
    private readonly IBootstrapApiClient _bootstrapApiClient;
    private readonly ILocalDatabase _localDatabase;

    public BootstrapLocalStoreUseCase(
        IBootstrapApiClient bootstrapApiClient,
        ILocalDatabase localDatabase)
    {
        _bootstrapApiClient = bootstrapApiClient;
        _localDatabase = localDatabase;
    }

    public async Task<BootstrapResult> ExecuteAsync(
        string accessToken,
        Func<string, string, bool>? hasUnsafeLocalDrafts = null,
        Action<string, string>? resetLocalBusinessDayCache = null,
        CancellationToken cancellationToken = default)
    {
        var existingBranch = await _localDatabase.GetBranchProfileAsync(cancellationToken);
        var bootstrap = await _bootstrapApiClient.GetBootstrapAsync(accessToken, cancellationToken);

        // A missing stored profile or date becomes empty here, so the first bootstrap on a fresh
        // store never counts as a date change.
        var oldBusinessDate = existingBranch?.BusinessDate ?? string.Empty;
        var newBusinessDate = bootstrap.BusinessDate ?? string.Empty;
        // Both dates must be non-blank and differ ordinally. A stored empty date and a server date
        // gives false, so the code goes straight to saving. Two strings for the same day in
        // different formats still count as a change.
        var businessDateChanged = !string.IsNullOrWhiteSpace(oldBusinessDate)
                                  && !string.IsNullOrWhiteSpace(newBusinessDate)
                                  && !string.Equals(oldBusinessDate, newBusinessDate, StringComparison.Ordinal);

        if (businessDateChanged)
        {
            var unsafeLocalOrderSummary = await _localDatabase.GetUnsafeLocalOrderSummaryAsync(cancellationToken);
            var hasUnsafeDrafts = hasUnsafeLocalDrafts?.Invoke(oldBusinessDate, newBusinessDate) ?? false;

            // Throwing here happens before SaveBootstrapAsync and before the reset callback, so
            // the local store keeps its old business date and cache until the unsafe orders or
            // drafts are dealt with.
            if (unsafeLocalOrderSummary.Count > 0 || hasUnsafeDrafts)
            {
                throw new BusinessDateChangeBlockedException(
                    oldBusinessDate,
                    newBusinessDate,
                    unsafeLocalOrderSummary.Count,
                    unsafeLocalOrderSummary.TotalAmount,
                    hasUnsafeDrafts);
            }

            // The reset gets both dates and runs only after the safety check passes. It runs
            // before the new payload is saved.
            resetLocalBusinessDayCache?.Invoke(oldBusinessDate, newBusinessDate);
        }

        // Null server collections become empty arrays, and a blank closure mode defaults to
        // "full". Categories and Products are passed through unchanged.
        await _localDatabase.SaveBootstrapAsync(new BootstrapPayload
        {
            BranchCode = bootstrap.BranchCode,
            BranchName = bootstrap.BranchName,
            CurrencyCode = bootstrap.CurrencyCode,
            PosConfigCode = bootstrap.PosConfigCode,
            OrderSequencePrefix = bootstrap.OrderSequencePrefix,
            OrderSequencePadding = bootstrap.OrderSequencePadding,
            OrderSequenceNext = bootstrap.OrderSequenceNext,
            BusinessDate = bootstrap.BusinessDate ?? string.Empty,
            SessionId = bootstrap.SessionId,
            SessionName = bootstrap.SessionName,
            SessionOpenedAt = bootstrap.SessionOpenedAt,
            SessionState = bootstrap.SessionState ?? string.Empty,
            StockControlEnabled = bootstrap.StockControlEnabled,
            StockLocationId = bootstrap.StockLocationId,
            StockLocationName = bootstrap.StockLocationName,
            ShowAvailableStockOnItems = bootstrap.ShowAvailableStockOnItems,
            BlockSaleWhenOutOfStock = bootstrap.BlockSaleWhenOutOfStock,
            SessionClosureMode = string.IsNullOrWhiteSpace(bootstrap.SessionClosureMode) ? "full" : bootstrap.SessionClosureMode,
            ClosingDifferenceTolerance = bootstrap.ClosingDifferenceTolerance,
            RequireManagerApprovalForDifference = bootstrap.RequireManagerApprovalForDifference,
            EmployeeLoginEnabled = bootstrap.EmployeeLoginEnabled,
            AllowedEmployees = bootstrap.AllowedEmployees ?? Array.Empty<AllowedCashierEmployee>(),
            Categories = bootstrap.Categories,
            Products = bootstrap.Products,
            ComboGroups = bootstrap.ComboGroups ?? Array.Empty<ComboGroup>(),
            PaymentMethods = bootstrap.PaymentMethods ?? Array.Empty<PaymentMethod>(),
            Tables = bootstrap.Tables ?? Array.Empty<PosTable>()
        }, cancellationToken);

        var sessionState = bootstrap.SessionState ?? string.Empty;
        // The session counts as open if the server flag is set or the state is "opened" or "open"
        // in any case. For example, the state "OPEN" with HasOpenSession false still yields true.
        var hasOpenSession = bootstrap.HasOpenSession
            || string.Equals(sessionState, "opened", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sessionState, "open", StringComparison.OrdinalIgnoreCase);

        // HasSession is reported true whenever SessionId is positive, even if the server flag is
        // false. A blank workstation type becomes "branch_pos" and a blank runtime mode becomes
        // "POS".
        return new BootstrapResult(
            true,
            businessDateChanged
                ? $"Bootstrap synced for {bootstrap.BranchName}; business date changed from {oldBusinessDate} to {newBusinessDate}"
                : $"Bootstrap synced for {bootstrap.BranchName}",
            bootstrap.Categories.Count,
            bootstrap.Products.Count,
            bootstrap.SessionId,
            sessionState,
            bootstrap.HasSession || bootstrap.SessionId > 0,
            hasOpenSession,
            bootstrap.CanStartNew,
            bootstrap.CanResumeClosing,
            bootstrap.EmployeeLoginEnabled,
            bootstrap.AllowedEmployees ?? Array.Empty<AllowedCashierEmployee>(),
            string.IsNullOrWhiteSpace(bootstrap.WorkstationType) ? "branch_pos" : bootstrap.WorkstationType,
            string.IsNullOrWhiteSpace(bootstrap.RuntimeMode) ? "POS" : bootstrap.RuntimeMode);
    }
}
