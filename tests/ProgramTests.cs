/*
 * Starts the built program as a child process and checks its output, exit code and network
 * behaviour. Each run goes through dotnet or a wrapper such as script, with its own temp HOME, a
 * server address in JALVOLOR_SERVER and, optionally, the stubs folder ahead on PATH. Tunnel tests
 * play the server with a TcpListener: they read the token line, reply with a local listener's
 * address followed by a payload, and expect that payload to reach the local listener. Other tests
 * cover the print-and-exit options, a second client using a token that is already in use, and the
 * systemd install and uninstall.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Jalvolor.Tests;

/// <summary>Runs the built program as its users do, each run with a home of its own.</summary>
public class ProgramTests
{
    private const string Token = "TESTTOKEN123456789012345678901234";

    private static Process Start(string args, string server = "127.0.0.1:1", string? path = null, string program = "dotnet")
    {
        // With dotnet, the dll is placed ahead of the arguments; any other program gets args
        // unchanged.
        var info = new ProcessStartInfo(program, program == "dotnet" ? "Jalvolor.dll " + args : args)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // A new temp folder per run, so runs share no files under HOME.
        info.Environment["HOME"] = Directory.CreateTempSubdirectory().FullName;
        info.Environment["JALVOLOR_SERVER"] = server;
        if (path != null)
            info.Environment["PATH"] = path + ":" + info.Environment["PATH"];
        return Process.Start(info)!;
    }

    private static string Run(string args, string? path = null)
    {
        using Process process = Start(args, path: path);
        // Output is read to the end before WaitForExit so that a full pipe cannot block the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    [Theory]
    [InlineData("--help", "--install-service")]
    [InlineData("--authtoken " + Token + " --version", "2.0.0")]
    [InlineData("--network", "127.0.0.1")]
    public void OptionPrintsAndExits(string args, string expected)
    {
        Assert.Contains(expected, Run(args));
    }

    [Theory]
    [InlineData("--authtoken " + Token + " --net lo --ip 127.0.0.1", false)]
    [InlineData("--iamservice --authtoken " + Token, false)]
    [InlineData("authtoken " + Token, true)]
    public async Task TokenCarriesVisitorToTunnelAddress(string args, bool serverDropsFirst)
    {
        // Port 0 lets the system pick a free port, which LocalEndpoint reports afterwards.
        var server = new TcpListener(IPAddress.Loopback, 0);
        var local = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        local.Start();
        using Process process = Start(args, server.LocalEndpoint.ToString()!);
        try
        {
            // A dropped connection is tried again after 5 seconds.
            if (serverDropsFirst)
                (await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30))).Dispose();
            using TcpClient client = await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30));
            var reader = new StreamReader(client.GetStream());
            Assert.Equal(Token, await reader.ReadLineAsync());
            // The address line and the payload go out in one write, so the client must read only
            // up to the newline and pass "hello" on to the local side.
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(local.LocalEndpoint + "\nhello"));
            using TcpClient visitor = await local.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30));
            var bytes = new byte[5];
            await visitor.GetStream().ReadExactlyAsync(bytes);
            Assert.Equal("hello", Encoding.ASCII.GetString(bytes));
        }
        finally
        {
            // In finally, so that a failed assertion or a timeout still ends the child and frees
            // the ports.
            process.Kill();
            server.Stop();
            local.Stop();
        }
    }

    [Fact]
    public void SecondClientWithTokenInUseExitsAfterKeyPress()
    {
        // One terminal session for both, as the mutex is per session and the key is read from a terminal.
        string client = "dotnet Jalvolor.dll --authtoken " + Token;
        using Process process = Start($"-qc \"{client} & sleep 4; {client}; echo exit=$?; kill $!\" /dev/null", program: "script");
        // script -qc runs both clients in one pseudo-terminal and records to /dev/null; the first
        // client is backgrounded, and the second starts four seconds later. Lines are read until
        // the second client reports the token in use, and then a key is typed into the session.
        while (process.StandardOutput.ReadLine() is string line && !line.Contains("another jalvolor")) { }
        process.StandardInput.Write('x');
        process.StandardInput.Flush();
        // Allows 20 seconds to exit after the key; on timeout the whole process tree is killed so
        // no clients are left running.
        bool exited = process.WaitForExit(20000);
        if (!exited)
            process.Kill(true);
        Assert.True(exited);
        Assert.Contains("exit=1", process.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void InstallServiceWritesUnitAndUninstallRemovesIt()
    {
        // Four levels up from the output folder is the folder holding stubs, which goes first on
        // PATH, so commands found there run in place of the system's.
        string stubs = Path.GetFullPath("../../../../stubs", AppContext.BaseDirectory);
        // The service name comes from the token's first nine characters, TESTTOKEN.
        string unit = "/etc/systemd/system/Jalvolor_TESTTOKEN.service";

        Assert.Contains("systemctl enable --now Jalvolor_TESTTOKEN", Run("--install-service --authtoken " + Token, stubs));
        Assert.Contains("--iamservice --authtoken " + Token, File.ReadAllText(unit));
        Assert.Contains("systemctl disable --now Jalvolor_TESTTOKEN", Run("--uninstall-service --authtoken " + Token, stubs));
        Assert.False(File.Exists(unit));
    }
}
