/*
 * Supports a Windows agent with a result record for power actions, a best-effort text log, a
 * named-pipe server that lists windowed processes or asks one to close, a hosted loop that polls a
 * metrics sampler, and a file-backed store for the last scheduled power action. The pipe server
 * starts on a background task when constructed and is stopped by Dispose. Each pipe connection
 * serves exactly one JSON line in and one JSON line out. The event store keeps its in-memory
 * snapshot and its JSON file in step under one lock, and a pending action can be cleared only
 * until it is marked executing.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace Velmenia.WindowsAgent;

public sealed record PowerActionResult(
    bool Accepted,
    string Action,
    string Message,
    DateTimeOffset RequestedUtc,
    int DelaySeconds,
    DateTimeOffset ScheduledForUtc,
    string BatchPath = "",
    bool BatchWillRun = false,
    bool Force = false);


internal static class BootstrapLog
{
    private static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velmenia", "agent.log");

    public static void WriteLine(string message)
    {
        try
        {
            var directory = Path.GetDirectoryName(LogPath);
            // GetDirectoryName can return null or empty for a root path, so directory creation is
            // skipped in that case.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Each entry starts with the round-trip "O" UTC timestamp, so entries can be ordered
            // exactly.
            File.AppendAllText(LogPath, $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never block startup or UAC launch.
        }
    }

    public static void WriteException(string prefix, Exception exception)
    {
        WriteLine($"{prefix}: {exception}");
    }
}

/// <summary>
/// Serves one client at a time on a fixed pipe name until disposed. The loop recreates the pipe
/// after every request.
/// </summary>
internal sealed class InteractiveProcessBridge : IDisposable
{
    internal const string PipeName = "Dalnelio.Velmenia.ProcessBridge";
    private readonly Task _serverTask;
    private readonly CancellationTokenSource _cancellation = new();

    internal InteractiveProcessBridge()
    {
        // The server starts on the thread pool, so the constructor returns without waiting for a
        // client.
        _serverTask = Task.Run(() => RunAsync(_cancellation.Token));
    }

    public void Dispose()
    {
        _cancellation.Cancel();
        try
        {
            // Waits at most one second. Any exception from the cancelled or faulted task is
            // swallowed.
            _serverTask.Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
            // The foreground process does not require a clean bridge shutdown.
        }

        _cancellation.Dispose();
    }

    private static async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // A maximum of one server instance means a second client cannot connect until this
                // instance is disposed at the end of the iteration.
                await using var pipe = new System.IO.Pipes.NamedPipeServerStream(
                    PipeName,
                    System.IO.Pipes.PipeDirection.InOut,
                    1,
                    System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(cancellationToken);

                using var reader = new StreamReader(pipe, leaveOpen: true);
                using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                // Only the first line is read. If the client closes without sending, the result is
                // null and becomes "{}". That yields a null Action and the invalid_request arm.
                var line = await reader.ReadLineAsync(cancellationToken);
                // Web defaults give camelCase, case-insensitive names, for example
                // {"action":"terminate","processId":42}.
                var request = JsonSerializer.Deserialize<BridgeRequest>(line ?? "{}", JsonOptions.Default);
                var response = request?.Action switch
                {
                    "list" => new BridgeResponse(GetPrograms(), true),
                    "terminate" => Terminate(request.ProcessId),
                    _ => new BridgeResponse([], false, "invalid_request")
                };
                await writer.WriteLineAsync(JsonSerializer.Serialize(response, JsonOptions.Default));
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Bad JSON or a broken pipe pauses 250 ms before retrying. This line is outside
                // the try, so a cancellation during the delay ends RunAsync with an exception that
                // Dispose's Wait absorbs.
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Each Process is disposed right after its fields are read. A process that exits or denies
    /// access mid-read is dropped rather than failing the whole list. The result is sorted by name
    /// using the current culture, ignoring case.
    /// </summary>
    private static ProgramSnapshot[] GetPrograms() => System.Diagnostics.Process.GetProcesses()
        .Select(process =>
        {
            using (process)
            {
                try
                {
                    // Only processes with a main window are listed, and this agent and anything
                    // whose name starts with "Velmenia" are excluded.
                    if (process.Id == Environment.ProcessId || process.MainWindowHandle == IntPtr.Zero ||
                        process.ProcessName.StartsWith("Velmenia", StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    return new ProgramSnapshot(process.Id, process.ProcessName, process.MainWindowTitle);
                }
                catch
                {
                    return null;
                }
            }
        })
        .Where(program => program is not null)
        .Cast<ProgramSnapshot>()
        .OrderBy(program => program.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToArray();

    /// <summary>
    /// Sends a close request to the main window rather than killing the process. A true result
    /// means the message was posted, not that the process has exited.
    /// </summary>
    private static BridgeResponse Terminate(int? processId)
    {
        if (processId is null)
        {
            return new BridgeResponse([], false, "missing_process_id");
        }

        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId.Value);
            // Applies the same window and name rules as the listing, so only programs that could
            // appear in the list are closed.
            if (process.MainWindowHandle == IntPtr.Zero || process.ProcessName.StartsWith("Velmenia", StringComparison.OrdinalIgnoreCase))
            {
                return new BridgeResponse([], false, "process_not_terminable");
            }
            return process.CloseMainWindow()
                ? new BridgeResponse([], true)
                : new BridgeResponse([], false, "close_rejected");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // GetProcessById throws ArgumentException for an id that is not running. Reading
            // properties of a process that has exited throws InvalidOperationException. Other
            // exceptions reach the loop's general catch, and no response is written.
            return new BridgeResponse([], false, "process_not_found");
        }
    }

    private sealed record BridgeRequest(string Action, int? ProcessId);

    /// <summary>
    /// Programs is empty for every terminate reply and for every error.
    /// </summary>
    internal sealed record BridgeResponse(ProgramSnapshot[] Programs, bool Accepted, string? Error = null);

    internal static class JsonOptions
    {
        internal static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web);
    }
}

public sealed class MetricsPollingService : BackgroundService
{
    private readonly SystemMetricsSampler _sampler;
    private readonly TimeSpan _pollInterval = TimeSpan.FromSeconds(2);

    public MetricsPollingService(SystemMetricsSampler sampler)
    {
        _sampler = sampler;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            _sampler.Poll();
            // The delay follows the poll, so each cycle lasts the poll time plus two seconds.
            // Cancelling stops the loop by throwing out of Task.Delay.
            await Task.Delay(_pollInterval, stoppingToken);
        }
    }
}

public sealed class PowerActionEventStore
{
    private readonly object _gate = new();
    private readonly string _path;
    private LastPowerActionSnapshot? _current;

    public PowerActionEventStore()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        _path = Path.Combine(root, "Dalnelio", "Velmenia", "last-power-action.json");
        // Restores the snapshot from a previous run, including any executing marker.
        _current = Load();
    }

    public LastPowerActionSnapshot? Current
    {
        get { lock (_gate) return _current; }
    }

    public LastPowerActionSnapshot Schedule(string action, DateTimeOffset requestedUtc, DateTimeOffset scheduledForUtc)
    {
        // A null ExecutingUtc marks the action as still pending.
        var value = new LastPowerActionSnapshot(Guid.NewGuid(), action, requestedUtc, scheduledForUtc, null);
        // If saving fails, the snapshot is still returned, but Current keeps its previous value.
        Save(value);
        return value;
    }

    public void MarkExecuting(LastPowerActionSnapshot value)
    {
        // Once saved with a timestamp, the action can no longer be removed by ClearPending.
        Save(value with { ExecutingUtc = DateTimeOffset.UtcNow });
    }

    public void ClearPending()
    {
        lock (_gate)
        {
            // Keeps an action that has started executing, so it stays recorded and reloads on the
            // next start.
            if (_current?.ExecutingUtc is not null)
            {
                return;
            }

            _current = null;
            try
            {
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }
            }
            catch (Exception exception)
            {
                BootstrapLog.WriteException("power action event clear failed", exception);
            }
        }
    }

    private void Save(LastPowerActionSnapshot value)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Writing to a temporary file and then moving it over the target keeps a
                // half-written JSON file from replacing the last good one.
                var temp = _path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(value));
                File.Move(temp, _path, overwrite: true);
                // Assigned only after the file write succeeds, so memory never holds a state the
                // disk lacks.
                _current = value;
            }
            catch (Exception exception)
            {
                BootstrapLog.WriteException("power action event save failed", exception);
            }
        }
    }

    private LastPowerActionSnapshot? Load()
    {
        try
        {
            // Default serializer options are used here and in Save, so property names match. An
            // unreadable file yields null and a log entry.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<LastPowerActionSnapshot>(File.ReadAllText(_path))
                : null;
        }
        catch (Exception exception)
        {
            BootstrapLog.WriteException("power action event load failed", exception);
            return null;
        }
    }
}
