using System.Data.SqlClient;
using System.Threading;
using Xunit;

/// <summary>
/// The SQL Server stand-in started by the examples' SqlServerStandInProcess, shared by the SQL
/// Server test classes, with a new empty database per test.
/// </summary>
public class SqlServerStandInFixture : SqlServerStandInProcess
{
    int _databases;

    public string MasterConnectionString => ConnectionString("master");

    /// <summary>Creates a new empty database and returns its connection string.</summary>
    public string NewDatabase()
    {
        string name = "db" + Interlocked.Increment(ref _databases);
        using (var con = new SqlConnection(MasterConnectionString))
        {
            con.Open();
            new SqlCommand("CREATE DATABASE [" + name + "]", con).ExecuteNonQuery();
        }
        return ConnectionString(name);
    }
}

[CollectionDefinition("SqlServerStandIn")]
public class SqlServerStandInCollection : ICollectionFixture<SqlServerStandInFixture>
{
}
