/*
 * A Windows form takes a SQL Server connection string and starts or stops provisioning for a list
 * of table pairs read from Data.xml in the application's startup folder. Each button handler
 * copies the text box into the shared connection globals.connBusinessLoc, test-opens it, logs the
 * server version and closes it, and it stops there if the test fails. The add button then runs
 * Disattivazione followed by Attivazione, while the subtract button runs only Disattivazione. Both
 * routines act on rows of the "Tabelle" table flagged "S", pass each row to globals, and write
 * newest-first lines to LBXLog.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace MOD_PROVISIONING
{
    [DesignerGenerated()]
    public class MOD_PROVISIONING : Form
    {
        /// <summary>
        /// Holds designer-created components; Dispose releases it only when it is non-null.
        /// </summary>
        private IContainer components;
        /// <summary>
        /// Backing fields for the two buttons; the BTNADD and BTNSUB property setters attach their
        /// Click handlers, so controls must be assigned through the properties.
        /// </summary>
        private Button _BTNADD;
        private Button _BTNSUB;

        [DebuggerNonUserCode()]
        public MOD_PROVISIONING()
        {
            // Assigning BTNADD and BTNSUB inside InitializeComponent goes through their setters,
            // which is what wires the click handlers.
            InitializeComponent();
        }

        // Form overrides dispose to clean up the component list.
        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components is object)
                {
                    components.Dispose();
                }
            }
            finally
            {
                // Runs in finally so the base form is disposed even if releasing components
                // throws.
                base.Dispose(disposing);
            }
        }

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.

        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(MOD_PROVISIONING));
            SplitContainer1 = new SplitContainer();
            BTNADD = new Button();
            TBXConnectionA = new TextBox();
            Label2 = new Label();
            LBXLog = new ListBox();
            BTNSUB = new Button();
            SplitContainer1.Panel1.SuspendLayout();
            SplitContainer1.Panel2.SuspendLayout();
            SplitContainer1.SuspendLayout();
            SuspendLayout();
            // 
            // SplitContainer1
            // 
            SplitContainer1.Dock = DockStyle.Fill;
            SplitContainer1.Location = new Point(0, 0);
            SplitContainer1.Name = "SplitContainer1";
            SplitContainer1.Orientation = Orientation.Horizontal;
            // 
            // SplitContainer1.Panel1
            // 
            SplitContainer1.Panel1.BackColor = Color.PaleTurquoise;
            SplitContainer1.Panel1.Controls.Add(BTNSUB);
            SplitContainer1.Panel1.Controls.Add(BTNADD);
            SplitContainer1.Panel1.Controls.Add(TBXConnectionA);
            SplitContainer1.Panel1.Controls.Add(Label2);
            // 
            // SplitContainer1.Panel2
            // 
            SplitContainer1.Panel2.Controls.Add(LBXLog);
            SplitContainer1.Size = new Size(771, 384);
            SplitContainer1.SplitterDistance = 117;
            SplitContainer1.TabIndex = 0;
            // 
            // BTNADD
            // 
            BTNADD.BackColor = Color.MediumSpringGreen;
            BTNADD.BackgroundImageLayout = ImageLayout.Center;
            BTNADD.Font = new Font("Microsoft Sans Serif", 14.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            BTNADD.ImageAlign = ContentAlignment.TopCenter;
            BTNADD.Location = new Point(15, 51);
            BTNADD.Margin = new Padding(3, 4, 3, 4);
            BTNADD.Name = "BTNADD";
            BTNADD.Size = new Size(355, 57);
            BTNADD.TabIndex = 7;
            BTNADD.Text = "ATTIVA NUOVI PROVISIONING";
            BTNADD.UseVisualStyleBackColor = false;
            // 
            // TBXConnectionA
            // 
            TBXConnectionA.AcceptsReturn = true;
            TBXConnectionA.Location = new Point(141, 9);
            TBXConnectionA.Multiline = true;
            TBXConnectionA.Name = "TBXConnectionA";
            TBXConnectionA.Size = new Size(621, 37);
            TBXConnectionA.TabIndex = 3;
            TBXConnectionA.Text = "Data Source=sqlserver.example\\SQLEXPRESS;Initial Catalog=PROVADUB;Persist Security Info=True;User ID=sa;Password=<PASSWORD>;MultipleActiveResultSets=true;";
            // 
            // Label2
            // 
            Label2.AutoSize = true;
            Label2.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            Label2.Location = new Point(12, 9);
            Label2.Name = "Label2";
            Label2.Size = new Size(127, 13);
            Label2.TabIndex = 4;
            Label2.Text = "Stringa Connessione ";
            Label2.TextAlign = ContentAlignment.MiddleRight;
            // 
            // LBXLog
            // 
            LBXLog.Dock = DockStyle.Fill;
            LBXLog.FormattingEnabled = true;
            LBXLog.Location = new Point(0, 0);
            LBXLog.Name = "LBXLog";
            LBXLog.Size = new Size(771, 251);
            LBXLog.TabIndex = 0;
            // 
            // BTNSUB
            // 
            BTNSUB.BackColor = Color.Orange;
            BTNSUB.BackgroundImageLayout = ImageLayout.Center;
            BTNSUB.Font = new Font("Microsoft Sans Serif", 14.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            BTNSUB.ImageAlign = ContentAlignment.TopCenter;
            BTNSUB.Location = new Point(405, 53);
            BTNSUB.Margin = new Padding(3, 4, 3, 4);
            BTNSUB.Name = "BTNSUB";
            BTNSUB.Size = new Size(357, 57);
            BTNSUB.TabIndex = 8;
            BTNSUB.Text = "DISATTIVA NUOVI PROVISIONING";
            BTNSUB.UseVisualStyleBackColor = false;
            // 
            // MOD_PROVISIONING
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(771, 384);
            Controls.Add(SplitContainer1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "MOD_PROVISIONING";
            Text = "MOD_PROVISIONING";
            SplitContainer1.Panel1.ResumeLayout(false);
            SplitContainer1.Panel1.PerformLayout();
            SplitContainer1.Panel2.ResumeLayout(false);
            SplitContainer1.ResumeLayout(false);
            ResumeLayout(false);
        }

        internal virtual SplitContainer SplitContainer1 { get; set; }

        internal virtual ListBox LBXLog { get; set; }

        /// <summary>
        /// The setter detaches BTNADD_Click from any previous button before storing and subscribing
        /// the new one, so replacing the button never leaves a handler on the discarded control or
        /// subscribes twice; Synchronized locks on the form instance during the swap.
        /// </summary>
        internal virtual Button BTNADD
        {
            get
            {
                return _BTNADD;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_BTNADD != null)
                {
                    _BTNADD.Click -= BTNADD_Click;
                }

                _BTNADD = value;
                if (_BTNADD != null)
                {
                    _BTNADD.Click += BTNADD_Click;
                }
            }
        }

        internal virtual TextBox TBXConnectionA { get; set; }

        internal virtual Label Label2 { get; set; }

        /// <summary>
        /// Same detach-then-attach pattern as BTNADD, wiring BTNSUB_Click.
        /// </summary>
        internal virtual Button BTNSUB
        {
            get
            {
                return _BTNSUB;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_BTNSUB != null)
                {
                    _BTNSUB.Click -= BTNSUB_Click;
                }

                _BTNSUB = value;
                if (_BTNSUB != null)
                {
                    _BTNSUB.Click += BTNSUB_Click;
                }
            }
        }

        /// <summary>
        /// Disables the form for the whole run and re-enables it on every exit path: failed
        /// connection test, normal completion, or any other exception caught below.
        /// </summary>
        private void BTNADD_Click(object sender, EventArgs e)
        {
            try
            {
                Enabled = false;
                // Reread on each click so edits to the text box take effect without restarting.
                globals.connBusinessLoc.ConnectionString = TBXConnectionA.Text;
                try
                {
                    // Test-only open: it is closed again immediately, and Attivazione and
                    // Disattivazione reopen it themselves when they find it Closed.
                    globals.connBusinessLoc.Open();
                    LBXLog.Items.Insert(0, Conversions.ToString(DateAndTime.Now) + " - Connessione Business LOC test: OK!");
                    LBXLog.Items.Insert(0, Conversions.ToString(DateAndTime.Now) + " - Versione server SQL Business:" + globals.connBusinessLoc.ServerVersion);
                    globals.connBusinessLoc.Close();
                }
                catch (SqlException ex)
                {
                    ProjectData.SetProjectError(ex);
                    LBXLog.Items.Insert(0, Conversions.ToString(DateAndTime.Now) + " - " + ex.Message);
                    ProjectData.ClearProjectError();
                    Enabled = true;
                    // Leaves before any provisioning work when the server cannot be reached;
                    // Enabled is restored first because the outer handler is skipped.
                    return;
                }

                // Deactivation runs first so existing provisioning for the flagged rows is torn
                // down before it is created again.
                Disattivazione();
                Attivazione();
                Enabled = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                LBXLog.Items.Insert(0, "MESSAGGIO DI ERRORE: " + ex.Message + " " + Conversions.ToString(DateAndTime.Now));
                Enabled = true;
                ProjectData.ClearProjectError();
            }
        }

        private void BTNSUB_Click(object sender, EventArgs e)
        {
            try
            {
                Enabled = false;
                globals.connBusinessLoc.ConnectionString = TBXConnectionA.Text;
                try
                {
                    globals.connBusinessLoc.Open();
                    LBXLog.Items.Insert(0, Conversions.ToString(DateAndTime.Now) + " - Connessione Business LOC test: OK!");
                    LBXLog.Items.Insert(0, Conversions.ToString(DateAndTime.Now) + " - Versione server SQL Business:" + globals.connBusinessLoc.ServerVersion);
                    globals.connBusinessLoc.Close();
                }
                catch (SqlException ex)
                {
                    ProjectData.SetProjectError(ex);
                    LBXLog.Items.Insert(0, Conversions.ToString(DateAndTime.Now) + " - " + ex.Message);
                    ProjectData.ClearProjectError();
                    Enabled = true;
                    return;
                }

                // Only the teardown step runs for this button.
                Disattivazione();
                Enabled = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                LBXLog.Items.Insert(0, "MESSAGGIO DI ERRORE: " + ex.Message + " " + Conversions.ToString(DateAndTime.Now));
                Enabled = true;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Reads Data.xml afresh on each call, builds a scope for every row flagged "S", and only
        /// when all of them succeed calls AvviaProvisoning.
        /// </summary>
        private void Attivazione()
        {
            DataSet dstbl = new DataSet();
            bool isOK = true;
            int i, TOTLOG;
            string err = "";
            Enabled = false;
            try
            {
                LBXLog.Items.Insert(0, "Attivazione------------------------INIZIO");
                LBXLog.Items.Insert(0, "");
                // Opens only from Closed; a connection already Open is reused as is.
                if (globals.connBusinessLoc.State == ConnectionState.Closed)
                {
                    globals.connBusinessLoc.Open();
                }

                // scope dei clienti
                dstbl.ReadXml(Application.StartupPath + @"\Data.xml");
                // Select() with no filter returns every row. Columns 0 and 1 hold the two table
                // names, column 2 the flag, and columns 3, 5 and 6 are passed on as further
                // arguments.
                var peersrows_unfiltered = dstbl.Tables["Tabelle"].Select();
                // UBound returns the last index, so three rows give loopTo = 2 and i runs 0 to 2;
                // an empty table gives -1 and the loop body never runs.
                int loopTo = Information.UBound(peersrows_unfiltered, 1);
                for (i = 0; i <= loopTo; i++)
                {
                    // Binary comparison, so only an upper-case "S" selects the row; "s" or " S"
                    // are skipped.
                    if (Operators.CompareString(peersrows_unfiltered[i][2].ToString(), "S", false) == 0)
                    {
                        // setting scope 
                        string TableNameA = peersrows_unfiltered[i][0].ToString();
                        string TableNameB = peersrows_unfiltered[i][1].ToString();
                        // The table names are passed by reference, and err receives the message
                        // that is logged whether the call succeeds or fails.
                        if (globals.CreaScopeDescription(ref TableNameA, ref TableNameB, peersrows_unfiltered[i][3].ToString(), peersrows_unfiltered[i][5].ToString(), peersrows_unfiltered[i][6].ToString(), ref err))
                        {
                            LBXLog.Items.Insert(0, err + " " + Conversions.ToString(DateAndTime.Now));
                        }
                        else
                        {
                            LBXLog.Items.Insert(0, err + " " + Conversions.ToString(DateAndTime.Now));
                            isOK = false;
                            // The first failing row stops the loop, and isOK = false keeps
                            // AvviaProvisoning from running on a partial set of scopes.
                            break;
                        }
                    }
                }

                if (isOK)
                {
                    // Both outcomes just log the returned message; the result changes nothing else
                    // here.
                    if (globals.AvviaProvisoning(ref err))
                    {
                        LBXLog.Items.Insert(0, err + " " + Conversions.ToString(DateAndTime.Now));
                    }
                    else
                    {
                        LBXLog.Items.Insert(0, err + " " + Conversions.ToString(DateAndTime.Now));
                    }
                }

                // Inserts the DateTime object itself; the ListBox shows its ToString text.
                LBXLog.Items.Insert(0, DateAndTime.Now);
                LBXLog.Items.Insert(0, "Attivazione--------------------------FINE");
                LBXLog.Items.Insert(0, "");
                // Entries are inserted at index 0, so the oldest sit at the end. With 1003
                // entries, TOTLOG / 2 = 501.5, Math.Round rounds half to even giving 502, the loop
                // removes 503 trailing items, and 500 remain.
                if (LBXLog.Items.Count > 1000)
                {
                    TOTLOG = LBXLog.Items.Count;
                    int loopTo1 = (int)Math.Round(TOTLOG / (double)2);
                    for (i = 0; i <= loopTo1; i++)
                    {
                        LBXLog.Items.RemoveAt(LBXLog.Items.Count - 1);
                    }
                }

                // The finally block still runs after this return, closing the connection and
                // re-enabling the form.
                return;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                LBXLog.Items.Insert(0, "MESSAGGIO DI ERRORE: " + ex.Message + " " + Conversions.ToString(DateAndTime.Now));
                ProjectData.ClearProjectError();
            }
            finally
            {
                // Closes only an Open connection, so an exception thrown while opening does not
                // cause a second error here.
                if (globals.connBusinessLoc.State == ConnectionState.Open)
                {
                    globals.connBusinessLoc.Close();
                }

                // Re-enables the form even when called from a click handler; the handler sets
                // Enabled again afterwards, and Attivazione disables it again when it follows.
                Enabled = true;
            }
        }

        /// <summary>
        /// Mirrors Attivazione but calls StopProvisioning for each row flagged "S", passing columns
        /// 0, 1, 5 and 6, and has no final step after the loop.
        /// </summary>
        private void Disattivazione()
        {
            DataSet dstbl = new DataSet();
            int i, TOTLOG;
            string err = "";
            Enabled = false;
            try
            {
                LBXLog.Items.Insert(0, "Disattivazione--------------------INIZIO");
                LBXLog.Items.Insert(0, "");
                if (globals.connBusinessLoc.State == ConnectionState.Closed)
                {
                    globals.connBusinessLoc.Open();
                }

                // scope dei clienti
                dstbl.ReadXml(Application.StartupPath + @"\Data.xml");
                var peersrows_unfiltered = dstbl.Tables["Tabelle"].Select();
                int loopTo = Information.UBound(peersrows_unfiltered, 1);
                for (i = 0; i <= loopTo; i++)
                {
                    if (Operators.CompareString(peersrows_unfiltered[i][2].ToString(), "S", false) == 0)
                    {
                        if (globals.StopProvisioning(peersrows_unfiltered[i][0].ToString(), peersrows_unfiltered[i][1].ToString(), peersrows_unfiltered[i][5].ToString(), peersrows_unfiltered[i][6].ToString(), ref err))
                        {
                            LBXLog.Items.Insert(0, err + " " + Conversions.ToString(DateAndTime.Now));
                        }
                        else
                        {
                            LBXLog.Items.Insert(0, err + " " + Conversions.ToString(DateAndTime.Now));
                            // A failing row stops the remaining rows, but the end banner and log
                            // trimming still run.
                            break;
                        }
                    }
                }

                LBXLog.Items.Insert(0, DateAndTime.Now);
                LBXLog.Items.Insert(0, "Disattivazione----------------------FINE");
                LBXLog.Items.Insert(0, "");
                // Same trimming as in Attivazione: above 1000 entries, roughly the older half is
                // dropped from the end of the list.
                if (LBXLog.Items.Count > 1000)
                {
                    TOTLOG = LBXLog.Items.Count;
                    int loopTo1 = (int)Math.Round(TOTLOG / (double)2);
                    for (i = 0; i <= loopTo1; i++)
                    {
                        LBXLog.Items.RemoveAt(LBXLog.Items.Count - 1);
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                LBXLog.Items.Insert(0, "MESSAGGIO DI ERRORE: " + ex.Message + " " + Conversions.ToString(DateAndTime.Now));
                ProjectData.ClearProjectError();
            }
            finally
            {
                if (globals.connBusinessLoc.State == ConnectionState.Open)
                {
                    globals.connBusinessLoc.Close();
                }

                Enabled = true;
            }
        }
    }
}
