using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServer;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace MOD_PROVISIONING
{
    static class globals
    {
        public static SqlConnection connBusinessLoc = new SqlConnection();
        /// <summary>
        /// Scopes described but not yet applied, keyed by scope name. A later description under the
        /// same name replaces the earlier one, and AvviaProvisoning empties this whatever the
        /// outcome.
        /// </summary>
        private static Dictionary<string, SqlSyncScopeProvisioning> scopeProvisioning = new Dictionary<string, SqlSyncScopeProvisioning>();

        /// <summary>
        /// Stages one table, read as ConnectionNameA and published under ConnectionNameB. Nothing
        /// is created until AvviaProvisoning runs. On failure it returns false, stages nothing and
        /// leaves the message in err.
        /// </summary>
        public static bool CreaScopeDescription(ref string ConnectionNameA, ref string ConnectionNameB, string scopename, string prefisso, string schema, ref string err)
        {
            try
            {
                var scopeDesc = new DbSyncScopeDescription(scopename);
                var tableDesc = SqlSyncDescriptionBuilder.GetDescriptionForTable(ConnectionNameA, connBusinessLoc);
                tableDesc.GlobalName = ConnectionNameB;
                scopeDesc.Tables.Add(tableDesc);
                var serverProvision = new SqlSyncScopeProvisioning(connBusinessLoc, scopeDesc);
                serverProvision.ObjectPrefix = prefisso;
                serverProvision.ObjectSchema = schema;
                scopeProvisioning[scopename] = serverProvision;
                err = "Scope " + scopename + " descritto: " + ConnectionNameA + " -> " + ConnectionNameB;
                return true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                err = "Errore descrizione scope " + scopename + " (" + ConnectionNameA + "): " + ex.Message;
                ProjectData.ClearProjectError();
                return false;
            }
        }

        /// <summary>
        /// Applies the staged scopes in turn and stops at the first failure, while scopes applied
        /// before it stay applied. With nothing staged it still returns true.
        /// </summary>
        public static bool AvviaProvisoning(ref string err)
        {
            // Declared outside the try so the catch can name the scope that failed.
            string scopename = "";
            try
            {
                foreach (var scope in scopeProvisioning)
                {
                    scopename = scope.Key;
                    scope.Value.Apply();
                }

                err = "Provisioning attivato: " + string.Join(", ", scopeProvisioning.Keys);
                return true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                err = "Errore provisioning scope " + scopename + ": " + ex.Message;
                ProjectData.ClearProjectError();
                return false;
            }
            finally
            {
                scopeProvisioning.Clear();
            }
        }

        public static bool StopProvisioning(string ConnectionNameA, string ConnectionNameB, string prefisso, string schema, ref string err)
        {
            try
            {
                var serverDeprovision = new SqlSyncScopeDeprovisioning(connBusinessLoc);
                serverDeprovision.ObjectPrefix = prefisso;
                serverDeprovision.ObjectSchema = schema;
                serverDeprovision.DeprovisionTable(ConnectionNameA);
                err = "Provisioning disattivato: " + ConnectionNameA + " -> " + ConnectionNameB;
                return true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                err = "Errore disattivazione " + ConnectionNameA + " -> " + ConnectionNameB + ": " + ex.Message;
                ProjectData.ClearProjectError();
                return false;
            }
        }
    }
}
