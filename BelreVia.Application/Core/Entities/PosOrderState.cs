namespace BelreVia.Core.Entities;

/// <summary>
/// Order states whose names are the state strings the POS stores (compared through nameof).
/// </summary>
public enum PosOrderState
{
    Active,
    Confirmed,
    Synced,
    SyncFailed
}
