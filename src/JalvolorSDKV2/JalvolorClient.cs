/*
 * Keeps one connection open at the Jalvolor server and turns each one the server uses into a
 * tunnel to a local address. The loop connects from the --ip address if one was set, sends the
 * token as a line, and then waits until the server sends a line naming the target. It hands that
 * socket to ForwardAsync and at once opens the next waiting connection. Any error resets the
 * connected flag and retries after five seconds.
 */
using System.Net.Sockets;
using System.Text;
using JalvolorSDKV2.Services;
using JalvolorSDKV2.StaticContent;

namespace JalvolorSDKV2;

public class JalvolorClient
{
    /// <summary>Returns at once; in the background keeps a connection waiting at the server for the next visitor.</summary>
    public void StartJalvolor(string authtoken) => Task.Run(() => RunAsync(authtoken));

    private static async Task RunAsync(string authtoken)
    {
        // Only the first connect after startup or after an error is logged, not each repeated
        // connection.
        bool connected = false;
        while (true)
        {
            try
            {
                TcpClient server = await CommonService.ConnectAsync(StaticValues.ServerAddress, true);
                if (!connected)
                    StaticValues.Log.Writer.TryWrite("Connected to " + StaticValues.ServerAddress);
                connected = true;
                NetworkStream stream = server.GetStream();
                await stream.WriteAsync(Encoding.UTF8.GetBytes(authtoken + "\n"));
                // Byte by byte: what follows the line that names the tunnel's address is the visitor's.
                var target = new StringBuilder();
                var one = new byte[1];
                while (await stream.ReadAsync(one) == 1 && one[0] != '\n')
                    target.Append((char)one[0]);
                // Getting here without a newline means ReadAsync returned 0 before the line ended.
                if (one[0] != '\n')
                    throw new IOException("The server closed the connection");
                // The task is not awaited, so the loop can open the next connection while this one
                // forwards; ForwardAsync disposes server.
                _ = ForwardAsync(server, target.ToString().Trim());
            }
            catch (Exception ex)
            {
                connected = false;
                StaticValues.Log.Writer.TryWrite(ex.Message);
                await Task.Delay(5000);
            }
        }
    }

    private static async Task ForwardAsync(TcpClient server, string target)
    {
        try
        {
            using TcpClient local = await CommonService.ConnectAsync(target, false);
            StaticValues.Log.Writer.TryWrite("Forwarding to " + target);
            NetworkStream visitor = server.GetStream(), service = local.GetStream();
            // Whichever direction ends first ends the pair; using and finally then dispose both
            // sockets, which also stops the other copy.
            await Task.WhenAny(visitor.CopyToAsync(service), service.CopyToAsync(visitor));
        }
        catch (Exception ex)
        {
            StaticValues.Log.Writer.TryWrite(ex.Message);
        }
        finally
        {
            server.Dispose();
        }
    }
}
