using System.Net;
using System.Net.Sockets;
using JalvolorSDKV2.StaticContent;

namespace JalvolorSDKV2.Services;

public static class CommonService
{
    private static string? globalIp;

    /// <summary>Server connections leave from this address from now on.</summary>
    public static void SetGlobalIp(string networkName, string networkIp)
    {
        globalIp = networkIp;
        StaticValues.Log.Writer.TryWrite($"Using network {networkName} ({networkIp})");
    }

    /// <summary>Connects to "host:port", from the address given to SetGlobalIp when fromGlobalIp and one was given.</summary>
    public static async Task<TcpClient> ConnectAsync(string address, bool fromGlobalIp)
    {
        var client = fromGlobalIp && globalIp != null ? new TcpClient(new IPEndPoint(IPAddress.Parse(globalIp), 0)) : new TcpClient();
        int colon = address.LastIndexOf(':');
        await client.ConnectAsync(address[..colon], int.Parse(address[(colon + 1)..]));
        return client;
    }
}
