// Stands in for SQL Server's ADO.NET provider under LINQ to SQL: registered in App.config under
// <system.data><DbProviderFactories>, it hands out connections to MariaDB (through MySqlConnector).
using System.Data.Common;

namespace SqlServerOnMariaDb
{
    public sealed class DialectFactory : DbProviderFactory
    {
        public static readonly DialectFactory Instance = new DialectFactory();

        public override DbConnection CreateConnection()
        {
            return new DialectConnection();
        }
    }
}
