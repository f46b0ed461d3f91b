/*
 * Keeps local order drafts. Saving returns the stored draft, and lookups by id or by latest active
 * draft may return null. Other members check for unsafe drafts and reset the business-day cache.
 */
using System.Collections.Generic;
using BelreVia.Desktop.Models;

namespace BelreVia.Desktop.Services;

    public interface ILocalOrderDraftService
    {
        LocalOrderDraft SaveDraft(LocalOrderDraft draft);
        LocalOrderDraft? GetDraft(string draftId);
        LocalOrderDraft? GetLatestActiveDraft();
        IReadOnlyCollection<LocalOrderDraft> GetAllDrafts();
        bool HasUnsafeBusinessDayDrafts();
        void ResetBusinessDayCache();
        void CancelDraft(string draftId);
        void UpdateDraftState(string draftId, string state);
    }
