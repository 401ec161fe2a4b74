/*
 * Prints the usage text when -h or --help is among the arguments and returns true so the caller
 * knows it did.
 */
using Spectre.Console;

namespace NorvoRio.Helpers;

public static class CliHelp
{
    /// <summary>Prints the usage and returns true when args ask for it.</summary>
    public static bool HandleHelp(string[] args)
    {
        // Only exact matches count, so --HELP or -help prints nothing and returns false.
        if (!args.Contains("-h") && !args.Contains("--help"))
            return false;
        // The raw string's indentation up to the closing quotes is stripped, so lines print flush
        // left and keep their own two-space indents.
        AnsiConsole.WriteLine("""
            Usage: Jalvolor [options]
              [--]authtoken TOKEN  use this 33-character token (else the saved one)
              --net NAME --ip IP   reach the server from this network and address
              --network            list the networks and their addresses
              --install-service    install and start the service for the token
              --uninstall-service  stop and remove the service
              --start-service      start the service
              --stop-service       stop the service
              --iamservice         run as the service (the service's own start)
              --version            print the version
              -h, --help           print this help
            While connected, F12 forgets the saved token and exits; Ctrl+C exits.
            """);
        return true;
    }
}
