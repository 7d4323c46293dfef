// Stand-in for SQL Server: a TDS listener on loopback that keeps each database in one SQLite file.
// Usage: mono SqlServer.exe <port> <data folder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServer
{
    /// <summary>
    /// Creates master.db if missing, then serves each loopback client on its own background thread
    /// through a Tds session.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var dataDir = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(dataDir);
            if (!File.Exists(Path.Combine(dataDir, "master.db"))) Engine.Create(dataDir, "master");

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"Listening on 127.0.0.1:{args[0]}, data in {dataDir}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    try
                    {
                        new Tds(client, dataDir).Run();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Session ended: " + ex.Message);
                    }
                    finally
                    {
                        client.Close();
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }
}
