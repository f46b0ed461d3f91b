/*
 * Checks and edits the dine-in table for the current order draft.
 * ValidateDraftHallTableAvailableAsync first rejects a table held by another unpaid local draft,
 * then asks the remote availability client, using the stored session token, and accepts a table
 * that is free or already held by this draft. OpenTablesAsync moves the order to the hall type
 * when it may, then EditDineInContextAsync shows the context dialog, copies its results back,
 * saves the draft and, for an unpaid order already in the sync flow, records the old table and
 * requeues the order. GetLocalTableReservations gives the dialog the tables that other local
 * drafts hold.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Printing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Persistence;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;
using BelreVia.Desktop.Models;
using BelreVia.Desktop.Services;
using BelreVia.Desktop.Services.Printing;
using BelreVia.Desktop.Views;

namespace BelreVia.Desktop.ViewModels;

public partial class MainPosViewModel : INotifyPropertyChanged
{
    private static readonly TimeSpan PrintJobPollingInterval = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan CallCenterOrderPollingInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Returns false and sets LocalDraftStatus to the reason. Every failure path, including a
    /// missing client or session, blocks the table rather than letting it through.
    /// </summary>
    private async Task<bool> ValidateDraftHallTableAvailableAsync(LocalOrderDraft draft)
    {
        // Only hall orders are checked, so any other order type passes without a table.
        if (draft.OrderTypeCode != "DINE_IN")
            return true;

        if (string.IsNullOrWhiteSpace(draft.TableId))
        {
            LocalDraftStatus = "Hall orders require an available Odoo table selection.";
            return false;
        }

        // Other unpaid hall drafts in one of five in-progress states count as holding their table.
        // The current draft is left out so it can't block itself. They are projected to PosTable
        // so that SameTable can match them the same way as remote tables.
        var localReservation = _draftService.GetAllDrafts()
            .Where(x => x.DraftId != draft.DraftId && x.OrderTypeCode == "DINE_IN" && (x.State == "Active" || x.State == "Confirmed" || x.State == "SyncPending" || x.State == "SyncInProgress" || x.State == "SyncFailed") && x.PaymentStatus != "paid")
            .Select(x => new PosTable { Id = x.TableId ?? string.Empty, TableId = x.TableId ?? string.Empty, TableName = x.TableNumber ?? x.TableId ?? string.Empty, Name = x.TableNumber ?? x.TableId ?? string.Empty, OccupiedByOrderNumber = x.OrderNumber, OccupiedByExternalId = x.DraftId })
            .FirstOrDefault(x => SameTable(draft.TableId, draft.TableNumber, x));
        // The local check comes first, so a clash with another draft on this machine fails without
        // a network call.
        if (localReservation is not null)
        {
            LocalDraftStatus = $"Table {draft.TableNumber ?? draft.TableId} is already occupied by order {localReservation.OccupiedByOrderNumber}.";
            Debug.WriteLine($"BelreVia: sync table validation failed local table={draft.TableId}/{draft.TableNumber} occupiedBy={localReservation.OccupiedByOrderNumber}");
            return false;
        }

        if (_tableAvailabilityApiClient is null || _localDatabase is null)
        {
            LocalDraftStatus = "Cannot validate Hall table availability from Odoo.";
            return false;
        }

        var session = await _localDatabase.GetSessionAsync();
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            LocalDraftStatus = "Cannot validate Hall table availability without an active session.";
            return false;
        }

        // The draft id is sent along with the token when asking for availability.
        var availability = await _tableAvailabilityApiClient.GetAvailabilityAsync(session.AccessToken, draft.DraftId);
        var selected = availability.Tables.FirstOrDefault(x => SameTable(draft.TableId, draft.TableNumber, x));
        // A table missing from the remote list is refused. An occupied table is still allowed when
        // the occupancy belongs to this draft, for example when re-syncing an order already seated
        // there.
        var allowed = selected is not null && (selected.IsAvailable || IsCurrentDraftTableOccupancy(selected, draft.DraftId, draft.OrderNumber));
        Debug.WriteLine($"BelreVia: sync table validation table={draft.TableId}/{draft.TableNumber} allowed={allowed} remoteCount={availability.Tables.Count}");
        if (allowed)
            return true;

        // selected may be null here, because the table was not in the list, and then the message
        // says "another order".
        LocalDraftStatus = $"Table {draft.TableNumber ?? draft.TableId} is already occupied by order {(string.IsNullOrWhiteSpace(selected?.OccupiedByOrderNumber) ? "another order" : selected!.OccupiedByOrderNumber)}.";
        return false;
    }

    /// <summary>
    /// Ids win over names: names are compared only when either side lacks an id. For example,
    /// tableId "T5" against a table with an empty TableId and Id "t5" matches, ignoring case. If
    /// both ids are present but differ, equal names do not make a match.
    /// </summary>
    private static bool SameTable(string? tableId, string? tableName, PosTable table)
    {
        // TableId is preferred, and Id is the fallback when it is blank; names follow the same
        // rule with TableName and Name.
        var candidateId = string.IsNullOrWhiteSpace(table.TableId) ? table.Id : table.TableId;
        if (!string.IsNullOrWhiteSpace(tableId) && !string.IsNullOrWhiteSpace(candidateId))
            return string.Equals(tableId, candidateId, StringComparison.OrdinalIgnoreCase);

        var candidateName = string.IsNullOrWhiteSpace(table.TableName) ? table.Name : table.TableName;
        return !string.IsNullOrWhiteSpace(tableName) && string.Equals(tableName, candidateName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The occupancy is this draft's own if the table is flagged as the current order's, or if its
    /// occupying external id equals the draft id, or if its occupying order number equals the order
    /// number. Blank ids and numbers never match.
    /// </summary>
    private static bool IsCurrentDraftTableOccupancy(PosTable table, string? draftId, string? orderNumber)
    {
        if (table.IsCurrentOrderTable)
            return true;

        if (!string.IsNullOrWhiteSpace(draftId) && string.Equals(table.OccupiedByExternalId, draftId, StringComparison.OrdinalIgnoreCase))
            return true;

        return !string.IsNullOrWhiteSpace(orderNumber) && string.Equals(table.OccupiedByOrderNumber, orderNumber, StringComparison.OrdinalIgnoreCase);
    }

    private async Task OpenTablesAsync()
    {
        Debug.WriteLine($"BelreVia: Tables button clicked orderType={SelectedOrderType?.Code} uuid={_currentDraftId}");
        // The order type changes to hall only when it is not already hall and may be changed.
        // Otherwise the dialog opens for the current type.
        if (!IsHallFulfillment && CanChangeOrderType)
        {
            var hall = OrderTypes.FirstOrDefault(x => x.Code == "DINE_IN");
            if (hall is not null)
                SelectedOrderType = hall;
        }

        await EditDineInContextAsync();
    }

    private async Task EditDineInContextAsync()
    {
        // The old table is captured before the dialog results overwrite TableId and TableNumber,
        // so that a switch can be detected and recorded.
        var previousTableId = TableId;
        var previousTableNumber = TableNumber;
        var session = _localDatabase is null ? null : await _localDatabase.GetSessionAsync();
        var title = OrderMode + " Context";
        // The dialog is read-only when the context can't be edited. It also receives the local
        // reservations, so it can show tables held by other drafts.
        var dialog = new DineInContextDialog(title, IsHallFulfillment, !CanEditOrderContext, _customerApiClient, _tableAvailabilityApiClient, session?.AccessToken, _currentDraftId, GetLocalTableReservations(), PartnerExternalId, CustomerName, CustomerPhone, CustomerAddress, TableId, TableNumber, FloorId, FloorName, CaptainName, CustomerNote);
        SetSafeOwner(dialog);

        // Cancelling leaves every field and the saved draft untouched.
        if (dialog.ShowDialog() != true)
            return;

        CustomerName = dialog.CustomerNameResult;
        CustomerPhone = dialog.CustomerPhoneResult;
        CustomerAddress = dialog.CustomerAddressResult;
        PartnerExternalId = dialog.PartnerIdResult;
        TableId = dialog.TableIdResult;
        TableNumber = dialog.TableNumberResult;
        FloorId = dialog.FloorIdResult;
        FloorName = dialog.FloorNameResult;
        CaptainName = dialog.CaptainNameResult;
        CustomerNote = dialog.CustomerNoteResult;

        // Null is treated as empty and case is ignored, so null to "" or "t5" to "T5" is not a
        // table change.
        var tableChanged = !string.Equals(previousTableId ?? string.Empty, TableId ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                           || !string.Equals(previousTableNumber ?? string.Empty, TableNumber ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        if (tableChanged && IsHallFulfillment)
        {
            // Preserve the table actually linked to the Odoo order as the source for the next sync.
            var changedDraft = _draftService.GetDraft(_currentDraftId!);
            // The origin table is written only when no pending change is stored yet. Switching A
            // to B to C before a sync keeps A as the source.
            if (changedDraft is not null && string.IsNullOrWhiteSpace(changedDraft.PendingTableChangeFromId ?? changedDraft.PendingTableChangeFromNumber))
            {
                changedDraft.PendingTableChangeFromId = previousTableId;
                changedDraft.PendingTableChangeFromNumber = previousTableNumber;
                _draftService.SaveDraft(changedDraft);
            }
            // The new table is saved to the draft before the state check below.
            SaveCurrentDraft();
            Debug.WriteLine($"BelreVia: table switch UUID={_currentDraftId} state={OrderState} payment={PaymentStatus} sync={OrderState} previous={previousTableId}/{previousTableNumber} new={TableId}/{TableNumber}");
            // Only unpaid orders already synced, failed or pending go back into the sync queue.
            // Active or confirmed drafts are just saved and fall through to the status message.
            if ((OrderState == "Synced" || OrderState == "SyncFailed" || OrderState == "SyncPending") && PaymentStatus != "paid")
            {
                OrderState = "SyncPending";
                SaveCurrentDraft();
                QueueCurrentDraftForSyncAsync("table_change");
                TriggerAutoSync();
                LocalDraftStatus = "Table switched to " + (TableNumber ?? TableId) + "; queued for sync.";
                return;
            }
        }
        else
            SaveCurrentDraft();

        LocalDraftStatus = tableChanged && IsHallFulfillment ? $"Table switched to {TableNumber ?? TableId} · {DateTime.Now:hh:mm:ss tt}" : $"Order context saved · {DateTime.Now:hh:mm:ss tt}";
    }

    /// <summary>
    /// Uses the same state and payment filter as the validation, but also drops drafts that have
    /// neither a table id nor a number. Each result is marked not available and carries the order,
    /// customer, total and creation time.
    /// </summary>
    private IReadOnlyList<PosTable> GetLocalTableReservations()
    {
        var reservations = _draftService.GetAllDrafts()
            .Where(draft => draft.DraftId != _currentDraftId
                            && draft.OrderTypeCode == "DINE_IN"
                            && !string.IsNullOrWhiteSpace(draft.TableId ?? draft.TableNumber)
                            && (draft.State == "Active" || draft.State == "Confirmed" || draft.State == "SyncPending" || draft.State == "SyncInProgress" || draft.State == "SyncFailed")
                            && draft.PaymentStatus != "paid")
            .Select(draft => new PosTable
            {
                Id = draft.TableId ?? string.Empty,
                ExternalId = draft.TableId ?? string.Empty,
                TableId = draft.TableId ?? string.Empty,
                TableName = draft.TableNumber ?? draft.TableId ?? string.Empty,
                Name = draft.TableNumber ?? draft.TableId ?? string.Empty,
                FloorId = draft.FloorId ?? string.Empty,
                FloorName = draft.FloorName ?? string.Empty,
                IsAvailable = false,
                OccupiedByOrderNumber = draft.OrderNumber,
                OccupiedByExternalId = draft.DraftId,
                ReservedAt = draft.CreatedAtUtc,
                CustomerName = draft.CustomerName ?? string.Empty,
                TotalAmount = draft.Total
            })
            .ToList();
        Debug.WriteLine($"BelreVia: local active table reservations count={reservations.Count} current={_currentDraftId}");
        foreach (var reservation in reservations)
            Debug.WriteLine($"BelreVia: local reserved table id={reservation.TableId} name={reservation.TableName} by={reservation.OccupiedByOrderNumber}/{reservation.OccupiedByExternalId}");
        return reservations;
    }
}
