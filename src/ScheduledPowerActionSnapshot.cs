/*
 * Scheduled power action record; unlike the request, its delay and batch path cannot be null.
 */
namespace Velmenia.WindowsAgent;

public sealed record ScheduledPowerActionSnapshot(
    string Action,
    int DelaySeconds,
    DateTimeOffset RequestedUtc,
    DateTimeOffset ScheduledForUtc,
    string BatchPath,
    bool Force);
