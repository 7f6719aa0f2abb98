/*
 * Runs one shared set of tests against two copies of ClsDataSetUtility, reached through the
 * DAL_SQLServer and Classes extern aliases. The abstract base holds every test and reaches the
 * utility only through its protected abstract members. The two subclasses at the end forward those
 * members to their alias's static methods. xUnit discovers the inherited tests once per concrete
 * subclass, so every case runs against both copies. Most tests build input with Table(), a fresh
 * four-row table on each call, and check results through F2s and GetColumnsFromDT.
 */
extern alias DAL_SQLServer;
extern alias Classes;

using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Xunit;

// DAL_SQLServer and Classes each hold a global ClsDataSetUtility; the same tests run against both.
public abstract class ClsDataSetUtilityTests
{
    /// <summary>
    /// These mirror the utility's signatures, except that its ref parameters appear here as plain
    /// ones; the overrides pass their own parameter variable by ref.
    /// </summary>
    protected abstract DataTable SelectToTable(DataTable dt, string filter, string sort, bool caseSensitive);
    protected abstract DataTable DataRowToDataTable(DataRow[] drs);
    protected abstract List<T> ConvertDataTableToList<T>(DataTable dt);
    protected abstract List<string> OneColumnDataTableToListOfString(DataTable dt, string column);
    protected abstract string DumpHtmlDs(string msg, DataSet ds);
    protected abstract string GetColumnsFromDT(DataTable dt);
    protected abstract void MapProperties(DataTable dt, PropertyInfo[] properties, object viewModel);

    /// <summary>
    /// Mapping target: F1 and F2 match Table's columns by name, while Tags has no column, so it
    /// shows what happens to a property with nothing to map from.
    /// </summary>
    public class Row
    {
        public int F1 { get; set; }
        public string F2 { get; set; }
        public List<string> Tags { get; set; }
    }

    /// <summary>
    /// Rows 1 to 4 with F2 "a", "b", "c" and null; the null is stored as DBNull, which the list and
    /// mapping tests expect back as null.
    /// </summary>
    static DataTable Table()
    {
        var dt = new DataTable("T");
        dt.Columns.Add("F1", typeof(int));
        dt.Columns.Add("F2", typeof(string));
        dt.Rows.Add(1, "a");
        dt.Rows.Add(2, "b");
        dt.Rows.Add(3, "c");
        dt.Rows.Add(4, null);
        return dt;
    }

    /// <summary>
    /// Joins the F2 cells with commas; DBNull prints as empty text, so the whole of Table() would
    /// give "a,b,c," and a table with no rows gives "".
    /// </summary>
    static string F2s(DataTable dt) => string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r["F2"]));

    /// <summary>
    /// A case-insensitive LIKE 'A%' matches "a", a case-sensitive one matches nothing, and the
    /// malformed filter is expected to give an empty result instead of an exception.
    /// </summary>
    [Theory]
    [InlineData("F2 IN ('a','c')", null, false, "a,c")]
    [InlineData("F2 IN ('a','c')", "F2 DESC", false, "c,a")]
    [InlineData("F2 LIKE 'A%'", null, false, "a")]
    [InlineData("F2 LIKE 'A%'", null, true, "")]
    [InlineData("F2 = = 'a'", null, false, "")] // bad filter
    public void SelectToTableFiltersSortsAndGivesEmptySchemaOnNoMatchOrError(string filter, string sort, bool caseSensitive, string expected)
    {
        DataTable result = SelectToTable(Table(), filter, sort, caseSensitive);
        Assert.Equal(expected, F2s(result));
        // Even with no match or a bad filter, the result keeps the source's two columns.
        Assert.Equal("F1,F2", GetColumnsFromDT(result));
    }

    [Fact]
    public void DataRowToDataTableCopiesRowsOrGivesNullForNone()
    {
        // Selects the rows with F1 2 and 3 ("b" and "c"), still belonging to the source table.
        DataRow[] drs = Table().Select("F1 >= 2 AND F1 <= 3");
        DataTable dt = DataRowToDataTable(drs);
        Assert.Equal("b,c", F2s(dt));
        Assert.Equal("F1,F2", GetColumnsFromDT(dt));
        // An empty array gives null, not an empty table.
        Assert.Null(DataRowToDataTable(new DataRow[0]));
    }

    [Fact]
    public void ConvertDataTableToListMapsColumnsToProperties()
    {
        // Columns map to properties by name; the DBNull in row 4 must come back as null.
        List<Row> rows = ConvertDataTableToList<Row>(Table());
        Assert.Equal(new[] { 1, 2, 3, 4 }, rows.Select(r => r.F1));
        Assert.Equal(new[] { "a", "b", "c", null }, rows.Select(r => r.F2));
        // Clone copies the schema without rows, so the list is empty; a null table gives null
        // instead.
        Assert.Empty(ConvertDataTableToList<Row>(Table().Clone()));
        Assert.Null(ConvertDataTableToList<Row>(null));
    }

    [Fact]
    public void OneColumnDataTableToListOfStringReadsTheColumn()
    {
        Assert.Equal(new[] { "a", "b", "c", null }, OneColumnDataTableToListOfString(Table(), "F2"));
        Assert.Null(OneColumnDataTableToListOfString(null, "F2"));
    }

    [Fact]
    public void DumpHtmlDsRendersTheDataSetAsHtml()
    {
        var dt = new DataTable();
        dt.Columns.Add("F1", typeof(int));
        dt.Columns.Add("F2", typeof(string));
        dt.Rows.Add(7, "x");
        var ds = new DataSet();
        ds.Tables.Add(dt);
        string nl = System.Environment.NewLine;
        // Header cells read "|index | name" and data cells "|index|value"; the header and data
        // rows share one line, and the message frames the table in START and END paragraphs.
        Assert.Equal("<html><body>" + nl + "<p>dump START </p>" + nl + "<table>" + nl
            + "<tr><th>row number</th> <th> |0 | F1 </th>  <th> |1 | F2 </th> </tr>"
            + "<tr><td> row - | 0 | </td> <td> |0|7  </td> <td> |1|x  </td> </tr>" + nl
            + "</table>" + nl + "<p>dump END </p>" + nl + "</body></html>" + nl, DumpHtmlDs("dump", ds));
        // A null data set gives only the message line inside the body.
        Assert.Equal("<html><body>" + nl + "Null dataset passed " + nl + "</body></html>" + nl, DumpHtmlDs("dump", null));
    }

    [Fact]
    public void GetColumnsFromDTJoinsColumnNames()
    {
        Assert.Equal("F1,F2", GetColumnsFromDT(Table()));
        // A table without columns gives empty text, with no stray comma.
        Assert.Equal("", GetColumnsFromDT(new DataTable()));
    }

    [Fact]
    public void MapPropertiesCopiesTheFirstRowIntoTheViewModel()
    {
        // Assert.Same below checks that the same list instance is kept, not replaced or cleared.
        var tags = new List<string> { "kept" };
        var vm = new Row { Tags = tags };
        // Only the first row is copied: F1 1 and F2 "a".
        MapProperties(Table(), typeof(Row).GetProperties(), vm);
        Assert.Equal(1, vm.F1);
        Assert.Equal("a", vm.F2);
        Assert.Same(tags, vm.Tags);

        var untouched = new Row { F1 = 9 };
        // With no rows to read, the view model keeps its values, so F1 stays 9.
        MapProperties(Table().Clone(), typeof(Row).GetProperties(), untouched);
        Assert.Equal(9, untouched.F1);
    }
}

