/*
 * Everything runs in a new temporary folder with a GUID in its name, so separate runs get separate
 * database files. The finally block deletes that folder whether or not a step throws. The steps
 * build on each other: the upsert supplies the FileId that both knowledge records reference. Those
 * records then feed the read-back and the similarity ranking. The last two steps mark the file
 * indexed and upsert it again with the same data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using DAL_DuckDB;

// DuckDBDataManager on a DuckDB file: tables, a file upsert, knowledge records, read back.
public static class DuckDBExample
{
    public static void Run()
    {
        Console.WriteLine("== DuckDBDataManager");
        string folder = Path.Combine(Path.GetTempPath(), "duckdb-example-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(folder, "index.duckdb");
        try
        {
            // CreateDatabase is static and takes the bare file path, while the instance takes a
            // "Data Source=" connection string, the same form Program builds.
            Console.WriteLine($"CreateDatabase({file}): {DuckDBDataManager<object>.CreateDatabase(file).Result}");
            var manager = new DuckDBDataManager<object>($"Data Source={file}");

            // the program's two tables (CreateNewDB_Tool_Duck), in short
            var created = manager.ExecuteNonQuery(@"
                CREATE SEQUENCE FileInformationSeq START 1;
                CREATE TABLE FileInformation (
                    FileId BIGINT PRIMARY KEY DEFAULT nextval('FileInformationSeq'),
                    FilePath VARCHAR(260) NOT NULL, FileName VARCHAR(260) NOT NULL,
                    LastWriteTimeUtc TIMESTAMP NOT NULL, IndexedTimeUtc TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    Author VARCHAR(255), Title VARCHAR(255), Note VARCHAR(255),
                    NrTries INTEGER NOT NULL DEFAULT 0, IndexingStatus VARCHAR(2),
                    CONSTRAINT fileinfo_unique UNIQUE (FilePath, FileName));
                CREATE SEQUENCE KnowledgeRecordsSeq START 1;
                CREATE TABLE KnowledgeRecords (
                    KnowledgeRecordId BIGINT PRIMARY KEY DEFAULT nextval('KnowledgeRecordsSeq'),
                    FileId BIGINT NOT NULL REFERENCES FileInformation(FileId),
                    Title TEXT NOT NULL, Content TEXT NOT NULL, Tokens INTEGER, EmbeddingVector FLOAT[]);");
            // The result carries any error in Exception, so a null Exception is read as success.
            Console.WriteLine($"tables created: {created.Exception == null}");

            // written is passed again in the final upsert, so both calls describe the same,
            // unchanged file.
            DateTime written = new DateTime(2026, 1, 2, 3, 4, 5);
            int fileId = manager.UpsertFileInformation("/docs", "guide.txt", written, title: "Guide");
            Console.WriteLine($"UpsertFileInformation(/docs, guide.txt) -> FileId {fileId}");
            // FileId must exist because of the REFERENCES constraint. KnowledgeRecordsSeq starts
            // at 1, so on the new file first and second are expected to be 1 and 2.
            int first = manager.Insert_KnowledgeRecord(fileId, "Intro", "DuckDB keeps the records in one file.", 8, new[] { 0.1f, 0.7f, 0.2f });
            int second = manager.Insert_KnowledgeRecord(fileId, "Usage", "Each record carries its embedding vector.", 7, new[] { 0.3f, 0.1f, 0.6f });
            Console.WriteLine($"Insert_KnowledgeRecord -> ids {first}, {second}");

            // The row also carries FilePath and FileName, so the record is read together with its
            // FileInformation row.
            DataTable record = manager.GetKnowledgeRecordById(second);
            foreach (DataRow row in record.Rows)
            {
                Console.WriteLine($"GetKnowledgeRecordById({second}): {row["Title"]} | {row["Content"]} | {row["Tokens"]} tokens | {row["FilePath"]}/{row["FileName"]}");
            }

            // This compares each stored vector with the first record's vector. Record 1 scores
            // 1.000 against itself. Record 2 scores 0.22 / (0.735 × 0.678) ≈ 0.441, so record 1
            // comes first. GetResult() waits synchronously, and the trailing .Result is the
            // returned wrapper's value.
            DataTable similar = manager.GetDataTableAsync(
                "SELECT KnowledgeRecordId, Title, list_cosine_similarity(EmbeddingVector, [0.1, 0.7, 0.2]::FLOAT[]) AS Similarity FROM KnowledgeRecords ORDER BY Similarity DESC")
                .GetAwaiter().GetResult().Result;
            foreach (DataRow row in similar.Rows)
            {
                Console.WriteLine($"record {row["KnowledgeRecordId"]} {row["Title"]}: similarity {Convert.ToDouble(row["Similarity"]):0.000}");
            }

            // The SQL names the parameter $fileId, and it is passed as fileId without the sign.
            manager.ExecuteNonQueryAsync("UPDATE FileInformation SET IndexingStatus = 'OK' WHERE FileId = $fileId",
                new KeyValuePair<string, object>("fileId", fileId)).GetAwaiter().GetResult();
            // With IndexingStatus 'OK' and the same last write time, this upsert meets a file that
            // is both indexed and unchanged, and the printed value shows what it returns in that
            // case.
            Console.WriteLine($"UpsertFileInformation again, unchanged and indexed -> {manager.UpsertFileInformation("/docs", "guide.txt", written)}");
        }
        finally
        {
            // Exists guards the case where the folder was never created. The recursive delete
            // removes the database file with it.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
