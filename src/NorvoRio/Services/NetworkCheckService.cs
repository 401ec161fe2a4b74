using System.Net.NetworkInformation;
using Spectre.Console;

namespace NorvoRio.Services;

public static class NetworkCheckService
{
    /// <summary>Shows each address of the networks that are up: the values --net and --ip take.</summary>
    public static void CheckNetwork()
    {
        var table = new Table().AddColumn("Network (--net)").AddColumn("IP (--ip)");
        foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (network.OperationalStatus == OperationalStatus.Down)
                continue;
            foreach (UnicastIPAddressInformation address in network.GetIPProperties().UnicastAddresses)
                table.AddRow(Markup.Escape(network.Name), address.Address.ToString());
        }
        AnsiConsole.Write(table);
    }
}
