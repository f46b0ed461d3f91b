/*
 * Bundles branch, session, catalog and payment data with the pending queue count in one record;
 * branch and session may be null.
 */
using BelreVia.Core.Entities;

namespace BelreVia.Application.Contracts.Sync;

public record DashboardSnapshot(
    BranchProfile? Branch,
    UserSession? Session,
    IReadOnlyList<Category> Categories,
    IReadOnlyList<Product> Products,
    IReadOnlyList<ComboGroup> ComboGroups,
    IReadOnlyList<PaymentMethod> PaymentMethods,
    int PendingQueueCount);
