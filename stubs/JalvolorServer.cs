// Stand-in for the Jalvolor server; it accepts any token.
// dotnet run stubs/JalvolorServer.cs -- PORT PUBLIC_PORT=HOST:PORT ...
using System.Net;
using System.Net.Sockets;
using System.Text;

var waiting = new Queue<TcpClient>();
foreach (string tunnel in args[1..])
{
    string[] parts = tunnel.Split('=', 2);
    TcpListener visitors = Listen(int.Parse(parts[0]));
    _ = Task.Run(async () =>
    {
        while (true)
            _ = Carry(await visitors.AcceptTcpClientAsync(), parts[1]);
    });
}
TcpListener clients = Listen(int.Parse(args[0]));
while (true)
{
    TcpClient client = await clients.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        var token = new StringBuilder();
        var one = new byte[1];
        while (await client.GetStream().ReadAsync(one) == 1 && one[0] != '\n')
            token.Append((char)one[0]);
        Console.WriteLine($"client {token.ToString()[..Math.Min(9, token.Length)]} from {((IPEndPoint)client.Client.RemoteEndPoint!).Address}");
        lock (waiting)
            waiting.Enqueue(client);
    });
}

static TcpListener Listen(int port)
{
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    return listener;
}

async Task Carry(TcpClient visitor, string target)
{
    TcpClient? client;
    lock (waiting)
    {
        // A waiting client that is readable has closed its connection.
        while (waiting.TryDequeue(out client) && client.Client.Poll(0, SelectMode.SelectRead))
            client.Dispose();
    }
    using (visitor)
    using (client)
    {
        if (client == null)
            return;
        NetworkStream a = visitor.GetStream(), b = client.GetStream();
        await b.WriteAsync(Encoding.UTF8.GetBytes(target + "\n"));
        await Task.WhenAny(a.CopyToAsync(b), b.CopyToAsync(a));
    }
}
