/*
 * The database is created through the master connection. sConnectionString is then switched to the
 * new Shop database before the table work, and the calls after that pass no connection string of
 * their own, so they rely on it. msg and ex are reused as the out results of every call, so each
 * call overwrites the previous call's message and exception. The server object is disposed when
 * the using block ends, after the rows are printed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using DAL.Classes;

// ClsSQLServer against the SQL Server stand-in: creates a database, a table, writes rows
// from a DataTable in one transaction and reads them back.
public static class ClsSQLServerExample
{
    public static void Run()
    {
        Console.WriteLine("== ClsSQLServer (SQL Server stand-in)");
        using (var server = new SqlServerStandInProcess())
        {
            var sql = new ClsSQLServer();
            string msg = "";
            Exception ex;
            // The collation argument is case-insensitive and accent-sensitive (CI_AS), and the
            // data path lies inside the server's data folder.
            sql.CreateDatabase(server.ConnectionString("master"), Path.Combine(server.DataFolder, "shop"), "Shop", "SQL_Latin1_General_CP1_CI_AS", ref msg);
            Console.WriteLine($"DatabaseExists(\"Shop\"): {sql.DatabaseExists("Shop", server.ConnectionString("master"))}");

            sql.sConnectionString = server.ConnectionString("Shop");
            sql.ExecuteNonQuery("CREATE TABLE tbPart (Id int IDENTITY(1,1) PRIMARY KEY, PartNo nvarchar(20), PartDesc nvarchar(50))", out msg, out ex);
            DataTable parts = new DataTable();
            parts.Columns.Add("PartNo");
            parts.Columns.Add("PartDesc");
            parts.Rows.Add("P-100", "Hex bolt");
            parts.Rows.Add("P-200", "Washer");
            // The INSERT's @PartNo and @PartDesc match the DataTable's two column names. The
            // printed number is ExecuteNonQuery's return value for both rows.
            Console.WriteLine($"rows inserted: {sql.ExecuteNonQuery("INSERT INTO tbPart (PartNo, PartDesc) VALUES (@PartNo, @PartDesc)", parts, out msg, out ex)}");
            // The pattern P-% matches both part numbers. On the fresh table IDENTITY(1,1) gives
            // them Id 1 and 2.
            DataTable read = sql.GetDataTable("SELECT Id, PartNo, PartDesc FROM tbPart WHERE PartNo LIKE @Prefix", out msg,
                new Dictionary<string, object> { ["Prefix"] = "P-%" }, out ex);
            foreach (DataRow row in read.Rows)
                Console.WriteLine($"  {row["Id"]}: {row["PartNo"]} {row["PartDesc"]}");
        }
    }
}
