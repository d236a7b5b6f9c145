// Stand-in for Microsoft Sync Framework 2.1's SQL Server provider (Microsoft.Synchronization.Data.SqlServer):
// only what MOD_PROVISIONING calls. Provisioning keeps a tracking table per table and a row per table in scope_info.
using System.Data.SqlClient;
using System.Linq;

namespace Microsoft.Synchronization.Data.SqlServer
{
    public static class SqlSyncDescriptionBuilder
    {
        public static DbSyncTableDescription GetDescriptionForTable(string tableName, SqlConnection connection)
        {
            var table = new DbSyncTableDescription { LocalName = tableName, GlobalName = tableName };
            // Reads only the column names, unlike the Sync Framework, which also takes each
            // column's type and the table's keys.
            using (var command = new SqlCommand("SELECT * FROM [" + tableName + "] WHERE 1 = 0", connection))
            using (var reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i));
                }
            }

            return table;
        }
    }

    public class SqlSyncScopeProvisioning
    {
        private readonly SqlConnection connection;
        private readonly DbSyncScopeDescription scope;

        public SqlSyncScopeProvisioning(SqlConnection connection, DbSyncScopeDescription scopeDescription)
        {
            this.connection = connection;
            scope = scopeDescription;
        }

        public string ObjectPrefix { get; set; }

        public string ObjectSchema { get; set; }

        public void Apply()
        {
            ScopeInfo.Create(connection);
            foreach (var table in scope.Tables)
            {
                string columns = string.Join(", ", table.Columns.Select(c => "[" + c + "]"));
                // Here the tracking table is a plain copy of the table's rows, and no triggers or
                // procedures are created, unlike the Sync Framework's Apply.
                ScopeInfo.Execute(connection, "CREATE TABLE " + ScopeInfo.TrackingTable(ObjectSchema, ObjectPrefix, table.LocalName) + " AS SELECT " + columns + " FROM [" + table.LocalName + "]");
                ScopeInfo.Execute(connection, "INSERT INTO scope_info (scope_name, table_name, global_name) VALUES (@scope, @table, @global)",
                    new SqlParameter("@scope", scope.ScopeName), new SqlParameter("@table", table.LocalName), new SqlParameter("@global", table.GlobalName));
            }
        }
    }

    public class SqlSyncScopeDeprovisioning
    {
        private readonly SqlConnection connection;

        public SqlSyncScopeDeprovisioning(SqlConnection connection)
        {
            this.connection = connection;
        }

        public string ObjectPrefix { get; set; }

        public string ObjectSchema { get; set; }

        public void DeprovisionTable(string tableName)
        {
            ScopeInfo.Create(connection);
            // Drops only the tracking table and the matching scope_info rows, whereas the Sync
            // Framework also removes the triggers and procedures it created.
            ScopeInfo.Execute(connection, "DROP TABLE IF EXISTS " + ScopeInfo.TrackingTable(ObjectSchema, ObjectPrefix, tableName));
            ScopeInfo.Execute(connection, "DELETE FROM scope_info WHERE table_name = @table", new SqlParameter("@table", tableName));
        }
    }

    internal static class ScopeInfo
    {
        internal static void Create(SqlConnection connection)
        {
            Execute(connection, "CREATE TABLE IF NOT EXISTS scope_info (scope_name nvarchar(100), table_name nvarchar(100), global_name nvarchar(100))");
        }

        internal static string TrackingTable(string schema, string prefix, string tableName)
        {
            return (string.IsNullOrEmpty(schema) ? "" : "[" + schema + "].") + "[" + prefix + tableName + "_tracking]";
        }

        internal static void Execute(SqlConnection connection, string sql, params SqlParameter[] parameters)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                command.ExecuteNonQuery();
            }
        }
    }
}
