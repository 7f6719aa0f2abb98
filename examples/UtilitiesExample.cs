/*
 * Feeds fixed inputs to static UtilityWeb helpers and prints what they return. It then builds a
 * three-row Parts table and passes it through ClsDataSetUtility: a filtered and sorted copy, its
 * column list and names, a copy of selected rows converted to Part objects, a mapping onto one
 * Part, and an HTML dump. ClsDataSetUtility is reached through the extern alias Classes, which C#
 * requires before any using directive.
 */
extern alias Classes;

using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

// UtilityWeb dates, IP test and e-mail template; ClsDataSetUtility on a small table.
public static class UtilitiesExample
{
    /// <summary>
    /// Property names and types match the Parts columns Id (int) and Name (string).
    /// </summary>
    public class Part
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public static void Run()
    {
        Console.WriteLine("== UtilityWeb");
        DateTime utc = UtilityWeb.SetDtTime("12/18/2026 03:05 PM");
        Console.WriteLine($"SetDtTime(\"12/18/2026 03:05 PM\") local -> UTC: {utc:u}");
        Console.WriteLine($"FormatDtTime(that UTC) in Central time: {UtilityWeb.FormatDtTime(utc)}");
        Console.WriteLine($"FormatDate(2026-07-01 03:00 UTC) in Central time: {UtilityWeb.FormatDate(new DateTime(2026, 7, 1, 3, 0, 0, DateTimeKind.Utc))}");
        Console.WriteLine($"SetDate(\"\"): {(UtilityWeb.SetDate("") == null ? "null" : "a date")}");
        Console.WriteLine($"GetisIPUser(\"pR10.0.0.7\"): {UtilityWeb.GetisIPUser("pR10.0.0.7")}, GetisIPUser(\"alice\"): {UtilityWeb.GetisIPUser("alice")}");
        Console.WriteLine(UtilityWeb.EmailBodyReplace("#title#: #EmailOpeningSalutationStart# Ann#EmailOpeningSalutationEnd# #MainMessage# #EmailClosingSalutation# #footer#",
            "Order", "", "Dear", ",", "", "your parts have shipped.", "Regards,", "", "", "Shop"));

        Console.WriteLine("== ClsDataSetUtility");
        DataTable parts = new DataTable("Parts");
        parts.Columns.Add("Id", typeof(int));
        parts.Columns.Add("Name", typeof(string));
        parts.Rows.Add(1, "bolt");
        parts.Rows.Add(2, "nut");
        parts.Rows.Add(3, "washer");

        // The table leaves CaseSensitive false, so DataTable expressions compare strings
        // case-insensitively and '%T' can match lowercase names ending in t.
        DataTable picked = Classes::ClsDataSetUtility.SelectToTable(parts, "Name LIKE '%T'", "Id DESC");
        Console.WriteLine($"SelectToTable(Name LIKE '%T', Id DESC) columns {(Classes::ClsDataSetUtility.GetColumnsFromDT(picked))}: "
            + string.Join(", ", Classes::ClsDataSetUtility.OneColumnDataTableToListOfString(picked, "Name")));

        // Selects the rows with Id 2 and 3 (nut, washer).
        DataRow[] rows = parts.Select("Id > 1");
        DataTable copied = Classes::ClsDataSetUtility.DataRowToDataTable(ref rows);
        foreach (Part p in Classes::ClsDataSetUtility.ConvertDataTableToList<Part>(copied))
            Console.WriteLine($"ConvertDataTableToList<Part>: Id={p.Id} Name={p.Name}");

        PropertyInfo[] properties = typeof(Part).GetProperties();
        // Declared as object because a ref argument must have exactly the parameter's type; the
        // result is cast back to Part after the call.
        object first = new Part();
        Classes::ClsDataSetUtility.MapProperties(parts, ref properties, ref first);
        Console.WriteLine($"MapProperties first row: Id={((Part)first).Id} Name={((Part)first).Name}");

        DataSet ds = new DataSet();
        ds.Tables.Add(copied);
        Console.Write(Classes::ClsDataSetUtility.DumpHtmlDs("Parts", ref ds));
    }
}
