/*
 * Drives the main window's connect button against a StandIn server seeded from connect.sql. A good
 * login fills the database list with one row per database, with its properties, and shows the
 * server collation. A wrong password leaves both empty and yields two message boxes, which
 * MainWindow reads and closes as they open.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GarvoVik.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void Conectar_ListsTheUserDatabasesWithTheirStatusAndTheServerCollation()
        {
            using (var server = new StandIn("connect.sql"))
            using (var w = new MainWindow())
            {
                w.Connect(server);

                Assert.Empty(w.Messages);
                Assert.Equal(StandIn.Collation, w.Find<Label>("lblCollation").Text);
                // The list holds just Alfa and Beta, in that order, each with its own collation
                // rather than the server's.
                Assert.Equal(new[] { "Alfa", "Beta" }, Enumerable.Range(0, w.List.Items.Count).Select(i => w.List.getColumnValue(i, "Name", true)));
                int alfa = w.Row("Alfa");
                Assert.Equal("Latin1_General_CS_AS", w.List.getColumnValue(alfa, "Collation", true));
                Assert.Equal("SQL_Latin1_General_CP1_CI_AS", w.List.getColumnValue(w.Row("Beta"), "Collation", true));
                Assert.Equal("sa", w.List.getColumnValue(alfa, "Owner", true));
                Assert.Equal("ONLINE", w.List.getColumnValue(alfa, "Status", true));
                Assert.Equal("MULTI_USER", w.List.getColumnValue(alfa, "UserAccess", true));
                Assert.Equal("FULL", w.List.getColumnValue(alfa, "Recovery", true));
                // The All column begins with the Status pair, and Size is shown in megabytes.
                Assert.StartsWith("Status=ONLINE, ", (string)w.List.getColumnValue(alfa, "All", true));
                Assert.EndsWith(" MB", (string)w.List.getColumnValue(alfa, "Size", true));
                Assert.All(w.List.Items.Cast<ListViewItem>(), item => Assert.False(item.Checked));

                // Checking a row's box also selects that row, so index 1 becomes the only selected
                // index.
                w.List.Items[1].Checked = true;
                Assert.Equal(new[] { 1 }, w.List.SelectedIndices.Cast<int>());
            }
        }

        [Fact]
        public void Conectar_WithAWrongPassword_ShowsTheFailureAndListsNothing()
        {
            using (var server = new StandIn("connect.sql"))
            using (var w = new MainWindow())
            {
                w.Connect(server, "wrong");

                // The program's own failure notice comes first, and a second box carries the
                // server's login error text.
                Assert.Equal(2, w.Messages.Count);
                Assert.StartsWith("Ocorreu uma falha ao conectar.", w.Messages[0]);
                Assert.Contains("Login failed for user 'sa'.", w.Messages[1]);
                Assert.Empty(w.List.Items);
                Assert.Equal("", w.Find<Label>("lblCollation").Text);
            }
        }
    }
}
