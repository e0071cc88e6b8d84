// Stand-in for SQL Server, which can't be had here: a DbProviderFactory whose connection and command
// wrap Mono.Data.Sqlite's and run the pages' T-SQL on SQLite. It adapts only what SQLite reads otherwise:
// outside quoted text '+' becomes '||' (T-SQL's string +), a line that starts with insert, update or
// delete starts a new statement (T-SQL needs no ';'), and SQLite gets a concat() function.
// Registered in web.config's <system.data><DbProviderFactories> as "SqlServerStandIn".
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class Factory : DbProviderFactory
    {
        public static readonly Factory Instance = new Factory();

        static Factory()
        {
            SqliteFunction.RegisterFunction(typeof(Concat));
        }

        public override DbConnection CreateConnection() { return new Connection(); }
        public override DbCommand CreateCommand() { return new Command(); }
        public override DbParameter CreateParameter() { return new SqliteParameter(); }
    }

    /// <summary>T-SQL's concat(): every argument as text, NULL as ''.</summary>
    [SqliteFunction(Name = "concat", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class Concat : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object o in args) sb.Append(o is DBNull ? "" : System.Convert.ToString(o));
            return sb.ToString();
        }
    }

    public sealed class Connection : DbConnection
    {
        internal readonly SqliteConnection Inner = new SqliteConnection();

        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel level) { return Inner.BeginTransaction(level); }
        protected override DbCommand CreateDbCommand() { return new Command { Connection = this }; }
        protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
    }

    public sealed class Command : DbCommand
    {
        private readonly SqliteCommand m_Inner = new SqliteCommand();
        private Connection m_Connection;

        /// <summary>The T-SQL text as SQLite reads it.</summary>
        public static string Translate(string sql)
        {
            StringBuilder sb = new StringBuilder();
            bool quoted = false;
            foreach (char c in sql)
            {
                if (c == '\'') quoted = !quoted;
                // Every + outside quotes becomes ||, so 1+2 in a query gives '12' here, while SQL
                // Server adds it to 3.
                sb.Append(!quoted && c == '+' ? "||" : c.ToString());
            }
            // A statement line without a ';' before it gets one.
            return Regex.Replace(sb.ToString(), @"(?<=[^;\s]\s*\n)(?=[ \t]*(insert|update|delete)\b)", ";", RegexOptions.IgnoreCase);
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get { return m_Inner.CommandTimeout; } set { m_Inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return m_Inner.CommandType; } set { m_Inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return m_Inner.UpdatedRowSource; } set { m_Inner.UpdatedRowSource = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return m_Inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return m_Inner.Transaction; } set { m_Inner.Transaction = (SqliteTransaction)value; } }
        protected override DbConnection DbConnection
        {
            get { return m_Connection; }
            set { m_Connection = (Connection)value; m_Inner.Connection = m_Connection == null ? null : m_Connection.Inner; }
        }

        private SqliteCommand Ready()
        {
            m_Inner.CommandText = Translate(CommandText);
            return m_Inner;
        }

        public override void Cancel() { m_Inner.Cancel(); }
        /// <summary>
        /// Prepare does nothing in this stub, unlike SQL Server's SqlCommand.Prepare, which creates
        /// a prepared statement on the server.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return m_Inner.CreateParameter(); }
        public override int ExecuteNonQuery() { return Ready().ExecuteNonQuery(); }
        public override object ExecuteScalar() { return Ready().ExecuteScalar(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return Ready().ExecuteReader(behavior); }
        protected override void Dispose(bool disposing) { if (disposing) m_Inner.Dispose(); base.Dispose(disposing); }
    }
}
