// Stands in for a SQL Server command under LINQ to SQL: rewrites the T-SQL it is given into
// MariaDB's dialect and runs it through MySqlConnector.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServerOnMariaDb
{
    public sealed class DialectCommand : DbCommand
    {
        private readonly MySqlCommand inner = new MySqlCommand();
        private DialectConnection connection;

        internal DialectCommand(DialectConnection connection)
        {
            DbConnection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }
        private DialectTransaction transaction;

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set { transaction = (DialectTransaction)value; inner.Transaction = transaction == null ? null : transaction.Inner; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (DialectConnection)value; inner.Connection = connection == null ? null : connection.Inner; }
        }

        public override void Cancel() { inner.Cancel(); }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            Translate();
            return inner.ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            Translate();
            return inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            Translate();
            return inner.ExecuteScalar();
        }

        /// <summary>
        /// [name] becomes `name`, a leading SELECT TOP (n) becomes a closing LIMIT n, and the
        /// identity read after an INSERT becomes a second statement reading LAST_INSERT_ID().
        /// Sizes are cleared: LINQ to SQL sets 8000/4000, which would cut longer values.
        /// </summary>
        private void Translate()
        {
            string sql = Regex.Replace(CommandText, @"\[([^\]]*)\]", "`$1`");
            sql = Regex.Replace(sql, @"^\s*SELECT TOP \((\d+)\) (.*)$", "SELECT $2 LIMIT $1", RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"\s*SELECT CONVERT\(Int,SCOPE_IDENTITY\(\)\)", ";\nSELECT CAST(LAST_INSERT_ID() AS SIGNED)");
            inner.CommandText = sql;
            foreach (DbParameter parameter in inner.Parameters) parameter.Size = 0;
        }
    }
}
