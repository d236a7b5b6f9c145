// Stand-in for Microsoft Sync Framework 2.1 (Microsoft.Synchronization.Data): only what MOD_PROVISIONING calls.
using System.Collections.Generic;

namespace Microsoft.Synchronization.Data
{
    public class DbSyncScopeDescription
    {
        public DbSyncScopeDescription(string scopeName)
        {
            ScopeName = scopeName;
        }

        public string ScopeName { get; set; }

        public List<DbSyncTableDescription> Tables { get; } = new List<DbSyncTableDescription>();
    }

    public class DbSyncTableDescription
    {
        public string LocalName { get; set; }

        public string GlobalName { get; set; }

        /// <summary>
        /// Holds only names here, whereas the Sync Framework keeps full column descriptions.
        /// </summary>
        public List<string> Columns { get; } = new List<string>();
    }
}
