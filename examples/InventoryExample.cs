using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using DAL.Classes;

// ClsSQLServer inventory against the SQL Server stand-in: the shipped InventorySchema.sql,
// then a part's stock before and after a receipt and an issue.
public static class InventoryExample
{
    public static void Run()
    {
        Console.WriteLine("== ClsSQLServer inventory (SQL Server stand-in)");
        using (var server = new SqlServerStandInProcess())
        {
            var sql = new ClsSQLServer();
            string msg = "";
            Exception ex;
            // Runs against master because Stock does not exist yet; the path lies inside
            // DataFolder, which the server's Dispose deletes.
            sql.CreateDatabase(server.ConnectionString("master"), Path.Combine(server.DataFolder, "stock"), "Stock", "SQL_Latin1_General_CP1_CI_AS", ref msg);
            sql.sConnectionString = server.ConnectionString("Stock");
            sql.ExecuteNonQueryServer(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "InventorySchema.sql")), out msg, out ex);
            sql.ExecuteNonQuery("INSERT INTO tbPart (PartNo, PartDesc) VALUES ('P-100', 'Hex bolt');"
                + "INSERT INTO tbLocationWarehouse (WarehouseName, LocationId, Active) VALUES ('Main', 'A-01', 0)", out msg, out ex);

            PrintStock(sql, "before");
            sql.AddPartTransaction(1, "P-100", "PO 4711", "received", "Main", "A-01", "", "", "", "", "25", "7", "2026-01-15 10:00:00", ref msg);
            PrintStock(sql, "after receiving 25");
            sql.AddPartTransaction(2, "P-100", "", "", "", "", "WO 1001", "issued", "Main", "A-01", "8", "7", "2026-01-15 11:00:00", ref msg);
            PrintStock(sql, "after issuing 8");
        }
    }

    static void PrintStock(ClsSQLServer sql, string when)
    {
        DataTable stock = sql.GetDataTable("SELECT WarehouseName, LocationId, Qty FROM tbPartLocation WHERE PartNo = @PartNo", out string msg,
            new Dictionary<string, object> { ["PartNo"] = "P-100" }, out Exception ex);
        // Only the first matching row is printed; no rows prints none.
        Console.WriteLine($"P-100 stock {when}: " + (stock.Rows.Count == 0 ? "none" : $"{stock.Rows[0]["Qty"]} at {stock.Rows[0]["WarehouseName"]}/{stock.Rows[0]["LocationId"]}"));
    }
}
