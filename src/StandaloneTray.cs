#if WINDOWS
namespace Velmenia.WindowsAgent;

/// <summary>
/// The tray icon in the user's session. It serves the process bridge, since only a program on the
/// user's desktop can see and close its windows.
/// </summary>
internal static class StandaloneTray
{
    public static void Run(CancellationToken stopping = default)
    {
        ApplicationConfiguration.Initialize();
        using var bridge = new InteractiveProcessBridge();
        using var menu = new ContextMenuStrip();
        menu.Items.Add("Exit", null, (_, _) => Application.ExitThread());
        using var icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "Velmenia Windows Agent",
            ContextMenuStrip = menu,
            Visible = true
        };

        // Creating the menu installed this thread's Windows Forms context, through which another
        // thread can end the message loop.
        var context = SynchronizationContext.Current!;
        using var registration = stopping.Register(() => context.Post(_ => Application.ExitThread(), null));
        Application.Run();
        icon.Visible = false;
    }
}
#endif
