/*
 * Holds one shared connection and a queue of scopes waiting to be provisioned.
 * CreaScopeDescription describes one table under a scope name and queues it, AvviaProvisoning
 * applies every queued scope and then empties the queue, and StopProvisioning removes one table's
 * provisioning at once without using the queue. Each method returns success as a bool and puts a
 * log line in err, whether or not it failed, instead of throwing. connBusinessLoc is never set up
 * or opened here, so the caller must prepare it before any call.
 */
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
        /// Scopes that have been described but not yet applied; only CreaScopeDescription fills it
        /// and only AvviaProvisoning empties it.
        /// </summary>
        private static Dictionary<string, SqlSyncScopeProvisioning> scopeProvisioning = new Dictionary<string, SqlSyncScopeProvisioning>();

        public static bool CreaScopeDescription(ref string TableNameA, ref string TableNameB, string scopename, string prefisso, string schema, ref string err)
        {
            try
            {
                var scopeDesc = new DbSyncScopeDescription(scopename);
                var tableDesc = SqlSyncDescriptionBuilder.GetDescriptionForTable(TableNameA, connBusinessLoc);
                // The table keeps TableNameA as its local name, and TableNameB becomes its name
                // inside the scope.
                tableDesc.GlobalName = TableNameB;
                scopeDesc.Tables.Add(tableDesc);
                var serverProvision = new SqlSyncScopeProvisioning(connBusinessLoc, scopeDesc);
                serverProvision.ObjectPrefix = prefisso;
                serverProvision.ObjectSchema = schema;
                // Keyed by scope name, so describing the same scope twice before AvviaProvisoning
                // replaces the earlier entry rather than queueing a second one.
                scopeProvisioning[scopename] = serverProvision;
                // On success err carries a log message, not an error.
                err = "Scope " + scopename + " descritto: " + TableNameA + " -> " + TableNameB;
                return true;
            }
            catch (Exception ex)
            {
                // Records the exception in the Visual Basic Err object and then clears it; this
                // has no effect on the returned result.
                ProjectData.SetProjectError(ex);
                err = "Errore descrizione scope " + scopename + " (" + TableNameA + "): " + ex.Message;
                ProjectData.ClearProjectError();
                return false;
            }
        }

        public static bool AvviaProvisoning(ref string err)
        {
            // Declared outside the try so that the catch can name the scope whose Apply failed.
            string scopename = "";
            try
            {
                foreach (var scope in scopeProvisioning)
                {
                    scopename = scope.Key;
                    scope.Value.Apply();
                }

                // With an empty queue the loop does nothing, and this still reports success with
                // an empty list of scopes.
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
                // Runs on success and on failure alike, so scopes queued after a failing one are
                // dropped rather than retried, while scopes applied before it stay applied.
                scopeProvisioning.Clear();
            }
        }

        public static bool StopProvisioning(string TableNameA, string TableNameB, string prefisso, string schema, ref string err)
        {
            try
            {
                var serverDeprovision = new SqlSyncScopeDeprovisioning(connBusinessLoc);
                serverDeprovision.ObjectPrefix = prefisso;
                serverDeprovision.ObjectSchema = schema;
                // Only TableNameA is deprovisioned; TableNameB appears only in the messages.
                serverDeprovision.DeprovisionTable(TableNameA);
                err = "Provisioning disattivato: " + TableNameA + " -> " + TableNameB;
                return true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                err = "Errore disattivazione " + TableNameA + " -> " + TableNameB + ": " + ex.Message;
                ProjectData.ClearProjectError();
                return false;
            }
        }
    }
}
