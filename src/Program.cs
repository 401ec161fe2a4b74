/*
 * Starts the Jalvolor console client by parsing the command line into a key/value table, answering
 * help, version and network-check requests, and settling on a 33-character auth token taken from
 * the arguments, the saved user settings or a prompt. With that token it either hands off to the
 * auto-service helper, runs as a hosted background service when --iamservice is given, or starts
 * the client in the foreground. In the foreground it first takes a mutex named after the token, so
 * that a second copy using the same token stops. The token is stored through ApplicationSettings,
 * which AskToken, SaveToken and the F12 reset all write before saving.
 */
using CrossPlatformService.Auto;
using NorvoRio;
using NorvoRio.Helpers;
using NorvoRio.Services;
using JalvolorSDKV2;
using JalvolorSDKV2.Services;
using JalvolorSDKV2.StaticContent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Spectre.Console;
using System.Text;

internal static class Program
{
    /// <summary>
    /// Returns 0 after help, version, network check, service handoff or a normal Ctrl+C-free
    /// finish, and 1 when the token is already in use or startup throws.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        if (CliHelp.HandleHelp(args))
            return 0;

        var argsList = args.ToList();
        var argsDict = new Dictionary<string, string>();
        string? currentKey = null;

        for (int i = 0; i < args.Length; i++)
        {
            currentKey = args[i];
            if (currentKey.Equals("authtoken", StringComparison.OrdinalIgnoreCase) ||
                currentKey.StartsWith("--"))
            {
                string currentValue = "";
                i += 1;
                while (i < args.Length && !args[i].StartsWith("--"))
                {
                    if (!string.IsNullOrEmpty(currentValue))
                    {
                        currentValue += " ";
                    }
                    currentValue += args[i];
                    i += 1;
                }
                // Steps back one because the for loop's own increment would otherwise skip the
                // next "--" key.
                i -= 1;
                argsDict[currentKey] = currentValue.Trim();
            }
        }
        if (argsDict.TryGetValue("--version", out _))
        {
            Console.WriteLine(StaticValues.version);
            return 0;
        }


        AnsiConsole.MarkupLine("[bold blue]Welcome to Jalvolor[/]");
        AnsiConsole.WriteLine();
        string networkName = string.Empty;
        string networkIp = string.Empty;
        // The global IP is set only when both --net and --ip are present and non-blank.
        if (argsDict.TryGetValue("--net", out networkName))
        {
            if (argsDict.TryGetValue("--ip", out networkIp))
            {
                if (!string.IsNullOrWhiteSpace(networkName) && !string.IsNullOrWhiteSpace(networkIp))
                {
                    CommonService.SetGlobalIp(networkName, networkIp);
                }
            }
        }
        if (argsDict.TryGetValue("--network", out _))
        {
            NetworkCheckService.CheckNetwork();
            Console.WriteLine("If you want to connect using a specific internet provider, you need to specify the parameters --net followed by the network name and --ip followed by the IP address. For example: --net NetworkName --ip 192.168.1.1\r\nIf you wish to use a different internet connection for a specific tunnel, please update the tunnel settings with the appropriate --net and --ip details.");
            Console.WriteLine(new string('-', 50));
            await Task.Delay(5000);
            return 0;
        }
        string authtoken = string.Empty;
        // Command-line tokens take priority, then a saved token of exactly 33 characters, and only
        // then the user is asked.
        if (!argsDict.TryGetValue("authtoken", out authtoken) && !argsDict.TryGetValue("--authtoken", out authtoken))
        {
            if (!string.IsNullOrEmpty(ApplicationSettings.Default.AuthToken) && ApplicationSettings.Default.AuthToken.Length == 33)
            {
                authtoken = ApplicationSettings.Default.AuthToken;
            }
            else
                authtoken = AskToken();
        }

        // Keeps prompting until the token is non-blank and exactly 33 characters. This also makes
        // the later Substring(0, 9) in-range.
        while (string.IsNullOrWhiteSpace(authtoken) || authtoken.Length != 33)
        {
            AnsiConsole.MarkupLine("[red]Wrong Token![/] [blue] Go ==> https://jalvolor.example[/]");
            authtoken = AskToken();

        }
        authtoken = authtoken.Trim();

        try
        {
            // A true result means the helper handled the request and the program ends. Any
            // exception here is swallowed so startup continues.
            if (await AutoServiceHelper.Service(argsDict, argsList, authtoken))
                return 0;
        }
        catch { }