/// <summary>
/// Forwards every member to the DAL_SQLServer copy.
/// </summary>
public class ClsDataSetUtilityDalSqlServerTests : ClsDataSetUtilityTests
{
    protected override DataTable SelectToTable(DataTable dt, string filter, string sort, bool caseSensitive) => DAL_SQLServer::ClsDataSetUtility.SelectToTable(dt, filter, sort, caseSensitive);
    protected override DataTable DataRowToDataTable(DataRow[] drs) => DAL_SQLServer::ClsDataSetUtility.DataRowToDataTable(ref drs);
    protected override List<T> ConvertDataTableToList<T>(DataTable dt) => DAL_SQLServer::ClsDataSetUtility.ConvertDataTableToList<T>(dt);
    protected override List<string> OneColumnDataTableToListOfString(DataTable dt, string column) => DAL_SQLServer::ClsDataSetUtility.OneColumnDataTableToListOfString(dt, column);
    protected override string DumpHtmlDs(string msg, DataSet ds) => DAL_SQLServer::ClsDataSetUtility.DumpHtmlDs(msg, ref ds);
    protected override string GetColumnsFromDT(DataTable dt) => DAL_SQLServer::ClsDataSetUtility.GetColumnsFromDT(dt);
    protected override void MapProperties(DataTable dt, PropertyInfo[] properties, object viewModel) => DAL_SQLServer::ClsDataSetUtility.MapProperties(dt, ref properties, ref viewModel);
}

/// <summary>
/// Forwards every member to the Classes copy, with the same calls as the subclass above.
/// </summary>
public class ClsDataSetUtilityClassesTests : ClsDataSetUtilityTests
{
    protected override DataTable SelectToTable(DataTable dt, string filter, string sort, bool caseSensitive) => Classes::ClsDataSetUtility.SelectToTable(dt, filter, sort, caseSensitive);
    protected override DataTable DataRowToDataTable(DataRow[] drs) => Classes::ClsDataSetUtility.DataRowToDataTable(ref drs);
    protected override List<T> ConvertDataTableToList<T>(DataTable dt) => Classes::ClsDataSetUtility.ConvertDataTableToList<T>(dt);
    protected override List<string> OneColumnDataTableToListOfString(DataTable dt, string column) => Classes::ClsDataSetUtility.OneColumnDataTableToListOfString(dt, column);
    protected override string DumpHtmlDs(string msg, DataSet ds) => Classes::ClsDataSetUtility.DumpHtmlDs(msg, ref ds);
    protected override string GetColumnsFromDT(DataTable dt) => Classes::ClsDataSetUtility.GetColumnsFromDT(dt);
    protected override void MapProperties(DataTable dt, PropertyInfo[] properties, object viewModel) => Classes::ClsDataSetUtility.MapProperties(dt, ref properties, ref viewModel);
}
