/*
 * Lists running programs and asks for one to close by exchanging JSON lines over the named pipe
 * given by InteractiveProcessBridge.PipeName. Each call opens a new connection, waits up to 1200
 * ms for it, writes one request line and reads one response line. An unreachable pipe becomes an
 * unaccepted response with an empty program list.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace Velmenia.WindowsAgent;

public sealed record ProgramSnapshot(int ProcessId, string Name, string Title, string? BundleIdentifier = null);

public sealed class ProcessInventory
{
    public IReadOnlyList<ProgramSnapshot> GetPrograms()
        => Send("list", null).Programs;

    public void Terminate(int processId)
    {
        var response = Send("terminate", processId);
        if (!response.Accepted)
        {
            throw new InvalidOperationException(response.Error ?? "The program did not accept the close request.");
        }
    }

    private static InteractiveProcessBridge.BridgeResponse Send(string action, int? processId)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", InteractiveProcessBridge.PipeName, PipeDirection.InOut);
            client.Connect(1200);
            using var reader = new StreamReader(client, leaveOpen: true);
            using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
            // The request carries the action and process id; "list" sends a null id.
            writer.WriteLine(JsonSerializer.Serialize(new { action, processId }, InteractiveProcessBridge.JsonOptions.Default));
            var line = reader.ReadLine();
            // An empty reply is parsed as "{}", and a null result becomes an unaccepted response
            // with an empty list.
            return JsonSerializer.Deserialize<InteractiveProcessBridge.BridgeResponse>(line ?? "{}", InteractiveProcessBridge.JsonOptions.Default)
                ?? new([], false, "invalid_bridge_response");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            // Only I/O and timeout errors are converted here; GetPrograms then returns an empty
            // list, while Terminate throws with this error text.
            return new([], false, "interactive_tray_not_running");
        }
    }
}
