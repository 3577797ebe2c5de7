/*
 * Listens for Windows suspend and resume notifications as a hosted service and records each one in
 * PowerStateEventStore and the bootstrap log. StartAsync places a subscribe structure in unmanaged
 * memory pointing at the OnPowerEvent delegate, and registers it through powrprof.dll. Dispose
 * unregisters the handle and frees that memory. StopAsync and a failed registration both call
 * Dispose. On other platforms, starting does nothing.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;

namespace Velmenia.WindowsAgent;

public sealed class PowerEventMonitor : IHostedService, IDisposable
{
    /// <summary>
    /// Flag telling the registration call that the recipient is a callback subscribe structure.
    /// </summary>
    private const uint DeviceNotifyCallback = 2;
    private const uint PbtApmSuspend = 4;
    private const uint PbtApmResumeSuspend = 7;
    private const uint PbtApmResumeAutomatic = 18;

    [DllImport("powrprof.dll")]
    private static extern uint PowerRegisterSuspendResumeNotification(uint flags, nint recipient, out nint registrationHandle);

    [DllImport("powrprof.dll")]
    private static extern uint PowerUnregisterSuspendResumeNotification(nint registrationHandle);

    private readonly PowerStateEventStore _events;
    /// <summary>
    /// Keeps the delegate referenced for the object's lifetime so the garbage collector cannot
    /// reclaim it while native code holds its function pointer.
    /// </summary>
    private readonly DeviceNotifyCallbackRoutine _callback;
    private nint _parameters;
    private nint _registration;

    public PowerEventMonitor(PowerStateEventStore events)
    {
        _events = events;
        _callback = OnPowerEvent;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.CompletedTask;
        }

        var parameters = new DeviceNotifySubscribeParameters
        {
            Callback = Marshal.GetFunctionPointerForDelegate(_callback),
            Context = IntPtr.Zero
        };
        _parameters = Marshal.AllocHGlobal(Marshal.SizeOf<DeviceNotifySubscribeParameters>());
        Marshal.StructureToPtr(parameters, _parameters, false);

        // A zero result means success; any other value is logged, and everything set up so far is
        // released.
        var result = PowerRegisterSuspendResumeNotification(DeviceNotifyCallback, _parameters, out _registration);
        if (result != 0)
        {
            BootstrapLog.WriteLine($"power event registration failed: {result}");
            Dispose();
            return Task.CompletedTask;
        }

        BootstrapLog.WriteLine("power event monitoring enabled");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Suspend starts a new record. Automatic and user resumes complete it with the kind
    /// "automatic" or "user". Any other event type is ignored, and 0 is returned in all cases.
    /// </summary>
    private uint OnPowerEvent(nint context, uint eventType, nint setting)
    {
        switch (eventType)
        {
            case PbtApmSuspend:
                _events.RecordSuspend();
                BootstrapLog.WriteLine("power event: suspend");
                break;
            case PbtApmResumeAutomatic:
                _events.RecordResume("automatic");
                BootstrapLog.WriteLine("power event: automatic resume");
                break;
            case PbtApmResumeSuspend:
                _events.RecordResume("user");
                BootstrapLog.WriteLine("power event: user resume");
                break;
        }

        return 0;
    }

    /// <summary>
    /// Each handle is zeroed after release, so repeated calls, such as from StopAsync and then the
    /// host's disposal, do nothing further.
    /// </summary>
    public void Dispose()
    {
        if (_registration != IntPtr.Zero)
        {
            PowerUnregisterSuspendResumeNotification(_registration);
            _registration = IntPtr.Zero;
        }

        if (_parameters != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_parameters);
            _parameters = IntPtr.Zero;
        }

        GC.SuppressFinalize(this);
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint DeviceNotifyCallbackRoutine(nint context, uint eventType, nint setting);

    /// <summary>
    /// Field order must match the native structure: callback pointer first, then context.
    /// </summary>
    private struct DeviceNotifySubscribeParameters
    {
        public nint Callback;
        public nint Context;
    }
}
