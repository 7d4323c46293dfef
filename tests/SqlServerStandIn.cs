using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free loopback port with a data folder of its own.
    /// </summary>
    internal class SqlServerStandIn : IDisposable
    {
        private readonly Process process;
        public int Port { get; }
        public string Server => $"localhost,{Port}";

        public SqlServerStandIn()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Mono.BinDir, "SqlServer.exe")}\" {Port} \"{Mono.NewFolder()}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            process.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Runs T-SQL in the database, values as parameters (@p0, @p1, ...), and gives the first
        /// value it returns.
        /// </summary>
        public object Execute(string database, string sql, params object[] values)
        {
            using (var connection = new SqlConnection($"Data Source={Server};Initial Catalog={database};Integrated Security=true;Pooling=false"))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
