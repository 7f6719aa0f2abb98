/*
 * Runs each inventory scenario twice, once through DAL.Classes.ClsSQLServer and once through
 * DAL_SQLServer.SqlServerDataManager. The layer is held as dynamic, so the same calls reach either
 * type. The SqlServerStandIn collection's fixture supplies the server. NewInventory asks it for a
 * new database, loads InventorySchema.sql from the output folder followed by the test's seed rows,
 * and returns the layer with its connection string. Each test calls layer methods and then reads
 * the tables directly with Rows, outside the layer under test, comparing flattened text.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.IO;
using Xunit;

// The inventory operations of ClsSQLServer (Classes) and SqlServerDataManager (DAL_SQLServer), each test run
// through both layers against the SQL Server stand-in, on a fresh database holding the shipped
// InventorySchema.sql.
[Collection("SqlServerStandIn")]
public class InventoryTests
{
    /// <summary>
    /// Timestamp text passed to every layer call that takes one.
    /// </summary>
    const string Dt = "2026-01-15 10:00:00";
    /// <summary>
    /// One fixture per collection; xUnit does not run tests of the same collection in parallel.
    /// </summary>
    readonly SqlServerStandInFixture _server;

    public InventoryTests(SqlServerStandInFixture server)
    {
        _server = server;
    }

    // a fresh database with the inventory schema and the given rows, and the layer over it
    (dynamic dal, string cs) NewInventory(string layer, string seed)
    {
        // Each call gives a new database, so no test sees another's rows.
        string cs = _server.NewDatabase();
        // Both types are bound at runtime, so a method missing on one layer fails only when
        // called.
        dynamic dal = layer == "Classes"
            ? new DAL.Classes.ClsSQLServer { sConnectionString = cs }
            : new DAL_SQLServer.SqlServerDataManager(cs);
        string sSchema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "InventorySchema.sql"));
        string msg;
        Exception ex;
        // The GO line marks a batch break, so the seed runs after the schema's tables exist; an
        // empty seed leaves just the schema.
        dal.ExecuteNonQueryServer(sSchema + "\nGO\n" + seed, out msg, out ex);
        Assert.Null(ex);
        return (dal, cs);
    }

    // every row of the query, its values joined by '|' and the rows by ';'
    static string Rows(string cs, string sql)
    {
        var dt = new DataTable();
        // The adapter opens and closes the connection itself.
        new SqlDataAdapter(sql, cs).Fill(dt);
        // ItemArray values print with ToString: a bit shows as "True" and NULL as empty text, so a
        // row with NULL second column reads "4|".
        return string.Join(";", dt.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void ReceiptThenIssueMovesStockAndWritesTransactions(string layer)
    {
        var (dal, cs) = NewInventory(layer,
            "INSERT INTO tbPart (PartNo, PartDesc) VALUES ('P1', 'Bolt');" +
            "INSERT INTO tbLocationWarehouse (WarehouseName, LocationId, Active) VALUES ('W1', 'A1', 0);");
        string msg = "";

        // Type 1 fills the receiving fields (reason PO, W1/A1) and leaves the issuing ones empty;
        // quantity 10, user 7, and 1 means success.
        Assert.Equal(1, dal.AddPartTransaction(1, "P1", "PO", "received", "W1", "A1", "", "", "", "", "10", "7", Dt, ref msg));
        // The empty location gets a stock row of 10.
        Assert.Equal("A1|10", Rows(cs, "SELECT LocationId, Qty FROM tbPartLocation"));
        // The receipt flips the seeded location's Active from 0 to true.
        Assert.Equal("True", Rows(cs, "SELECT Active FROM tbLocationWarehouse"));
        // Type 2 fills the issuing side instead: 4 out of W1/A1 with reason SCRAP, so 10 - 4
        // leaves 6.
        Assert.Equal(1, dal.AddPartTransaction(2, "P1", "", "", "", "", "SCRAP", "issued", "W1", "A1", "4", "7", Dt, ref msg));
        Assert.Equal("A1|6", Rows(cs, "SELECT LocationId, Qty FROM tbPartLocation"));

        // BeforeQty is 0 because A1 held nothing before the receipt.
        Assert.Equal("1|MANUAL REC|PO|A1|0|10|7", Rows(cs, "SELECT PartTransId, TransType, ReasonId, ToLocationId, BeforeQty, Qty, UpdtUser FROM tbPartTranReceive"));
        // The issue is id 2 and records the 10 on hand before it.
        Assert.Equal("2|MANUAL ISSUE|SCRAP|A1|10|4", Rows(cs, "SELECT PartTransId, TransType, ReasonId, FromLocationId, BeforeQty, Qty FROM tbPartTranIssue"));
        // the next id from tbSequence follows the two taken above
        Assert.Equal(3, dal.GetSequence("PartTransId", ref msg));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void MoveWritesIssueAndReceiptUnderOnePartTransId(string layer)
    {
        // A1 holds 10; B2 exists only as an inactive location without stock.
        var (dal, cs) = NewInventory(layer,
            "INSERT INTO tbPartLocation (WarehouseName, LocationId, PartNo, Qty) VALUES ('W1', 'A1', 'P1', 10);" +
            "INSERT INTO tbLocationWarehouse (WarehouseName, LocationId, Active) VALUES ('W1', 'B2', 0);");
        string msg = "";

        // Type 4 moves 6 from W1/A1 to W1/B2.
        Assert.Equal(1, dal.AddPartTransaction(4, "P1", "", "moved", "W1", "B2", "", "", "W1", "A1", "6", "7", Dt, ref msg));

        // 10 - 6 leaves 4 at A1, and B2 gets a new row of 6.
        Assert.Equal("A1|4;B2|6", Rows(cs, "SELECT LocationId, Qty FROM tbPartLocation ORDER BY LocationId"));
        // Both halves share PartTransId 1, with reasons LOCATION OUT and LOCATION IN and the
        // quantities before the move.
        Assert.Equal("1|LOCATION OUT|A1|10", Rows(cs, "SELECT PartTransId, ReasonId, FromLocationId, BeforeQty FROM tbPartTranIssue"));
        Assert.Equal("1|LOCATION IN|B2|0", Rows(cs, "SELECT PartTransId, ReasonId, ToLocationId, BeforeQty FROM tbPartTranReceive"));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void FailingStepRollsBackEveryEarlierOne(string layer)
    {
        // the move reduces A1 and then fails inserting the destination row without a warehouse
        var (dal, cs) = NewInventory(layer,
            "INSERT INTO tbPartLocation (WarehouseName, LocationId, PartNo, Qty) VALUES ('W1', 'A1', 'P1', 10);");
        string msg = "";

        // The destination warehouse is empty; the call returns 0 and puts the error in msg.
        Assert.Equal(0, dal.AddPartTransaction(4, "P1", "", "moved", "", "B2", "", "", "W1", "A1", "6", "7", Dt, ref msg));

        Assert.NotEqual("", msg);
        // A1 is back at 10, so the reduction was undone.
        Assert.Equal("A1|10", Rows(cs, "SELECT LocationId, Qty FROM tbPartLocation"));
        // tbSequence still reads 0 and no issue row exists, so taking the id was undone as well.
        Assert.Equal("0|0", Rows(cs, "SELECT PartTransId, (SELECT COUNT(*) FROM tbPartTranIssue) FROM tbSequence"));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void AllocatingWorkOrderTakesSmallestLocationsFirstUnderNewPickList(string layer)
    {
        // free stock: C3 2 less order 2002's open 1, B2 5, A1 20; order 1001 line 1 has an open
        // allocation of 8 with 3 issued
        var (dal, cs) = NewInventory(layer,
            "INSERT INTO tbPart (PartNo, PartDesc) VALUES ('P1', 'Bolt');" +
            "INSERT INTO tbWoHeader (WorkOrderName) VALUES ('1001');" +
            "INSERT INTO tbWoComponent (WorkOrderName, [LineNo], PartNo, QtyOrdered) VALUES ('1001', 1, 'P1', 8);" +
            "INSERT INTO tbPartLocation (WarehouseName, LocationId, PartNo, Qty) VALUES ('W1', 'A1', 'P1', 20);" +
            "INSERT INTO tbPartLocation (WarehouseName, LocationId, PartNo, Qty) VALUES ('W1', 'B2', 'P1', 5);" +
            "INSERT INTO tbPartLocation (WarehouseName, LocationId, PartNo, Qty) VALUES ('W1', 'C3', 'P1', 2);" +
            "INSERT INTO tbPartAllocation (OrderType, OrderName, [LineNo], PartNo, PickListNo, QtyAllocated, QtyIssued, LocationId, WarehouseName) VALUES ('WO', '1001', 1, 'P1', 3, 8, 3, 'A1', 'W1');" +
            "INSERT INTO tbPartAllocation (OrderType, OrderName, [LineNo], PartNo, PickListNo, QtyAllocated, LocationId, WarehouseName) VALUES ('WO', '2002', 1, 'P1', 4, 1, 'C3', 'W1');");
        string msg;
        Exception ex;

        // The order name goes in as the number 1001; the result 3 is the count of new allocation
        // rows.
        Assert.Equal(3, dal.InsertInto_tbPartAllocationByOrder("WO", 1001, Dt, "7", out msg, out ex));

        Assert.Null(ex);
        // the open allocation is canceled (8 allocated less 3 issued), order 2002's is kept
        Assert.Equal("3|5;4|", Rows(cs, "SELECT PickListNo, QtyCanceled FROM tbPartAllocation WHERE PickListNo < 5 ORDER BY PickListNo"));
        // C3's one free, all of B2, and the last 2 from A1, under pick list 5
        Assert.Equal("A1|2;B2|5;C3|1", Rows(cs, "SELECT LocationId, QtyAllocated FROM tbPartAllocation WHERE PickListNo = 5 AND OrderName = '1001' ORDER BY LocationId"));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void DeletingComponentIsRefusedOnceQuantityWasReceived(string layer)
    {
        var (dal, cs) = NewInventory(layer,
            "INSERT INTO tbWoComponent (WorkOrderName, [LineNo], PartNo, QtyOrdered, QtyReceived) VALUES ('1001', 1, 'P1', 8, 2);" +
            "INSERT INTO tbWoComponent (WorkOrderName, [LineNo], PartNo, QtyOrdered) VALUES ('1001', 2, 'P2', 3);" +
            "INSERT INTO tbPartAllocation (OrderType, OrderName, [LineNo], PartNo, PickListNo, QtyAllocated, LocationId, WarehouseName) VALUES ('WO', '1001', 2, 'P2', 1, 3, 'A1', 'W1');");
        string msg;
        Exception ex;

        // Refused: 0 comes back with the message below.
        Assert.Equal(0, dal.DeleteFrom_tbWoComponent("1001", 1, "P1", out msg, out ex));
        Assert.Equal("Part cannot be removed because qty has already been received!", msg);
        Assert.Equal(1, dal.DeleteFrom_tbWoComponent("1001", 2, "P2", out msg, out ex));

        Assert.Equal("1|0", Rows(cs, "SELECT [LineNo], (SELECT COUNT(*) FROM tbPartAllocation) FROM tbWoComponent"));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void NewWorkOrderHeaderIsInserted(string layer)
    {
        // Empty seed: only the schema's own tables and rows.
        var (dal, cs) = NewInventory(layer, "");
        string msg = "";

        // Arguments are work order, part, due date, status, user and timestamp; 1 means one row
        // inserted.
        Assert.Equal(1, dal.InsertNewWoHeader("1001", "P1", "2026-02-01", "OPEN", "7", Dt, ref msg));

        Assert.Equal("1001|P1|OPEN|7", Rows(cs, "SELECT WorkOrderName, PartNo, OrdStatus, UpdtUser FROM tbWoHeader"));
    }
}
