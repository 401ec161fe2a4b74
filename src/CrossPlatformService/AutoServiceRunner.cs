using Microsoft.Extensions.Hosting;

namespace CrossPlatformService.Auto;

public static class AutoServiceRunner
{
    /// <summary>Runs the host, as a Windows service or under systemd when started by one, until it is stopped.</summary>
    public static async Task<int> RunAsync(string serviceName, string displayName, Action<IHostBuilder> configure, CancellationToken cancellationToken)
    {
        IHostBuilder builder = Host.CreateDefaultBuilder()
            .UseWindowsService(options => options.ServiceName = serviceName)
            .UseSystemd();
        configure(builder);
        await builder.Build().RunAsync(cancellationToken);
        return 0;
    }
}
