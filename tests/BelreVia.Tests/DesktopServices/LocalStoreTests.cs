/*
 * Exercises two SQLite stores that the desktop app keeps in the user's local application data
 * folder: order drafts and POS notifications. Both test classes belong to the xUnit collection
 * Desktop local data, so they never run in parallel against the same files. The stores are not
 * reset between tests, so each test gives its records fresh GUIDs and looks only at those, or
 * marks everything read first. The draft tests cover listing order, reopening, cancelling and
 * end-of-day cleanup. The notification test checks one notification per call-center order revision
 * and that marking all read clears the unread count.
 */
#pragma warning disable CA1416 // the desktop assembly targets Windows; these classes need no WPF at run time
using System.Runtime.CompilerServices;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services;

namespace BelreVia.Tests.DesktopServices;

internal static class LocalDataFolder
{
    /// <summary>
    /// The drafts and notifications databases live under the user's local application data
    /// folder; on Linux that folder follows XDG_DATA_HOME, so the test run points it at a temporary
    /// folder before any test starts.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryFolder()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("belrevia-tests-").FullName);
}

[Collection("Desktop local data")]
public class LocalOrderDraftServiceTests
{
    /// <summary>
    /// Each draft gets a fresh id and a random order number because the store outlives the test.
    /// When present, the single line is a combo meal: 2 at 28.5 makes 57, with one drink selection
    /// carrying an extra price of 2.
    /// </summary>
    private static LocalOrderDraft Draft(string state = "Active", string payment = "unpaid", bool withLine = true) => new()
    {
        DraftId = Guid.NewGuid().ToString(), OrderNumber = "POS-" + Guid.NewGuid().ToString("N")[..6], OrderTypeCode = "TAKEAWAY",
        OrderTypeName = "Takeaway", State = state, PaymentStatus = payment, PaymentState = payment, Total = 57m, TableNumber = "T4",
        PaymentLines = [new LocalOrderPaymentLine { PaymentMethodCode = "CASH", Amount = 57m, TenderedAmount = 60m, IsCash = true }],
        Lines = withLine
            ? [new LocalOrderDraftLine { LineId = "l1", ProductId = "p-combo", ProductName = "Meal", Quantity = 2, UnitPrice = 28.5m, LineTotal = 57m, IsComboParent = true,
                ComboSelections = [new ComboOrderSelection { GroupExternalId = "drinks", ProductName = "Cola", ExtraPrice = 2m }] }]
            : []
    };

    [Fact]
    public void Drafts_are_saved_listed_reopened_and_only_active_ones_cancelled()
    {
        var service = new SqliteLocalOrderDraftService();
        var older = service.SaveDraft(Draft());
        var paid = service.SaveDraft(Draft(state: "Paid", payment: "paid"));
        var empty = service.SaveDraft(Draft(withLine: false));

        // Because the store is shared, the listing is narrowed to this test's three drafts before
        // their order is checked; the most recently saved comes first.
        var ids = service.GetAllDrafts().Select(x => x.DraftId).Where(id => id == older.DraftId || id == paid.DraftId || id == empty.DraftId);
        Assert.Equal([empty.DraftId, paid.DraftId, older.DraftId], ids);
        Assert.Equal(older.DraftId, service.GetLatestActiveDraft()?.DraftId); // the newer active draft has no items

        var reopened = service.GetDraft(older.DraftId)!;
        var line = Assert.Single(reopened.Lines);
        Assert.Equal((2, 28.5m, "Cola"), (line.Quantity, line.UnitPrice, Assert.Single(line.ComboSelections).ProductName));
        Assert.Equal(("T4", 57m, 60m), (reopened.TableNumber, reopened.Total, Assert.Single(reopened.PaymentLines).TenderedAmount));
        // An unknown id yields null instead of throwing.
        Assert.Null(service.GetDraft("missing"));

        // Cancelling affects only an active draft: the active one turns Cancelled, while the paid
        // one keeps its Paid state.
        service.CancelDraft(older.DraftId);
        service.CancelDraft(paid.DraftId);
        Assert.Equal("Cancelled", service.GetDraft(older.DraftId)!.State);
        Assert.Equal("Paid", service.GetDraft(paid.DraftId)!.State);
    }

    [Fact]
    public void End_of_day_cleanup_keeps_drafts_waiting_to_sync_and_unpaid_carts()
    {
        var service = new SqliteLocalOrderDraftService();
        var unpaid = service.SaveDraft(Draft());
        var syncing = service.SaveDraft(Draft(state: "SyncPending", payment: "paid"));
        var paid = service.SaveDraft(Draft(state: "Confirmed", payment: "paid"));
        var empty = service.SaveDraft(Draft(withLine: false));
        // An unpaid cart with items, or a draft still waiting to sync, makes the business day
        // unsafe to close.
        Assert.True(service.HasUnsafeBusinessDayDrafts());

        // The reset deletes the paid Confirmed draft and the empty draft, but keeps the unpaid
        // cart and the SyncPending draft.
        service.ResetBusinessDayCache();

        Assert.NotNull(service.GetDraft(unpaid.DraftId));
        Assert.NotNull(service.GetDraft(syncing.DraftId));
        Assert.Null(service.GetDraft(paid.DraftId));
        Assert.Null(service.GetDraft(empty.DraftId));
    }
}

[Collection("Desktop local data")]
public class PosNotificationServiceTests
{
    /// <summary>
    /// The order ref is CC- followed by the first four characters of the id; between calls in the
    /// test only the revision changes.
    /// </summary>
    private static BranchCallCenterOrderSnapshot Order(string id, int revision)
        => new(id, "CC-" + id[..4], "delivery", "Nour", "0100", revision, AmountTotal: 120m);

    [Fact]
    public void A_new_then_changed_call_center_order_is_notified_once_per_state()
    {
        var service = new SqlitePosNotificationService();
        // Marking everything read first means the unread counts below start from zero, whatever
        // earlier tests left in the shared store.
        service.MarkAllRead(DateTime.UtcNow);
        var id = Guid.NewGuid().ToString("N");

        var first = service.ObserveCallCenterOrder(Order(id, 1));
        Assert.Equal((true, "call_center_order_new", 1), (first.Inserted, first.Type, first.UnreadCount));
        // Observing the same revision a second time inserts nothing.
        Assert.False(service.ObserveCallCenterOrder(Order(id, 1)).Inserted);

        var changed = service.ObserveCallCenterOrder(Order(id, 2));
        // A higher revision inserts an update notification keyed by id and revision, so repeating
        // revision 2 is ignored in turn; the unread count is now 2.
        Assert.Equal((true, "call_center_order_updated", 2, $"update:{id}:revision:2"), (changed.Inserted, changed.Type, changed.UnreadCount, changed.EventKey));
        Assert.False(service.ObserveCallCenterOrder(Order(id, 2)).Inserted);

        service.MarkAllRead(DateTime.UtcNow);
        Assert.Equal(0, service.GetUnreadCount());
        // Notifications come back newest first, so the update comes before the new-order entry,
        // and both now carry a read time.
        var mine = service.GetNotifications(100).Where(x => x.CallCenterOrderId == id).ToList();
        Assert.Equal(["call_center_order_updated", "call_center_order_new"], mine.Select(x => x.Type));
        Assert.All(mine, x => Assert.NotNull(x.ReadAtUtc));
        Assert.Equal("CC-" + id[..4], mine[0].OrderRef);
    }
}
