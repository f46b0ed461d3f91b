/*
 * Request and reply records for pushing one cash movement tagged with its device and workstation;
 * the reply reports acceptance, remote identifiers and sync state.
 */
using BelreVia.Core.Entities;

namespace BelreVia.Application.Contracts.Api;

public record PushCashMovementRequest(string DeviceCode, string WorkstationName, CashMovement Movement);

public record PushCashMovementResponse(bool Accepted, string RemoteMovementId, string RemoteMovementName, string SyncState, string Message);
