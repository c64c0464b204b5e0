// Stand-in for SQL Server: a TDS 7.4 server that runs the statements it receives on SQLite.
// Usage: dotnet run -- <port> [script.sql ...]. The scripts (split on GO) are loaded when the
// store (data/) is new. The SOExec and Logs databases are served from one store: tables created
// after "USE Logs" live in data/logs.db, attached to every connection, the others in data/soexec.db.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
        string dataDir = Path.Combine(AppContext.BaseDirectory, "data");
        if (Environment.GetEnvironmentVariable("SQLSTANDIN_DATA") is string dir && dir.Length > 0)
            dataDir = dir;
        var store = new Store(dataDir);
        if (store.IsNew)
            foreach (string script in args.Skip(1))
            {
                Console.WriteLine("loading " + script);
                store.RunScript(File.ReadAllText(script));
            }
        var listeners = new List<TcpListener> { new TcpListener(IPAddress.Loopback, port) };
        if (Socket.OSSupportsIPv6)
            listeners.Add(new TcpListener(IPAddress.IPv6Loopback, port));
        foreach (var listener in listeners)
        {
            listener.Start();
            var l = listener;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = l.AcceptTcpClient();
                    new Thread(() => new TdsSession(client, store).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
        Console.WriteLine("SQL Server stand-in listening on port " + port + ", store " + dataDir);
        Thread.Sleep(Timeout.Infinite);
    }
}
