/*
 * Immutable record for one event log entry: name, type, level, message, details, JSON payload and
 * outcome.
 */
namespace BelreVia.Application.Contracts.Api;

public record EventLogRequest(
    string Name,
    string EventType,
    string Level,
    string Message,
    string Details,
    string PayloadJson,
    bool Success);
