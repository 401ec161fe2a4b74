/*
 * Runs the tunnel client inside a hosted service and sends its status lines to the host's logger
 * until the host stops.
 */
using JalvolorSDKV2;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorvoRio.Helpers;

namespace NorvoRio.Services;

public record WorkerArguments(string[] args);

/// <summary>The service's work: the tunnel client, its status lines to the host's logger.</summary>
public class Worker(WorkerArguments arguments, ILogger<Worker> logger) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        string[] args = arguments.args;
        // The value after the token key is used; if the key is missing or comes last,
        // ApplicationSettings.Default.AuthToken is used instead.
        int i = Array.FindIndex(args, a => a.Equals("authtoken", StringComparison.OrdinalIgnoreCase) || a == "--authtoken");
        new JalvolorClient().StartJalvolor(i >= 0 && i + 1 < args.Length ? args[i + 1] : ApplicationSettings.Default.AuthToken);
        // StartJalvolor returns at once, so the task returned here, which lasts until
        // stoppingToken is cancelled, is what keeps the service running.
        return new ConsoleWriter(logger).WriteAsync(stoppingToken);
    }
}
