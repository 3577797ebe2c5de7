/*
 * Checks that process listing and termination depend on the interactive bridge. Without one,
 * terminating the test's own process fails with a tray-not-running message. With a bridge open,
 * the listing answers and the same process is still refused as not terminable.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Velmenia.WindowsAgent.Tests;

public class ProcessBridgeTests
{
    [Fact]
    public async Task ProgramsGoThroughTheTraysBridge()
    {
        using var factory = new WebApplicationFactory<Program>();
        var client = factory.CreateClient();
        var terminate = $"/actions/processes/{Environment.ProcessId}/terminate";

        await AssertNotTerminable(await client.PostAsync(terminate, null), "interactive_tray_not_running");

        // Opening a bridge here plays the tray's part, as StandaloneTray keeps one open for its
        // lifetime.
        using (new InteractiveProcessBridge())
        {
            var processes = await client.GetFromJsonAsync<JsonElement>("/processes");
            Assert.Equal(Environment.MachineName, processes.GetProperty("host").GetString());
            Assert.Equal(JsonValueKind.Array, processes.GetProperty("programs").ValueKind);
            if (!OperatingSystem.IsWindows())
            {
                Assert.Equal(0, processes.GetProperty("programs").GetArrayLength());
            }

            await AssertNotTerminable(await client.PostAsync(terminate, null), "process_not_terminable");
        }
    }

    /// <summary>
    /// Both failures share the error code process_not_terminable and differ only in their message.
    /// </summary>
    private static async Task AssertNotTerminable(HttpResponseMessage response, string message)
    {
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("process_not_terminable", body.GetProperty("error").GetString());
        Assert.Equal(message, body.GetProperty("message").GetString());
    }
}
