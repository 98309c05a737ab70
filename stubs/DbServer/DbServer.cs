// Stand-in for the Oracle and SQL Server database servers: an ADO.NET provider that runs every
// statement on a local SQLite file through Microsoft.Data.Sqlite, after rewriting only what SQLite
// reads otherwise in the SQL that DBMapper writes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DbServer
{
    public class DbServerFactory : DbProviderFactory
    {
        public static readonly DbServerFactory Instance = new DbServerFactory();

        public override DbConnection CreateConnection()
        {
            return new DbServerConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new DbServerCommand();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new DbServerDataAdapter();
        }
    }

    public class DbServerDataAdapter : DbDataAdapter
    {
    }

    /// <summary>
    /// The Oracle descriptor's SERVICE_NAME, or SQL Server's Initial Catalog or Database, names the
    /// file: NAME.db in the working directory.
    /// </summary>
    public class DbServerConnection : DbConnection
    {
        private static readonly Regex DatabaseName = new Regex(@"(?:SERVICE_NAME|Initial Catalog|Database)\s*=\s*([^;)]+)", RegexOptions.IgnoreCase);
        private string _ConnectionString = "";
        internal SqliteConnection _Sqlite = new SqliteConnection();

        public override string ConnectionString
        {
            get { return _ConnectionString; }
            set
            {
                _ConnectionString = value;
                Match m = DatabaseName.Match(value ?? "");
                _Sqlite.ConnectionString = m.Success ? "Data Source=" + m.Groups[1].Value.Trim() + ".db" : "";
            }
        }

        public override string Database { get { return _Sqlite.Database; } }
        public override string DataSource { get { return _Sqlite.DataSource; } }
        public override string ServerVersion { get { return _Sqlite.ServerVersion; } }
        public override ConnectionState State { get { return _Sqlite.State; } }

        public override void ChangeDatabase(string databaseName)
        {
            // This stub refuses to change database, whereas SqlConnection.ChangeDatabase switches
            // the open connection to the named database.
            throw new NotSupportedException();
        }

        public override void Close()
        {
            _Sqlite.Close();
        }

        public override void Open()
        {
            _Sqlite.Open();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return _Sqlite.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new DbServerCommand { Connection = this };
        }
    }

    public class DbServerCommand : DbCommand
    {
        // A string literal stays as it is; a :name or @name marker is bound (a null value leaves
        // it unbound, as real clients do; DBNull is a database null); an identifier
        // holding # is quoted; ROWNUM is numbered by SQLite's window function.
        private static readonly Regex Token = new Regex(@"'(?:[^']|'')*'|""[^""]*""|[:@]([A-Za-z_][\w#$]*)|\b[A-Za-z_][\w$]*#[\w#$]*|\bROWNUM\b", RegexOptions.IgnoreCase);
        private static readonly Regex Top = new Regex(@"\bSELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        private readonly DbServerParameterCollection _Parameters = new DbServerParameterCollection();

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return _Parameters; } }

        /// <summary>
        /// Cancel does nothing here, while SqlCommand.Cancel tries to stop the command running on
        /// the server.
        /// </summary>
        public override void Cancel()
        {
        }

        /// <summary>
        /// Prepare does nothing here, while SqlCommand.Prepare creates a prepared version of the
        /// command on the server.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            // New parameters here are SqliteParameter objects, where SqlCommand and OracleCommand
            // hand out SqlParameter and OracleParameter.
            return new SqliteParameter();
        }

        public override int ExecuteNonQuery()
        {
            return ToSqlite().ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return ToSqlite().ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ToSqlite().ExecuteReader(behavior);
        }

        /// <summary>
        /// T-SQL's SELECT TOP n becomes a LIMIT n at the end of that same SELECT: before the
        /// parenthesis that closes it, or at the end of the text.
        /// </summary>
        private static string RewriteTop(string sql)
        {
            for (Match m = Top.Match(sql); m.Success; m = Top.Match(sql))
            {
                int end = m.Index + m.Length;
                for (int depth = 0; end < sql.Length && (depth > 0 || sql[end] != ')'); end++)
                {
                    if (sql[end] == '(') depth++;
                    if (sql[end] == ')') depth--;
                }
                sql = sql.Substring(0, m.Index) + "SELECT " + sql.Substring(m.Index + m.Length, end - m.Index - m.Length)
                    + " LIMIT " + m.Groups[1].Value + sql.Substring(end);
            }
            return sql;
        }

        private SqliteCommand ToSqlite()
        {
            // This stub refuses stored procedures, which both Oracle and SQL Server run when
            // CommandType is StoredProcedure.
            if (CommandType == CommandType.StoredProcedure)
                throw new NotSupportedException("SQLite has no stored procedures");
            SqliteConnection conn = ((DbServerConnection)Connection)._Sqlite;
            SqliteTransaction trans = Transaction as SqliteTransaction;
            SqliteCommand cmd = conn.CreateCommand();
            // A transaction that has ended has no connection left, and is not handed on.
            cmd.Transaction = trans != null && trans.Connection != null ? trans : null;
            cmd.CommandTimeout = CommandTimeout;
            cmd.CommandText = Token.Replace(RewriteTop(CommandText), t =>
            {
                if (t.Value.StartsWith("'") || t.Value.StartsWith("\""))
                    return t.Value;
                if (t.Groups[1].Success)
                {
                    string name = t.Groups[1].Value;
                    DbParameter p = _Parameters.Items.FirstOrDefault(x => x.ParameterName.TrimStart(':', '@') == name);
                    if (p == null || p.Value == null)
                        throw new InvalidOperationException("no value is bound to " + t.Value);
                    string sqliteName = "@p" + cmd.Parameters.Count;
                    cmd.Parameters.AddWithValue(sqliteName, p.Value);
                    return sqliteName;
                }
                if (t.Value.Contains('#'))
                    return "\"" + t.Value + "\"";
                return "ROW_NUMBER() OVER ()";
            });
            return cmd;
        }
    }

    /// <summary>
    /// Takes any DbParameter, as the library adds OracleParameter and SqlParameter objects.
    /// </summary>
    public class DbServerParameterCollection : DbParameterCollection
    {
        internal readonly List<DbParameter> Items = new List<DbParameter>();

        public override int Count { get { return Items.Count; } }
        public override object SyncRoot { get { return Items; } }

        public override int Add(object value)
        {
            Items.Add((DbParameter)value);
            return Items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear()
        {
            Items.Clear();
        }

        public override bool Contains(object value)
        {
            return Items.Contains(value);
        }

        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)Items).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        public override int IndexOf(object value)
        {
            return Items.IndexOf((DbParameter)value);
        }

        public override int IndexOf(string parameterName)
        {
            return Items.FindIndex(x => x.ParameterName == parameterName);
        }

        public override void Insert(int index, object value)
        {
            Items.Insert(index, (DbParameter)value);
        }

        public override void Remove(object value)
        {
            Items.Remove((DbParameter)value);
        }

        public override void RemoveAt(int index)
        {
            Items.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            RemoveAt(IndexOf(parameterName));
        }

        protected override DbParameter GetParameter(int index)
        {
            return Items[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            return Items[IndexOf(parameterName)];
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            Items[index] = value;
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            Items[IndexOf(parameterName)] = value;
        }
    }
}
