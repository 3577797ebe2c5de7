/*
 * Immutable record of an event id with optional sleep and resume times and resume kind.
 */
namespace Velmenia.WindowsAgent;

public sealed record LastPowerStateEvent(
    Guid EventId,
    DateTimeOffset? SleepUtc,
    DateTimeOffset? ResumeUtc,
    string? ResumeKind);
