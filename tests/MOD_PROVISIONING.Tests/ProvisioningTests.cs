/*
 * Drives the MOD_PROVISIONING form end to end against the TDS listener in stubs/SqlServer, which
 * runs on a free loopback port inside the test process. Each test creates a fresh SQLite database
 * with sample tables and presses form buttons through Click. It then reads scope_info and the
 * tracking tables straight from the SQLite file to check what provisioning left behind, together
 * with the log lines the form wrote.
 */
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MOD_PROVISIONING.Tests
{
    // Clicks the form's buttons against stubs/SqlServer, started in this process; globals is static, so one class, one test at a time.
    public class ProvisioningTests
    {
        /// <summary>
        /// Set once, when the class is first used, so every test shares a single listener and port.
        /// </summary>
        private static readonly int Port = StartServer();

        private static int StartServer()
        {
            // Copies Data.xml from the test output folder to Application.StartupPath, overwriting
            // any earlier copy.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data.xml"), Path.Combine(Application.StartupPath, "Data.xml"), true);
            // Port 0 lets the operating system pick a free port, which is read back from
            // LocalEndpoint once Start has bound it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() => SqlServer.Program.Serve(listener)) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static string NewDatabase(params string[] tables)
        {
            // A GUID name gives each test its own .db file in the working directory, the same file
            // the stub opens for Initial Catalog.
            string name = "T" + Guid.NewGuid().ToString("N");
            foreach (var table in tables)
            {
                // Each table gets the rows (1,'uno') and (2,'due'), which the tracking-table
                // assertions expect to see copied.
                Query(name, "CREATE TABLE " + table + " (ID int, NOME nvarchar(50)); INSERT INTO " + table + " VALUES (1, 'uno'), (2, 'due')");
            }

            return name;
        }

        private static string Query(string database, string sql)
        {
            using (var db = new SqliteConnection("Data Source=" + database + ".db"))
            using (var command = new SqliteCommand(sql, db))
            {
                db.Open();
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<string>();
                    while (reader.Read())
                    {
                        // Columns are joined with "|" and rows with ";", giving for example
                        // "1|uno;2|due"; a query with no rows gives "".
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                    }

                    return string.Join(";", rows);
                }
            }
        }

        private static string[] Click(string connectionString, params Func<MOD_PROVISIONING, Button>[] buttons)
        {
            using (var form = new MOD_PROVISIONING())
            {
                form.Show();
                form.TBXConnectionA.Text = connectionString;
                foreach (var button in buttons)
                {
                    button(form).PerformClick();
                }

                // Fails the test if the clicks left the form disabled.
                Assert.True(form.Enabled);
                return form.LBXLog.Items.Cast<object>().Select(o => o.ToString()).ToArray();
            }
        }

        private static string Local(string database)
        {
            // The stub ignores user and password, so any values work here.
            return "Data Source=127.0.0.1," + Port + ";Initial Catalog=" + database + ";User ID=sa;Password=x";
        }

        private static string Tracking(string database)
        {
            return Query(database, "SELECT name FROM sqlite_master WHERE name LIKE '%tracking' ORDER BY name");
        }

        [Fact]
        public void AttivaProvisionsTheSelectedTables()
        {
            string db = NewDatabase("CLIENTI", "ARTICOLI", "FORNITORI");
            var log = Click(Local(db), f => f.BTNADD);
            Assert.Contains(log, l => l.EndsWith(" - Connessione Business LOC test: OK!"));
            Assert.Contains(log, l => Regex.IsMatch(l, @" - Versione server SQL Business:\d+\.\d+\.\d+$"));
            // FORNITORI is created but appears neither in scope_info nor among the tracking
            // tables, so only the tables the form selects get provisioned.
            Assert.Equal("SCOPE_ARTICOLI|ARTICOLI|ARTICOLI;SCOPE_CLIENTI|CLIENTI|CLIENTI", Query(db, "SELECT * FROM scope_info ORDER BY scope_name"));
            Assert.Equal("LOC_ARTICOLI_tracking;LOC_CLIENTI_tracking", Tracking(db));
            Assert.Equal("1|uno;2|due", Query(db, "SELECT * FROM LOC_CLIENTI_tracking ORDER BY ID"));
        }

        [Fact]
        public void DisattivaRemovesTheProvisioning()
        {
            string db = NewDatabase("CLIENTI", "ARTICOLI");
            Click(Local(db), f => f.BTNADD, f => f.BTNSUB);
            Assert.Equal("", Query(db, "SELECT * FROM scope_info"));
            Assert.Equal("", Tracking(db));
        }

        [Fact]
        public void AttivaTwiceDeprovisionsFirst()
        {
            string db = NewDatabase("CLIENTI", "ARTICOLI");
            var log = Click(Local(db), f => f.BTNADD, f => f.BTNADD);
            Assert.DoesNotContain(log, l => l.StartsWith("Errore"));
            // Two rows rather than four: the second click must remove the first click's scope_info
            // rows before it provisions again.
            Assert.Equal("2", Query(db, "SELECT count(*) FROM scope_info"));
            Assert.Equal("LOC_ARTICOLI_tracking;LOC_CLIENTI_tracking", Tracking(db));
        }

        [Fact]
        public void RefusedConnectionIsLoggedAndNothingRuns()
        {
            // Binds a free port and releases it straight away, so connecting to it is refused;
            // Connect Timeout=2 keeps the failing attempt short.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var log = Click("Data Source=127.0.0.1," + port + ";Initial Catalog=X;User ID=sa;Password=x;Connect Timeout=2", f => f.BTNADD);
            // The connection failure is the only line logged; nothing after it runs.
            Assert.Single(log);
            Assert.DoesNotContain("Connessione Business LOC test: OK!", log[0]);
        }

        [Fact]
        public void MissingTableStopsBeforeProvisioning()
        {
            string db = NewDatabase("CLIENTI");
            var log = Click(Local(db), f => f.BTNADD);
            // The SQLite error text comes back through the stub's error token into the form's log.
            Assert.Contains(log, l => l.StartsWith("Errore descrizione scope SCOPE_ARTICOLI (ARTICOLI): ") && l.Contains("no such table: ARTICOLI"));
            Assert.DoesNotContain(log, l => l.StartsWith("Provisioning attivato"));
            // Nothing is applied, even for CLIENTI, because ARTICOLI failed to describe and
            // provisioning never starts.
            Assert.Equal("", Query(db, "SELECT * FROM scope_info"));
            Assert.Equal("", Tracking(db));
        }
    }
}
