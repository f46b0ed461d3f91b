/*
 * Requests a manager approval described by a request and returns its result asynchronously, with
 * optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using BelreVia.Desktop.Models;

namespace BelreVia.Desktop.Services;

public interface IManagerApprovalService
{
    Task<ManagerApprovalResult> ApproveAsync(
        ManagerApprovalRequest request,
        CancellationToken cancellationToken = default);
}
