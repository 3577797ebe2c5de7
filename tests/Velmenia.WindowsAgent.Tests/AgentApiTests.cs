/*
 * Runs the whole agent in memory through WebApplicationFactory and checks its HTTP surface. It
 * covers the root description and health check, and how the VELMENIA_TOKEN variable switches on
 * bearer authentication for the API while leaving root and health open. It also checks that the
 * shares endpoint answers with the host name and an array.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// The tests share the token variable, the stores' files and the bridge's pipe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velmenia.WindowsAgent.Tests;

public class AgentApiTests
{
    [Fact]
    public async Task RootDescribesTheAgentAndHealthAnswers()
    {
        using var factory = new WebApplicationFactory<Program>();
        var client = factory.CreateClient();

        var root = await client.GetFromJsonAsync<JsonElement>("/");
        Assert.Equal("Velmenia Windows Agent", root.GetProperty("name").GetString());
        // With no token set, the root reports authentication off and the test expects the agent to
        // listen on loopback only.
        Assert.False(root.GetProperty("authenticationEnabled").GetBoolean());
        Assert.Equal("http://127.0.0.1:5080", factory.Services.GetRequiredService<IConfiguration>()["urls"]);
        Assert.Contains(root.GetProperty("endpoints").EnumerateArray(), endpoint => endpoint.GetString() == "/status");

        var health = await client.GetFromJsonAsync<JsonElement>("/healthz");
        Assert.True(health.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task TokenGuardsTheApiButNotRootOrHealth()
    {
        // The variable is set before the factory builds the host and cleared in finally, since it
        // is process-wide and would leak into later tests.
        Environment.SetEnvironmentVariable("VELMENIA_TOKEN", "secret");
        try
        {
            using var factory = new WebApplicationFactory<Program>();
            var client = factory.CreateClient();

            // Anything but the Bearer scheme with a non-blank value counts as no token and gets
            // 401, while a present but different value is refused with 403.
            await AssertStatus(client, null, HttpStatusCode.Unauthorized, "missing_token");
            await AssertStatus(client, "Basic secret", HttpStatusCode.Unauthorized, "missing_token");
            await AssertStatus(client, "Bearer   ", HttpStatusCode.Unauthorized, "missing_token");
            await AssertStatus(client, "Bearer wrong", HttpStatusCode.Forbidden, "invalid_token");
            await AssertStatus(client, "Bearer secret", HttpStatusCode.OK, null);

            var root = await client.GetFromJsonAsync<JsonElement>("/");
            Assert.True(root.GetProperty("authenticationEnabled").GetBoolean());
            // With a token set, the test expects the agent to listen on all interfaces instead of
            // loopback.
            Assert.Equal("http://0.0.0.0:5080", factory.Services.GetRequiredService<IConfiguration>()["urls"]);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/healthz")).StatusCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable("VELMENIA_TOKEN", null);
        }
    }

    [Fact]
    public async Task SharesAnswerTheHostAndItsShares()
    {
        using var factory = new WebApplicationFactory<Program>();
        var shares = await factory.CreateClient().GetFromJsonAsync<JsonElement>("/shares");

        Assert.Equal(Environment.MachineName, shares.GetProperty("host").GetString());
        Assert.Equal(JsonValueKind.Array, shares.GetProperty("shares").ValueKind);
        // Off Windows the test expects an empty list, since share enumeration goes through native
        // calls.
        if (!OperatingSystem.IsWindows())
        {
            Assert.Equal(0, shares.GetProperty("shares").GetArrayLength());
        }
    }

    /// <summary>
    /// Sends GET /status with the given raw Authorization header, skipping header validation so
    /// that malformed values reach the agent. It then checks the status code and, when one is
    /// given, the error code in the body.
    /// </summary>
    private static async Task AssertStatus(HttpClient client, string? authorization, HttpStatusCode expected, string? error)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/status");
        if (authorization is not null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        }

        using var response = await client.SendAsync(request);
        Assert.Equal(expected, response.StatusCode);
        if (error is not null)
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal(error, body.GetProperty("error").GetString());
        }
    }
}
