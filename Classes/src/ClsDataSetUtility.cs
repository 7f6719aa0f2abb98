/*
 * Filters, copies and converts ADO.NET DataTables. It builds new tables from a filter or a row
 * array, turns rows into typed objects or strings, and renders a data set or a column list as
 * text. Every method is static and keeps no state between calls. ConvertDataTableToList relies on
 * GetItem to build each object by reflection, one row at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;

public static class ClsDataSetUtility
{
    // Test the select statements
    static void test()
    {
        DataTable dt = new DataTable();
        dt.Columns.Add("F1", typeof(System.Int32));
        dt.Columns.Add("F2", typeof(System.String));
        dt.Rows.Add(new Object[] { 1 , "a" });
        dt.Rows.Add(new Object[] { 2, "b" });
        dt.Rows.Add(new Object[] { 3, "c" });
        dt.Rows.Add(new Object[] { 4, "d" });
        DataTable dt3 = SelectToTable(dt, String.Format("F1 ='{0}' ", 2));

        DataTable a = ClsDataSetUtility.SelectToTable(dt, "F2 IN ('a','c')");
        DataTable a1 = ClsDataSetUtility.SelectToTable(dt, "F2 IN ('a','c')", "F2 DESC");
        DataTable a2 = ClsDataSetUtility.SelectToTable(dt, "F2 = 'a'", "F2 DESC");
        DataTable a3 = ClsDataSetUtility.SelectToTable(dt, "F2 LIKE 'a%'", "F2 DESC");
        DataTable a4 = ClsDataSetUtility.SelectToTable(dt, "F2 LIKE 'A%'", "F2 DESC",true);
        foreach (DataRow row in a.Rows)
        {

        }
    }

    // Description: From the input dataset and filterExpression , returan output dataset

    // prepare the filterExpression
    // http://msdn.microsoft.com/en-us/library/system.data.datacolumn.expression.aspx
    public static  DataTable SelectToTable(DataTable dt, string filterExpression, string sort = null, bool bCaseSensitive = false)
    {
        // Any exception from the filter, such as bad expression syntax or an unknown column, is
        // caught and returns an empty table with the input's schema, so callers see the same
        // result for an error as for no match.
        try
        {
            // CaseSensitive is set on the caller's own table and stays set after return; with the
            // default false, "F2 LIKE 'A%'" matches the row holding "a".
            dt.CaseSensitive = bCaseSensitive;
            // A null sort keeps the table's own order; "F2 IN ('a','c')" sorted by "F2 DESC"
            // returns c, then a.
            DataRow[] drs = dt.Select(filterExpression, sort);
            if (drs.Length > 0)
            {
                // CopyToDataTable throws on an empty sequence, hence the length check before it.
                return drs.CopyToDataTable();
            }
            else //No rows 
            {
                return dt.Clone(); //Empty Table with exact schema
            }
        }
        catch(Exception)
        {
            return dt.Clone();
        }
    }

    //Description: Convert System.Data.DataRow[] in to return DataTable.

    //drs: DataRow[] object

    //Return Value: DataTable that comprises all rows in drs.
    public static DataTable DataRowToDataTable(ref DataRow[] drs)
    {
        //Declare a DataTable object.
        DataTable dt = null;

        //Check if the DataRow object has any rows. 
        if (drs.Length > 0)
        {
            //If there are rows in the rows object then clone the input rows object into the DataTable object and then import the rows into the new object.
            dt = drs[0].Table.Clone();      //To clone schema
            // Rows are imported into a clone of the first row's table schema; an empty array skips
            // this and returns null, not an empty table.
            foreach (DataRow dr in drs)
            {
                dt.ImportRow(dr);
            }
        }

        //Return the DataTable object.
        return dt;
    }

    // Description: Generic function to map the DataTable row values to type T.
    public static List<T> ConvertDataTableToList<T>(DataTable dt)
    {
        // A null table gives null, while a table with no rows gives an empty list.
        if (dt == null)
        {
            return null;
        }
        List<T> data = new List<T>();
        foreach (DataRow row in dt.Rows)
        {
            T item = GetItem<T>(row);
            data.Add(item);
        }
        return data;
    }

    // Description:  Method to get the rows in List <T> method.
    private static T GetItem<T>(DataRow dr)
    {
        Type temp = typeof(T);
        // T needs a public parameterless constructor, or CreateInstance throws.
        T obj = Activator.CreateInstance<T>();

        foreach (DataColumn column in dr.Table.Columns)
        {
            foreach (PropertyInfo pro in temp.GetProperties())
            {
                // A property is set only when its name equals the column name exactly, including
                // case. DBNull cells leave the property at its default. SetValue throws if the
                // cell's type cannot be assigned, for example an Int32 column into a String
                // property. Columns with no matching property are ignored.
                if (dr[column.ColumnName] != null && dr[column.ColumnName] != DBNull.Value && pro.Name == column.ColumnName)
                {
                    pro.SetValue(obj, dr[column.ColumnName], null);
                }
            }
        }
        return obj;
    }

    public static List<String> OneColumnDataTableToListOfString(DataTable dt, String sColumn)
    {
        if (dt == null)
        {
            return null;
        }
        // Field<String> gives null for a DBNull cell and throws if the column is missing or does
        // not hold strings.
        return dt.AsEnumerable().Select(r => r.Field<String>(sColumn)).ToList();   
    }

    // Description : Returns the debug info as html string
    public static String DumpHtmlDs(String msg, ref DataSet ds)
    {
        StringBuilder sb = new StringBuilder();                
        sb.AppendLine("<html><body>");
        if (ds == null)
        {
            sb.AppendLine("Null dataset passed ");
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }
        sb.AppendLine("<p>" + msg + " START </p>");
        if (ds != null)
        {
            if (ds.Tables == null)
            {
                sb.AppendLine("ds.Tables == null ");
                return sb.ToString();
            }
            foreach (DataTable table in ds.Tables)
            {
                if (table == null)
                {
                    sb.AppendLine("ds.Tables == null ");
                    continue;
                }
                sb.AppendLine("<table>");
                int colNo = 0;
                sb.Append("<tr><th>row number</th>");
                foreach (DataColumn c in table.Columns)
                {
                    if (c == null)
                    {
                        sb.AppendLine("DataColumn is null ");
                        continue;
                    }
                    // Header cells read like "|0 | F1", numbering columns from zero to match the
                    // |j| index written in each data cell.
                    sb.Append(" <th> |" + colNo +" | " );
                    sb.Append(c.ColumnName.ToString() + " </th> ");
                    colNo++;
                }
                sb.Append("</tr>");
                int i = 0;
                foreach (DataRow r in table.Rows)
                {
                    sb.Append("<tr><td> row - | " + i + " | </td>");
                    int j = 0;
                    foreach (DataColumn c in table.Columns)
                    {
                        sb.Append(" <td> |" + j + "|");
                        // Values come from ToString, so a DBNull cell prints as an empty string.
                        sb.Append(r[c].ToString() + "  </td>");
                        j++;
                    }
                    i++;
                    sb.AppendLine(" </tr>");
                }
                sb.AppendLine("</table>");
                // The END marker is written after every table, so a data set with two tables gives
                // one START and two END paragraphs.
                sb.AppendLine("<p>" + msg + " END </p>");

            }
        }
        else
            sb.AppendLine("NULL DataSet object passed for debugging !!!");
        sb.AppendLine("</body></html>");
        return sb.ToString();

        
    }

    /// <summary>
    /// Names are joined with commas and no spaces, so columns F1 and F2 give "F1,F2"; a table with
    /// no columns gives an empty string.
    /// </summary>
    public static String GetColumnsFromDT(DataTable dt)
    {
        String strColumns = "";
        foreach (DataColumn c in dt.Columns)
        {
            if (strColumns == "")
                strColumns = c.ColumnName;
            else
                strColumns = strColumns + "," + c.ColumnName;
        }
        return strColumns;
    }

    // Description : Generic function to map the DataTable columns to 
    // the ViewModel class properties passed as parameter 
    // assume  a viewmodel can have default constructor
    // assume dt is not null and PropertyInfo[] properties is not null 

    public static void MapProperties(DataTable dt, ref PropertyInfo[] properties, ref Object viewModel)
    {
        if (dt.Rows.Count == 0)
        {
        }
        else
        {
            foreach (PropertyInfo pro in properties)
            {
                if (pro.PropertyType != typeof(System.Collections.Generic.List<string>) && dt.Columns.Contains(pro.Name) && dt.Rows[0][pro.Name] != DBNull.Value)
                {
                    pro.SetValue(viewModel, dt.Rows[0][pro.Name], null);
                }
            }
        }
    }
}
