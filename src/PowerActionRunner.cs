/*
 * Carries out restart and shutdown requests on Windows, either at once or after a delay counted
 * down in process, optionally running a .bat or .cmd file first and recording each request in a
 * PowerActionEventStore. Request validates the input, persists the event, then replaces any
 * earlier pending countdown, so at most one scheduled action is live at a time. A scheduled run is
 * tracked by the CancellationTokenSource in _scheduledCancellation, which _gate guards. Cancel
 * stops that countdown, clears the pending event and asks shutdown.exe to abort. For both kinds of
 * request, the actual power change is a shutdown.exe call with a zero timeout.
 */
using System.Diagnostics;

namespace Velmenia.WindowsAgent;

public sealed class PowerActionRunner
{
    /// <summary>
    /// Upper bound used to clamp requested delays.
    /// </summary>
    private const int MaxDelaySeconds = 315360000;
    // Task.Delay waits at most about 49 days at a time.
    private const int MaxDelayStepSeconds = 4294967;

    /// <summary>
    /// Source for the one pending countdown, or null when none is scheduled; it is swapped only
    /// under _gate and cancelled outside it.
    /// </summary>
    private CancellationTokenSource? _scheduledCancellation;
    private readonly PowerActionEventStore _eventStore;
    private readonly object _gate = new();

    public PowerActionRunner(PowerActionEventStore eventStore)
    {
        _eventStore = eventStore;
    }

    /// <summary>
    /// Returns once the action has started or been scheduled; the scheduled path does not wait for
    /// the delay.
    /// </summary>
    public PowerActionResult Request(PowerActionKind action, PowerActionRequest? request, Action? onExecuting = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Power actions are only available on Windows.");
        }

        var requestedUtc = DateTimeOffset.UtcNow;
        var actionName = action == PowerActionKind.Restart ? "restart" : "shutdown";
        // A null request, missing delay or negative delay all give 0, meaning run now; with a null
        // request Force is false and there is no batch file.
        var delaySeconds = Math.Clamp(request?.DelaySeconds ?? 0, 0, MaxDelaySeconds);
        var executeAtUtc = requestedUtc.AddSeconds(delaySeconds);
        // Validation happens before anything is persisted or cancelled, so a bad batch path throws
        // and leaves any existing schedule untouched.
        var batchPath = NormalizeBatchPath(request?.BatchPath);
        var force = request?.Force ?? false;
        var persistedEvent = _eventStore.Schedule(actionName, requestedUtc, executeAtUtc);

        // A new request always supersedes a pending one, even an immediate one.
        CancelScheduledTimer();

        if (delaySeconds == 0)
        {
            // Immediate path: mark executing, notify the caller, run the batch file to completion,
            // then start shutdown.exe.
            _eventStore.MarkExecuting(persistedEvent);
            onExecuting?.Invoke();
            RunBatchIfNeeded(batchPath);
            StartWindowsPowerAction(action, delaySeconds: 0, force);
        }
        else
        {
            var cancellation = new CancellationTokenSource();
            CancellationTokenSource? previous;
            lock (_gate)
            {
                previous = _scheduledCancellation;
                _scheduledCancellation = cancellation;
            }

            previous?.Cancel();
            previous?.Dispose();

            // Fire-and-forget: RunScheduledAction catches its own failures and logs them.
            _ = RunScheduledAction(action, delaySeconds, batchPath, force, onExecuting, persistedEvent, cancellation.Token);
        }

