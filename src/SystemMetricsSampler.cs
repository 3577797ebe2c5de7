/*
 * Holds what the status endpoint reports behind one lock. Poll derives CPU load from successive
 * system time samples and stamps the last-seen time, and the setters record shutdown and the
 * scheduled action. GetSnapshot then copies these, together with each store's current event, into
 * one AgentStatusSnapshot.
 */
namespace Velmenia.WindowsAgent;

/// <summary>
/// Keeps what GET /status reports: CPU load from the poller, the agent's state and scheduled
/// action, and the last power action and sleep/resume from their stores.
/// </summary>
public sealed class SystemMetricsSampler
{
    private readonly object _gate = new();
    private readonly PowerActionEventStore _powerActions;
    private readonly PowerStateEventStore _powerStates;
    private readonly DateTimeOffset _startedUtc = DateTimeOffset.UtcNow;
    private DateTimeOffset _lastSeenUtc;
    private int _cpuLoadPercent;
    /// <summary>
    /// Cumulative times from the previous successful Poll. It stays null until the first one, so
    /// the first Poll only records a baseline and the load stays 0.
    /// </summary>
    private (long Idle, long Kernel, long User)? _previousTimes;
    private bool _shuttingDown;
    private ScheduledPowerActionSnapshot? _scheduledPowerAction;

    public SystemMetricsSampler(PowerActionEventStore powerActions, PowerStateEventStore powerStates)
    {
        _powerActions = powerActions;
        _powerStates = powerStates;
        _lastSeenUtc = _startedUtc;
    }

    public void Poll()
    {
        lock (_gate)
        {
            _lastSeenUtc = DateTimeOffset.UtcNow;
            // Off Windows, or when the call fails, only the last-seen time moves and the CPU
            // figure keeps its old value.
            if (!OperatingSystem.IsWindows() || !WindowsApi.GetSystemTimes(out var idle, out var kernel, out var user))
            {
                return;
            }

            if (_previousTimes is { } previous)
            {
                // Kernel time already contains idle time, so total is all elapsed CPU time and
                // busy is total minus idle. For example, kernel 1000, user 500 and idle 600 give
                // total 1500, busy 900 and a load of 60%.
                var total = (kernel - previous.Kernel) + (user - previous.User);
                var busy = total - (idle - previous.Idle);
                // A zero interval would divide by zero, so the previous load is kept.
                if (total > 0)
                {
                    _cpuLoadPercent = (int)Math.Clamp(busy * 100 / total, 0, 100);
                }
            }

            _previousTimes = (idle, kernel, user);
        }
    }

    public void MarkShuttingDown()
    {
        lock (_gate)
        {
            _shuttingDown = true;
        }
    }

    public void SetScheduledPowerAction(ScheduledPowerActionSnapshot? scheduledPowerAction)
    {
        lock (_gate)
        {
            _scheduledPowerAction = scheduledPowerAction;
        }
    }

    public AgentStatusSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            return new AgentStatusSnapshot(
                Environment.MachineName,
                _shuttingDown ? AgentState.ShuttingDown : AgentState.Online,
                _cpuLoadPercent,
                OsBooted: true,
                ShutdownInProgress: _shuttingDown,
                _startedUtc,
                _lastSeenUtc,
                _scheduledPowerAction,
                _powerActions.Current,
                _powerStates.Current);
        }
    }
}
