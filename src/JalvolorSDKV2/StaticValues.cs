using System.Threading.Channels;

namespace JalvolorSDKV2.StaticContent;

public static class StaticValues
{
    public const string version = "2.0.0";
    public static bool IsAdmin;

    /// <summary>"host:port" of the Jalvolor server: JALVOLOR_SERVER, else the public one.</summary>
    public static string ServerAddress => Environment.GetEnvironmentVariable("JALVOLOR_SERVER") ?? "jalvolor.example:7000";

    /// <summary>Status lines for the user, read by ConsoleWriter.</summary>
    public static readonly Channel<string> Log = Channel.CreateUnbounded<string>();
}
