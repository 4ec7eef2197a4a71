// Stands in for a SQL Server connection under LINQ to SQL: a MariaDB connection (MySqlConnector)
// whose commands rewrite the SQL Server dialect LINQ to SQL sends.
using System.Data;
using System.Data.Common;
using System.Reflection;
using MySqlConnector;

namespace SqlServerOnMariaDb
{
    public sealed class DialectConnection : DbConnection
    {
        internal readonly MySqlConnection Inner = new MySqlConnection();

        public override string ConnectionString
        {
            get { return Inner.ConnectionString; }
            set { Inner.ConnectionString = new MySqlConnectionStringBuilder(value) { AutoEnlist = false }.ConnectionString; }
        }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }

        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }

        /// <summary>
        /// Not enlisted (nor auto-enlisted on Open, see ConnectionString): nothing in the back end
        /// opens a TransactionScope, and the only ambient transaction a thread carries here is the
        /// one Mono's net.tcp channel factory opens on the thread that opens it and, on Close, only
        /// completes (never disposes); enlisting in it would hold row locks and never commit, and
        /// once completed Transaction.Current throws on that thread. So a new connection (made on
        /// the thread LINQ to SQL then runs on) drops it.
        /// </summary>
        public DialectConnection()
        {
            typeof(System.Transactions.Transaction).GetProperty("CurrentInternal", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public override void EnlistTransaction(System.Transactions.Transaction transaction) { }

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
