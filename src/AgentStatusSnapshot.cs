/*
 * Immutable status record with value equality. When omitted, the three power fields default to
 * null, monitoring to true and platform to "windows".
 */
namespace Velmenia.WindowsAgent;

public sealed record AgentStatusSnapshot(
    string Host,
    AgentState State,
    int CpuLoadPercent,
    bool OsBooted,
    bool ShutdownInProgress,
    DateTimeOffset StartedUtc,
    DateTimeOffset LastSeenUtc,
    ScheduledPowerActionSnapshot? ScheduledPowerAction = null,
    LastPowerActionSnapshot? LastPowerAction = null,
    LastPowerStateEvent? LastPowerStateEvent = null,
    bool PowerStateMonitoring = true,
    string Platform = "windows");
