/*
 * A manager on master creates the Notes database, and a second manager on Notes builds the table
 * and procedure. It adds one note by parameterised text and one through spAddNote, then lists
 * both. SqlServerDataManagerNEW<tbNote> then loads note 2, changes its title, saves it and lists
 * every record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DAL_SQLServer;

// SqlServerDataManager and SqlServerDataManagerNEW<T> against the SQL Server stand-in:
// writes rows with parameters and a stored procedure, reads them back as a table and as records.
public static class SqlServerDataManagerExample
{
    public class tbNote
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    public static void Run()
    {
        Console.WriteLine("== SqlServerDataManager (SQL Server stand-in)");
        using (var server = new SqlServerStandInProcess())
        {
            string msg = "";
            Exception ex;
            // CREATE DATABASE goes through a connection to master, since Notes cannot be opened
            // before it exists.
            new SqlServerDataManager(server.ConnectionString("master")).ExecuteNonQuery("CREATE DATABASE [Notes]", out msg, out ex);
            var data = new SqlServerDataManager(server.ConnectionString("Notes"));
            // SQL Server requires CREATE PROCEDURE to be the only statement in its batch, hence
            // the GO lines between the two statements.
            data.ExecuteNonQueryServer("CREATE TABLE tbNote (Id int IDENTITY(1,1) PRIMARY KEY, Title nvarchar(50))\nGO\n" +
                "CREATE PROCEDURE spAddNote @Title nvarchar(50) AS INSERT INTO tbNote (Title) VALUES (@Title)\nGO\n", out msg, out ex);
            int lastId = 0;
            data.ExecuteNonQuery("INSERT INTO tbNote (Title) VALUES (@Title)", ref lastId, ref msg, new KeyValuePair<string, object>("Title", "first note"));
            Console.WriteLine($"inserted note id: {lastId}");
            data.ExecuteNonQuery_SP("spAddNote", out msg, new Dictionary<string, object> { ["Title"] = "second note" }, out ex);
            DataTable notes = data.GetDataTable("SELECT Id, Title FROM tbNote ORDER BY Id", out msg, new Dictionary<string, object>(), out ex);
            foreach (DataRow row in notes.Rows)
                Console.WriteLine($"  {row["Id"]}: {row["Title"]}");

            var records = new SqlServerDataManagerNEW<tbNote>(server.ConnectionString("Notes"));
            // Id 2 is the second note: IDENTITY(1,1) on the new table gives the text insert Id 1
            // and the procedure insert Id 2.
            tbNote second = records.GetSingleRecord(2);
            second.Title = "second note, edited";
            records.UpdateRecord(second);
            foreach (tbNote note in records.GetAllRecords())
                Console.WriteLine($"  record {note.Id}: {note.Title}");
        }
    }
}
