/*
 * StandIn starts sqlserver_standin.py under python3 with a seed file, a free loopback port and a
 * private backup folder, and exposes the address it reports. MainWindow shows frmMain, finds
 * controls by name and clicks buttons. A 20 ms timer meanwhile captures the text of every message
 * box and closes it. Tests create a StandIn, then a MainWindow, call Connect and drive the
 * buttons. Both are disposed by using blocks, which ends the process and deletes the backup
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// Mono's Windows Forms is not safe with forms on several threads: one test at a time
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarvoVik.Tests
{
    /// <summary>The SQL Server stand-in (stubs/sqlserver) on a free loopback port, with a seed of tests/GarvoVik.Tests/seeds</summary>
    sealed class StandIn : IDisposable
    {
        public const string Login = "sa";
        public const string Password = "Passw0rd";
        public const string Collation = "Latin1_General_CI_AI";
        /// <summary>
        /// A fresh folder under the temp path for each instance, so no two tests share backups.
        /// </summary>
        public readonly string BackupDir = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        public readonly string Server;
        private readonly Process process;

        public StandIn(string seed)
        {
            Directory.CreateDirectory(BackupDir);
            // --port 0 lets the script take any free port, and the first line it prints says
            // which.
            string args = string.Format("\"{0}\" --port 0 --login {1} --password {2} --collation {3} --seed \"{4}\" --backup-dir \"{5}\"",
                RepoPath("stubs/sqlserver/sqlserver_standin.py"), Login, Password, Collation,
                RepoPath("tests/GarvoVik.Tests/seeds/" + seed), BackupDir);
            process = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true });
            string line = process.StandardOutput.ReadLine() ?? "";   // listening on 127.0.0.1:<port>
            Server = "127.0.0.1," + line.Substring(line.LastIndexOf(':') + 1);
        }

        public SqlConnection Open(string database)
        {
            // Built with the program's own ConnStrManual and returned open; the caller disposes
            // it.
            var conn = new SqlConnection(MainMod.ConnStrManual(Server, database, Login, Password));
            conn.Open();
            return conn;
        }

        /// <summary>sp_help's result sets for a table, and the one whose first column is named so</summary>
        public static DataSet SpHelp(SqlConnection conn, string table)
        {
            var cmd = new SqlCommand("sp_help @tn", conn);
            cmd.Parameters.Add("@tn", SqlDbType.NVarChar).Value = table;
            var ds = new DataSet();
            // Fill adds one DataTable per result set, and Set then picks one by its first column
            // name.
            new SqlDataAdapter(cmd).Fill(ds);
            return ds;
        }

        public static DataRow[] Set(DataSet ds, string firstColumn)
        {
            // Single throws unless exactly one result set starts with that column.
            return ds.Tables.Cast<DataTable>().Single(t => t.Columns[0].ColumnName == firstColumn).Rows.Cast<DataRow>().ToArray();
        }

        public static string RepoPath(string relative)
        {
            // Walks up from the test binaries until a folder contains stubs, and treats that
            // folder as the root for relative paths.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, relative);
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
            Directory.Delete(BackupDir, true);
        }
    }

    /// <summary>frmMain shown as the program shows it; message boxes are read and closed as they open</summary>
    sealed class MainWindow : IDisposable
    {
        public readonly frmMain Form = new frmMain();
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread only while messages are pumped. That
        /// includes the modal loop of an open message box, so boxes get closed while the code under
        /// test waits on them.
        /// </summary>
        private readonly Timer closer = new Timer { Interval = 20 };

        public MainWindow()
        {
            closer.Tick += (s, e) =>
            {
                // ToList copies the matches first, because closing a box changes OpenForms. The
                // box's text is read from its private msgbox_text field by reflection.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            closer.Start();
            Form.Show();
            Application.DoEvents();
        }

        public T Find<T>(string name) where T : Control
        {
            // Searches nested controls too; Single throws unless exactly one control has that
            // name.
            return (T)Form.Controls.Find(name, true).Single();
        }

        public void Click(string button)
        {
            Find<Button>(button).PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// Looked up again on every use.
        /// </summary>
        public eListView List { get { return Find<eListView>("lvwDatabases"); } }

        public void Connect(StandIn server, string password = StandIn.Password)
        {
            Find<TextBox>("txtServer").Text = server.Server;
            Find<TextBox>("txtLogin").Text = StandIn.Login;
            Find<TextBox>("txtPassword").Text = password;
            Click("butConnect");
        }

        public int Row(string database)
        {
            // Compares the shown Name text of each row and returns -1 when no row matches.
            for (int i = 0; i < List.Items.Count; i++)
                if (List.getColumnValue(i, "Name", true).ToString() == database) return i;
            return -1;
        }

        public void Dispose()
        {
            // Stops the timer first, then closes the form unless a test such as the Sair test has
            // already disposed it.
            closer.Stop();
            closer.Dispose();
            if (!Form.IsDisposed) Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
