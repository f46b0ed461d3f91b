/*
 * Keeps local order drafts in a process-memory dictionary keyed by DraftId, so drafts last only as
 * long as the instance. Drafts are stored and returned by reference, and state changes mutate the
 * same object the caller holds. Saving and state changes stamp UpdatedAtUtc, which orders the
 * listing and latest-draft queries. The business-day helpers report whether unsettled drafts exist
 * and drop the ones that need not be kept.
 */
using BelreVia.Desktop.Models;

namespace BelreVia.Desktop.Services;

public class InMemoryLocalOrderDraftService : ILocalOrderDraftService
{
    /// <summary>
    /// Not synchronized. Saving a draft whose DraftId is already present replaces the earlier
    /// entry.
    /// </summary>
    private readonly Dictionary<string, LocalOrderDraft> _drafts = [];

    public LocalOrderDraft SaveDraft(LocalOrderDraft draft)
    {
        draft.UpdatedAtUtc = DateTime.UtcNow;
        _drafts[draft.DraftId] = draft;
        return draft;
    }

    public LocalOrderDraft? GetDraft(string draftId)
    {
        return _drafts.TryGetValue(draftId, out var draft) ? draft : null;
    }

    public IReadOnlyCollection<LocalOrderDraft> GetAllDrafts()
    {
        return _drafts.Values.OrderByDescending(x => x.UpdatedAtUtc).ToList();
    }

    public void CancelDraft(string draftId)
    {
        if (!_drafts.TryGetValue(draftId, out var draft))
        {
            return;
        }

        // Only Active drafts can be cancelled; a draft in any other state is left unchanged.
        if (draft.State != "Active")
        {
            return;
        }

        draft.State = "Cancelled";
        draft.UpdatedAtUtc = DateTime.UtcNow;
        _drafts[draftId] = draft;
    }

    public LocalOrderDraft? GetLatestActiveDraft()
    {
        // Active drafts with no lines are ignored.
        return _drafts.Values
            .Where(x => x.State == "Active" && x.Lines.Count > 0)
            .OrderByDescending(x => x.UpdatedAtUtc)
            .FirstOrDefault();
    }

    public void UpdateDraftState(string draftId, string state)
    {
        if (_drafts.TryGetValue(draftId, out var draft))
        {
            draft.State = state;
            draft.UpdatedAtUtc = DateTime.UtcNow;
            _drafts[draftId] = draft;
        }
    }

    /// <summary>
    /// Each `is … or …` pattern binds tighter than `&amp;&amp;`. The result is true when any draft
    /// has lines, is Active or in a confirmed or sync state, and is unpaid, partial or paid.
    /// </summary>
    public bool HasUnsafeBusinessDayDrafts()
    {
        return _drafts.Values.Any(draft =>
            draft.Lines.Count > 0
            && draft.State is "Active" or "Confirmed" or "SyncPending" or "SyncInProgress" or "SyncFailed"
            && draft.PaymentStatus is "unpaid" or "partial" or "paid"
            && draft.State != "Synced");
    }

    public void ResetBusinessDayCache()
    {
        // A draft is kept if it is in a sync state, or if it is unpaid or partial and has lines;
        // every other draft is removed. Example: Active, unpaid, two lines → kept. Active, paid →
        // removed. Synced, unpaid, no lines → removed. Keys are collected first so the dictionary
        // is not modified while being enumerated.
        var removableIds = _drafts
            .Where(pair => pair.Value.State is not ("SyncPending" or "SyncInProgress" or "SyncFailed")
                && (pair.Value.PaymentStatus is not ("unpaid" or "partial")
                    || pair.Value.Lines.Count <= 0))
            .Select(pair => pair.Key)
            .ToList();

        foreach (var draftId in removableIds)
        {
            _drafts.Remove(draftId);
        }
    }
}
