/*
 * Runs the collation conversion through the main window against StandIn servers seeded from
 * convert.sql or duplicates.sql. A checked database row plus the execution password starts the
 * conversion. It backs up the database, moves column collations to the server's, rebuilds keys,
 * indexes and statistics, writes a log per database and a Result_ report, and shows a final panel.
 * The tests cover success, a failing table, keys that would collide under the new collation, and a
 * missing password or server collation.
 */
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GarvoVik.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards. So Dispose runs before
    /// and after every test, clearing the log files of the four prefixes used here.
    /// </summary>
    public class ConvertTests : System.IDisposable
    {
        public ConvertTests()
        {
            Dispose();
        }

        public void Dispose()
        {
            foreach (string prefix in new[] { "Loja_", "Dup_", "Armazem_", "Result_" }) Logs(prefix, true);
        }

        /// <summary>
        /// The execution password the conversion demands; with any other text the Converter button
        /// does nothing.
        /// </summary>
        private const string ExecPassword = "<EXEC_PASSWORD>";

        // Where butConverter_Click writes: "<exe folder>\log\<name>" (under Mono, files of that name beside the exe folder)
        private static string[] Logs(string prefix, bool clear = false)
        {
            // Matching on the start of the full path means a prefix such as Loja_ catches every
            // log file of that database. With clear set, the files are deleted but their paths are
            // still returned.
            string start = Path.GetDirectoryName(Application.ExecutablePath) + "\\log\\" + prefix;
            // A missing log folder yields an empty array instead of an exception.
            string[] found = Directory.Exists(Path.GetDirectoryName(start)) ? Directory.GetFiles(Path.GetDirectoryName(start)).Where(f => f.StartsWith(start)).ToArray() : new string[0];
            if (clear) foreach (string f in found) File.Delete(f);
            return found;
        }

        /// <summary>
        /// Checks the database's row, types the execution password and clicks Converter. Message
        /// boxes opened meanwhile end up in w.Messages.
        /// </summary>
        private static void Convert(MainWindow w, string database, string execPassword = ExecPassword)
        {
            w.List.Items[w.Row(database)].Checked = true;
            w.Find<TextBox>("txtPassExec").Text = execPassword;
            w.Click("butConverter");
        }

        [Fact]
        public void Converter_ConvertsTheCheckedDatabaseWithItsKeysIndexesAndStatistics_ContinuarClosesTheReport()
        {
            using (var server = new StandIn("convert.sql"))
            using (var w = new MainWindow())
            {
                w.Connect(server);
                Convert(w, "Loja");

                // A clean run produces just the closing FIM! box, and the list row then shows the
                // server collation.
                Assert.Single(w.Messages);
                Assert.StartsWith("FIM!", w.Messages[0]);
                Assert.Equal(StandIn.Collation, w.List.getColumnValue(w.Row("Loja"), "Collation", true));

                DataSet help;
                using (SqlConnection conn = server.Open("Loja")) help = StandIn.SpHelp(conn, "Clientes");
                // Every Clientes column that has a collation, five here, now carries the server's.
                Assert.Equal(Enumerable.Repeat(StandIn.Collation, 5),
                    StandIn.Set(help, "Column_name").Where(r => r["Collation"] != System.DBNull.Value).Select(r => (string)r["Collation"]));
                // A (-) after a key column marks it descending in sp_help's listing. The composite
                // primary key, the unique constraint and both indexes keep their columns and order
                // after the rebuild.
                Assert.Equal(new[] { "IX_Clientes_Cidade:Cidade(-)", "IX_Clientes_Email:Email", "PK_Clientes:Codigo, Id(-)", "UQ_Clientes_Nome:Nome" },
                    StandIn.Set(help, "index_name").Select(r => r["index_name"] + ":" + r["index_keys"]).OrderBy(s => s));
                Assert.Equal(new[] { "PRIMARY KEY (clustered)", "UNIQUE (non-clustered)" },
                    StandIn.Set(help, "constraint_type").Select(r => (string)r["constraint_type"]).OrderBy(s => s));
                using (SqlConnection conn = server.Open("Loja"))
                using (var cmd = new SqlCommand("sp_helpstats 'Clientes'", conn))
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    // The statistics object over Cidade and Nome is recreated as well.
                    Assert.True(r.Read());
                    Assert.Equal("ST_Clientes_Cidade_Nome", r["statistics_name"]);
                    Assert.Equal("Cidade, Nome", r["statistics_keys"]);
                }

                // Exactly one backup named BackLoja_*.bak lands in this server's private backup
                // folder.
                Assert.Single(Directory.GetFiles(server.BackupDir, "BackLoja_*.bak"));
                // The Loja_ log records each ALTER COLUMN statement. Here Nome stays nvarchar(60)
                // NOT NULL under the new collation.
                Assert.Contains("ALTER TABLE [Clientes] ALTER COLUMN [Nome] nvarchar(60) COLLATE Latin1_General_CI_AI  NOT NULL", File.ReadAllText(Logs("Loja_").Single()));
                Assert.Single(Logs("Result_"));
                var panel = w.Find<Panel>("panFinal");
                Assert.True(panel.Visible);
                string report = w.Find<RichTextBox>("richTextBox1").Text;
                // Doubled newlines are collapsed so the success heading and the database name can
                // be matched as consecutive lines. The report also carries a failure-detection
                // section and a DBCC CheckDB line for the database.
                Assert.Contains("convertidas com sucesso:\nLoja", report.Replace("\n\n", "\n"));
                Assert.Contains("detetadas falhas", report);
                Assert.Contains("DBCC CheckDB([Loja])", report);

                // Continuar hides the report panel.
                w.Click("butContinuar");
                Assert.False(panel.Visible);
            }
        }

        [Fact]
        public void Converter_StopsOnKeysThatCollideUnderTheServerCollation()
        {
            using (var server = new StandIn("duplicates.sql"))
            using (var w = new MainWindow())
            {
                w.Connect(server);
                Convert(w, "Dup");

                Assert.Single(w.Messages);
                // One possible collision stops the whole run. The log names each table and key
                // with the duplicate value, and no backup is made.
                Assert.StartsWith("Não é possível continuar a operação. Foram encontradas potenciais chaves duplicadas", w.Messages[0]);
                string log = File.ReadAllText(Logs("Dup_").Single());
                Assert.Contains("Chaves duplicadas Artigos.UQ_Artigos_Codigo", log);
                Assert.Contains("The duplicate key value is (abc-1)", log);
                Assert.Contains("Chaves duplicadas Cidades.IX_Cidades_Nome", log);
                Assert.Contains("Chaves duplicadas Paises.PK_Paises", log);
                Assert.DoesNotContain("Falha na verificação", log);
                Assert.Empty(Directory.GetFiles(server.BackupDir));
                // Reconnecting reloads the list, which still shows the old collation because
                // nothing was converted.
                w.Click("butConnect");
                Assert.Equal("Latin1_General_CS_AS", w.List.getColumnValue(w.Row("Dup"), "Collation", true));
            }
        }

        [Fact]
        public void Converter_ATableThatFailsPutsTheDatabaseAmongTheFailures()
        {
            using (var server = new StandIn("convert.sql"))
            using (var w = new MainWindow())
            {
                w.Connect(server);
                Convert(w, "Armazem");

                // The failing table raises its own box before FIM!. The report then lists Armazem
                // under Falhas reportadas rather than straight after the success heading.
                Assert.Equal(2, w.Messages.Count);
                Assert.StartsWith("Ocorreu na conversão.", w.Messages[0]);
                Assert.StartsWith("FIM!", w.Messages[1]);
                string report = w.Find<RichTextBox>("richTextBox1").Text.Replace("\n\n", "\n");
                Assert.Contains("convertidas com sucesso:\nFalhas reportadas\nArmazem", report);
            }
        }

        [Fact]
        public void Converter_WithoutTheExecutionPasswordDoesNothing_WithoutTheServerCollationSaysSo()
        {
            using (var server = new StandIn("convert.sql"))
            using (var w = new MainWindow())
            {
                w.Connect(server);
                // With a wrong execution password, no box appears and no log is written. The
                // collation is unchanged after reconnecting.
                Convert(w, "Loja", "wrong");
                Assert.Empty(w.Messages);
                Assert.Empty(Logs("Loja_"));
                w.Click("butConnect");
                Assert.Equal("Latin1_General_CS_AS", w.List.getColumnValue(w.Row("Loja"), "Collation", true));

                // A blank collation label counts as an unknown server collation, so the conversion
                // stops with that single message.
                w.Find<Label>("lblCollation").Text = " ";
                Convert(w, "Loja");
                Assert.Equal(new[] { "Não foi possível determinar o collation do servidor!" }, w.Messages);
            }
        }
    }
}
