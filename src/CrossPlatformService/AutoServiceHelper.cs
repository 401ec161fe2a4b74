/*
 * Turns a service option from the command line into the steps that register, start, stop or remove
 * this program as a system service. On Linux it uses systemctl and a unit file under
 * /etc/systemd/system, and on Windows it uses sc.exe. The service runs the same executable with
 * --iamservice, the token and the remaining options, and it is named after the token's first nine
 * characters.
 */
using System.Diagnostics;

namespace CrossPlatformService.Auto;

public static class AutoServiceHelper
{
    private static readonly string[] Options = ["--install-service", "--uninstall-service", "--start-service", "--stop-service"];

    /// <summary>Carries out the service option given, with systemd or on Windows sc.exe; false when none is.</summary>
    public static async Task<bool> Service(Dictionary<string, string> argsDict, List<string> argsList, string authtoken)
    {
        // Options are tried in array order, so when several are given, install wins over
        // uninstall, start and stop.
        string? option = Options.FirstOrDefault(argsDict.ContainsKey);
        if (option == null)
            return false;
        // A token shorter than nine characters makes Substring throw; a token starting with
        // TESTTOKEN gives Jalvolor_TESTTOKEN.
        string name = "Jalvolor_" + authtoken.Substring(0, 9);
        string program = Environment.ProcessPath!;
        // Started as "dotnet Jalvolor.dll", the service needs the dll too.
        if (Path.GetFileNameWithoutExtension(program) == "dotnet")
            program += "\" \"" + typeof(AutoServiceHelper).Assembly.Location;
        string command = $"\"{program}\" --iamservice --authtoken {authtoken}";
        foreach (var (key, value) in argsDict)
        {
            // Service options and the token key, in either spelling, are left out because the
            // command already carries them; TrimEnd drops the trailing space that an empty value
            // would leave.
            if (!Options.Contains(key) && !key.Equals("authtoken", StringComparison.OrdinalIgnoreCase) && key != "--authtoken")
                command += $" {key} {value}".TrimEnd();
        }

        bool windows = OperatingSystem.IsWindows();
        string unit = $"/etc/systemd/system/{name}.service";
        // The unit is written before daemon-reload so that systemd picks it up.
        if (option == "--install-service" && !windows)
            await File.WriteAllTextAsync(unit, $"[Unit]\nDescription=Jalvolor Service\n\n[Service]\nType=notify\nExecStart={command}\nRestart=always\n\n[Install]\nWantedBy=multi-user.target\n");
        // Inner quotes are escaped with backslashes so that sc.exe keeps the quoted program path
        // inside the binPath value.
        string create = $"create {name} binPath= \"{command.Replace("\"", "\\\"")}\" start= auto DisplayName= \"Jalvolor Service\"";
        string[] steps = option switch
        {
            "--install-service" => windows ? [create, $"start {name}"] : ["daemon-reload", $"enable --now {name}"],
            "--uninstall-service" => windows ? [$"stop {name}", $"delete {name}"] : [$"disable --now {name}"],
            "--start-service" => [$"start {name}"],
            _ => [$"stop {name}"],
        };
        foreach (string step in steps)
            await Process.Start(windows ? "sc.exe" : "systemctl", step).WaitForExitAsync();
        // On Linux, the unit file is deleted only after disable --now has run.
        if (option == "--uninstall-service" && !windows)
            File.Delete(unit);
        return true;
    }
}
