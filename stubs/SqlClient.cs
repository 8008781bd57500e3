// Stand-in for System.Data.SqlClient: SQL Server cannot run here, so each connection is handed on to
// PostgreSQL through Npgsql. Every SQL Server database is a PostgreSQL schema, named by the connection
// string's Initial Catalog, of the one PostgreSQL database that Npgsql opens for the user (the user's
// own), and a connection's own catalog is its search path. A command's T-SQL is rewritten into
// PostgreSQL when its text is set: only what the program's queries use. String parameters compare with
// int columns as SQL Server compares them through the operators of stubs/schema.sql.
using Npgsql;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    public class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public bool PersistSecurityInfo { get; set; }

        public string InitialCatalog => (string)this["Initial Catalog"];
    }

    public class SqlConnection : DbConnection
    {
        private NpgsqlConnection _pg;

        public SqlConnection(string connectionString) => ConnectionString = connectionString;

        public override string ConnectionString { get; set; }
        public override string Database => _pg?.Database;
        public override string DataSource => _pg?.DataSource;
        public override string ServerVersion => _pg?.ServerVersion;
        public override ConnectionState State => _pg?.State ?? ConnectionState.Closed;

        public override void Open()
        {
            var sql = new SqlConnectionStringBuilder { ConnectionString = ConnectionString };
            _pg = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = (string)sql["Data Source"],
                Username = (string)sql["User ID"],
                Password = (string)sql["Password"],
                SearchPath = sql.InitialCatalog
            }.ConnectionString);
            _pg.Open();
        }

        public override void Close() => _pg?.Close();
        public override void ChangeDatabase(string databaseName) => _pg.ChangeDatabase(databaseName);
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => _pg.BeginTransaction(isolationLevel);
        protected override DbCommand CreateDbCommand() => new TSqlCommand(this, _pg.CreateCommand());

        protected override void Dispose(bool disposing)
        {
            if (disposing) _pg?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// An Npgsql command whose connection is the SqlConnection, as Dapper sees it: Dapper then expands list
    /// parameters as it does for SQL Server, where it would pass Npgsql an array.
    /// </summary>
    internal class TSqlCommand : DbCommand
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Multiline;

        private static readonly Regex Declare = new(@"^[ \t]*declare[ \t]+(@\w+)[ \t]+(?:as[ \t]+)?(\w+)[ \t]*=[ \t]*(.+?)\r?$\n?", Options);

        private readonly NpgsqlCommand _pg;

        public TSqlCommand(SqlConnection connection, NpgsqlCommand pg)
        {
            DbConnection = connection;
            _pg = pg;
        }

        public override string CommandText
        {
            get => _pg.CommandText;
            set => _pg.CommandText = value == null ? null : ToPostgres(value);
        }

        public override int CommandTimeout { get => _pg.CommandTimeout; set => _pg.CommandTimeout = value; }
        public override CommandType CommandType { get => _pg.CommandType; set => _pg.CommandType = value; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => _pg.Parameters;
        protected override DbTransaction DbTransaction { get => _pg.Transaction; set => _pg.Transaction = (NpgsqlTransaction)value; }

        public override void Cancel() => _pg.Cancel();
        public override int ExecuteNonQuery() => _pg.ExecuteNonQuery();
        public override object ExecuteScalar() => _pg.ExecuteScalar();
        public override void Prepare() => _pg.Prepare();
        protected override DbParameter CreateDbParameter() => _pg.CreateParameter();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => _pg.ExecuteReader(behavior);

        protected override void Dispose(bool disposing)
        {
            if (disposing) _pg.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Rewrites the T-SQL that the program's queries use into PostgreSQL. The rewrite leaves its own
        /// result as it is, since Dapper reads the text back and sets it again.
        /// </summary>
        internal static string ToPostgres(string sql)
        {
            sql = Regex.Replace(sql, @"\bgetdate\(\)", "localtimestamp", Options);
            sql = Regex.Replace(sql, @"\bdateadd\(\s*dd\s*,\s*([^,()]+?)\s*,\s*([^,()]+?)\s*\)", "($2 + ($1) * interval '1 day')", Options);
            sql = Regex.Replace(sql, @"\bconvert\(\s*varchar\(\d+\)\s*,\s*([^,()]+?)\s*,\s*120\s*\)", "to_char($1, 'YYYY-MM-DD HH24:MI:SS')", Options);
            sql = Regex.Replace(sql, @"\bisnull\(", "coalesce(", Options);
            sql = Regex.Replace(sql, @"\bcharindex\(\s*([^,()]+?)\s*,\s*([^,()]+?)\s*\)", "strpos($2, $1)", Options);
            // db..table and db.dbo.function: the database is a schema
            sql = Regex.Replace(sql, @"\b(\w+)\.(?:dbo)?\.(\w+)", "$1.$2", Options);
            // declare @name [as] type = expr: the line goes, and the typed expression stands where the
            // variable is used, later declarations included
            for (var m = Declare.Match(sql); m.Success; m = Declare.Match(sql))
            {
                var value = $"cast({m.Groups[3].Value} as {m.Groups[2].Value})";
                sql = Regex.Replace(sql.Remove(m.Index, m.Length), Regex.Escape(m.Groups[1].Value) + @"\b", _ => value, Options);
            }
            return Regex.Replace(sql, @";(\s*with\b)", "$1", Options);
        }
    }
}
