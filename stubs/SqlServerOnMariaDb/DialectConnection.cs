// Stands in for a SQL Server connection under LINQ to SQL: a MariaDB connection (MySqlConnector)
// whose commands rewrite the SQL Server dialect LINQ to SQL sends.
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace SqlServerOnMariaDb
{
    public sealed class DialectConnection : DbConnection
    {
        internal readonly MySqlConnection Inner = new MySqlConnection();

        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }

        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        public override void EnlistTransaction(System.Transactions.Transaction transaction) { Inner.EnlistTransaction(transaction); }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new DialectTransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new DialectCommand(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
