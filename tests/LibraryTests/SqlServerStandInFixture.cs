using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// Starts the SQL Server stand-in (stubs/SqlServerStandIn, built with this project) from its
/// build output on a free port with its own data folder, and stops it at the end.
/// </summary>
public class SqlServerStandInFixture : IDisposable
{
    readonly Process _process;
    int _databases;
    public int Port { get; }
    public string DataFolder { get; }

    public SqlServerStandInFixture()
    {
        string baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string configuration = Path.GetFileName(Path.GetDirectoryName(baseDir));
        string root = baseDir;
        while (!File.Exists(Path.Combine(root, "SemanticSearch.sln"))) root = Path.GetDirectoryName(root);
        string dll = Path.Combine(root, "stubs", "SqlServerStandIn", "bin", configuration, "net10.0", "SqlServerStandIn.dll");

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        DataFolder = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N"));
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, Port.ToString(), DataFolder },
            RedirectStandardOutput = true,
            UseShellExecute = false,
        });
        for (int i = 0; i < 200; i++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", Port)) return;
            }
            catch (SocketException)
            {
                if (_process.HasExited) break;
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("The SQL Server stand-in did not start from " + dll);
    }

    /// <summary>A SQL login connection string for the given database on the stand-in.</summary>
    public string ConnectionString(string database) =>
        "Data Source=127.0.0.1," + Port + ";Initial Catalog=" + database + ";User ID=sa;Password=standin;";

    public string MasterConnectionString => ConnectionString("master");

    /// <summary>Creates a new empty database and returns its connection string.</summary>
    public string NewDatabase()
    {
        string name = "db" + Interlocked.Increment(ref _databases);
        using (var con = new SqlConnection(MasterConnectionString))
        {
            con.Open();
            new SqlCommand("CREATE DATABASE [" + name + "]", con).ExecuteNonQuery();
        }
        return ConnectionString(name);
    }

    public void Dispose()
    {
        SqlConnection.ClearAllPools();
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}

[CollectionDefinition("SqlServerStandIn")]
public class SqlServerStandInCollection : ICollectionFixture<SqlServerStandInFixture>
{
}
