/*
 * Checks that each data-access operation of both layers gives the right counts, messages and
 * exceptions on a live server reached through SqlClient, and checks the rows it leaves by querying
 * the database directly. Each theory runs once per layer name. NewItems and NewWidgets ask the
 * shared fixture for a newly created database, so one test never sees another's rows. Exec and
 * Rows open their own short-lived connections, apart from the layer under test, to set up tables
 * and read back results. The layers are held as dynamic, so each overload is chosen at run time
 * from the argument types the call passes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using DAL_SQLServer;
using Xunit;

// The text, stored-procedure and administration operations of ClsSQLServer (Classes) and
// SqlServerDataManager (DAL_SQLServer), each run through both layers, and SqlServerDataManagerNEW<T>,
// all over TDS against the SQL Server stand-in, each test on a fresh database.
[Collection("SqlServerStandIn")]
public class SqlServerTests
{
    /// <summary>
    /// Name is NOT NULL so a row with no name fails inside a batch, which the transaction tests
    /// rely on; Id starts at 1, so after one seeded row the next inserts get Ids 2, 3 and so on.
    /// </summary>
    const string Table = "CREATE TABLE tbItem (Id int IDENTITY(1,1) PRIMARY KEY, Code nvarchar(20), Name nvarchar(50) NOT NULL, Qty int, UpdateDt datetime, UpdtUser nvarchar(20))";
    /// <summary>
    /// Handed in by xUnit from the collection fixture, so every class in the collection shares this
    /// one instance, and xUnit runs the collection's tests one after another.
    /// </summary>
    readonly SqlServerStandInFixture _server;

    public SqlServerTests(SqlServerStandInFixture server)
    {
        _server = server;
    }

    // a fresh database holding tbItem with the given rows (Code, Name, Qty), and the layer over it
    (dynamic dal, string cs) NewItems(string layer, params (string code, string name, int qty)[] rows)
    {
        // A new database per call, named from the fixture's counter, so rows and procedures never
        // carry over between tests.
        string cs = _server.NewDatabase();
        // Held as dynamic because the two layers share method names but no type, so one variable
        // serves both and overloads bind at run time.
        dynamic dal = layer == "Classes"
            ? new DAL.Classes.ClsSQLServer { sConnectionString = cs }
            : new SqlServerDataManager(cs);
        // The table is made through Exec rather than through the layer, so a fault in the layer
        // cannot spoil the setup.
        Exec(cs, Table);
        // A null code is written as the literal NULL so that Code IS NULL holds for that row; for
        // (null, "NoCode", 1) the text reads VALUES (NULL, 'NoCode', 1).
        foreach (var r in rows)
            Exec(cs, "INSERT INTO tbItem (Code, Name, Qty) VALUES (" + (r.code == null ? "NULL" : "'" + r.code + "'") + ", '" + r.name + "', " + r.qty + ")");
        return (dal, cs);
    }

    /// <summary>
    /// Runs one statement on its own connection, closed when the using block ends, so setup work is
    /// never part of a layer's connection or transaction.
    /// </summary>
    static void Exec(string cs, string sql)
    {
        using (var con = new SqlConnection(cs))
        {
            con.Open();
            new SqlCommand(sql, con).ExecuteNonQuery();
        }
    }

    // every row of the query, its values joined by '|' and the rows by ';'
    static string Rows(string cs, string sql)
    {
        // Fills a table through SqlDataAdapter, which opens and closes the connection by itself.
        var dt = new DataTable();
        new SqlDataAdapter(sql, cs).Fill(dt);
        // A NULL column arrives as DBNull, whose text is empty, so a row with no Code and Qty 1
        // reads "|1"; no rows at all give "".
        return string.Join(";", dt.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
    }

    static DataTable ItemTable(params object[][] rows)
    {
        var dt = new DataTable();
        dt.Columns.Add("Code", typeof(string));
        dt.Columns.Add("Name", typeof(string));
        dt.Columns.Add("Qty", typeof(int));
        foreach (object[] r in rows) dt.Rows.Add(r);
        return dt;
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void PlainTextCommandsCountRowsAndReportErrors(string layer)
    {
        var (dal, cs) = NewItems(layer);
        string msg;
        Exception ex;
        // A multi-row VALUES list counts as one statement that affects two rows.
        Assert.Equal(2, dal.ExecuteNonQuery("INSERT INTO tbItem (Code, Name, Qty) VALUES ('A', N'Alpha', 1), ('B', N'Beta', 2)", out msg, out ex));
        // B's Qty goes from 2 to 12, so the sum checked below is 1 + 12 = 13.
        Assert.Equal(1, dal.ExecuteNonQuery("UPDATE tbItem SET Qty = ISNULL(Qty, 0) + 10 WHERE Code = 'B'", out msg, out ex));
        // DDL affects no rows, and SqlCommand.ExecuteNonQuery reports -1 for it.
        Assert.Equal(-1, dal.ExecuteNonQuery("CREATE TABLE tbOther (Id int)", out msg, out ex));
        Assert.Equal(13L, dal.ExecuteScalar("SELECT SUM(Qty) FROM tbItem", out msg, out ex));

        // An unknown table makes both layers return 0, hand back the SqlException and fill the
        // message.
        Assert.Equal(0, dal.ExecuteNonQuery("INSERT INTO tbMissing VALUES (1)", out msg, out ex));
        Assert.IsType<SqlException>(ex);
        Assert.NotEqual("", msg);
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void PairsAndDictionaryBindTheirValues(string layer)
    {
        var (dal, cs) = NewItems(layer, ("A", "Alpha", 1));
        string msg;
        Exception ex;
        // The pairs use object keys; the null Code lets the filter below find this row, and the
        // apostrophe in the name survives because it is bound as a parameter, not spliced into the
        // text.
        var pairs = new List<KeyValuePair<object, object>> { new("Code", null), new("Name", "O'Neil"), new("Qty", 4) };
        Assert.Equal(1, dal.ExecuteNonQuery("INSERT INTO tbItem (Code, Name, Qty) VALUES (@Code, @Name, @Qty)", out msg, pairs, out ex));

        // The dictionary keys have no '@'; Min 3 with Code IS NULL leaves only the new row with
        // Qty 4, since the seeded row has Code "A".
        DataTable dt = dal.GetDataTable("SELECT Name, Qty FROM tbItem WHERE Code IS NULL AND Qty > @Min", out msg, new Dictionary<string, object> { ["Min"] = 3 }, out ex);
        Assert.Equal("O'Neil|4", string.Join("|", dt.Rows[0].ItemArray));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void DataTableRowsRunInOneTransaction(string layer)
    {
        var (dal, cs) = NewItems(layer);
        string msg;
        Exception ex;
        const string sql = "INSERT INTO tbItem (Code, Name, Qty) VALUES (@Code, @Name, @Qty)";
        // One parameterised statement per DataTable row, values taken by column name; the return
        // is the sum of affected rows, here 2.
        Assert.Equal(2, dal.ExecuteNonQuery(sql, ItemTable(new object[] { "A", "Alpha", 1 }, new object[] { "B", "Beta", 2 }), out msg, out ex));

        // the second row has no Name (NOT NULL): the first row is rolled back with it
        Assert.Equal(0, dal.ExecuteNonQuery(sql, ItemTable(new object[] { "C", "Gamma", 3 }, new object[] { "D", null, 4 }), out msg, out ex));
        // The row number is zero-based, so 1 is the second row, the one with no Name.
        Assert.Equal("Error occured at row: 1", msg);
        Assert.IsType<SqlException>(ex);
        // Only A and B are left, so C from the failed call was undone too.
        Assert.Equal("A;B", Rows(cs, "SELECT Code FROM tbItem ORDER BY Id"));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void DataTableRowsWithUpdateStampsAndLastIdentity(string layer)
    {
        var (dal, cs) = NewItems(layer, ("A", "Alpha", 1));
        string msg = "";
        Exception ex;
        int lastId = 0;
        string[] names = { "Code", "Name", "UpdateDt", "UpdtUser" };
        const string sql = "INSERT INTO tbItem (Code, Name, UpdateDt, UpdtUser) VALUES (@Code, @Name, @UpdateDt, @UpdtUser)";
        // The date text and user string fill @UpdateDt and @UpdtUser for every row, and the names
        // array picks which columns are bound, so the table's Qty is not used; after the seeded Id
        // 1, B and C get 2 and 3, and lastId holds 3, the last identity.
        Assert.Equal(2, dal.ExecuteNonQuery(sql, "2026-01-15 10:00:00", "ann", ItemTable(new object[] { "B", "Beta", 0 }, new object[] { "C", "Gamma", 0 }), ref msg, ref lastId, names, out ex));
        Assert.Null(ex);
        Assert.Equal(3, lastId);
        // Filtering on Id > 1 and the stamped date leaves out the seeded row, which has neither.
        Assert.Equal("B|ann;C|ann", Rows(cs, "SELECT Code, UpdtUser FROM tbItem WHERE Id > 1 AND UpdateDt = '2026-01-15 10:00:00' ORDER BY Id"));

        // the overload with a named transaction stamps the current time
        Assert.Equal(1, dal.ExecuteNonQuery(sql, "bob", ItemTable(new object[] { "D", "Delta", 0 }), names, out msg, out ex));
        // Only a non-null check, because the stamp is whatever the clock read at the call.
        Assert.Equal("bob", Rows(cs, "SELECT UpdtUser FROM tbItem WHERE Code = 'D' AND UpdateDt IS NOT NULL"));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void SelectThenInsertSkipsExistingRowsAndMatchesNullKeys(string layer)
    {
        // Seeds a row with no Code, then A, to check that the per-row lookup can match a null key.
        var (dal, cs) = NewItems(layer, (null, "NoCode", 1), ("A", "Alpha", 1));
        string msg;
        Exception ex;
        DataTable dt = ItemTable(new object[] { DBNull.Value, "NoCode", 5 }, new object[] { "A", "Alpha", 5 }, new object[] { "C", "Gamma", 5 });
        // Per row, the SELECT runs first and the INSERT only when nothing came back; a plain Code
        // = NULL is never true in SQL, yet the null-code row is skipped as existing, so only C is
        // added and the count is 1.
        Assert.Equal(1, dal.ExecuteNonQuery("SELECT Id FROM tbItem WHERE Code = @Code", "INSERT INTO tbItem (Code, Name, Qty) VALUES (@Code, @Name, @Qty)", dt, out msg, out ex));
        // Skipping an existing row leaves this message even though the call succeeded.
        Assert.Equal("Item already exists!", msg);
        // The two skipped rows keep Qty 1; only the new C carries 5.
        Assert.Equal("|1;A|1;C|5", Rows(cs, "SELECT Code, Qty FROM tbItem ORDER BY Id"));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void UpsertInsertsThenUpdates(string layer)
    {
        var (dal, cs) = NewItems(layer);
        string msg;
        Exception ex;
        const string select = "SELECT Id FROM tbItem WHERE Code = @Code";
        const string insert = "INSERT INTO tbItem (Code, Name, Qty) VALUES (@Code, @Name, @Qty)";
        const string update = "UPDATE tbItem SET Name = @Name, Qty = @Qty WHERE Code = @Code";
        // No row with Code A yet, so the INSERT runs and the count is 1.
        Assert.Equal(1, dal.ExecuteNonQuery(select, insert, update, ItemTable(new object[] { "A", "Alpha", 1 }), out msg, out ex));
        // A now exists, so its row goes through the UPDATE while B is inserted; each row counts 1,
        // giving 2.
        Assert.Equal(2, dal.ExecuteNonQuery(select, insert, update, ItemTable(new object[] { "A", "Alpha2", 9 }, new object[] { "B", "Beta", 2 }), out msg, out ex));
        Assert.Equal("A|Alpha2|9;B|Beta|2", Rows(cs, "SELECT Code, Name, Qty FROM tbItem ORDER BY Id"));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void UpdateOrInsertAndInsertAndUpdate(string layer)
    {
        var (dal, cs) = NewItems(layer);
        string msg;
        Exception ex;
        // UpdateDt is given as null, yet the check below finds the row with UpdateDt IS NOT NULL,
        // so the value that reaches the database is not null.
        var pairs = new List<KeyValuePair<object, object>> { new("Code", "A"), new("Name", "Alpha"), new("UpdateDt", null) };
        const string update = "UPDATE tbItem SET Qty = ISNULL(Qty, 0) + 1, UpdateDt = @UpdateDt WHERE Code = @Code";
        const string insert = "INSERT INTO tbItem (Code, Name, Qty, UpdateDt) VALUES (@Code, @Name, 0, @UpdateDt)";
        // First call: the UPDATE matches nothing, so the INSERT adds A with Qty 0.
        Assert.Equal(1, dal.ExecuteNonQueryUpdateOrInsert(update, insert, out msg, pairs, out ex));
        // Second call: the UPDATE now matches and raises Qty from 0 to 1, so no second row is
        // made.
        Assert.Equal(1, dal.ExecuteNonQueryUpdateOrInsert(update, insert, out msg, pairs, out ex));
        Assert.Equal("A|1", Rows(cs, "SELECT Code, Qty FROM tbItem WHERE UpdateDt IS NOT NULL"));

        DataTable dt = ItemTable(new object[] { "B", "Beta", 2 }, new object[] { "C", "Gamma", 3 });
        // Each row runs the INSERT (Qty 0) and then the UPDATE (its own Qty), each affecting one
        // row, so two rows give 4.
        Assert.Equal(4, dal.ExecuteNonQueryInsertAndUpdate("INSERT INTO tbItem (Code, Name, Qty) VALUES (@Code, @Name, 0)", "UPDATE tbItem SET Qty = @Qty WHERE Code = @Code", dt, out msg, out ex));
        Assert.Equal("A|1;B|2;C|3", Rows(cs, "SELECT Code, Qty FROM tbItem ORDER BY Id"));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void ScriptRunsBatchBetweenGoLines(string layer)
    {
        var (dal, cs) = NewItems(layer);
        string msg;
        Exception ex;
        // GO lines split the script into three batches whatever their case or surrounding spaces;
        // the middle batch holds two statements, and the last batch needs the table the first one
        // makes.
        string script = "CREATE TABLE tbLog (Id int IDENTITY(1,1) PRIMARY KEY, Line nvarchar(20))\r\ngo\r\n" +
            "INSERT INTO tbLog (Line) VALUES ('one'); INSERT INTO tbLog (Line) VALUES ('two')\r\n  GO  \r\n" +
            "UPDATE tbLog SET Line = UPPER(Line)\r\nGO\r\n";
        Assert.Equal(2, dal.ExecuteNonQueryServer(script, out msg, out ex));
        Assert.Equal("ONE;TWO", Rows(cs, "SELECT Line FROM tbLog ORDER BY Id"));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void PairsInsertGivesTheNewIdentity(string layer)
    {
        var (dal, cs) = NewItems(layer, ("A", "Alpha", 1));
        string msg = "";
        int lastId = 0;
        // The pairs come last as a params list of string-keyed values; the seeded A has Id 1, so B
        // gets Id 2, which lastId must report.
        Assert.Equal(1, dal.ExecuteNonQuery("INSERT INTO tbItem (Code, Name) VALUES (@Code, @Name)", ref lastId, ref msg,
            new KeyValuePair<string, object>("Code", "B"), new KeyValuePair<string, object>("Name", "Beta")));
        Assert.Equal(2, lastId);
        Assert.Equal("B", Rows(cs, "SELECT Code FROM tbItem WHERE Id = 2"));
    }

    [Fact]
    public void ClsSQLServerTablesFromPlainTextAndPairs()
    {
        var (dal, cs) = NewItems("Classes", ("A", "Alpha", 1), (null, "Beta", 2));
        string msg;
        Exception ex;
        DataTable all = dal.GetDataTable("SELECT Code, Qty FROM tbItem ORDER BY Id", out msg, out ex);
        Assert.Equal(2, all.Rows.Count);
        // This overload takes string-keyed pairs after the out arguments.
        DataTable some = dal.GetDataTable("SELECT Name FROM tbItem WHERE Code = @Code", out msg, out ex, new KeyValuePair<string, object>("Code", "A"));
        Assert.Equal("Alpha", some.Rows[0][0]);

        // the params overload sends an empty value as NULL
        Assert.Equal(1, dal.ExecuteNonQuery("UPDATE tbItem SET Code = @Code WHERE Name = @Name", out msg, out ex,
            new KeyValuePair<object, object>("Code", ""), new KeyValuePair<object, object>("Name", "Alpha")));
        // Two rows have no Code: the seeded one and Alpha, whose empty value was stored as NULL.
        Assert.Equal("2", Rows(cs, "SELECT COUNT(*) FROM tbItem WHERE Code IS NULL"));
    }

    /// <summary>
    /// UpdtUser and UpdateDt default to NULL, so calls that pass only Code and Name still run.
    /// </summary>
    const string AddItem = "CREATE PROCEDURE spAddItem @Code nvarchar(20), @Name nvarchar(50), @UpdtUser nvarchar(20) = NULL, @UpdateDt datetime = NULL AS " +
        "INSERT INTO tbItem (Code, Name, UpdtUser, UpdateDt) VALUES (@Code, @Name, @UpdtUser, @UpdateDt)";
    /// <summary>
    /// Written with a schema prefix and a parenthesised parameter list, the other common form of
    /// CREATE PROCEDURE.
    /// </summary>
    const string ItemsByCode = "CREATE PROCEDURE dbo.spItemsByCode (@Code nvarchar(20)) AS BEGIN SELECT Code, Name FROM tbItem WHERE Code = @Code; END";

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void StoredProceduresRunByName(string layer)
    {
        var (dal, cs) = NewItems(layer);
        Exec(cs, AddItem);
        Exec(cs, ItemsByCode);
        Exec(cs, "CREATE PROCEDURE spCount AS SELECT COUNT(*) FROM tbItem");
        string msg;
        Exception ex;
        // Dictionary keys name the procedure's parameters without '@'.
        Assert.Equal(1, dal.ExecuteNonQuery_SP("spAddItem", out msg, new Dictionary<string, object> { ["Code"] = "A", ["Name"] = "Alpha" }, out ex));
        Assert.Equal(1, dal.ExecuteNonQuery_SP("spAddItem", out msg, out ex, new KeyValuePair<object, object>("Code", "B"), new KeyValuePair<object, object>("Name", "Beta")));
        DataTable dt = dal.GetDataTable_SP("spItemsByCode", out msg, new Dictionary<string, object> { ["Code"] = "B" }, out ex);
        Assert.Equal("B|Beta", string.Join("|", dt.Rows[0].ItemArray));
        // Only the DAL_SQLServer layer is called through ExecuteScalar_SP here; the Classes layer
        // reads the same count from the table GetDataTable_SP_KeyValuePair returns.
        if (layer == "DAL_SQLServer")
            Assert.Equal(2, dal.ExecuteScalar_SP("spCount", out msg, new Dictionary<string, object>(), out ex));
        else
            Assert.Equal(2, ((DataTable)dal.GetDataTable_SP_KeyValuePair("spCount", out msg, out ex)).Rows[0][0]);
        // a null value is passed as NULL, not left out
        Assert.Equal(1, dal.ExecuteNonQuery_SP("spAddItem", out msg, new Dictionary<string, object> { ["Code"] = null, ["Name"] = "Gamma" }, out ex));

        // a parameter the procedure does not declare is a SQL error
        Assert.Equal(-1, dal.ExecuteNonQuery_SP("spAddItem", out msg, out ex, new KeyValuePair<object, object>("Nope", 1)));
        // On a SQL error the params overload returns -1 while the dictionary overload below
        // returns 0; both hand back the SqlException.
        Assert.IsType<SqlException>(ex);
        Assert.Equal(0, dal.ExecuteNonQuery_SP("spAddItem", out msg, new Dictionary<string, object> { ["Nope"] = 1 }, out ex));
        Assert.IsType<SqlException>(ex);
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void StoredProcedurePerRowInOneTransaction(string layer)
    {
        var (dal, cs) = NewItems(layer);
        Exec(cs, AddItem);
        string msg;
        Exception ex;
        // The user string fills @UpdtUser, and the check below finds UpdateDt filled as well, so
        // the method stamps it.
        string[] names = { "Code", "Name", "UpdtUser", "UpdateDt" };
        Assert.Equal(2, dal.ExecuteNonQuery_SP("spAddItem", "ann", ItemTable(new object[] { "A", "Alpha", 0 }, new object[] { "B", "Beta", 0 }), names, out msg, out ex));
        // The second row has no Name, so the call returns 0 and C is undone with it.
        Assert.Equal(0, dal.ExecuteNonQuery_SP("spAddItem", "ann", ItemTable(new object[] { "C", "Gamma", 0 }, new object[] { "D", null, 0 }), names, out msg, out ex));
        Assert.Equal("A|ann;B|ann", Rows(cs, "SELECT Code, UpdtUser FROM tbItem WHERE UpdateDt IS NOT NULL ORDER BY Id"));
    }

    [Fact]
    public void ClsSQLServerCreatesDatabaseAndTellsWhetherOneExists()
    {
        // Made with no connection string, since these administration calls take the master
        // connection string as an argument.
        var dal = new DAL.Classes.ClsSQLServer();
        // A subfolder of the fixture's data folder, so the new files land apart from the per-test
        // databases.
        string folder = Path.Combine(_server.DataFolder, "created");
        string msg = "";
        // Returns 1 on success and names the data file after the database.
        Assert.Equal(1, dal.CreateDatabase(_server.MasterConnectionString, folder, "Stock", "SQL_Latin1_General_CP1_CI_AS", ref msg));
        Assert.True(File.Exists(Path.Combine(folder, "Stock.mdf")));
        Assert.True(dal.DatabaseExists("Stock", _server.MasterConnectionString));
        Assert.False(dal.DatabaseExists("NoSuchDatabase", _server.MasterConnectionString));

        // an existing database of that name is dropped and made anew; an unknown collation is refused
        Exec(_server.ConnectionString("Stock"), "CREATE TABLE tbOld (Id int)");
        // tbOld only marks the old database; after this call the table list is empty, so it was
        // dropped and made anew.
        Assert.Equal(1, dal.CreateDatabase(_server.MasterConnectionString, folder, "Stock", "Latin1_General_CI_AS", ref msg));
        Assert.Equal("", Rows(_server.ConnectionString("Stock"), "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES"));
        Assert.Equal(0, dal.CreateDatabase(_server.MasterConnectionString, folder, "Stock2", "NoSuchCollation", ref msg));
        Assert.Equal("Unknown collation: NoSuchCollation", msg);
    }

    /// <summary>
    /// No connection string is needed, because the administration calls receive the master
    /// connection string.
    /// </summary>
    static dynamic Admin(string layer) => layer == "Classes" ? new DAL.Classes.ClsSQLServer() : new SqlServerDataManager();

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void DeleteDatabaseDropsIt(string layer)
    {
        // The name differs per layer so the two theory cases never clash on the shared server.
        string name = "Drop" + layer;
        Exec(_server.MasterConnectionString, "CREATE DATABASE [" + name + "]");
        string msg = "";
        // No return value is checked; an empty message and the missing row below show success.
        Admin(layer).DeleteDatabase(_server.MasterConnectionString, name, ref msg);
        Assert.Equal("", msg);
        Assert.Equal("", Rows(_server.MasterConnectionString, "SELECT name FROM master.sys.databases WHERE name = '" + name + "'"));
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void DeleteAllNonSysDatabasesDropsEveryUserDatabase(string layer)
    {
        // A separate fixture instance, disposed at the end, so dropping every user database cannot
        // remove the databases other tests made on the shared one.
        using (var own = new SqlServerStandInFixture())
        {
            own.NewDatabase();
            own.NewDatabase();
            string msg = "";
            // The two databases made just above are the only user databases, so the count is 2.
            Assert.Equal(2, Admin(layer).DeleteAllNonSysDatabases(own.MasterConnectionString, ref msg));
            Assert.Equal("", msg);
            // Ordered by database_id, only the four system databases remain.
            Assert.Equal("master;tempdb;model;msdb", Rows(own.MasterConnectionString, "SELECT name FROM master.sys.databases ORDER BY database_id"));
        }
    }

    [Theory]
    [InlineData("Classes")]
    [InlineData("DAL_SQLServer")]
    public void SchemaTablesListTheDatabaseTables(string layer)
    {
        var (dal, cs) = NewItems(layer);
        Exception ex;
        // Reads from the database the layer was built with; only tbItem exists there.
        DataTable schema = dal.GetSchemaTables(out ex);
        Assert.Equal("tbItem|BASE TABLE", string.Join(";", schema.Rows.Cast<DataRow>().Select(r => r["TABLE_NAME"] + "|" + r["TABLE_TYPE"])));
    }

    /// <summary>
    /// Property names match the Widget table's columns, and the record methods of
    /// SqlServerDataManagerNEW&lt;Widget&gt; work on the table of that name.
    /// </summary>
    public class Widget
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Qty { get; set; }
    }

    const string AddWidget = "CREATE PROCEDURE spAddWidget @Name nvarchar(50), @OUTPUT_ID int OUTPUT AS BEGIN " +
        "INSERT INTO Widget (Name, Qty) VALUES (@Name, 0); SET @OUTPUT_ID = @@IDENTITY; END";

    // a fresh database holding Widget (bolt 3, nut 4) and spAddWidget
    string NewWidgets()
    {
        // Seeds bolt as Id 1 and nut as Id 2, so the next insert gets Id 3.
        string cs = _server.NewDatabase();
        Exec(cs, "CREATE TABLE Widget (Id int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(50), Qty int)");
        Exec(cs, "INSERT INTO Widget (Name, Qty) VALUES ('bolt', 3), ('nut', 4)");
        Exec(cs, AddWidget);
        return cs;
    }

    [Fact]
    public void NewManagerInterfaceCalls()
    {
        string cs = _server.NewDatabase();
        // Called through the IDataManager<Widget> interface, so these calls bind at compile time,
        // unlike the dynamic layers above.
        IDataManager<Widget> dm = new SqlServerDataManagerNEW<Widget>(cs);
        string msg;
        Exception ex;
        // CREATE TABLE affects no rows, so -1.
        Assert.Equal(-1, dm.ExecuteNonQuery("CREATE TABLE Widget (Id int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(50), Qty int)", out msg, out ex));
        // The target-typed new builds the params pairs from the method's parameter type.
        Assert.Equal(1, dm.ExecuteNonQuery("INSERT INTO Widget (Name, Qty) VALUES (@Name, @Qty)", out msg, out ex, new("Name", "bolt"), new("Qty", 3)));
        Assert.Equal(2, dm.INSERT_ExecuteScalar("INSERT INTO Widget (Name, Qty) VALUES (@Name, @Qty); SELECT CAST(@@IDENTITY AS int)", out msg, out ex, new("Name", "nut"), new("Qty", 4)));
        // SCOPE_IDENTITY yields a decimal, yet the result still equals the int 3, just as the int
        // cast above equals 2.
        Assert.Equal(3, dm.INSERT_ExecuteScalar("INSERT INTO Widget (Name, Qty) VALUES (@Name, @Qty); SELECT SCOPE_IDENTITY()", out msg, out ex, new("Name", "pin"), new("Qty", 1)));
        // Quantities are bolt 3, nut 4 and pin 1, so Qty > 3 leaves only nut.
        Assert.Equal("nut", dm.GetDataTable("SELECT Name FROM Widget WHERE Qty > @Qty", out msg, out ex, new KeyValuePair<string, object>("Qty", 3)).Rows[0][0]);
        Exec(cs, "CREATE PROCEDURE spWidgets @Min int AS SELECT Name FROM Widget WHERE Qty >= @Min ORDER BY Id");
        // Qty >= 3 matches bolt and nut, giving 2 rows.
        Assert.Equal(2, dm.GetDataTable_SP_KeyValuePair("spWidgets", out msg, out ex, new KeyValuePair<string, object>("Min", 3)).Rows.Count);
        // A null value is sent as NULL, and Qty >= NULL is never true, so the table is empty.
        Assert.Empty(dm.GetDataTable_SP_KeyValuePair("spWidgets", out msg, out ex, new KeyValuePair<string, object>("Min", null)).Rows);

        // a failing statement is rolled back and reported with its parameters
        Assert.Equal(0, dm.ExecuteNonQuery("INSERT INTO Widget (Nope) VALUES (@Nope)", out msg, out ex, new KeyValuePair<string, object>("Nope", 1)));
        Assert.IsType<SqlException>(ex);
        // The message carries the failing parameter's name.
        Assert.Contains("@Nope1", msg);
    }

    [Fact]
    public void NewManagerOnCallerConnectionAndTransaction()
    {
        string cs = NewWidgets();
        var dm = new SqlServerDataManagerNEW<Widget>(cs);
        string msg;
        Exception ex;
        using (var con = new SqlConnection(cs))
        {
            con.Open();
            // Run on the caller's open connection with no transaction, so this insert is already
            // committed and survives the rollback below.
            Assert.Equal(1, dm.ExecuteNonQuery(con, "INSERT INTO Widget (Name, Qty) VALUES (@Name, 5)", out msg, out ex, new KeyValuePair<string, object>("Name", "washer")));
            using (SqlTransaction tran = con.BeginTransaction())
            {
                // The DELETE and the procedure call share the caller's transaction, so the
                // rollback below undoes both.
                Assert.Equal(1, dm.ExecuteNonQuery(con, tran, "DELETE FROM Widget WHERE Name = @Name", out msg, out ex, new KeyValuePair<string, object>("Name", "bolt")));
                // The result is the OUTPUT_ID value; bolt, nut and washer take Ids 1 to 3, so pin
                // gets 4.
                Assert.Equal(4, dm.ExecuteScalar_SP(con, tran, "spAddWidget", out msg, out ex, new KeyValuePair<object, object>("Name", "pin"), new KeyValuePair<object, object>("OUTPUT_ID", 0)));
                tran.Rollback();
            }
        }
        // bolt is back and pin is gone, while washer from outside the transaction stays.
        Assert.Equal("bolt;nut;washer", Rows(cs, "SELECT Name FROM Widget ORDER BY Id"));
    }

    [Fact]
    public void NewManagerStoredProcedureOutputAndNonQuery()
    {
        string cs = NewWidgets();
        var dm = new SqlServerDataManagerNEW<Widget>(cs);
        string msg;
        Exception ex;
        // The 0 only gives the OUTPUT_ID parameter a value; the result is the identity the
        // procedure sets, 3 after bolt and nut.
        Assert.Equal(3, dm.ExecuteScalar_SP("spAddWidget", out msg, out ex, new KeyValuePair<object, object>("Name", "pin"), new KeyValuePair<object, object>("OUTPUT_ID", 0)));
        // The non-query form returns the one affected row rather than the new Id.
        Assert.Equal(1, dm.ExecuteNonQuery_SP("spAddWidget", out msg, out ex, new KeyValuePair<object, object>("Name", "cap"), new KeyValuePair<object, object>("OUTPUT_ID", 0)));
        Assert.Equal("bolt;nut;pin;cap", Rows(cs, "SELECT Name FROM Widget ORDER BY Id"));
        Assert.Equal(4, dm.GetDataTable("SELECT * FROM Widget", out msg, out ex).Rows.Count);
        // a failing procedure is reported through ex; one that returns no table gives null
        Assert.Equal(0, dm.ExecuteNonQuery_SP("spAddWidget", out msg, out ex));
        // Called with no arguments, the procedure lacks the @Name it needs, so the call returns 0
        // with a SqlException.
        Assert.IsType<SqlException>(ex);
        Assert.Null(dm.GetDataTable_SP_KeyValuePair("spAddWidget", out msg, out ex, new KeyValuePair<string, object>("Name", "cup"), new KeyValuePair<string, object>("OUTPUT_ID", 0)));
        Assert.NotNull(ex);
        // Gives the file name of AttachDbFilename without its folder or .mdf extension.
        Assert.Equal("Store", dm.GetFileNameFromConnectionString(@"Data Source=.\SQLExpress;AttachDbFilename=C:\db\Store.mdf;Integrated Security=True"));
    }

    [Fact]
    public void NewManagerRecordMethodsWorkOnTheTableNamedAfterT()
    {
        var dm = new SqlServerDataManagerNEW<Widget>(NewWidgets());
        // Records come back in Id order, as seeded.
        Assert.Equal("1:bolt:3;2:nut:4", string.Join(";", dm.GetAllRecords().Select(w => w.Id + ":" + w.Name + ":" + w.Qty)));
        Widget nut = dm.GetSingleRecord(2);
        nut.Qty = 40;
        // UpdateRecord and ModifyRecord both write the row whose Id the object carries.
        dm.UpdateRecord(nut);
        dm.ModifyRecord(new Widget { Id = 1, Name = "bolt2", Qty = 30 });
        Assert.Equal("1:bolt2:30;2:nut:40", string.Join(";", dm.GetAllRecords().Select(w => w.Id + ":" + w.Name + ":" + w.Qty)));
        dm.DeleteRecord(1);
        // Looking up a deleted Id gives null rather than throwing.
        Assert.Null(dm.GetSingleRecord(1));
        Assert.Equal("nut", dm.GetAllRecords().Single().Name);
    }
}
