/*
 * The SQL side of SqlServerStandIn (see Program.cs): runs the statements a session receives on
 * SQLite and writes the TDS tokens of the answer. Only the T-SQL that the data layers send gets
 * a shim: ISNULL, N'' literals, @@IDENTITY, SCOPE_IDENTITY(), INT IDENTITY PRIMARY KEY columns,
 * db_id, master.sys.databases, sys.fn_helpcollations(), INFORMATION_SCHEMA.TABLES, CREATE DATABASE
 * (its FILENAME is where the SQLite file goes), DROP DATABASE, sp_detach_db (the file stays),
 * ALTER DATABASE .. SET SINGLE_USER, IF DB_ID(..) IS [NOT] NULL <statement>, CREATE PROCEDURE
 * with a plain body (run with its parameters; SET @var = expr assigns) and SET @var = expr.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>An error sent to the client as a SQL error.</summary>
    public class SqlError : Exception
    {
        public SqlError(string message) : base(message) { }
    }

    /// <summary>The databases: name, id and SQLite file, kept in databases.tsv.</summary>
    public static class Catalog
    {
        public record Db(int Id, string Name, string File);
        public static string DataFolder;
        static readonly object Lock = new object();
        static readonly List<Db> Dbs = new List<Db>();
        public static readonly string[] Collations = { "SQL_Latin1_General_CP1_CI_AS", "SQL_Latin1_General_CP1_CS_AS", "Latin1_General_CI_AS" };

        static string ListFile => Path.Combine(DataFolder, "databases.tsv");

        public static void Open(string folder)
        {
            DataFolder = folder;
            Directory.CreateDirectory(folder);
            if (File.Exists(ListFile))
                foreach (string line in File.ReadAllLines(ListFile))
                {
                    string[] f = line.Split('\t');
                    if (f.Length == 3) Dbs.Add(new Db(int.Parse(f[0]), f[1], f[2]));
                }
            string[] system = { "master", "tempdb", "model", "msdb" };
            for (int i = 0; i < system.Length; i++)
                if (Find(system[i]) == null) Dbs.Add(new Db(i + 1, system[i], Path.Combine(folder, system[i] + ".mdf")));
            Save();
        }

        static void Save() => File.WriteAllLines(ListFile, Dbs.Select(d => d.Id + "\t" + d.Name + "\t" + d.File));

        public static Db Find(string name)
        {
            lock (Lock) return Dbs.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static void Add(string name, string file)
        {
            lock (Lock)
            {
                if (Find(name) != null) throw new SqlError("Database '" + name + "' already exists. Choose a different database name.");
                Dbs.Add(new Db(Math.Max(4, Dbs.Max(d => d.Id)) + 1, name, file));
                Save();
            }
        }

        public static Db Remove(string name)
        {
            lock (Lock)
            {
                Db db = Find(name);
                if (db != null) { Dbs.Remove(db); Save(); }
                return db;
            }
        }

        public static string DatabasesQuery()
        {
            // sys.databases becomes a derived table with only name, database_id and
            // is_distributor, so a query on any other column of SQL Server's view fails in SQLite.
            lock (Lock)
                return string.Join(" UNION ALL ", Dbs.Select(d => "SELECT " + Engine.Literal(d.Name) + " AS name, " + d.Id + " AS database_id, 0 AS is_distributor"));
        }
    }

    /// <summary>One session's SQLite connection and the statements it runs.</summary>
    public class Engine
    {
        const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        const string Name = @"(?:\[(?:[^\]]|\]\])+\]|[\w$#]+)";
        const string Value = @"(?<v>N?'(?:[^']|'')*'|@\w+)";
        static readonly Regex Detach = new Regex(@"^(?:EXEC(?:UTE)?\s+)?(?:master\.)?(?:dbo\.|sys\.)?sp_detach_db\s+(?:@dbname\s*=\s*)?" + Value + @"(?:\s*,.*)?$", Opt);
        static readonly Regex SingleUser = new Regex(@"^ALTER\s+DATABASE\s+(?<n>" + Name + @")\s+SET\s+SINGLE_USER\b.*$", Opt);
        static readonly Regex CreateDb = new Regex(@"^CREATE\s+DATABASE\s+(?<n>" + Name + @")(?<rest>.*)$", Opt);
        static readonly Regex DropDb = new Regex(@"^DROP\s+DATABASE\s+(?<n>" + Name + @")$", Opt);
        static readonly Regex IfDbId = new Regex(@"^IF\s+DB_ID\s*\(\s*" + Value + @"\s*\)\s+IS\s+(?<not>NOT\s+)?NULL\s+(?<stmt>.+)$", Opt);
        static readonly Regex CreateProc = new Regex(@"^CREATE\s+PROC(?:EDURE)?\s+(?:" + Name + @"\.)?(?<n>" + Name + @")(?<params>.*?)\bAS\b(?<body>.*)$", Opt);
        static readonly Regex SetVar = new Regex(@"^SET\s+(?<var>@\w+)\s*=\s*(?<e>.+)$", Opt);
        static readonly Regex ProcParam = new Regex(@"^\s*(?<n>@\w+)\s+(?<t>[\w\.\[\]]+(?:\s*\([^)]*\))?)(?:\s*=\s*(?<d>N?'(?:[^']|'')*'|[-+\w\.]+))?(?<out>\s+OUT(?:PUT)?)?\s*$", Opt);
        static readonly Regex Shims = new Regex(@"(?<keep>'(?:[^']|'')*'|""[^""]*""|\[[^\]]*\])|\bN(?<n>'(?:[^']|'')*')|(?<isnull>\bISNULL\s*\()|(?<ident>@@IDENTITY\b)|(?<scope>\bSCOPE_IDENTITY\s*\(\s*\))|(?<kw>(?<!@)\bLINENO\b)|(?<dbs>\b(?:master\.)?sys\.databases\b)|(?<coll>\bsys\.fn_helpcollations\s*\(\s*\))|(?<info>\bINFORMATION_SCHEMA\.TABLES\b)|(?<idcol>\b(?:int|integer|bigint)\s+IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?(?:\s+NOT\s+NULL)?\s+PRIMARY\s+KEY\b)", RegexOptions.IgnoreCase);
        static readonly Regex Params = new Regex(@"'(?:[^']|'')*'|""[^""]*""|\[[^\]]*\]|(?<!@)(?<p>@\w+)");

        SqliteConnection _conn;
        public string Database;

        public string Use(string database)
        {
            Catalog.Db db = Catalog.Find(database);
            if (db == null) return "The database does not exist.";
            Close();
            _conn = new SqliteConnection("Data Source=" + db.File + ";Pooling=False");
            _conn.Open();
            _conn.CreateFunction("db_id", (string n) => (object)Catalog.Find(n)?.Id, false);
            _conn.CreateFunction("db_id", () => (object)Catalog.Find(Database)?.Id, false);
            Database = db.Name;
            return null;
        }

        public void Close() { _conn?.Dispose(); _conn = null; }

        /// <summary>
        /// BEGIN IMMEDIATE takes SQLite's write lock on the whole file at once, so while one
        /// session holds a transaction another session's BEGIN or write waits or fails as busy,
        /// where SQL Server locks rows and pages only as statements touch them.
        /// </summary>
        public void BeginTransaction() => Exec("BEGIN IMMEDIATE");

        public void EndTransaction(bool commit)
        {
            // A ROLLBACK that SQLite refuses, as when no transaction is open, is swallowed here,
            // where SQL Server answers a ROLLBACK without an open transaction with an error; a
            // failing COMMIT still throws.
            try { Exec(commit ? "COMMIT" : "ROLLBACK"); }
            catch (SqliteException) when (!commit) { }
        }

        void Exec(string sql)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        public static string Literal(string s) => "'" + s.Replace("'", "''") + "'";

        // ---- requests ----

        public void RunBatch(string sql, TokenWriter w)
        {
            bool ok = RunStatements(Split(sql), new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), w, false);
            w.Done(0xFD, ok ? 0 : 0x02, 0, 0);
        }

        class Param { public string Name; public int Status; public TypeInfo Type; public object Value; }

        public void RunRpc(Reader r, TokenWriter w)
        {
            while (!r.AtEnd)
            {
                int nameLength = r.U16();
                // A procedure sent by ID is only recognised when the ID is 10 (sp_executesql); any
                // other ID, such as sp_prepare's or sp_execute's, becomes "?" and then fails as an
                // unknown stored procedure, where SQL Server would run it.
                string proc = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Unicode(nameLength);
                r.U16();
                var ps = new List<Param>();
                try
                {
                    while (!r.AtEnd && r.Peek() != 0x80 && r.Peek() != 0xFF)
                    {
                        var p = new Param { Name = r.Unicode(r.U8()) };
                        p.Status = r.U8();
                        p.Type = TypeInfo.Read(r);
                        p.Value = p.Type.ReadValue(r);
                        ps.Add(p);
                    }
                }
                catch (SqlError ex)
                {
                    w.Error(ex.Message, 16);
                    w.Done(0xFE, 0x02, 0, 0);
                    return;
                }
                if (!r.AtEnd) r.U8();
                bool ok;
                var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || proc.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first parameter is the statement text and the second the parameter
                        // definition list; that list is skipped unread, so parameters keep the
                        // types they were sent with, where SQL Server declares them from the list.
                        foreach (Param p in ps.Skip(2)) vars[p.Name] = p.Value;
                        ok = RunStatements(Split((string)ps[0].Value), vars, w, true);
                    }
                    else ok = RunProcedure(proc, ps, vars, w);
                }
                catch (Exception ex)
                {
                    w.Error(ex.Message, 16);
                    ok = false;
                }
                // The RETURNSTATUS token always carries 0, whatever the procedure does, where SQL
                // Server sends the value of its RETURN.
                w.U8(0x79); w.I32(0);
                for (int i = 0; i < ps.Count; i++)
                    if ((ps[i].Status & 1) != 0)
                    {
                        vars.TryGetValue(ps[i].Name, out object v);
                        w.U8(0xAC); w.U16(i); w.BVarChar(ps[i].Name); w.U8(1); w.I32(0); w.U16(1);
                        Column c = Column.ForValue(v, ps[i].Type);
                        c.WriteTypeInfo(w);
                        c.WriteValue(w, v);
                    }
                w.Done(0xFE, (ok ? 0 : 0x02) | (r.AtEnd ? 0 : 0x01), 0, 0);
            }
        }

        class ProcParamDecl { public string Name; public bool HasDefault; public object Default; public bool Output; }

        bool RunProcedure(string proc, List<Param> ps, Dictionary<string, object> vars, TokenWriter w)
        {
            string name = Unquote(proc.Split('.').Last());
            string declText = null, body = null;
            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT params, body FROM __procedures WHERE name = @n";
                cmd.Parameters.AddWithValue("@n", name);
                try
                {
                    using var rd = cmd.ExecuteReader();
                    if (rd.Read()) { declText = rd.GetString(0); body = rd.GetString(1); }
                }
                catch (SqliteException) { }
            }
            if (body == null) throw new SqlError("Could not find stored procedure '" + proc + "'.");
            List<ProcParamDecl> decls = ParseParams(declText);
            foreach (Param p in ps)
                if (!decls.Any(d => d.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlError(p.Name + " is not a parameter for procedure " + name + ".");
            foreach (ProcParamDecl d in decls)
            {
                // A parameter sent with the default flag (0x02, what SqlClient sends for a null value)
                // counts as not supplied, as on SQL Server.
                Param p = ps.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase) && (x.Status & 0x02) == 0);
                if (p != null) vars[d.Name] = p.Value;
                else if (d.HasDefault) vars[d.Name] = d.Default;
                else throw new SqlError("Procedure or function '" + name + "' expects parameter '" + d.Name + "', which was not supplied.");
            }
            return RunStatements(Split(body), vars, w, true);
        }

        static List<ProcParamDecl> ParseParams(string text)
        {
            var list = new List<ProcParamDecl>();
            text = text.Trim();
            if (text.StartsWith("(") && text.EndsWith(")")) text = text.Substring(1, text.Length - 2);
            int depth = 0, start = 0;
            var parts = new List<string>();
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || (text[i] == ',' && depth == 0)) { parts.Add(text.Substring(start, i - start)); start = i + 1; }
                else if (text[i] == '(') depth++;
                else if (text[i] == ')') depth--;
            }
            foreach (string part in parts.Where(p => p.Trim().Length > 0))
            {
                Match m = ProcParam.Match(part);
                if (!m.Success) throw new SqlError("Incorrect syntax near '" + part.Trim() + "'.");
                var d = new ProcParamDecl { Name = m.Groups["n"].Value, Output = m.Groups["out"].Success, HasDefault = m.Groups["d"].Success };
                if (d.HasDefault) d.Default = ParseLiteral(m.Groups["d"].Value);
                list.Add(d);
            }
            return list;
        }

        static object ParseLiteral(string s)
        {
            if (s.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
            if (s.EndsWith("'")) return s.Substring(s.IndexOf('\'') + 1, s.Length - s.IndexOf('\'') - 2).Replace("''", "'");
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) return l;
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        // ---- statements ----

        /// <summary>Splits a batch at semicolons outside literals and drops comments; CREATE PROCEDURE keeps the whole batch.</summary>
        public static List<string> Split(string sql)
        {
            // Statements are cut only at semicolons; T-SQL needs none, so statements separated by
            // line breaks alone stay one string here and are matched as a single statement.
            var list = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    char end = c == '[' ? ']' : c;
                    int j = i + 1;
                    while (j < sql.Length && !(sql[j] == end && !(j + 1 < sql.Length && sql[j + 1] == end))) j += sql[j] == end ? 2 : 1;
                    j = Math.Min(j, sql.Length - 1);
                    sb.Append(sql, i, j - i + 1);
                    i = j;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') i++; sb.Append('\n'); }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { int j = sql.IndexOf("*/", i + 2, StringComparison.Ordinal); i = j < 0 ? sql.Length : j + 1; sb.Append(' '); }
                else if (c == ';') { list.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            list.Add(sb.ToString());
            list = list.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (list.Count > 1 && Regex.IsMatch(list[0], @"^CREATE\s+PROC", RegexOptions.IgnoreCase)) return new List<string> { string.Join(";\n", list) };
            return list;
        }

        bool RunStatements(List<string> statements, Dictionary<string, object> vars, TokenWriter w, bool inProc)
        {
            foreach (string s in statements)
            {
                try { RunStatement(s, vars, w, (byte)(inProc ? 0xFF : 0xFD)); }
                catch (Exception ex)
                {
                    w.Error(ex.Message, 16);
                    // The first failing statement ends the batch or procedure, so later statements
                    // never run, where SQL Server goes on with the next statement after most
                    // statement-level errors.
                    return false;
                }
            }
            return true;
        }

        string ValueOf(string v, Dictionary<string, object> vars)
        {
            if (v.StartsWith("@")) return vars.TryGetValue(v, out object o) ? o as string ?? Convert.ToString(o, CultureInfo.InvariantCulture) : throw new SqlError("Must declare the scalar variable \"" + v + "\".");
            return (string)ParseLiteral(v.TrimStart('N', 'n'));
        }

        static string Unquote(string name) => name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;

        void RunStatement(string s, Dictionary<string, object> vars, TokenWriter w, byte done)
        {
            Match m;
            if ((m = Detach.Match(s)).Success)
            {
                string n = ValueOf(m.Groups["v"].Value, vars);
                // Only the catalog entry is removed: sessions that have this database open keep
                // their SQLite connection, where SQL Server refuses to detach a database that is
                // in use.
                if (Catalog.Remove(n) == null) throw new SqlError("The database '" + n + "' does not exist. Supply a valid database name.");
                w.Done(done, 0x01, 0, 0);
            }
            else if ((m = SingleUser.Match(s)).Success)
            {
                string n = Unquote(m.Groups["n"].Value);
                if (Catalog.Find(n) == null) throw new SqlError("User does not have permission to alter database '" + n + "', the database does not exist, or the database is not in a state that allows access checks.");
                w.Done(done, 0x01, 0, 0);
            }
            else if ((m = CreateDb.Match(s)).Success) { CreateDatabase(Unquote(m.Groups["n"].Value), m.Groups["rest"].Value); w.Done(done, 0x01, 0, 0); }
            else if ((m = DropDb.Match(s)).Success) { DropDatabase(Unquote(m.Groups["n"].Value)); w.Done(done, 0x01, 0, 0); }
            else if ((m = IfDbId.Match(s)).Success)
            {
                bool exists = Catalog.Find(ValueOf(m.Groups["v"].Value, vars)) != null;
                // Only IF DB_ID(..) IS [NOT] NULL is taken as a conditional; any other IF goes on
                // to SQLite as it stands.
                if (exists == m.Groups["not"].Success) RunStatement(m.Groups["stmt"].Value.Trim(), vars, w, done);
                else w.Done(done, 0x01, 0, 0);
            }
            else if ((m = CreateProc.Match(s)).Success)
            {
                string body = m.Groups["body"].Value.Trim();
                Match be = Regex.Match(body, @"^BEGIN\b(?<b>.*)\bEND$", Opt);
                if (be.Success) body = be.Groups["b"].Value;
                ParseParams(m.Groups["params"].Value);
                // The procedure is kept as text in a __procedures table of the current SQLite file
                // and only its parameter list is parsed now; the body is first checked when the
                // procedure runs.
                Exec("CREATE TABLE IF NOT EXISTS __procedures(name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT)");
                using var cmd = _conn.CreateCommand();
                cmd.CommandText = "INSERT INTO __procedures VALUES(@n, @p, @b)";
                cmd.Parameters.AddWithValue("@n", Unquote(m.Groups["n"].Value));
                cmd.Parameters.AddWithValue("@p", m.Groups["params"].Value);
                cmd.Parameters.AddWithValue("@b", body);
                try { cmd.ExecuteNonQuery(); }
                catch (SqliteException) { throw new SqlError("There is already an object named '" + Unquote(m.Groups["n"].Value) + "' in the database."); }
                w.Done(done, 0x01, 0, 0);
            }
            else if ((m = SetVar.Match(s)).Success)
            {
                using var cmd = Command("SELECT " + m.Groups["e"].Value, vars);
                object v = cmd.ExecuteScalar();
                vars[m.Groups["var"].Value] = v is DBNull ? null : v;
                w.Done(done, 0x01, 0, 0);
            }
            else
            {
                using var cmd = Command(s, vars);
                using var r = cmd.ExecuteReader();
                if (r.FieldCount > 0)
                {
                    long rows = WriteResult(r, w);
                    w.Done(done, 0x11, 0xC1, rows);
                }
                else
                {
                    string verb = Regex.Match(s, @"^\w+").Value.ToUpperInvariant();
                    int curCmd = verb == "INSERT" ? 0xC3 : verb == "DELETE" ? 0xC4 : verb == "UPDATE" ? 0xC5 : 0;
                    if (curCmd != 0) w.Done(done, 0x11, curCmd, r.RecordsAffected);
                    else w.Done(done, 0x01, 0, 0);
                }
            }
        }

        SqliteCommand Command(string statement, Dictionary<string, object> vars)
        {
            // @@IDENTITY and SCOPE_IDENTITY() both become last_insert_rowid(), so there is none of
            // SQL Server's difference of scope between them, and an IDENTITY column's seed and
            // increment are dropped, leaving SQLite to number the rows itself.
            string sql = Shims.Replace(statement, m =>
                m.Groups["keep"].Success ? m.Value :
                m.Groups["n"].Success ? m.Groups["n"].Value :
                m.Groups["isnull"].Success ? "IFNULL(" :
                m.Groups["ident"].Success ? "last_insert_rowid()" :
                // SQL Server's SCOPE_IDENTITY() is a numeric (decimal), not an int; a REAL stands in for it.
                m.Groups["scope"].Success ? "(last_insert_rowid() * 1.0)" :
                // LINENO is a reserved keyword in T-SQL, so SQL Server refuses it as a column name unless bracketed.
                m.Groups["kw"].Success ? throw new SqlError("Incorrect syntax near the keyword '" + m.Value + "'.") :
                m.Groups["dbs"].Success ? "(" + Catalog.DatabasesQuery() + ")" :
                m.Groups["coll"].Success ? "(" + string.Join(" UNION ALL ", Catalog.Collations.Select(c => "SELECT " + Literal(c) + " AS name")) + ")" :
                m.Groups["info"].Success ? "(SELECT " + Literal(Database) + " AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%' AND name <> '__procedures')" :
                "INTEGER PRIMARY KEY AUTOINCREMENT");
            var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (Match p in Params.Matches(sql))
            {
                string name = p.Groups["p"].Value;
                if (name.Length == 0 || cmd.Parameters.Contains(name)) continue;
                if (!vars.TryGetValue(name, out object v)) { cmd.Dispose(); throw new SqlError("Must declare the scalar variable \"" + name + "\"."); }
                cmd.Parameters.AddWithValue(name, v switch
                {
                    null => DBNull.Value,
                    bool b => b ? 1L : 0L,
                    DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    _ => v
                });
            }
            return cmd;
        }

        void CreateDatabase(string name, string rest)
        {
            Match f = Regex.Match(rest, @"FILENAME\s*=\s*N?'(?<f>(?:[^']|'')*)'", Opt);
            Match c = Regex.Match(rest, @"\bCOLLATE\s+(?<c>\w+)", Opt);
            // The collation is only checked against the three names in Catalog.Collations and is
            // never applied, where SQL Server accepts any installed collation and uses it.
            if (c.Success && !Catalog.Collations.Contains(c.Groups["c"].Value, StringComparer.OrdinalIgnoreCase))
                throw new SqlError("Invalid collation '" + c.Groups["c"].Value + "'.");
            if (Catalog.Find(name) != null) throw new SqlError("Database '" + name + "' already exists. Choose a different database name.");
            string file = f.Success ? Path.GetFullPath(f.Groups["f"].Value.Replace("''", "'")) : Path.Combine(Catalog.DataFolder, name + ".mdf");
            if (!Directory.Exists(Path.GetDirectoryName(file)))
                throw new SqlError("Directory lookup for the file \"" + file + "\" failed with the operating system error 2(The system cannot find the file specified.).");
            if (File.Exists(file))
                throw new SqlError("Cannot create file '" + file + "' because it already exists. Change the file path or the file name, and retry the operation.");
            using (var db = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
            {
                db.Open();
                using var cmd = db.CreateCommand();
                cmd.CommandText = "PRAGMA user_version = 1";
                cmd.ExecuteNonQuery();
            }
            Catalog.Add(name, file);
        }

        void DropDatabase(string name)
        {
            if (new[] { "master", "tempdb", "model", "msdb" }.Contains(name, StringComparer.OrdinalIgnoreCase))
                throw new SqlError("Cannot drop the database '" + name + "' because it is a system database.");
            Catalog.Db db = Catalog.Remove(name);
            if (db == null) throw new SqlError("Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
            // Nothing checks whether another session still has the file open, where SQL Server
            // refuses to drop a database in use.
            File.Delete(db.File);
            File.Delete(db.File + "-journal");
        }

        // ---- results ----

        static long WriteResult(SqliteDataReader r, TokenWriter w)
        {
            int n = r.FieldCount;
            var decl = new string[n];
            for (int i = 0; i < n; i++)
            {
                try { decl[i] = r.GetDataTypeName(i).ToUpperInvariant(); } catch (Exception) { decl[i] = ""; }
            }
            var rows = new List<object[]>();
            while (r.Read())
            {
                var row = new object[n];
                for (int i = 0; i < n; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                rows.Add(row);
            }
            var columns = new Column[n];
            // Each column's TDS type comes from the values actually returned, with the SQLite
            // declared type as a hint, so the same column can go out as int in one result and
            // bigint or nvarchar in another, where SQL Server sends the declared type every time.
            for (int i = 0; i < n; i++) columns[i] = Column.ForValues(decl[i], rows.Select(x => x[i]).Where(v => v != null).ToList());
            w.U8(0x81); w.U16(n);
            for (int i = 0; i < n; i++)
            {
                w.I32(0); w.U16(1);
                columns[i].WriteTypeInfo(w);
                w.BVarChar(r.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.U8(0xD1);
                for (int i = 0; i < n; i++) columns[i].WriteValue(w, row[i]);
            }
            return rows.Count;
        }
    }

    /// <summary>The TDS type of a result column or output value, chosen from its values.</summary>
    public class Column
    {
        enum Kind { Int4, Int8, Float, Bit, DateTime, Text }
        Kind _kind;
        bool _max;
        static readonly DateTime Base = new DateTime(1900, 1, 1);

        static bool IsDate(object v) => v is DateTime || (v is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out _));

        public static Column ForValues(string decl, List<object> values)
        {
            var c = new Column();
            bool dateDecl = decl.Contains("DATE") || decl.Contains("TIME");
            if (dateDecl && values.All(IsDate)) c._kind = Kind.DateTime;
            else if (decl.Contains("BIT") && values.All(v => v is long l && (l == 0 || l == 1))) c._kind = Kind.Bit;
            else if (values.Count == 0)
                c._kind = decl.Contains("INT") ? Kind.Int4 : new[] { "REAL", "FLOA", "DOUB" }.Any(decl.Contains) ? Kind.Float : Kind.Text;
            else if (values.All(v => v is long)) c._kind = values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? Kind.Int4 : Kind.Int8;
            else if (values.All(v => v is long || v is double)) c._kind = Kind.Float;
            else { c._kind = Kind.Text; c._max = values.Any(v => Text(v).Length > 4000); }
            return c;
        }

        public static Column ForValue(object v, TypeInfo declared)
        {
            if (v == null) return new Column { _kind = declared.Type == 0x26 && declared.MaxLength == 8 ? Kind.Int8 : declared.Type == 0x26 ? Kind.Int4 : Kind.Text };
            if (v is bool || v is byte || v is short || v is int) v = Convert.ToInt64(v);
            if (v is DateTime) return new Column { _kind = Kind.DateTime };
            var c = ForValues("", new List<object> { v });
            if (c._kind == Kind.Int4 && declared.Type == 0x26 && declared.MaxLength == 8) c._kind = Kind.Int8;
            return c;
        }

        static string Text(object v) => v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);

        public void WriteTypeInfo(TokenWriter w)
        {
            switch (_kind)
            {
                case Kind.Int4: w.U8(0x26); w.U8(4); break;
                case Kind.Int8: w.U8(0x26); w.U8(8); break;
                case Kind.Float: w.U8(0x6D); w.U8(8); break;
                case Kind.Bit: w.U8(0x68); w.U8(1); break;
                case Kind.DateTime: w.U8(0x6F); w.U8(8); break;
                // Text is always described as nvarchar(4000) or, once a value passes 4000
                // characters, nvarchar(max), with one fixed collation, where SQL Server reports
                // the column's declared length and collation.
                case Kind.Text: w.U8(0xE7); w.U16(_max ? 0xFFFF : 8000); w.Raw(TokenWriter.Collation); break;
            }
        }

        public void WriteValue(TokenWriter w, object v)
        {
            if (v == null)
            {
                if (_kind == Kind.Text) { if (_max) w.I64(-1); else w.U16(0xFFFF); }
                else w.U8(0);
                return;
            }
            switch (_kind)
            {
                case Kind.Int4: w.U8(4); w.I32(Convert.ToInt32(v)); break;
                case Kind.Int8: w.U8(8); w.I64(Convert.ToInt64(v)); break;
                case Kind.Float: w.U8(8); w.Raw(BitConverter.GetBytes(Convert.ToDouble(v))); break;
                case Kind.Bit: w.U8(1); w.U8(Convert.ToInt64(v) != 0 ? 1 : 0); break;
                case Kind.DateTime:
                    DateTime t = v is DateTime d ? d : DateTime.Parse((string)v, CultureInfo.InvariantCulture);
                    w.U8(8); w.I32((t.Date - Base).Days); w.I32((int)Math.Min(25919999, Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3))); break;
                default:
                    byte[] bytes = Encoding.Unicode.GetBytes(Text(v));
                    if (!_max) { w.U16(bytes.Length); w.Raw(bytes); }
                    else { w.I64(bytes.Length); if (bytes.Length > 0) { w.I32(bytes.Length); w.Raw(bytes); } w.I32(0); }
                    break;
            }
        }
    }

    /// <summary>TYPE_INFO of an RPC parameter and the reading of its value.</summary>
    public class TypeInfo
    {
        public byte Type;
        public int MaxLength;

        public static TypeInfo Read(Reader r)
        {
            var t = new TypeInfo { Type = r.U8() };
            switch (t.Type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: t.MaxLength = r.U8(); break;
                case 0xE7: t.MaxLength = r.U16(); r.Bytes(5); break;
                // Any other TDS type, such as DECIMALN, GUIDTYPE or BIGVARBINARY, is refused here,
                // though SQL Server takes them.
                default: throw new SqlError("The parameter type 0x" + t.Type.ToString("X2") + " is not served by this stand-in.");
            }
            return t;
        }

        public object ReadValue(Reader r)
        {
            if (MaxLength == 0xFFFF)
            {
                long total = r.I64();
                if (total == -1) return null;
                var ms = new MemoryStream();
                for (int n = r.I32(); n > 0; n = r.I32()) ms.Write(r.Bytes(n));
                return Decode(ms.ToArray());
            }
            if (Type >= 0xA5)
            {
                int n = r.U16();
                return n == 0xFFFF ? null : Decode(r.Bytes(n));
            }
            int len = r.U8();
            if (len == 0) return null;
            switch (Type)
            {
                case 0x26: return len == 1 ? r.U8() : len == 2 ? (long)(short)r.U16() : len == 4 ? r.I32() : r.I64();
                case 0x68: return r.U8() != 0;
                case 0x6D: return len == 4 ? BitConverter.ToSingle(r.Bytes(4)) : BitConverter.ToDouble(r.Bytes(8));
                default: return len == 4 ? new DateTime(1900, 1, 1).AddDays(r.U16()).AddMinutes(r.U16()) : new DateTime(1900, 1, 1).AddDays(r.I32()).AddMilliseconds(Math.Round((uint)r.I32() / 0.3));
            }
        }

        object Decode(byte[] b) => Encoding.Unicode.GetString(b);
    }
}
