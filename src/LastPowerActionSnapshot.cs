/*
 * Immutable record of one power action's request, scheduled and optional execution times.
 */
namespace Velmenia.WindowsAgent;

public sealed record LastPowerActionSnapshot(
    Guid EventId,
    string Action,
    DateTimeOffset RequestedUtc,
    DateTimeOffset ScheduledForUtc,
    DateTimeOffset? ExecutingUtc);