        return new PowerActionResult(true, actionName, delaySeconds == 0 ? $"{actionName} requested" : $"{actionName} scheduled", requestedUtc, delaySeconds, executeAtUtc, batchPath, batchPath is not null, force);
    }

    public void Cancel()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Power actions are only available on Windows.");
        }

        CancelScheduledTimer();
        _eventStore.ClearPending();
        TryAbortWindowsShutdown();
    }

    /// <summary>
    /// Waits out the delay in chunks no longer than MaxDelayStepSeconds. For example, 10,000,000
    /// seconds becomes waits of 4,294,967, 4,294,967 and 1,410,066 seconds. It then runs the same
    /// steps as the immediate path.
    /// </summary>
    private async Task RunScheduledAction(PowerActionKind action, int delaySeconds, string? batchPath, bool force, Action? onExecuting, LastPowerActionSnapshot persistedEvent, CancellationToken cancellationToken)
    {
        try
        {
            for (var remaining = delaySeconds; remaining > 0; remaining -= MaxDelayStepSeconds)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(remaining, MaxDelayStepSeconds)), cancellationToken);
            }

            // Catches a cancellation that arrives just after the last wait finishes, before
            // anything is marked executing.
            cancellationToken.ThrowIfCancellationRequested();
            _eventStore.MarkExecuting(persistedEvent);
            onExecuting?.Invoke();
            RunBatchIfNeeded(batchPath);
            StartWindowsPowerAction(action, delaySeconds: 0, force);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            BootstrapLog.WriteException("scheduled power action failed", ex);
        }
        finally
        {
            lock (_gate)
            {
                // Disposes and clears the source only if it is still this run's; if a newer
                // request has already replaced it, the newer one is left alone.
                if (_scheduledCancellation?.Token == cancellationToken)
                {
                    _scheduledCancellation.Dispose();
                    _scheduledCancellation = null;
                }
            }
        }
    }

    /// <summary>
    /// Takes the source out under the lock, then cancels and disposes it outside the lock; a
    /// pending RunScheduledAction then ends through its OperationCanceledException branch.
    /// </summary>
    private void CancelScheduledTimer()
    {
        CancellationTokenSource? cancellation;
        lock (_gate)
        {
            cancellation = _scheduledCancellation;
            _scheduledCancellation = null;
        }

        if (cancellation is not null)
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
    }

    private static void StartWindowsPowerAction(PowerActionKind action, int delaySeconds, bool force)
    {
        // /r restarts and /s shuts down, /t gives the countdown in seconds, and /f is added only
        // when force is set.
        var args = new List<string>(action == PowerActionKind.Restart
            ? ["/r", "/t", delaySeconds.ToString()]
            : ["/s", "/t", delaySeconds.ToString()]);
        if (force)
        {
            args.Add("/f");
        }

        var psi = new ProcessStartInfo
        {
            FileName = "shutdown.exe",
            UseShellExecute = false,
            CreateNoWindow = true
        };

        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        // The shutdown.exe process is started but not waited on.
        using var _ = Process.Start(psi);
    }

    private static void TryAbortWindowsShutdown()
    {
        var psi = new ProcessStartInfo
        {
            FileName = "shutdown.exe",
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // /a aborts a countdown that shutdown.exe has started; a failure to launch it is logged
        // rather than thrown, so Cancel still completes.
        psi.ArgumentList.Add("/a");

        try
        {
            using var _ = Process.Start(psi);
        }
        catch (Exception ex)
        {
            BootstrapLog.WriteException("shutdown abort failed", ex);
        }
    }

    private static string? NormalizeBatchPath(string? batchPath)
    {
        if (string.IsNullOrWhiteSpace(batchPath))
        {
            return null;
        }

        // Relative paths resolve against the current directory. The extension check ignores case,
        // so "RUN.CMD" is accepted.
        var path = Path.GetFullPath(batchPath.Trim());
        var extension = Path.GetExtension(path);
        if (!extension.Equals(".bat", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Only .bat and .cmd files can be executed.");
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Batch file was not found.", path);
        }

        return path;
    }

    private static void RunBatchIfNeeded(string? batchPath)
    {
        if (batchPath is null)
        {
            return;
        }

        // The batch file runs in its own folder, falling back to the system directory when no
        // folder can be derived.
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(batchPath) ?? Environment.SystemDirectory
        };
        psi.ArgumentList.Add("/c");
        psi.ArgumentList.Add(batchPath);

        using var process = Process.Start(psi);
        if (process is null)
        {
            return;
        }

        // Blocks with no time limit, so the power action begins only after the batch file exits.
        process.WaitForExit();
    }
}
