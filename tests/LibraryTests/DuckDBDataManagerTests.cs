/*
 * Runs DuckDBDataManager<object> against a real DuckDB file inside a uniquely named temp folder,
 * which Dispose removes again. xUnit creates a new instance for each test, so every test gets its
 * own folder and database. Most tests first call CreateTables, which makes the file and runs
 * DuckDBTables.sql. They then use Count, FileRow and MarkIndexed, which block on the async calls
 * and read the wrapper's Result or Exception. Together they pin down the upsert rules for
 * FileInformation, how KnowledgeRecords are stored and cleared, and how the query, non-query and
 * scalar methods bind values and report errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DAL_DuckDB;
using Xunit;

/// <summary>
/// DuckDBDataManager on a real DuckDB file in a temporary folder, its tables made from the
/// program's own definitions (DuckDBTables.sql).
/// </summary>
public class DuckDBDataManagerTests : IDisposable
{
    /// <summary>
    /// Fixed write time for the upserts; adding an hour later makes a file count as changed.
    /// </summary>
    private static readonly DateTime Written = new DateTime(2024, 5, 6, 7, 8, 9);
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so no two instances share a folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "duckdb-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _file;
    private readonly DuckDBDataManager<object> _manager;

    public DuckDBDataManagerTests()
    {
        // The file sits in a "data" subfolder that does not exist yet; CreateDatabase is what
        // creates it.
        _file = Path.Combine(_folder, "data", "index.duckdb");
        _manager = new DuckDBDataManager<object>($"Data Source={_file}");
    }

    public void Dispose()
    {
        // Recursive delete removes the subfolder and database file; it is skipped when a test
        // never created the folder.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    private void CreateTables()
    {
        // CreateDatabase must run before the script; a null Exception means it succeeded.
        Assert.Null(DuckDBDataManager<object>.CreateDatabase(_file).Exception);
        // The whole script goes in one call, read by a relative path from the test run's working
        // directory.
        var created = _manager.ExecuteNonQuery(File.ReadAllText("DuckDBTables.sql"));
        Assert.Null(created.Exception);
    }

    /// <summary>
    /// The first .Result waits on the task, the second reads the wrapper; the first cell is
    /// converted to long whatever numeric type DuckDB returns.
    /// </summary>
    private long Count(string sql) => Convert.ToInt64(_manager.GetDataTableAsync(sql).Result.Result.Rows[0][0]);

    /// <summary>
    /// The ? is bound from the pair's value; Rows[0] throws if no file has that id.
    /// </summary>
    private DataRow FileRow(int fileId) =>
        _manager.GetDataTable_FN_KeyValuePairAsync("SELECT * FROM FileInformation WHERE FileId = ?",
            new KeyValuePair<string, object>("FileId", fileId)).Result.Result.Rows[0];

    /// <summary>
    /// Status OK marks indexing as finished, the one state in which an unchanged file is skipped by
    /// the upsert.
    /// </summary>
    private void MarkIndexed(int fileId) =>
        // the indexer's own statement: one row, though DuckDB alone would read @fileId as abs(fileId)
        Assert.Equal(1, _manager.ExecuteNonQueryAsync("UPDATE FileInformation SET IndexingStatus = 'OK' WHERE FileId = @fileId",
            new KeyValuePair<string, object>("FileId", fileId)).Result.Result);

    [Fact]
    public void CreateDatabaseMakesTheFolderAndFile()
    {
        // Nothing exists yet, so this must create both the folder and the file.
        var result = DuckDBDataManager<object>.CreateDatabase(_file);

        Assert.Equal(1, result.Result);
        Assert.True(File.Exists(_file));
    }

    [Fact]
    public void UpsertInsertsANewFileWithOneTryAndStatusOn()
    {
        CreateTables();

        // Ids come from insertion order, 1 then 2; author and title are optional and left out for
        // b.txt.
        int first = _manager.UpsertFileInformation("/docs", "a.txt", Written, "Ann", "A title");
        int second = _manager.UpsertFileInformation("/docs", "b.txt", Written);

        Assert.Equal(1, first);
        Assert.Equal(2, second);
        var row = FileRow(first);
        Assert.Equal("a.txt", row["FileName"]);
        Assert.Equal(Written, row["LastWriteTimeUtc"]);
        Assert.Equal("Ann", row["Author"]);
        // A note that is not passed is stored as NULL.
        Assert.Equal(DBNull.Value, row["Note"]);
        // A new row starts at one try with status ON.
        Assert.Equal(1, row["NrTries"]);
        Assert.Equal("ON", row["IndexingStatus"]);
    }

    [Fact]
    public void UpsertOfAnUnchangedIndexedFileGivesMinusOneAndKeepsItsRecords()
    {
        CreateTables();
        int fileId = _manager.UpsertFileInformation("/docs", "a.txt", Written);
        _manager.Insert_KnowledgeRecord(fileId, "t", "c", 1, new[] { 1f });
        MarkIndexed(fileId);

        // Same path, name and write time with status OK: -1 means skipped, so no records are
        // cleared and NrTries stays 1.
        Assert.Equal(-1, _manager.UpsertFileInformation("/docs", "a.txt", Written));
        Assert.Equal(1, Count("SELECT COUNT(*) FROM KnowledgeRecords"));
        Assert.Equal(1, FileRow(fileId)["NrTries"]);
    }

    [Fact]
    public void UpsertOfAChangedOrUnfinishedFileUpdatesItAndClearsItsRecords()
    {
        CreateTables();
        int fileId = _manager.UpsertFileInformation("/docs", "a.txt", Written);
        int other = _manager.UpsertFileInformation("/docs", "b.txt", Written);
        _manager.Insert_KnowledgeRecord(fileId, "t", "c", 1, new[] { 1f });
        _manager.Insert_KnowledgeRecord(other, "t", "c", 1, new[] { 1f });

        // same write time, but indexing never finished (status ON): rewritten, still ON
        Assert.Equal(fileId, _manager.UpsertFileInformation("/docs", "a.txt", Written));
        Assert.Equal("ON", FileRow(fileId)["IndexingStatus"]);
        Assert.Equal(2, FileRow(fileId)["NrTries"]);
        Assert.Equal(0, Count($"SELECT COUNT(*) FROM KnowledgeRecords WHERE FileId = {fileId}"));

        // indexed (OK) file with a newer write time: rewritten, keeps OK
        _manager.Insert_KnowledgeRecord(fileId, "t", "c", 1, new[] { 1f });
        MarkIndexed(fileId);
        // The newer write time counts as a change even though the status is OK; note is passed by
        // name and ends up in the row.
        Assert.Equal(fileId, _manager.UpsertFileInformation("/docs", "a.txt", Written.AddHours(1), note: "n"));
        var row = FileRow(fileId);
        Assert.Equal(Written.AddHours(1), row["LastWriteTimeUtc"]);
        Assert.Equal("n", row["Note"]);
        Assert.Equal("OK", row["IndexingStatus"]);
        // One try for the insert, one for the ON rewrite and one for this update make 3.
        Assert.Equal(3, row["NrTries"]);
        Assert.Equal(0, Count($"SELECT COUNT(*) FROM KnowledgeRecords WHERE FileId = {fileId}"));
        // the other file's records stay
        Assert.Equal(1, Count($"SELECT COUNT(*) FROM KnowledgeRecords WHERE FileId = {other}"));
    }

    [Fact]
    public void ForcedUpsertRewritesAnUnchangedIndexedFileAndClearsItsRecords()
    {
        CreateTables();
        int fileId = _manager.UpsertFileInformation("/docs", "a.txt", Written);
        _manager.Insert_KnowledgeRecord(fileId, "t", "c", 1, new[] { 1f });
        MarkIndexed(fileId);

        // forceDelete makes the skip case rewrite anyway, resetting the status to ON and counting
        // a second try.
        Assert.Equal(fileId, _manager.UpsertFileInformation("/docs", "a.txt", Written, forceDelete: true));
        Assert.Equal("ON", FileRow(fileId)["IndexingStatus"]);
        Assert.Equal(2, FileRow(fileId)["NrTries"]);
        Assert.Equal(0, Count("SELECT COUNT(*) FROM KnowledgeRecords"));
    }

    [Fact]
    public async Task InsertKnowledgeRecordStoresTheVectorAndReturnsTheNewId()
    {
        CreateTables();
        int fileId = _manager.UpsertFileInformation("/docs", "a.txt", Written);

        // Arguments are file id, title, content, tokens and vector; the ids returned are the new
        // KnowledgeRecordIds, 1 then 2.
        int first = _manager.Insert_KnowledgeRecord(fileId, "Intro", "Hello", 2, new[] { 1f, 0f, 0f });
        int second = _manager.Insert_KnowledgeRecord(fileId, "Body", "World");

        Assert.Equal(1, first);
        Assert.Equal(2, second);
        // The two ? are filled in order: first the query vector, then the record id.
        var stored = (await _manager.GetDataTable_FN_KeyValuePairAsync(
            "SELECT list_cosine_similarity(EmbeddingVector, ?) AS Similarity, len(EmbeddingVector) AS Dims FROM KnowledgeRecords WHERE KnowledgeRecordId = ?",
            new KeyValuePair<string, object>("v", new[] { 2f, 0f, 0f }),
            new KeyValuePair<string, object>("id", first))).Result.Rows[0];
        // [1,0,0] and [2,0,0] point the same way, so their cosine similarity is 1; the check
        // allows five decimals for float rounding.
        Assert.Equal(1.0, Convert.ToDouble(stored["Similarity"]), 5);
        Assert.Equal(3L, stored["Dims"]);
        // no tokens are stored as NULL, no vector as an empty list
        var defaults = (await _manager.GetDataTableAsync($"SELECT Tokens, len(EmbeddingVector) AS Dims FROM KnowledgeRecords WHERE KnowledgeRecordId = {second}")).Result.Rows[0];
        Assert.Equal(DBNull.Value, defaults["Tokens"]);
        Assert.Equal(0L, defaults["Dims"]);
    }

    [Fact]
    public void GetKnowledgeRecordByIdJoinsTheRecordWithItsFile()
    {
        CreateTables();
        int fileId = _manager.UpsertFileInformation("/docs", "a.txt", Written);
        // Non-ASCII text checks that content comes back unchanged.
        int recordId = _manager.Insert_KnowledgeRecord(fileId, "Intro", "Grüße aus München", 7, new[] { 0.5f });

        var table = _manager.GetKnowledgeRecordById(recordId);

        // The join must give exactly one row, carrying the record's columns next to its file's
        // path and name.
        var row = Assert.Single(table.Rows.Cast<DataRow>());
        Assert.Equal("Intro", row["Title"]);
        Assert.Equal("Grüße aus München", row["Content"]);
        Assert.Equal(7, row["Tokens"]);
        Assert.Equal("/docs", row["FilePath"]);
        Assert.Equal("a.txt", row["FileName"]);
        // An id with no record gives an empty table, not null.
        Assert.Empty(_manager.GetKnowledgeRecordById(recordId + 1).Rows);
    }

    [Fact]
    public async Task DeleteKnowledgeRecordsRemovesRecordsOnly()
    {
        CreateTables();
        int fileId = _manager.UpsertFileInformation("/docs", "a.txt", Written);
        _manager.Insert_KnowledgeRecord(fileId, "t", "c");
        _manager.Insert_KnowledgeRecord(fileId, "t", "c");

        // Its Result is the number of rows deleted, here the two records.
        var deleted = await _manager.DeleteKnowledgeRecordsAsync();

        Assert.Equal(2, deleted.Result);
        Assert.Equal(0, Count("SELECT COUNT(*) FROM KnowledgeRecords"));
        // The file row is untouched.
        Assert.Equal(1, Count("SELECT COUNT(*) FROM FileInformation"));
    }

    [Fact]
    public async Task DeleteFileInformationAndKnowledgeRecordsEmptiesBothTables()
    {
        CreateTables();
        int fileId = _manager.UpsertFileInformation("/docs", "a.txt", Written);
        _manager.UpsertFileInformation("/docs", "b.txt", Written);
        _manager.Insert_KnowledgeRecord(fileId, "t", "c");

        // With fewer records than one call deletes, a single call empties both tables.
        await _manager.DeleteFileInformationAndKnowledgeRecordsAsync();

        Assert.Equal(0, Count("SELECT COUNT(*) FROM KnowledgeRecords"));
        Assert.Equal(0, Count("SELECT COUNT(*) FROM FileInformation"));

        // past the 100000 records of one call, the file keeps its row until its last record is gone
        fileId = _manager.UpsertFileInformation("/docs", "c.txt", Written);
        // range(100001) yields 100001 rows, one more than a call deletes.
        Assert.Null(_manager.ExecuteNonQuery($"INSERT INTO KnowledgeRecords (FileId, Title, Content) SELECT {fileId}, 't', 'c' FROM range(100001)").Exception);
        await _manager.DeleteFileInformationAndKnowledgeRecordsAsync();
        // 100001 less 100000 leaves one record, so the file keeps its row.
        Assert.Equal(1, Count("SELECT COUNT(*) FROM KnowledgeRecords"));
        Assert.Equal(1, Count("SELECT COUNT(*) FROM FileInformation"));
        await _manager.DeleteFileInformationAndKnowledgeRecordsAsync();
        Assert.Equal(0, Count("SELECT COUNT(*) FROM FileInformation"));
    }

    [Fact]
    public async Task NonQueriesReturnRowsChangedOrTheError()
    {
        CreateTables();
        _manager.UpsertFileInformation("/docs", "a.txt", Written);
        _manager.UpsertFileInformation("/docs", "b.txt", Written);

        // Result is the number of rows changed, here both files.
        Assert.Equal(2, _manager.ExecuteNonQuery("UPDATE FileInformation SET Note = 'x'").Result);
        Assert.Equal(1, (await _manager.ExecuteNonQueryAsync("UPDATE FileInformation SET Note = 'y' WHERE FileName = 'a.txt'")).Result);
        // Values are bound by name, so listing "name" before "author" still sets b.txt's author.
        var named = await _manager.ExecuteNonQueryAsync("UPDATE FileInformation SET Author = @author WHERE FileName = @name",
            new KeyValuePair<string, object>("name", "b.txt"), new KeyValuePair<string, object>("author", "Bo"));
        Assert.Equal(1, named.Result);
        // b.txt was upserted second, so its id is 2.
        Assert.Equal("Bo", FileRow(2)["Author"]);

        var failed = await _manager.ExecuteNonQueryAsync("UPDATE NoSuchTable SET x = 1");
        // The failure comes back in the wrapper's Exception instead of being thrown, and its
        // message names the missing table.
        Assert.Contains("NoSuchTable", failed.Exception.Message);
    }

    [Fact]
    public async Task ScalarsComeBackAsInt()
    {
        CreateTables();
        _manager.UpsertFileInformation("/docs", "a.txt", Written);
        _manager.UpsertFileInformation("/docs", "b.txt", Written);

        // positional values, keys ignored
        var positional = await _manager.ExecuteScalar_SP_Async("SELECT COUNT(*) FROM FileInformation WHERE FilePath = ? AND FileName <> ?",
            new KeyValuePair<string, object>("x", "/docs"), new KeyValuePair<string, object>("y", "a.txt"));
        // Two files sit in /docs; excluding a.txt leaves 1.
        Assert.Equal(1, positional.Result);
        // values bound by the key as given
        var byName = await _manager.ExecuteScalar_SP_AsyncOLD("SELECT FileId FROM FileInformation WHERE FileName = $FileName",
            new KeyValuePair<string, object>("FileName", "b.txt"));
        // b.txt's FileId is 2.
        Assert.Equal(2, byName.Result);
        // "name(?,?)" with the values' own types
        var functionForm = await _manager.ExecuteScalar_SP_Async_VER2("SELECT greatest",
            new KeyValuePair<string, object>("a", 4), new KeyValuePair<string, object>("b", 9));
        // The statement is expected to become greatest(?,?) with 4 and 9, giving 9.
        Assert.Equal(9, functionForm.Result);
        // "SELECT name(?)" with the values as text
        var function = await _manager.ExecuteScalarFunctionAsync("length", new KeyValuePair<string, object>("s", 12345));
        // 12345 is passed as the text "12345", whose length is 5.
        Assert.Equal(5, function.Result);
        // a NULL result gives 0; a non-numeric one returns the exception
        Assert.Equal(0, (await _manager.ExecuteScalar_SP_Async("SELECT NULL")).Result);
        // upper('abc') gives "ABC", which cannot become an int, so Exception is set.
        Assert.NotNull((await _manager.ExecuteScalarFunctionAsync("upper", new KeyValuePair<string, object>("s", "abc"))).Exception);
    }

    [Fact]
    public async Task TablesComeBackFromSqlWithValuesFunctionsAndPlainSql()
    {
        CreateTables();
        _manager.UpsertFileInformation("/docs", "a.txt", Written);
        _manager.UpsertFileInformation("/other", "b.txt", Written);
        // A table macro taking one value, so the function-form method can call it with a single
        // pair.
        _manager.ExecuteNonQuery("CREATE MACRO files_in(p) AS TABLE SELECT FileName FROM FileInformation WHERE FilePath = p");

        // $FilePath and $FileName are bound from the keys of the same names.
        var withValues = await _manager.GetDataTable_FN_KeyValuePairAsync(
            "SELECT FileName FROM FileInformation WHERE FilePath = $FilePath AND FileName = $FileName",
            new KeyValuePair<string, object>("FilePath", "/other"), new KeyValuePair<string, object>("FileName", "b.txt"));
        Assert.Equal("b.txt", Assert.Single(withValues.Result.Rows.Cast<DataRow>())["FileName"]);

        // Expected to call files_in with "/docs", which returns only a.txt.
        var functionForm = await _manager.GetDataTable_FN_KeyValuePairAsyncOUT("SELECT * FROM files_in",
            new KeyValuePair<string, object>("p", "/docs"));
        Assert.Equal("a.txt", Assert.Single(functionForm.Result.Rows.Cast<DataRow>())["FileName"]);

        // ORDER BY fixes the row order the assertion relies on.
        var plain = await _manager.GetDataTableAsync("SELECT FileName FROM FileInformation ORDER BY FileName");
        Assert.Equal(new object[] { "a.txt", "b.txt" }, plain.Result.Rows.Cast<DataRow>().Select(r => r[0]));

        var failed = await _manager.GetDataTableAsync("SELECT nope FROM FileInformation");
        // On failure Result is null and the exception message names the unknown column.
        Assert.Null(failed.Result);
        Assert.Contains("nope", failed.Exception.Message);
    }

    [Fact]
    public async Task DiagnosticsInsertIntoCompletionChoices()
    {
        CreateTables();

        // test() takes its Id from the sequence (1); test2() fixes Id 1 too, so it fails: reported, not thrown
        await _manager.test();
        // Its failure is expected to be reported, not thrown, so the test goes on.
        _manager.test2();
        // test3 runs the given statement with an explicit Id of 10.
        _manager.test3("INSERT INTO CompletionChoices (Id, Text) VALUES (?, ?)",
            new KeyValuePair<string, object>("Id", 10), new KeyValuePair<string, object>("Text", "third"));

        var rows = (await _manager.GetDataTableAsync("SELECT Id, Text, LogProbs FROM CompletionChoices ORDER BY Id")).Result.Rows;
        // Only the rows from test() and test3 exist, with Id values read back as long.
        Assert.Equal(new object[] { 1L, 10L }, rows.Cast<DataRow>().Select(r => r["Id"]));
        // The Id 1 row, from test(), is expected to carry LogProbs 100.
        Assert.Equal(100, rows[0]["LogProbs"]);
        Assert.Equal("third", rows[1]["Text"]);
    }
}
