using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// Starts the SQL Server stand-in (stubs/SqlServerStandIn, built with this project) on a free
// port with a temporary data folder, for the SQL Server examples and the library tests; Dispose stops it.
public class SqlServerStandInProcess : IDisposable
{
    readonly Process _process;
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N"));
    public int Port { get; }

    public SqlServerStandInProcess()
    {
        string baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string configuration = Path.GetFileName(Path.GetDirectoryName(baseDir));
        // The loop walks up one folder at a time until it reaches the folder holding
        // SemanticSearch.sln.
        string root = baseDir;
        while (!File.Exists(Path.Combine(root, "SemanticSearch.sln"))) root = Path.GetDirectoryName(root);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string dll = Path.Combine(root, "stubs", "SqlServerStandIn", "bin", configuration, "net10.0", "SqlServerStandIn.dll");
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        start.ArgumentList.Add(dll);
        start.ArgumentList.Add(Port.ToString());
        start.ArgumentList.Add(DataFolder);
        _process = Process.Start(start);
        // Up to 200 tries 100 ms apart, about 20 seconds; an exited process ends the wait early
        // and falls through to the throw below.
        for (int i = 0; i < 200; i++)
        {
            try { using (new TcpClient("127.0.0.1", Port)) return; }
            catch (SocketException)
            {
                if (_process.HasExited) break;
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("The SQL Server stand-in did not start from " + dll);
    }

    public string ConnectionString(string database) =>
        "Data Source=127.0.0.1," + Port + ";Initial Catalog=" + database + ";User ID=sa;Password=standin;";

    public void Dispose()
    {
        // Drops pooled connections to this server before it is killed, so no pooled connection is
        // left pointing at a dead port.
        System.Data.SqlClient.SqlConnection.ClearAllPools();
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}