        if (argsDict.TryGetValue("--iamservice", out _))
        {
            // The service name carries the first 9 token characters, so services for different
            // tokens get different names.
            return await AutoServiceRunner.RunAsync(
                serviceName: "Jalvolor_" + authtoken.Substring(0, 9),
                displayName: "Jalvolor Service",
                configure: (hostBuilder) =>
                {
                    hostBuilder.ConfigureServices((context, services) =>
                    {
                        services.AddSingleton(new WorkerArguments(args: argsList.ToArray()));
                        services.AddHostedService<Worker>();
                    });
                },
                CancellationToken.None
            );
        }

        var cts = new CancellationTokenSource();
        // Sets quitEvent and cancels the console writer before exiting, so the wait at the end of
        // Main is released.
        Console.CancelKeyPress += (sender, e) =>
        {
            Console.WriteLine("Exiting..");
            e.Cancel = true;
            quitEvent.Set();
            cts.Cancel();
            Environment.Exit(0);
        };

        StaticValues.IsAdmin = CrossPlatformElevation.IsElevated();
        Console.OutputEncoding = Encoding.UTF8;

        // Only a token that passed the length check is written to user settings.
        if (!string.IsNullOrWhiteSpace(authtoken) && authtoken.Length == 33)
        {
            ApplicationSettings.Default.AuthToken = authtoken;
            SaveToken();
        }

        try
        {
            // The token becomes the mutex name after characters that Path reports as invalid are
            // replaced with '_'.
            string mutexName = authtoken;
            foreach (char invalidChar in Path.GetInvalidPathChars())
            {
                mutexName = mutexName.Replace(invalidChar, '_');
            }
            mutex = new Mutex(false, mutexName);

            // WaitOne with a zero timeout returns false at once when another holder owns the
            // mutex, which ends this run with exit code 1.
            if (!mutex.WaitOne(0, true))
            {
                AnsiConsole.MarkupLine("[red]This token is used in another jalvolor application![/]");
                Console.ReadKey();
                return 1;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(authtoken) || authtoken.Length != 33)
                {
                    AnsiConsole.MarkupLine("[red]Wrong Token![/]");
                    ApplicationSettings.Default.AuthToken = null;
                    SaveToken();
                    Console.ReadKey();
                    return 1;
                }
                else
                {
                    new JalvolorClient().StartJalvolor(authtoken);
                    // The console writer runs in the background until cts is cancelled by Ctrl+C.
                    Task.Run(async () =>
                    {
                        await new ConsoleWriter(null).WriteAsync(cts.Token);
                    }, cts.Token);
                }
            }
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLineInterpolated($"[red]{ex.Message}[/]");
            return 1;
        }
        Console.CancelKeyPress += (s, e) =>
        {
            e.Cancel = true;
            Environment.Exit(0);
        };
        // Watches keys in the background, and F12 clears the saved token and exits so the next
        // start asks for a new one.
        Task.Run(() =>
        {
            while (true)
            {
                var key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.F12)
                {
                    // Reset Authtoken
                    ApplicationSettings.Default.AuthToken = null;
                    SaveToken();
                    Environment.Exit(0);
                }
            }
        });
        // Main blocks here until the Ctrl+C handler sets the event.
        quitEvent.WaitOne();
        return 0;
    }
    /// <summary>
    /// Saves whatever is entered before any length check. That check is left to the caller's loop.
    /// If prompting or saving throws, it prompts once more and stores the answer in memory without
    /// saving it.
    /// </summary>
    static string AskToken()
    {
        string authtoken = string.Empty;
        try
        {
            authtoken = AnsiConsole.Prompt(new TextPrompt<string>("Please Enter AuthToken").PromptStyle("red"));
            ApplicationSettings.Default.AuthToken = authtoken;
            SaveToken();
        }
        catch
        {
            ApplicationSettings.Default.AuthToken = null;
            authtoken = ApplicationSettings.Default.AuthToken = AnsiConsole.Prompt(new TextPrompt<string>("Please Enter AuthToken").PromptStyle("red"));
        }
        return authtoken;
    }

    /// <summary>
    /// Errors while writing user settings are ignored, so a failed save leaves only the in-memory
    /// value.
    /// </summary>
    public static void SaveToken()
    {
        try
        {
            ApplicationSettings.Default.Save();
        }
        catch { }
    }
    /// <summary>
    /// Starts unset and is set only by the first Ctrl+C handler.
    /// </summary>
    private static ManualResetEvent quitEvent = new ManualResetEvent(false);
    // Held here so the mutex is not collected, and so released, while the client runs.
    private static Mutex? mutex;
}
