/*
 * Tests the status endpoint, the two event stores behind it, and the sampler on its own. The
 * stores persist to files that outlive an instance, so each test deletes them on construction and
 * disposal. A freshly created store is used to check what was reloaded from disk.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Velmenia.WindowsAgent.Tests;

/// <summary>
/// The stores keep their files under the common application data folder; each test starts and
/// ends without them.
/// </summary>
public sealed class StatusTests : IDisposable
{
    private static readonly string StoreFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalnelio", "Velmenia");

    /// <summary>
    /// Clearing in the constructor as well removes files left by an earlier aborted run or by
    /// another test class.
    /// </summary>
    public StatusTests() => Dispose();

    public void Dispose()
    {
        foreach (var name in new[] { "last-power-action.json", "last-power-state.json" })
        {
            if (File.Exists(Path.Combine(StoreFolder, name)))
            {
                File.Delete(Path.Combine(StoreFolder, name));
            }
        }
    }

    [Fact]
    public async Task StatusShowsTheHostAndALastSeenThatMovesOn()
    {
        using var factory = new WebApplicationFactory<Program>();
        var client = factory.CreateClient();

        var first = await client.GetFromJsonAsync<AgentStatusSnapshot>("/status");
        // Only Poll moves LastSeenUtc, so the wait relies on the background poller running at
        // least once within 3.5 seconds.
        await Task.Delay(TimeSpan.FromSeconds(3.5));
        var second = await client.GetFromJsonAsync<AgentStatusSnapshot>("/status");

        Assert.Equal(Environment.MachineName, first!.Host);
        Assert.Equal(AgentState.Online, first.State);
        Assert.False(first.ShutdownInProgress);
        Assert.Equal(first.StartedUtc, second!.StartedUtc);
        Assert.True(second.LastSeenUtc > first.LastSeenUtc);
    }

    [Fact]
    public async Task StatusShowsTheStoredPowerActionAndSleep()
    {
        // These stores write their files before the host starts, and the host's own stores read
        // them back, so the status shows the same event ids.
        var action = new PowerActionEventStore().Schedule("restart", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(5));
        var states = new PowerStateEventStore();
        states.RecordSuspend();
        states.RecordResume("user");

        using var factory = new WebApplicationFactory<Program>();
        var status = await factory.CreateClient().GetFromJsonAsync<JsonElement>("/status");

        var lastAction = status.GetProperty("lastPowerAction");
        Assert.Equal(action.EventId, lastAction.GetProperty("eventId").GetGuid());
        Assert.Equal("restart", lastAction.GetProperty("action").GetString());
        var lastState = status.GetProperty("lastPowerStateEvent");
        Assert.Equal(states.Current!.EventId, lastState.GetProperty("eventId").GetGuid());
        Assert.Equal("user", lastState.GetProperty("resumeKind").GetString());
    }

    [Fact]
    public void PowerActionStoreClearsOnlyPendingActionsAndSurvivesARestart()
    {
        var store = new PowerActionEventStore();
        store.Schedule("shutdown", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(1));
        // ClearPending drops an action that has not started executing, both in memory and on disk,
        // as the new instance shows.
        store.ClearPending();
        Assert.Null(store.Current);
        Assert.Null(new PowerActionEventStore().Current);

        var executing = store.Schedule("shutdown", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
        // Once marked executing, the action survives ClearPending and is reloaded with its
        // execution time.
        store.MarkExecuting(executing);
        store.ClearPending();
        Assert.NotNull(store.Current!.ExecutingUtc);

        var reloaded = new PowerActionEventStore().Current;
        Assert.Equal(executing.EventId, reloaded!.EventId);
        Assert.NotNull(reloaded.ExecutingUtc);
    }

    [Fact]
    public void ResumeKeepsTheSuspendItEnds()
    {
        var store = new PowerStateEventStore();
        store.RecordSuspend();
        var suspend = store.Current!;
        // A resume completes the suspend event in place instead of starting a new one, so it keeps
        // that event's id and sleep time.
        store.RecordResume("automatic");

        var resumed = new PowerStateEventStore().Current!;
        Assert.Equal(suspend.EventId, resumed.EventId);
        Assert.Equal(suspend.SleepUtc, resumed.SleepUtc);
        Assert.NotNull(resumed.ResumeUtc);
        Assert.Equal("automatic", resumed.ResumeKind);
    }

    [Fact]
    public void SnapshotShowsShutdownAndTheScheduledAction()
    {
        // The sampler is built directly with empty stores, so no host or poller is involved.
        var sampler = new SystemMetricsSampler(new PowerActionEventStore(), new PowerStateEventStore());
        var scheduled = new ScheduledPowerActionSnapshot("shutdown", 60, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(1), "", false);

        sampler.MarkShuttingDown();
        sampler.SetScheduledPowerAction(scheduled);
        var snapshot = sampler.GetSnapshot();

        Assert.Equal(AgentState.ShuttingDown, snapshot.State);
        Assert.True(snapshot.ShutdownInProgress);
        // The snapshot carries the scheduled action it was given, unchanged.
        Assert.Equal(scheduled, snapshot.ScheduledPowerAction);
    }
}
