/*
 * Static helpers over ADO.NET tables: they pick rows by a filter expression or a row array and
 * build a new DataTable with the source columns, map each row onto a new instance of a type by
 * matching property names to column names, pull one text column into a list, and render a DataSet
 * as an HTML string. The methods share no state and work only on their arguments, though
 * SelectToTable leaves the source table's CaseSensitive flag changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

static public class ClsDataSetUtility
{

    static void test()
    {

        DataTable table3 = new DataTable();
        table3.Columns.Add("F1", typeof(int));
        table3.Columns.Add("F2", typeof(string));

        table3.Rows.Add(new object[] { 1, "a" });
        table3.Rows.Add(new object[] { 2, "b" });
        table3.Rows.Add(new object[] { 3, "c" });
        table3.Rows.Add(new object[] { 4, "d" });

        SelectToTable(table3, string.Format("F1 ='{0}' ", 2));

        DataTable dt = SelectToTable(table3, "F2 IN ('a','c')");
        SelectToTable(table3, "F2 IN ('a','c')", "F2 DESC");
        SelectToTable(table3, "F2 = 'a'", "F2 DESC");
        SelectToTable(table3, "F2 LIKE 'a%'" , "F2 DESC" );
        // With case sensitivity on, LIKE 'A%' matches none of the lowercase values, so this call
        // returns an empty clone.
        SelectToTable(table3, "F2 LIKE 'A%'", "F2 DESC" ,true);
        foreach (DataRow dr in dt.Rows)
        {

        }
    }

    static public DataTable SelectToTable(DataTable dt, string filterExpression, string sort = null, bool bCaseSensitive = false)
    {

        try
        {

            // The flag is set on the caller's table and stays set after return, so it also affects
            // later Select calls and comparisons on that table.
            dt.CaseSensitive = bCaseSensitive;
            DataRow[] rc = dt.Select(filterExpression, sort);
            if (rc.Length > 0)
            {
                // CopyToDataTable throws on an empty sequence, which is why zero matches take the
                // Clone branch instead; both paths give a table with the source columns.
                return rc.CopyToDataTable();
            }
            else
            {
                return dt.Clone();
            }

        }
        catch (Exception ex)
        {
            // A malformed filter or sort expression lands here, and the caller gets the same
            // empty, schema-only table as for no matches, so the two cases look alike.
            return dt.Clone();
        }

    }

    static public DataTable DataRowToDataTable(ref DataRow[] drs)
    {
        // Returns null, not an empty table, when the array is empty; otherwise the schema comes
        // from the first row's table.
        DataTable ret = null;
        if (drs.Length > 0)
        {
            ret = drs[0].Table.Clone();
            foreach (DataRow dr in drs)
            {
                // ImportRow copies the values along with the row's state, where Rows.Add would
                // mark each row as Added.
                ret.ImportRow(dr);
            }
        }
        return ret;
    }

    static public List<T> ConvertDataTableToList<T>(DataTable dt)
    {
        if (dt == null)
            return null;
        List<T> data = new List<T>();
        foreach (DataRow row in dt.Rows)
        {
            T item = GetItem<T>(row);
            data.Add(item);
        }
        return data;
    }

    /// <summary>
    /// Builds one object with T's parameterless constructor, then for each column finds the
    /// property with the exact, case-sensitive same name and assigns the raw cell value; the
    /// value's type must be assignable to the property or SetValue throws. Null and DBNull cells
    /// are skipped, so those properties keep their default, and columns with no matching property
    /// are ignored.
    /// </summary>
    static private T GetItem<T>(DataRow dr)
    {
        Type temp = typeof(T);
        T obj = Activator.CreateInstance<T>();

        foreach (DataColumn column in dr.Table.Columns)
        {
            foreach (var pro in temp.GetProperties())
            {
                if (dr[column.ColumnName] != null && dr[column.ColumnName] != DBNull.Value && pro.Name == column.ColumnName)
                {
                    pro.SetValue(obj, dr[column.ColumnName], null);
                }
            }
        }
        return obj;
    }

    static public List<string> OneColumnDataTableToListOfString(DataTable dt, string sColumn)
    {
        if (dt == null)
            return null;

        // Field<string> turns DBNull into null, so the list keeps one entry per row; a column that
        // does not hold text throws InvalidCastException.
        return (from r in dt.AsEnumerable()
                select r.Field<string>(sColumn)).ToList();
    }

   
    static public string DumpHtmlDs(string msg, ref DataSet ds)
    {


        StringBuilder msgSB = new StringBuilder();
        msgSB.AppendLine("<html><body>");
        if (ds == null)
        {

            msgSB.AppendLine("Null dataset passed ");
            msgSB.AppendLine("</body></html>");
            return msgSB.ToString();
        }
        msgSB.AppendLine("<p>" + msg + " START </p>");

        if (ds != null)
        {
            if (ds.Tables == null)
            {
                msgSB.AppendLine("ds.Tables == null ");
                return msgSB.ToString();
            }
            foreach (DataTable dt in ds.Tables)
            {
                if (dt == null)
                {
                    msgSB.AppendLine("ds.Tables == null ");

                }
                else
                {

                    msgSB.AppendLine("<table>");

                    int cnt = 0;
                    // Header cells carry the zero-based column index before the name, e.g. columns
                    // F1, F2 give "row number", "|0 | F1", "|1 | F2"; the data rows repeat the
                    // same indexes so cells can be matched to headers.
                    msgSB.Append("<tr><th>row number</th>");
                    foreach (DataColumn dc in dt.Columns)
                    {
                        if (dc == null)
                        {
                            msgSB.AppendLine("DataColumn is null ");

                        }
                        else
                        {
                            msgSB.Append(" <th> |" + cnt.ToString() + " | ");

                            msgSB.Append(dc.ColumnName.ToString() + " </th> ");
                            cnt++;
                        }

                    }
                    msgSB.Append("</tr>");
                    int rowCnt = 0;

                    foreach (DataRow dr in dt.Rows)
                    {

                        msgSB.Append("<tr><td> row - | " + rowCnt.ToString() + " | </td>");
                        int colCnt = 0;
                        foreach (DataColumn dc in dt.Columns)
                        {

                            msgSB.Append(" <td> |" + colCnt.ToString() + "|");
                            msgSB.Append(dr[dc].ToString() + "  </td>");
                            colCnt++;
                        }
                        rowCnt++;
                        msgSB.AppendLine(" </tr>");

                    }
                    msgSB.AppendLine("</table>");
                    // The END marker is written once per table, so a data set with two tables
                    // shows it twice.
                    msgSB.AppendLine("<p>" + msg + " END </p>");
                }
            }
        }
        else
        {

            msgSB.AppendLine("NULL DataSet object passed for debugging !!!");
        }
        msgSB.AppendLine("</body></html>");
        return msgSB.ToString();

    }

    /// <summary>
    /// Joins column names with commas in column order, e.g. F1 and F2 give "F1,F2"; a table with no
    /// columns gives an empty string.
    /// </summary>
    static public string GetColumnsFromDT(DataTable dt)
    {

        string sRet = "";
        foreach (DataColumn column in dt.Columns)
        {


            if (sRet == "")
            {

                sRet = column.ColumnName;
            }
            else
            {
                sRet = sRet + "," + column.ColumnName;
            }

        }
        return sRet;

    }

    static public void MapProperties(DataTable dt, ref System.Reflection.PropertyInfo[] properties, ref object viewModel)
    {
        if (dt.Rows.Count > 0)
        {
            foreach (var property in properties)
            {
                if (property.PropertyType != typeof(List<string>) && dt.Columns.Contains(property.Name) && dt.Rows[0][property.Name] != DBNull.Value)
                {
                    property.SetValue(viewModel, dt.Rows[0][property.Name], null);
                }
            }

        }

    }
}
