#if WINDOWS
namespace Velmenia.WindowsAgent;

/// <summary>
/// Runs the tray beside the interactive agent; picking Exit in the tray stops the agent.
/// </summary>
public sealed class TrayIconService : IHostedService
{
    private readonly IHostApplicationLifetime _lifetime;
    private readonly CancellationTokenSource _stopping = new();

    public TrayIconService(IHostApplicationLifetime lifetime)
    {
        _lifetime = lifetime;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var thread = new Thread(() =>
        {
            StandaloneTray.Run(_stopping.Token);
            if (!_stopping.IsCancellationRequested)
            {
                _lifetime.StopApplication();
            }
        })
        {
            IsBackground = true,
            Name = "Velmenia tray"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping.Cancel();
        return Task.CompletedTask;
    }
}
#endif
