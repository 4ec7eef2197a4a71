// Stands in for a SQL Server transaction under LINQ to SQL: a MariaDB transaction that names the
// dialect connection it was begun on (LINQ to SQL checks that they match).
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace SqlServerOnMariaDb
{
    public sealed class DialectTransaction : DbTransaction
    {
        internal readonly MySqlTransaction Inner;
        private readonly DialectConnection connection;

        internal DialectTransaction(DialectConnection connection, MySqlTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection { get { return connection; } }
        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        public override void Commit() { Inner.Commit(); }
        public override void Rollback() { Inner.Rollback(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
