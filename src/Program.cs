using Microsoft.Extensions.Hosting.WindowsServices;
using Velmenia.WindowsAgent;

#if WINDOWS
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
#endif

internal class Program
{
    private static void Main(string[] args)
    {
        try
        {
#if WINDOWS
            if (args.Contains("--tray", StringComparer.OrdinalIgnoreCase))
            {
                StandaloneTray.Run();
                return;
            }
#endif

            BootstrapLog.WriteLine("bootstrap: entering program");
            var builder = WebApplication.CreateBuilder(args);
            if (OperatingSystem.IsWindows())
            {
                builder.Host.UseWindowsService(options =>
                {
                    options.ServiceName = "Velmenia Windows Agent";
                });
            }

            var urls = Environment.GetEnvironmentVariable("VELMENIA_URLS");
            if (string.IsNullOrWhiteSpace(urls))
            {
                // Without a token the agent answers only this PC, unless VELMENIA_URLS says otherwise.
                urls = new AgentAuthentication().IsEnabled ? "http://0.0.0.0:5080" : "http://127.0.0.1:5080";
            }

            builder.WebHost.UseUrls(urls);
            builder.Services.AddSingleton<AgentAuthentication>();
            builder.Services.AddSingleton<SystemMetricsSampler>();
            builder.Services.AddSingleton<ShareInventory>();
            builder.Services.AddSingleton<ProcessInventory>();
            builder.Services.AddSingleton<PowerActionEventStore>();
            builder.Services.AddSingleton<PowerStateEventStore>();
            builder.Services.AddSingleton<PowerActionRunner>();
            builder.Services.AddHostedService<PowerEventMonitor>();
            builder.Services.AddHostedService<MetricsPollingService>();
#if WINDOWS
            if (OperatingSystem.IsWindows() && !WindowsServiceHelpers.IsWindowsService())
            {
                builder.Services.AddHostedService<TrayIconService>();
            }
#endif

            var app = builder.Build();
            var authentication = app.Services.GetRequiredService<AgentAuthentication>();
            if (authentication.IsEnabled)
            {
                BootstrapLog.WriteLine("auth: token authentication enabled");
            }
            else
            {
                BootstrapLog.WriteLine("auth: disabled; set VELMENIA_TOKEN to protect API endpoints");
            }

            app.Use(async (context, next) =>
            {
                if (!authentication.RequiresAuthentication(context.Request.Path))
                {
                    await next();
                    return;
                }

                if (authentication.TryAuthenticate(context.Request, out var missingCredentials))
                {
                    await next();
                    return;
                }

                context.Response.StatusCode = missingCredentials
                    ? StatusCodes.Status401Unauthorized
                    : StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new
                {
                    error = missingCredentials ? "missing_token" : "invalid_token"
                });
            });
            var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
            var sampler = app.Services.GetRequiredService<SystemMetricsSampler>();
            lifetime.ApplicationStopping.Register(sampler.MarkShuttingDown);

            AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            {
                if (eventArgs.ExceptionObject is Exception exception)
                {
                    BootstrapLog.WriteException("unhandled", exception);
                }
                else
                {
                    BootstrapLog.WriteLine($"unhandled: {eventArgs.ExceptionObject}");
                }
            };

            app.MapGet("/", () => Results.Ok(new
            {
                name = "Velmenia Windows Agent",
                status = "running",
                authenticationEnabled = authentication.IsEnabled,
                endpoints = new[] { "/status", "/shares", "/processes", "/actions/processes/{id}/terminate", "/actions/shutdown", "/actions/restart", "/actions/cancel", "/healthz" }
            }));
            app.MapGet("/healthz", () => Results.Ok(new { ok = true }));
            app.MapGet("/status", (SystemMetricsSampler sampler) =>
            {
                return Results.Ok(sampler.GetSnapshot());
            });
            app.MapGet("/shares", (ShareInventory shares) =>
            {
                return Results.Ok(new
                {
                    host = Environment.MachineName,
                    shares = shares.GetShares()
                });
            });
            app.MapGet("/processes", (ProcessInventory processes) =>
            {
                return Results.Ok(new
                {
                    host = Environment.MachineName,
                    programs = processes.GetPrograms()
                });
            });
            app.MapPost("/actions/processes/{processId:int}/terminate", (int processId, ProcessInventory processes) =>
            {
                try
                {
                    processes.Terminate(processId);
                    return Results.Ok(new { accepted = true, processId });
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
                {
                    return Results.BadRequest(new
                    {
                        error = "process_not_terminable",
                        message = exception.Message
                    });
                }
            });
            app.MapPost("/actions/shutdown", async (HttpContext context, PowerActionRunner powerActions, SystemMetricsSampler sampler) =>
            {
                return await ExecutePowerAction(context, PowerActionKind.Shutdown, powerActions, sampler);
            });
            app.MapPost("/actions/restart", async (HttpContext context, PowerActionRunner powerActions, SystemMetricsSampler sampler) =>
            {
                return await ExecutePowerAction(context, PowerActionKind.Restart, powerActions, sampler);
            });
            app.MapPost("/actions/cancel", (PowerActionRunner powerActions, SystemMetricsSampler sampler) =>
            {
                powerActions.Cancel();
                sampler.SetScheduledPowerAction(null);
                return Results.Ok(new { accepted = true, message = "scheduled action cancelled" });
            });

            BootstrapLog.WriteLine($"starting on {urls}");
            app.Run();
        }
        catch (Exception exception)
        {
            BootstrapLog.WriteException("fatal", exception);
            throw;
        }
    }

    internal static async Task<IResult> ExecutePowerAction(
        HttpContext context,
        PowerActionKind action,
        PowerActionRunner powerActions,
        SystemMetricsSampler sampler)
    {
        try
        {
            var request = await ReadPowerActionRequest(context);
            var result = powerActions.Request(action, request, sampler.MarkShuttingDown);
            var scheduledAction = new ScheduledPowerActionSnapshot(
                result.Action,
                result.DelaySeconds,
                result.RequestedUtc,
                result.ScheduledForUtc,
                result.BatchPath,
                result.Force);
            sampler.SetScheduledPowerAction(scheduledAction);
            return Results.Accepted(value: result);
        }
        catch (Exception exception) when (exception is InvalidOperationException or FileNotFoundException)
        {
            return Results.BadRequest(new
            {
                error = "invalid_power_action",
                message = exception.Message
            });
        }
    }

    internal static async Task<PowerActionRequest?> ReadPowerActionRequest(HttpContext context)
    {
        if (context.Request.ContentLength is null or 0)
        {
            return null;
        }

        return await context.Request.ReadFromJsonAsync<PowerActionRequest>();
    }
}
