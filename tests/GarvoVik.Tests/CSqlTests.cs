/*
 * Runs the schema helpers of cSQL against a StandIn server seeded from connect.sql, on database
 * Alfa. Each helper returns true when its statement succeeds. sp_help's result sets then confirm
 * the columns, the identity and both indexes. Repeating comparable calls on the changed schema
 * must return false rather than throw.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace GarvoVik.Tests
{
    public class CSqlTests
    {
        /// <summary>
        /// Picks the sp_help result set whose first column is firstColumn and turns each row into
        /// the chosen columns' trimmed text, joined by single spaces. So "Nome varchar 200 no" is
        /// the name, type, length and nullable flag of one column.
        /// </summary>
        private static string[] Rows(DataSet ds, string firstColumn, params string[] columns)
        {
            return StandIn.Set(ds, firstColumn).Select(r => string.Join(" ", columns.Select(c => r[c].ToString().Trim()))).ToArray();
        }

        [Fact]
        public void cSQL_ChangesTheSchemaAndSaysWhetherItDid()
        {
            using (var server = new StandIn("connect.sql"))
            using (SqlConnection conn = server.Open("Alfa"))
            {
                Assert.True(cSQL.CreateTable(conn, "Teste", "", true, true));
                Assert.True(cSQL.AddField(conn, "[Teste]", "Nome", "VarChar(100)"));
                Assert.True(cSQL.ChangeField(conn, "Teste", "[Nome]", "VarChar(200) NOT NULL"));
                Assert.True(cSQL.CreateIndex(conn, "Teste", "IX_Teste_Nome", "Nome", true, false));
                Assert.True(cSQL.ExecStatement(conn, "Insert Into Teste (Nome) Values ('a'), ('b')"));

                DataSet help = StandIn.SpHelp(conn, "Teste");
                Assert.Equal(new[] { "NumRegisto numeric 9 no", "Nome varchar 200 no" }, Rows(help, "Column_name", "Column_name", "Type", "Length", "Nullable"));
                Assert.Equal(new[] { "NumRegisto 1 1" }, Rows(help, "Identity", "Identity", "Seed", "Increment"));
                Assert.Equal(new[] { "PK_Teste clustered, unique, primary key located on PRIMARY", "IX_Teste_Nome nonclustered, unique located on PRIMARY" },
                    Rows(help, "index_name", "index_name", "index_description"));

                // These must each return false: Teste already exists, 'a' is already held under
                // the unique index IX_Teste_Nome, and a second clustered index meets the clustered
                // PK_Teste listed above.
                Assert.False(cSQL.CreateTable(conn, "Teste", "Id", false, false));
                Assert.False(cSQL.AddField(conn, "Falta", "Nome", "VarChar(10)"));
                Assert.False(cSQL.ChangeField(conn, "Teste", "Nome", "VarChar(50)"));
                Assert.False(cSQL.CreateIndex(conn, "Teste", "IX_Teste_Cl", "Nome", false, true));
                Assert.False(cSQL.ExecStatement(conn, "Insert Into Teste (Nome) Values ('a')"));
            }
        }
    }
}
