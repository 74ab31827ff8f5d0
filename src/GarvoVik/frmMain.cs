/*
 * Converts selected SQL Server databases to the server's own collation from one form. Connecting
 * lists the databases reported by sp_helpdb, leaving out master, model, msdb and tempdb, and
 * stores the server collation in lblCollation, which every later step uses as the target.
 * Converting walks each checked database: it scripts each table's primary keys, unique
 * constraints, other indexes and statistics, then test-loads the key columns into a scratch table
 * under the new collation to find rows that would collide, and stops if any do. Otherwise it backs
 * up the database, changes its default collation, and for each table drops the scripted objects,
 * alters each character column and recreates the objects, logging every statement to a
 * per-database file in a log folder beside the executable. An RTF report of converted and failed
 * databases, with CheckDB and verification queries, is then shown in panFinal and saved to that
 * folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.IO;

namespace GarvoVik
{
    public partial class frmMain : Form
    {
        bool breakpoint = false;
        /// <summary>
        /// Builds the designer controls only; the list view gets its columns in frmMain_Load, so it
        /// has none until the form has loaded.
        /// </summary>
        public frmMain()
        {
            InitializeComponent();
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // Each call registers a key name, used later by setColumnValue and getColumnValue, and
            // a header caption. The keys must match those calls exactly: "UserAccess" is the key,
            // while "User Access" is only the caption. Every column is string-typed, so the list
            // holds text, not numbers or dates.
            this.lvwDatabases.AppendColumn("Name", "Name", 200, HorizontalAlignment.Left, ColumnType.colString, 0, "");
            this.lvwDatabases.AppendColumn("Size", "Size", 100, HorizontalAlignment.Right, ColumnType.colString, 0, "");
            this.lvwDatabases.AppendColumn("Owner", "Owner", 80, HorizontalAlignment.Left, ColumnType.colString, 0, "");
            this.lvwDatabases.AppendColumn("Created", "Created", 80, HorizontalAlignment.Left, ColumnType.colString, 0, "");
            this.lvwDatabases.AppendColumn("Status", "Status", 60, HorizontalAlignment.Left, ColumnType.colString, 0, "");
            this.lvwDatabases.AppendColumn("Collation", "Collation", 180, HorizontalAlignment.Left, ColumnType.colString, 0, "");
            this.lvwDatabases.AppendColumn("UserAccess", "User Access", 90, HorizontalAlignment.Left, ColumnType.colString, 0, "");
            this.lvwDatabases.AppendColumn("Recovery", "Recovery", 60, HorizontalAlignment.Left, ColumnType.colString, 0, "");
            // All receives the raw sp_helpdb status text unparsed, which is why it is far wider
            // than the columns derived from it.
            this.lvwDatabases.AppendColumn("All", "All", 1500, HorizontalAlignment.Left, ColumnType.colString, 0, "");
        }

        /// <summary>
        /// KeyPreview is set on the form, so this handler sees each key press before the focused
        /// control. Enter then behaves like Tab and Escape like Shift+Tab, moving only among
        /// tab-stop controls, including those inside the group boxes, and wrapping at either end.
        /// </summary>
        private void frmMain_KeyPress(object sender, KeyPressEventArgs e)
        {
            if(e.KeyChar=='\r') // Catch Enter key
            {
                // Move focus to the next control
                SelectNextControl(this.ActiveControl, true, true, true, true);
                // Marking the key handled keeps it from reaching the focused control, so a text
                // box never receives the Enter character and the form has no default button to
                // trigger.
                e.Handled = true;
            }
            else if (e.KeyChar == (char)Keys.Escape)
            {
                // Move focus to the previous control
                SelectNextControl(this.ActiveControl, false, true, true, true);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The database list is loaded first, then the collation is read on its own connection.
        /// When the server cannot be reached, each step shows its own error and lblCollation ends
        /// up empty, which makes butConverter_Click refuse to run.
        /// </summary>
        private void butConnect_Click(object sender, EventArgs e)
        {
            Connect_Load_Databases();

            this.lblCollation.Text = GetCollationFromServer();
        }

        /// <summary>
        /// Fills lvwDatabases from sp_helpdb run against master with the credentials typed in the
        /// authentication boxes. Each row's status string is split into the Status, Collation,
        /// Recovery and UserAccess columns by ExtractStatusData. Connection errors are shown in a
        /// message box and are not passed on to the caller.
        /// </summary>
        private void Connect_Load_Databases()
        {
            // Semicolon-delimited so that a whole name, wrapped in semicolons, can be tested with
            // one Contains call. For example "MSDB" becomes ";msdb;" and is skipped, while
            // "master2" becomes ";master2;", is not found and is listed.
            string sNoData = ";master;model;msdb;tempdb;";

            System.Data.SqlClient.SqlConnection conn;

            conn = new System.Data.SqlClient.SqlConnection();

            // Always connects to master, whatever database will later be converted; only the
            // database list and collation lookups run here.
            conn.ConnectionString = MainMod.ConnStrManual(this.txtServer.Text, "master", this.txtLogin.Text, this.txtPassword.Text);

            try
            {
                conn.Open();

                // Cleared only after Open succeeds, so a failed connection attempt leaves the
                // previous list on screen.
                this.lvwDatabases.Items.Clear();

                System.Data.SqlClient.SqlCommand cmd= new System.Data.SqlClient.SqlCommand();
                cmd.Connection = conn;
                // sp_helpdb with no argument returns one row per database with name, db_size,
                // owner, created and a comma-separated status text. The procedure name alone as
                // the batch's first statement runs it, even though CommandType stays Text.
                cmd.CommandText="sp_helpdb";
                using(System.Data.SqlClient.SqlDataReader cursor = cmd.ExecuteReader())
                {
                    while (cursor.Read())
                    {
                        string sdb_name = cursor["name"].ToString();

                        // Names are lower-cased before the lookup, so system databases are skipped
                        // whatever their case.
                        if (sNoData.Contains(string.Format(";{0};", sdb_name.ToLower())))
                        {
                            continue;
                        }

                        // AddNewItem returns the new row's index, which addresses every
                        // setColumnValue call for that row and the Checked flag below.
                        int iindex = this.lvwDatabases.AddNewItem();

                        this.lvwDatabases.setColumnValue(iindex, "Name", sdb_name);
                        this.lvwDatabases.setColumnValue(iindex, "Size", cursor["db_size"]);
                        this.lvwDatabases.setColumnValue(iindex, "Owner", cursor["owner"]);
                        this.lvwDatabases.setColumnValue(iindex, "Created", cursor["created"]);
                        // All four derived columns are parsed from the same status string. For a
                        // status of "Status=ONLINE, UserAccess=MULTI_USER, Recovery=FULL,
                        // Collation=Latin1_General_CI_AS" they become ONLINE,
                        // Latin1_General_CI_AS, FULL and MULTI_USER.
                        this.lvwDatabases.setColumnValue(iindex, "Status", ExtractStatusData(cursor["status"].ToString(),"status"));
                        this.lvwDatabases.setColumnValue(iindex, "Collation", ExtractStatusData(cursor["status"].ToString(), "collation"));
                        this.lvwDatabases.setColumnValue(iindex, "Recovery", ExtractStatusData(cursor["status"].ToString(), "recovery"));
                        this.lvwDatabases.setColumnValue(iindex, "UserAccess", ExtractStatusData(cursor["status"].ToString(), "useraccess"));

                        this.lvwDatabases.setColumnValue(iindex, "All", cursor["status"].ToString());
                        // Rows start unchecked, so nothing is converted until the user ticks a
                        // database.
                        this.lvwDatabases.Items[iindex].Checked = false;
                    }
                    // The reader must be closed before the same connection runs another command,
                    // since a connection without multiple active result sets allows only one open
                    // reader.
                    cursor.Close();
                    // Selects the first row only when at least one user database was found; an
                    // empty list has nothing to select.
                    if (this.lvwDatabases.Items.Count > 0)
                        this.lvwDatabases.setSelectedItem(0);
                }
                cmd.CommandText = "use master";
                cmd.ExecuteNonQuery();

                conn.Close();
                conn.Dispose();
            }

            catch (Exception e)
            {
                // The connection is disposed here because the dispose calls in the try block are
                // skipped when an exception occurs; the wait cursor is reset before the message is
                // shown.
                conn.Dispose();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                MessageBox.Show(string.Format("Ocorreu uma falha ao conectar.\r\n{0}", e.Message),
                    "Atenção:",MessageBoxButtons.OK,MessageBoxIcon.Warning);

            }
        }

        private void butSair_Click(object sender, EventArgs e)
        {
            // Closing the main form ends the application; the form has no control box, so this
            // button is the way out.
            Close();
        }

        /// <summary>
        /// Returns the value of one "key=value" segment from the comma-separated status text of
        /// sp_helpdb, or an empty string when no segment starts with item. Matching ignores case
        /// and surrounding spaces, and the first matching segment wins. With status "Status=ONLINE,
        /// Recovery=FULL" and item "recovery", the second segment " Recovery=FULL" trims to
        /// "recovery=full", matches, and "FULL" is returned.
        /// </summary>
        private string ExtractStatusData(string status,string item)
        {
            string retValue = "";

            // Splitting drops empty pieces, so doubled commas or a trailing comma add no segments;
            // the pieces keep their leading spaces, which the trim in the test below ignores.
            string[] columns = status.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string clm in columns)
            {
                // This is a prefix test, not an equality test: item "status" would also match a
                // segment whose key merely begins with "Status".
                if (clm.Trim().ToLower().StartsWith(item.Trim().ToLower()))
                {
                    // Takes everything after the first '='. A segment with no '=' gives IndexOf
                    // -1, so the start is 0 and the whole segment is returned.
                    retValue = clm.Substring(clm.IndexOf('=') +1);
                    break;
                }
            }
            return retValue;
        }

        /// <summary>
        /// Returns the primary key of table_name as Indexes entries, each holding the key name, an
        /// ALTER TABLE ... ADD CONSTRAINT script built by the server and a matching DROP CONSTRAINT
        /// script. The scripts are captured before the table is touched, so butConverter_Click can
        /// drop the key, change column collations and then recreate it.
        /// </summary>
        private List<Indexes> Script_PK(System.Data.SqlClient.SqlConnection conn,string table_name)
        {
            List<Indexes> retList = new List<Indexes>();
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                // The server assembles the whole create statement. For key columns a and b with b
                // descending on a clustered key the result reads " ALTER TABLE [T] ADD CONSTRAINT
                // [PK] PRIMARY KEY CLUSTERED ( [a] ASC  , [b] DESC )". COLLATE DATABASE_DEFAULT on
                // type_desc lets it be concatenated with the other strings without a collation
                // conflict.
                sb.AppendLine("SELECT i.name, i.type_desc, SCHEMA_NAME(T.schema_id),OBJECT_NAME(i.object_id) as TableName , ");
                sb.AppendLine("      ' ALTER TABLE [' + ");
                sb.AppendLine("       t.name + '] ADD CONSTRAINT [' + i.name + '] PRIMARY KEY ' + i.type_desc COLLATE DATABASE_DEFAULT +' ('+ KeyColumns +')' AS CreateIndexScript ");
                sb.AppendLine("       ");
                sb.AppendLine("FROM   sys.indexes I ");
                sb.AppendLine("       JOIN sys.tables T ON  T.object_id = I.object_id ");
                sb.AppendLine("       JOIN sys.sysindexes SI ON  I.object_id = SI.id AND I.index_id = SI.indid ");
                sb.AppendLine("       JOIN ( ");
                sb.AppendLine("                SELECT * ");
                sb.AppendLine("                FROM   ( ");
                sb.AppendLine("                           SELECT IC2.object_id, ");
                sb.AppendLine("                                  IC2.index_id, ");
                // FOR XML PATH('') concatenates one " , [col] ASC" piece per key column in
                // key_ordinal order, and STUFF(..., 1, 2, '') removes the leading " ," of the
                // first piece so the list starts at the first column.
                sb.AppendLine("                                  STUFF( ");
                sb.AppendLine("                                      ( ");
                sb.AppendLine("                                          SELECT ' , [' + C.name + ']' + CASE  ");
                sb.AppendLine("                                                                       WHEN MAX(CONVERT(INT, IC1.is_descending_key))  ");
                sb.AppendLine("                                                                            = 1 THEN  ");
                sb.AppendLine("                                                                            ' DESC ' ");
                sb.AppendLine("                                                                       ELSE  ");
                sb.AppendLine("                                                                            ' ASC ' ");
                sb.AppendLine("                                                                  END ");
                sb.AppendLine("                                          FROM   sys.index_columns IC1 ");
                sb.AppendLine("                                                 JOIN sys.columns C ON  C.object_id = IC1.object_id AND C.column_id = IC1.column_id AND IC1.is_included_column = 0 ");
                sb.AppendLine("                                          WHERE  IC1.object_id = IC2.object_id AND IC1.index_id = IC2.index_id ");
                sb.AppendLine("                                          GROUP BY IC1.object_id, C.name, index_id ");
                sb.AppendLine("                                          ORDER BY MAX(IC1.key_ordinal) FOR XML PATH('') ");
                sb.AppendLine("                                      ), 1, 2, '') KeyColumns ");
                sb.AppendLine("                           FROM   sys.index_columns IC2  ");
                // object_id(@tn) resolves the bare table name in the caller's default schema; the
                // outer filter then compares OBJECT_NAME with the same name.
                sb.AppendLine("                                  WHERE IC2.Object_id = object_id(@tn) --Comment for all tables ");
                sb.AppendLine("                           GROUP BY IC2.object_id, IC2.index_id ");
                sb.AppendLine("                       ) tmp3 ");
                sb.AppendLine("            )tmp4 ");
                sb.AppendLine("            ON  I.object_id = tmp4.object_id AND I.Index_id = tmp4.index_id ");
                sb.AppendLine("       JOIN sys.stats ST ON  ST.object_id = I.object_id AND ST.stats_id = I.index_id ");
                // Both joins are inner joins, so an index is returned only if its data space is
                // also a filegroup; the data space name is not used in this script.
                sb.AppendLine("       JOIN sys.data_spaces DS ON  I.data_space_id = DS.data_space_id  ");
                sb.AppendLine("	   JOIN sys.filegroups FG ON  I.data_space_id = FG.data_space_id ");
                // The included-column list is computed but never concatenated into the primary key
                // script, since a primary key cannot carry included columns.
                sb.AppendLine("       LEFT JOIN ( ");
                sb.AppendLine("                SELECT * ");
                sb.AppendLine("                FROM   ( ");
                sb.AppendLine("                           SELECT IC2.object_id, IC2.index_id, ");
                sb.AppendLine("                                  STUFF( ( SELECT ' , [' + C.name + ']' FROM   sys.index_columns IC1 JOIN sys.columns C ON  C.object_id = IC1.object_id AND C.column_id = IC1.column_id AND IC1.is_included_column = 1 WHERE  IC1.object_id = IC2.object_id AND IC1.index_id = IC2.index_id GROUP BY IC1.object_id, C.name, index_id  FOR XML PATH('') ), 1, 2, '' ) IncludedColumns ");
                sb.AppendLine("                           FROM   sys.index_columns IC2  ");
                sb.AppendLine("                                  WHERE IC2.Object_id = object_id(@tn) --Comment for all tables ");
                sb.AppendLine("                           GROUP BY IC2.object_id, IC2.index_id ");
                sb.AppendLine("                       ) tmp1 ");
                sb.AppendLine("                WHERE  IncludedColumns IS NOT NULL ");
                sb.AppendLine("            ) tmp2 ");
                sb.AppendLine("            ON  tmp2.object_id = I.object_id AND tmp2.index_id = I.index_id  ");
                // Keeps only the primary key index of the named table; unique constraints and
                // ordinary indexes are scripted by Script_CONSTR and Script_IDX.
                sb.AppendLine("			WHERE  I.is_primary_key = 1 AND I.is_unique_constraint = 0  ");
                sb.AppendLine("			and OBJECT_NAME(i.object_id)=@tn ");

                using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand())
                {
                    cmd.Connection = conn;
                    // The parameter supplies both the object_id lookups and the final name filter,
                    // so the table name is never spliced into the query text.
                    cmd.Parameters.Add("@tn", System.Data.SqlDbType.VarChar).Value = table_name;
                    cmd.CommandText = sb.ToString();

                    using(System.Data.SqlClient.SqlDataReader cursor = cmd.ExecuteReader())
                    {
                        retList.Clear();
                        while (cursor.Read())
                        {
                            // Example: for table Orders and key PK_Orders this yields " ALTER
                            // TABLE [Orders] DROP CONSTRAINT [PK_Orders]".
                            string drop_script = string.Format(" ALTER TABLE [{0}] DROP CONSTRAINT [{1}]",
                                cursor["TableName"].ToString(),
                                cursor["name"].ToString());

                            // Arguments are name, create script and drop script, read back later
                            // as pkname, create_script and drop_script.
                            retList.Add(new Indexes(cursor["name"].ToString(),
                                    cursor["CreateIndexScript"].ToString(),
                                    drop_script));
                        }
                        cursor.Close();
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so a query error reaches butConverter_Click's outer handler
                // and ends that database's conversion.
                throw;
            }
            return retList;
        }

        /// <summary>
        /// Returns the unique constraints of table_name in the same form as Script_PK, but each
        /// create script also repeats the index options and the data space name, so the rebuilt
        /// constraint keeps its padding, fill factor, duplicate-key and locking settings.
        /// </summary>
        private List<Indexes> Script_CONSTR(System.Data.SqlClient.SqlConnection conn, string table_name)
        {
            List<Indexes> retList = new List<Indexes>();
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                // A produced script looks like " ALTER TABLE [T] ADD CONSTRAINT [UQ] UNIQUE
                // NONCLUSTERED ( [a] ASC  )   WITH ( PAD_INDEX = OFF ,FILLFACTOR = 100
                // ,SORT_IN_TEMPDB = OFF ,...) ON [PRIMARY ] ".
                sb.AppendLine(" SELECT i.name, i.is_unique, OBJECT_NAME(i.object_id) as TableName , ");
                sb.AppendLine("  ' ALTER TABLE [' +OBJECT_NAME(i.object_id)+ '] ADD CONSTRAINT ['+i.name + ']'+ ");
                sb.AppendLine("        CASE  ");
                sb.AppendLine("             WHEN I.is_unique = 1 THEN ' UNIQUE ' ");
                sb.AppendLine("             ELSE '' ");
                sb.AppendLine("        END + ");
                sb.AppendLine("        I.type_desc COLLATE DATABASE_DEFAULT + ' ( ' + ");
                sb.AppendLine("        KeyColumns + ' )  ' + ");
                // A NULL IncludedColumns makes the concatenation NULL, and ISNULL turns that into
                // an empty string, so a constraint with no included columns gets no INCLUDE
                // clause.
                sb.AppendLine("        ISNULL(' INCLUDE (' + IncludedColumns + ' ) ', '') + ");
                sb.AppendLine("        ' WITH ( ' + ");
                sb.AppendLine("        CASE  ");
                sb.AppendLine("             WHEN I.is_padded = 1 THEN ' PAD_INDEX = ON ' ");
                sb.AppendLine("             ELSE ' PAD_INDEX = OFF ' ");
                sb.AppendLine("        END + ',' + ");
                // A stored fill factor of 0 is written as 100. CHAR(5) pads the number with
                // trailing spaces, giving "FILLFACTOR = 100  ,", which the server accepts.
                sb.AppendLine("        'FILLFACTOR = ' + CONVERT( ");
                sb.AppendLine("            CHAR(5), ");
                sb.AppendLine("            CASE  ");
                sb.AppendLine("                 WHEN I.fill_factor = 0 THEN 100 ");
                sb.AppendLine("                 ELSE I.fill_factor ");
                sb.AppendLine("            END ");
                sb.AppendLine("        ) + ',' + ");
                sb.AppendLine("        -- default value  ");
                // SORT_IN_TEMPDB and ONLINE are always written as OFF rather than read from the
                // index, since they are build-time choices.
                sb.AppendLine("        'SORT_IN_TEMPDB = OFF ' + ',' + ");
                sb.AppendLine("        CASE  ");
                sb.AppendLine("             WHEN I.ignore_dup_key = 1 THEN ' IGNORE_DUP_KEY = ON ' ");
                sb.AppendLine("             ELSE ' IGNORE_DUP_KEY = OFF ' ");
                sb.AppendLine("        END + ',' + ");
                sb.AppendLine("        CASE  ");
                sb.AppendLine("             WHEN ST.no_recompute = 0 THEN ' STATISTICS_NORECOMPUTE = OFF ' ");
                sb.AppendLine("             ELSE ' STATISTICS_NORECOMPUTE = ON ' ");
                sb.AppendLine("        END + ',' + ");
                sb.AppendLine("        ' ONLINE = OFF ' + ',' + ");
                sb.AppendLine("        CASE  ");
                sb.AppendLine("             WHEN I.allow_row_locks = 1 THEN ' ALLOW_ROW_LOCKS = ON ' ");
                sb.AppendLine("             ELSE ' ALLOW_ROW_LOCKS = OFF ' ");
                sb.AppendLine("        END + ',' + ");
                sb.AppendLine("        CASE  ");
                sb.AppendLine("             WHEN I.allow_page_locks = 1 THEN ' ALLOW_PAGE_LOCKS = ON ' ");
                sb.AppendLine("             ELSE ' ALLOW_PAGE_LOCKS = OFF ' ");
                sb.AppendLine("        END + ' ) ON [' + ");
                // The script ends with the data space name and a CR LF pair; those trailing
                // characters are written to the log along with the statement.
                sb.AppendLine("        DS.name + ' ] ' +  CHAR(13) + CHAR(10)  [CreateIndexScript] ");
                sb.AppendLine(" FROM   sys.indexes I ");
                sb.AppendLine("        JOIN sys.tables T ON  T.object_id = I.object_id ");
                sb.AppendLine("        JOIN sys.sysindexes SI ON  I.object_id = SI.id AND I.index_id = SI.indid ");
                sb.AppendLine("        JOIN ( ");
                sb.AppendLine("                 SELECT * ");
                sb.AppendLine("                 FROM   ( ");
                sb.AppendLine("                            SELECT IC2.object_id, IC2.index_id, ");
                sb.AppendLine("                                   STUFF( ");
                sb.AppendLine("                                       ( ");
                sb.AppendLine("                                           SELECT ' , [' + C.name + ']' + CASE  ");
                sb.AppendLine("                                                                        WHEN MAX(CONVERT(INT, IC1.is_descending_key))  ");
                sb.AppendLine("                                                                             = 1 THEN  ");
                sb.AppendLine("                                                                             ' DESC ' ");
                sb.AppendLine("                                                                        ELSE  ");
                sb.AppendLine("                                                                             ' ASC ' ");
                sb.AppendLine("                                                                   END ");
                sb.AppendLine("                                           FROM   sys.index_columns IC1 ");
                sb.AppendLine("                                                  JOIN sys.columns C ON  C.object_id = IC1.object_id AND C.column_id = IC1.column_id AND IC1.is_included_column =  0 ");
                sb.AppendLine("                                           WHERE  IC1.object_id = IC2.object_id AND IC1.index_id = IC2.index_id ");
                sb.AppendLine("                                           GROUP BY IC1.object_id, C.name, index_id ");
                sb.AppendLine("                                           ORDER BY MAX(IC1.key_ordinal)  FOR XML PATH('') ),1,2,'' ) KeyColumns ");
                sb.AppendLine("                            FROM   sys.index_columns IC2   ");
                sb.AppendLine(" 						      WHERE IC2.Object_id = object_id(@tn) --Comment for all tables ");
                sb.AppendLine("                            GROUP BY IC2.object_id, IC2.index_id ) tmp3 ");
                sb.AppendLine("             )tmp4 ");
                sb.AppendLine("             ON  I.object_id = tmp4.object_id AND I.Index_id = tmp4.index_id ");
                sb.AppendLine("        JOIN sys.stats ST ON  ST.object_id = I.object_id AND ST.stats_id = I.index_id ");
                sb.AppendLine("        JOIN sys.data_spaces DS ON  I.data_space_id = DS.data_space_id ");
                sb.AppendLine("        JOIN sys.filegroups FG ON  I.data_space_id = FG.data_space_id ");
                sb.AppendLine("        LEFT JOIN ( ");
                sb.AppendLine("                 SELECT * FROM   ( ");
                sb.AppendLine("                            SELECT IC2.object_id, IC2.index_id, ");
                sb.AppendLine("                                   STUFF( ");
                sb.AppendLine("                                       ( ");
                sb.AppendLine("                                           SELECT ' , [' + C.name + ']' ");
                sb.AppendLine("                                           FROM   sys.index_columns IC1 ");
                sb.AppendLine("                                                  JOIN sys.columns C ON  C.object_id = IC1.object_id AND C.column_id = IC1.column_id AND IC1.is_included_column =  1 ");
                sb.AppendLine("                                           WHERE  IC1.object_id = IC2.object_id AND IC1.index_id = IC2.index_id ");
                sb.AppendLine("                                           GROUP BY IC1.object_id, C.name, index_id  FOR XML PATH('') ), 1, 2, '' ) IncludedColumns ");
                sb.AppendLine("                            FROM   sys.index_columns IC2  ");
                sb.AppendLine("                                   WHERE IC2.Object_id = object_id(@tn) --Comment for all tables ");
                sb.AppendLine("                            GROUP BY IC2.object_id, IC2.index_id ");
                sb.AppendLine("                        ) tmp1 ");
                sb.AppendLine("                 WHERE  IncludedColumns IS NOT NULL ");
                sb.AppendLine("             ) tmp2 ");
                sb.AppendLine("             ON  tmp2.object_id = I.object_id AND tmp2.index_id = I.index_id  ");
                // Keeps only unique constraints of the named table; a primary key has
                // is_primary_key = 1 and is left to Script_PK.
                sb.AppendLine(" WHERE  I.is_primary_key = 0 and I.is_unique_constraint = 1	 and OBJECT_NAME(i.object_id)=@tn ");

                using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.Parameters.Add("@tn", System.Data.SqlDbType.VarChar).Value = table_name;
                    cmd.CommandText = sb.ToString();

                    using (System.Data.SqlClient.SqlDataReader cursor = cmd.ExecuteReader())
                    {
                        retList.Clear();
                        while (cursor.Read())
                        {
                            // Constraints are dropped by name with ALTER TABLE, since an index
                            // that backs a constraint cannot be removed with DROP INDEX.
                            string drop_script = string.Format(" ALTER TABLE [{0}] DROP CONSTRAINT [{1}]",
                                cursor["TableName"].ToString(),
                                cursor["name"].ToString());

                            retList.Add(new Indexes(cursor["name"].ToString(),
                                    cursor["CreateIndexScript"].ToString(),
                                    drop_script));
                        }
                        cursor.Close();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return retList;
        }

        /// <summary>
        /// Returns the statistics reported by sp_helpstats for table_name, with a CREATE STATISTICS
        /// script rebuilt from the listed key columns and a DROP STATISTICS script. These are
        /// dropped before the column collations change and recreated afterwards.
        /// </summary>
        private List<Indexes> Script_Stats(System.Data.SqlClient.SqlConnection conn, string table_name)
        {
            List<Indexes> retList = new List<Indexes>();
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Runs as the batch's first statement without EXEC, passing the table name as the
                // procedure's first positional argument.
                sb.AppendLine("sp_helpstats @tn");

                using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.Parameters.Add("@tn", System.Data.SqlDbType.VarChar).Value = table_name;
                    cmd.CommandText = sb.ToString();

                    using (System.Data.SqlClient.SqlDataReader cursor = cmd.ExecuteReader())
                    {
                        retList.Clear();
                        while (cursor.Read())
                        {
                            // Example: table Orders and statistic st1 give " DROP statistics
                            // [Orders].[st1]".
                            string drop_script = string.Format(" DROP statistics [{0}].[{1}]",
                                table_name,
                                cursor["Statistics_Name"].ToString());
                            System.Text.StringBuilder sbKeys = new System.Text.StringBuilder();
                            sbKeys.AppendFormat("Create Statistics [{0}] on [{1}]",
                                cursor["Statistics_Name"].ToString(), table_name);
                            // statistics_keys is a comma-separated column list. "a, b" splits into
                            // "a" and " b" and is rejoined with ", " into "a,  b", so the create
                            // script becomes "Create Statistics [st1] on [Orders](a,  b)"; the
                            // doubled space is harmless. The names are inserted without brackets.
                            string cols = cursor["statistics_keys"].ToString();
                            string[] colsInArray = cols.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                            System.Text.StringBuilder sbKeys2 = new System.Text.StringBuilder();

                            for (int i = 0; i < colsInArray.Length; i++)
                            {
                                if(sbKeys2.Length>0)
                                {
                                    sbKeys2.Append(", ");
                                }
                                sbKeys2.AppendFormat("{0}", colsInArray[i]);
                            }
                            sbKeys.AppendFormat("({0})", sbKeys2.ToString());

                            retList.Add(new Indexes(cursor["Statistics_Name"].ToString(),
                                    sbKeys.ToString(),
                                    drop_script));
                        }
                        cursor.Close();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return retList;
        }

        /// <summary>
        /// Returns the indexes of table_name that are neither a primary key nor a unique
        /// constraint, covering unique and non-unique indexes, each with a full CREATE INDEX script
        /// and a DROP INDEX script. CheckKeys later tests only the unique ones for collisions.
        /// </summary>
        private List<Indexes> Script_IDX(System.Data.SqlClient.SqlConnection conn, string table_name)
        {
            List<Indexes> retList = new List<Indexes>();
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                sb.AppendLine(" SELECT i.name, i.is_unique, OBJECT_NAME(i.object_id) as TableName , ");
                sb.AppendLine("  ' CREATE ' + ");
                sb.AppendLine("        CASE  ");
                sb.AppendLine("             WHEN I.is_unique = 1 THEN ' UNIQUE ' ");
                sb.AppendLine("             ELSE '' ");
                sb.AppendLine("        END + ");
                // "UNIQUE" appears only when is_unique is set, so CheckKeys can find unique
                // indexes by searching the script text.
                sb.AppendLine("        I.type_desc COLLATE DATABASE_DEFAULT + ' INDEX ' + '[' + ");
                sb.AppendLine("        I.name + '] ON ' + ");
                // The target is written as schema.table, for example "dbo.Orders". CheckIndex
                // depends on this ".table" form when it points the script at its scratch table.
                sb.AppendLine("        SCHEMA_NAME(T.schema_id) + '.' + T.name + ' ( ' + ");
                sb.AppendLine("        KeyColumns + ' )  ' + ");
                sb.AppendLine("        ISNULL(' INCLUDE (' + IncludedColumns + ' ) ', '') + ");
                sb.AppendLine("        ' WITH ( ' + ");
                sb.AppendLine("        CASE  ");
                sb.AppendLine("             WHEN I.is_padded = 1 THEN ' PAD_INDEX = ON ' ");
                sb.AppendLine("             ELSE ' PAD_INDEX = OFF ' ");
                sb.AppendLine("        END + ',' + ");
                sb.AppendLine("        'FILLFACTOR = ' + CONVERT( ");
                sb.AppendLine("            CHAR(5), ");
                sb.AppendLine("            CASE  ");
                sb.AppendLine("                 WHEN I.fill_factor = 0 THEN 100 ");
                sb.AppendLine("                 ELSE I.fill_factor ");
                sb.AppendLine("            END ");
                sb.AppendLine("        ) + ',' + ");
                sb.AppendLine("        -- default value  ");
                sb.AppendLine("        'SORT_IN_TEMPDB = OFF ' + ',' + ");
                sb.AppendLine("        CASE  ");
                sb.AppendLine("             WHEN I.ignore_dup_key = 1 THEN ' IGNORE_DUP_KEY = ON ' ");
                sb.AppendLine("             ELSE ' IGNORE_DUP_KEY = OFF ' ");
                sb.AppendLine("        END + ',' + ");
                sb.AppendLine("        CASE  ");
                sb.AppendLine("             WHEN ST.no_recompute = 0 THEN ' STATISTICS_NORECOMPUTE = OFF ' ");
                sb.AppendLine("             ELSE ' STATISTICS_NORECOMPUTE = ON ' ");
                sb.AppendLine("        END + ',' + ");
                sb.AppendLine("        ' ONLINE = OFF ' + ',' + ");
                sb.AppendLine("        CASE  ");
                sb.AppendLine("             WHEN I.allow_row_locks = 1 THEN ' ALLOW_ROW_LOCKS = ON ' ");
                sb.AppendLine("             ELSE ' ALLOW_ROW_LOCKS = OFF ' ");
                sb.AppendLine("        END + ',' + ");
                sb.AppendLine("        CASE  ");
                sb.AppendLine("             WHEN I.allow_page_locks = 1 THEN ' ALLOW_PAGE_LOCKS = ON ' ");
                sb.AppendLine("             ELSE ' ALLOW_PAGE_LOCKS = OFF ' ");
                sb.AppendLine("        END + ' ) ON [' + ");
                sb.AppendLine("        DS.name + ' ] ' +  CHAR(13) + CHAR(10)  [CreateIndexScript] ");
                sb.AppendLine(" FROM   sys.indexes I ");
                sb.AppendLine("        JOIN sys.tables T ON  T.object_id = I.object_id ");
                sb.AppendLine("        JOIN sys.sysindexes SI ON  I.object_id = SI.id AND I.index_id = SI.indid ");
                sb.AppendLine("        JOIN ( ");
                sb.AppendLine("                 SELECT * ");
                sb.AppendLine("                 FROM   ( ");
                sb.AppendLine("                            SELECT IC2.object_id, IC2.index_id, ");
                sb.AppendLine("                                   STUFF( ");
                sb.AppendLine("                                       ( ");
                sb.AppendLine("                                           SELECT ' , [' + C.name + ']' + CASE  ");
                sb.AppendLine("                                                                        WHEN MAX(CONVERT(INT, IC1.is_descending_key))  ");
                sb.AppendLine("                                                                             = 1 THEN  ");
                sb.AppendLine("                                                                             ' DESC ' ");
                sb.AppendLine("                                                                        ELSE  ");
                sb.AppendLine("                                                                             ' ASC ' ");
                sb.AppendLine("                                                                   END ");
                sb.AppendLine("                                           FROM   sys.index_columns IC1 ");
                sb.AppendLine("                                                  JOIN sys.columns C ON  C.object_id = IC1.object_id AND C.column_id = IC1.column_id AND IC1.is_included_column =  0 ");
                sb.AppendLine("                                           WHERE  IC1.object_id = IC2.object_id AND IC1.index_id = IC2.index_id ");
                sb.AppendLine("                                           GROUP BY IC1.object_id, C.name, index_id ");
                sb.AppendLine("                                           ORDER BY MAX(IC1.key_ordinal)  FOR XML PATH('') ),1,2,'' ) KeyColumns ");
                sb.AppendLine("                            FROM   sys.index_columns IC2   ");
                sb.AppendLine(" 						      WHERE IC2.Object_id = object_id(@tn) --Comment for all tables ");
                sb.AppendLine("                            GROUP BY IC2.object_id, IC2.index_id ) tmp3 ");
                sb.AppendLine("             )tmp4 ");
                sb.AppendLine("             ON  I.object_id = tmp4.object_id AND I.Index_id = tmp4.index_id ");
                sb.AppendLine("        JOIN sys.stats ST ON  ST.object_id = I.object_id AND ST.stats_id = I.index_id ");
                sb.AppendLine("        JOIN sys.data_spaces DS ON  I.data_space_id = DS.data_space_id ");
                sb.AppendLine("        JOIN sys.filegroups FG ON  I.data_space_id = FG.data_space_id ");
                sb.AppendLine("        LEFT JOIN ( ");
                sb.AppendLine("                 SELECT * FROM   ( ");
                sb.AppendLine("                            SELECT IC2.object_id, IC2.index_id, ");
                sb.AppendLine("                                   STUFF( ");
                sb.AppendLine("                                       ( ");
                sb.AppendLine("                                           SELECT ' , [' + C.name + ']' ");
                sb.AppendLine("                                           FROM   sys.index_columns IC1 ");
                sb.AppendLine("                                                  JOIN sys.columns C ON  C.object_id = IC1.object_id AND C.column_id = IC1.column_id AND IC1.is_included_column =  1 ");
                sb.AppendLine("                                           WHERE  IC1.object_id = IC2.object_id AND IC1.index_id = IC2.index_id ");
                sb.AppendLine("                                           GROUP BY IC1.object_id, C.name, index_id  FOR XML PATH('') ), 1, 2, '' ) IncludedColumns ");
                sb.AppendLine("                            FROM   sys.index_columns IC2  ");
                sb.AppendLine("                                   WHERE IC2.Object_id = object_id(@tn) --Comment for all tables ");
                sb.AppendLine("                            GROUP BY IC2.object_id, IC2.index_id ");
                sb.AppendLine("                        ) tmp1 ");
                sb.AppendLine("                 WHERE  IncludedColumns IS NOT NULL ");
                sb.AppendLine("             ) tmp2 ");
                sb.AppendLine("             ON  tmp2.object_id = I.object_id AND tmp2.index_id = I.index_id  ");
                // The index list has an inner join to the key-column subquery, so only indexes
                // with key columns come back; a heap has none and is never scripted.
                sb.AppendLine(" WHERE  I.is_primary_key = 0 and I.is_unique_constraint = 0	 and OBJECT_NAME(i.object_id)=@tn ");

                using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.Parameters.Add("@tn", System.Data.SqlDbType.VarChar).Value = table_name;
                    cmd.CommandText = sb.ToString();

                    using (System.Data.SqlClient.SqlDataReader cursor = cmd.ExecuteReader())
                    {
                        retList.Clear();
                        while (cursor.Read())
                        {
                            // The placeholders are used out of order on purpose: {1} is the index
                            // name and {0} the table, giving " DROP INDEX [IX] ON [Orders]".
                            string drop_script = string.Format(" DROP INDEX [{1}] ON [{0}]",
                                cursor["TableName"].ToString(),
                                cursor["name"].ToString());

                            retList.Add(new Indexes(cursor["name"].ToString(),
                                    cursor["CreateIndexScript"].ToString(),
                                    drop_script));
                        }
                        cursor.Close();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return retList;
        }

        /// <summary>
        /// Reads the server's default collation on a separate connection to master. Returns an
        /// empty string after showing an error if anything fails; that empty value is what
        /// butConverter_Click checks before doing any work.
        /// </summary>
        private string GetCollationFromServer()
        {
            string retStr = "";
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(
                            MainMod.ConnStrManual(this.txtServer.Text,
                            "master", this.txtLogin.Text, this.txtPassword.Text)))
            {
                try
                {
                    conn.Open();
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();

                    cmd.Connection = conn;
                    // CONVERT to varchar turns the sql_variant returned by SERVERPROPERTY into
                    // plain text that ToString can pass straight to the label.
                    cmd.CommandText = @"SELECT CONVERT (varchar(256), SERVERPROPERTY('collation'))";
                    retStr = cmd.ExecuteScalar().ToString();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message,"Falha ao ler collation do servidor",MessageBoxButtons.OK,MessageBoxIcon.Error);
                    // Returning from the catch still runs the finally block and disposes the
                    // connection through the using statement.
                    return "";
                }
                finally
                {
                    // Closed only when the state is Open, so a connection that never opened is
                    // left to the using block to dispose.
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
            return retStr;
        }

        /// <summary>
        /// Converts every checked database to the collation in lblCollation. For each one it
        /// shrinks the database, scripts each table's keys, indexes and statistics, and test-loads
        /// unique keys under the new collation; any collision stops the whole run. Otherwise it
        /// backs up, alters the database collation and rebuilds each affected table in turn, then
        /// shrinks again. Results go to a per-database log, and the RTF report collects the
        /// successes and failures.
        /// </summary>
        private void butConverter_Click(object sender, EventArgs e)
        {
            // The click does nothing unless the execution password box, trimmed, equals a fixed
            // value, so the convert button alone cannot start a run.
            if (!this.txtPassExec.Text.Trim().Equals("<EXEC_PASSWORD>"))
                return;
            // Start time for the elapsed minutes shown in the final message box.
            DateTime Ti = DateTime.Now;
            // An empty label means no server collation was read, for example when connecting
            // failed, and there is no target to convert to.
            if(this.lblCollation.Text.Trim().Length==0)
            {
                MessageBox.Show("Não foi possível determinar o collation do servidor!", "Falha ao ler collation do servidor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                // Logs and the final report go to a "log" folder next to the executable, which is
                // created on first use.
                string log_path = System.Windows.Forms.Application.ExecutablePath;
                log_path = System.IO.Path.GetDirectoryName(log_path);

                log_path = string.Format("{0}\\log", log_path);

                if (!Directory.Exists(log_path))
                {
                    Directory.CreateDirectory(log_path);
                }

                // Read once before the loop, so the same target collation applies to every
                // database in this run.
                string DB_Collation_Name = this.lblCollation.Text;
                // sbOk and sbErr collect database names wrapped in RTF \par markers; they are
                // pasted into the report without further escaping.
                System.Text.StringBuilder sbOk = new System.Text.StringBuilder();
                System.Text.StringBuilder sbErr = new System.Text.StringBuilder();

                // sbExec and sbColQuery gather follow-up queries for every checked database,
                // including failed ones, because they are appended before any work starts.
                System.Text.StringBuilder sbExec = new System.Text.StringBuilder();
                System.Text.StringBuilder sbColQuery = new System.Text.StringBuilder();

                // One writer per database: reassigned for each checked row and closed in that
                // database's finally block.
                System.IO.StreamWriter writer = null;

                for (int zz = 0; zz < this.lvwDatabases.Items.Count; zz++)
                {
                    // The wait cursor is set on every row, checked or not, and reset at the end of
                    // each iteration.
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                    if (this.lvwDatabases.Items[zz].Checked)
                    {

                        // getColumnValue reads the "Name" key that Connect_Load_Databases filled,
                        // so the list must come from a connection to the same server.
                        string DB_Name = this.lvwDatabases.getColumnValue(zz, "Name", true).ToString();
                        System.Data.SqlClient.SqlConnection conn;
                        conn = new System.Data.SqlClient.SqlConnection();

                        conn.ConnectionString = MainMod.ConnStrManual(this.txtServer.Text, DB_Name,
                                                 this.txtLogin.Text, this.txtPassword.Text);

                        // Escaped backslashes put a literal "\par" into the RTF, so each DBCC
                        // CheckDB line becomes its own paragraph in the report.
                        sbExec.AppendFormat("DBCC CheckDB([{0}])\\par\r\n", DB_Name);
                        sbExec.AppendLine("GO");
                        sbExec.AppendLine("\\par");

                        // Builds a query that lists user-table columns whose collation still
                        // differs from the target. After a successful run it should return no
                        // rows, as the report notes.
                        sbColQuery.AppendFormat("Use [{0}]\\par\r\n", DB_Name);
                        sbColQuery.AppendLine("GO");
                        sbColQuery.AppendLine("\\par");
                        sbColQuery.AppendLine("\\par");
                        sbColQuery.AppendLine("Select ");
                        sbColQuery.AppendLine("sysobjects.name as tabname, ");
                        sbColQuery.AppendLine("syscolumns.name as column_name , syscolumns.collation ");
                        sbColQuery.AppendLine("from syscolumns ");
                        sbColQuery.AppendLine("inner join sysobjects on sysobjects.id = syscolumns.id ");
                        sbColQuery.AppendLine("Where sysobjects.xtype = 'U' ");
                        sbColQuery.AppendLine("and syscolumns.collation is not null ");
                        sbColQuery.AppendLine("and ");
                        // The target collation is written as a quoted literal, so the generated
                        // query compares it as text.
                        sbColQuery.AppendFormat("syscolumns.collation<> '{0}' \r\n",this.lblCollation.Text);
                        sbColQuery.AppendLine("order by tabname, column_name ");
                        sbColQuery.AppendLine("\\par");
                        sbColQuery.AppendLine("GO");
                        sbColQuery.AppendLine("\\par");

                        // The "s" format gives a sortable timestamp containing colons, which are
                        // not allowed in Windows file names, so each colon is replaced with an
                        // underscore.
                        string fileName = string.Format("{0}\\{1}_{2}.log", log_path, DB_Name,
                            System.DateTime.Now.ToString("s").Replace(":", "_"));

                        // File.CreateText overwrites any file of the same name; the timestamp
                        // keeps separate runs apart.
                        writer = File.CreateText(fileName);

                        string mark = "";
                        List<Table> tablesInfo = new List<Table>();

                        // Created outside the try so the finally block can still run "use master"
                        // on it.
                        System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();

                        try
                        {
                            conn.Open();
                            cmd.Connection = conn;
                            // A CommandTimeout of 0 lets the shrink and the metadata queries run
                            // for as long as they take.
                            cmd.CommandTimeout = 0;


                            // Lets the form repaint and handle input during the long synchronous
                            // work.
                            Application.DoEvents();

                            lblInfo.Text = string.Format("Iniciando verificação (Shrinking) ({0})", DB_Name);
                            lblInfo.Refresh();

                            // The first shrink runs before any check, so it happens even if the
                            // key check later stops the run.
                            cmd.CommandText = string.Format("DBCC SHRINKDATABASE ([{0}])", DB_Name);
                            writer.WriteLine(cmd.CommandText);
                            cmd.ExecuteNonQuery();


                            // Lists user tables except those whose name starts with "sys"; whether
                            // that prefix test ignores case depends on the database collation.
                            cmd.CommandText = "Select name from sys.tables Where type='U' and substring(name,1,3)<>'sys' order by name";

                            System.Data.SqlClient.SqlDataReader crs = cmd.ExecuteReader();

                            while (crs.Read())
                            {
                                Table t = new Table();
                                t.tableName = crs["name"].ToString();
                                tablesInfo.Add(t);
                            }

                            // Closed before the scripting queries below, because the connection
                            // can hold only one open reader.
                            crs.Close();


                            // The first part is to check if there are duplicate keys
                            //----------------------------------------------------------------------------
                            pgBar.Minimum = 1;
                            // Each table advances the bar once in the check pass and once in the
                            // rebuild pass. With 3 tables the maximum is 6: the first pass sets 1,
                            // 2, 3, leaving CurPrg at 4, and the second pass sets 4, 5, 6.
                            pgBar.Maximum = tablesInfo.Count * 2;
                            pgBar.Visible = true;
                            int CurPrg = 1;

                            for (int ii = 0; ii < tablesInfo.Count; ii++)
                            {
                                Application.DoEvents();

                                lblInfo.Text = string.Format("Verificando base de dados ({0}), tabela ({1})", DB_Name, tablesInfo[ii].tableName);
                                lblInfo.Refresh();
                                pgBar.Value = CurPrg;
                                pgBar.Refresh();

                                CurPrg++;

                                // All four scripts are captured now, before anything is dropped,
                                // because after the drops the catalog would no longer describe
                                // those objects.
                                tablesInfo[ii].lstPK = Script_PK(conn, tablesInfo[ii].tableName);
                                tablesInfo[ii].lstCON = Script_CONSTR(conn, tablesInfo[ii].tableName);
                                tablesInfo[ii].lstIDX = Script_IDX(conn, tablesInfo[ii].tableName);
                                tablesInfo[ii].lstStatistics = Script_Stats(conn, tablesInfo[ii].tableName);

                                // Only tables that have a column whose collation differs from the
                                // target are checked for collisions; the others cannot change.
                                if (this.TemCollationDiferenteNaTabela(null, conn, tablesInfo[ii].tableName))
                                {
                                    this.CheckKeys(conn, tablesInfo[ii]);
                                }
                            }
                            // Error texts from every table are combined so the log shows all
                            // collisions found in one pass.
                            System.Text.StringBuilder sbKeyErrors = new StringBuilder();

                            for (int ii = 0; ii < tablesInfo.Count; ii++)
                            {
                                if (tablesInfo[ii].sbErrors.Length > 0)
                                {
                                    sbKeyErrors.Append(tablesInfo[ii].sbErrors.ToString());
                                }
                            }

                            // Any collision or check failure stops the run before the backup and
                            // before any change to the database.
                            if (sbKeyErrors.Length > 0)
                            {
                                sbErr.AppendLine("\\par");
                                sbErr.AppendLine(DB_Name);
                                sbErr.AppendLine("\\par");

                                writer.WriteLine("Não é possível continuar a operação. Foram encontradas potenciais chaves duplicadas");
                                writer.WriteLine(sbKeyErrors.ToString());

                                // The command and connection are released here because the return
                                // below skips the database's finally block.
                                cmd.Dispose();
                                conn.Close();
                                conn.Dispose();

                                Cursor.Current = Cursors.Default;
                                lblInfo.Text = "";
                                pgBar.Visible = false;
                                MessageBox.Show("Não é possível continuar a operação. Foram encontradas potenciais chaves duplicadas.\r\nAnalise o log para identificar os duplicados", "Atenção:",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                                // Returning ends the click handler: later checked databases are
                                // not processed, and the final report is not built or shown.
                                return;

                            }


                            lblInfo.Text = string.Format("Efetuando backup da base de dados ({0})", DB_Name);
                            lblInfo.Refresh();

                            // The quote character comes in as {2}, so for database Sales the text
                            // reads "Backup Database [Sales] To Disk='BackSales_<timestamp>.bak'
                            // With Init". The relative file name is resolved by the server, not by
                            // this program. WITH INIT overwrites any backup sets already in that
                            // file.
                            cmd.CommandText = string.Format("Backup Database [{0}] To Disk={2}Back{0}_{1}.bak{2} With Init",
                                                    DB_Name, System.DateTime.Now.ToString("s").Replace(":", "_"),'\'');
                            writer.WriteLine(cmd.CommandText);
                            cmd.ExecuteNonQuery();

                            // Changes only the database's default collation; existing columns keep
                            // theirs, which is why each table is rebuilt below.
                            cmd.CommandText = string.Format("ALTER DATABASE [{0}] COLLATE {1}", DB_Name, DB_Collation_Name);
                            writer.WriteLine(cmd.CommandText);
                            cmd.ExecuteNonQuery();

                            cmd.Dispose();

                            // The connection used for the checks is replaced by a fresh one to the
                            // same database before the table rebuilds.
                            conn.Close();
                            conn.Dispose();

                            conn = new System.Data.SqlClient.SqlConnection();

                            conn.ConnectionString = MainMod.ConnStrManual(this.txtServer.Text, DB_Name,
                                                        this.txtLogin.Text, this.txtPassword.Text);
                            conn.Open();

                            cmd = new System.Data.SqlClient.SqlCommand();
                            cmd.Connection = conn;

                            // Set when a table fails, so the final shrink and the success entry
                            // are skipped for this database.
                            bool failed = false;
                            for (int ii = 0; ii < tablesInfo.Count; ii++)
                            {
                                string table_name = tablesInfo[ii].tableName;

                                // Carries on from where the check pass stopped, so the bar fills
                                // only once across both passes.
                                pgBar.Value = CurPrg;
                                pgBar.Refresh();
                                CurPrg++;

                                try
                                {

                                    lblInfo.Text = string.Format("Processando base de dados ({0}), tabela ({1})", DB_Name, table_name);
                                    lblInfo.Refresh();
                                    mark = string.Format("-- Tabela: {0} ", table_name);

                                    // The table banner is passed through MainMod.ZerarD with 80
                                    // and "*" before it is written, to set it off in the log.
                                    mark = MainMod.ZerarD(mark, 80, "*");

                                    writer.WriteLine(mark);

                                    Application.DoEvents();

                                    // Each table gets a new connection with a one-hour command
                                    // timeout, so a failure on one table does not leave the next
                                    // with the previous connection's session state.
                                    conn.Close();
                                    conn.Dispose();
                                    cmd.Dispose();

                                    conn = new System.Data.SqlClient.SqlConnection();

                                    conn.ConnectionString = MainMod.ConnStrManual(this.txtServer.Text, DB_Name,
                                                               this.txtLogin.Text, this.txtPassword.Text);
                                    conn.Open();
                                    cmd = new System.Data.SqlClient.SqlCommand();
                                    cmd.Connection = conn;
                                    cmd.CommandTimeout = 3600;


                                    // Checked again after ALTER DATABASE; a table whose character
                                    // columns all match the target is skipped entirely, with no
                                    // drop or recreate.
                                    if (this.TemCollationDiferenteNaTabela(null, conn, table_name))
                                    {

                                        // DBCC CLEANTABLE reclaims space from dropped
                                        // variable-length columns and runs once before the rebuild
                                        // and once after.
                                        cmd.CommandText = string.Format("DBCC CLEANTABLE ([{0}], [{1}])", DB_Name, table_name);
                                        writer.WriteLine(cmd.CommandText);
                                        cmd.ExecuteNonQuery();

                                        // Numbers the steps in the log. With 1 statistic, 1
                                        // primary key and 2 indexes, the planned drops are
                                        // numbered 1 to 4 and the creates 5 to 8.
                                        int iSerial = 0;

                                        // The full plan is logged before any statement runs, so
                                        // the log holds every drop and create script for the table
                                        // even if execution stops partway.
                                        mark = "--Passos a executar - Drop :";
                                        writer.WriteLine(mark);
                                        for (int i = 0; i < tablesInfo[ii].lstStatistics.Count; i++)
                                        {
                                            iSerial++;
                                            mark = string.Format("-- {1}\r\n{0}", tablesInfo[ii].lstStatistics[i].drop_script, iSerial);
                                            writer.WriteLine(mark);
                                        }

                                        for (int i = 0; i < tablesInfo[ii].lstPK.Count; i++)
                                        {
                                            iSerial++;
                                            mark = string.Format("-- {1}\r\n{0}", tablesInfo[ii].lstPK[i].drop_script, iSerial);
                                            writer.WriteLine(mark);
                                        }

                                        for (int i = 0; i < tablesInfo[ii].lstCON.Count; i++)
                                        {
                                            iSerial++;
                                            mark = string.Format("-- {1}\r\n{0}", tablesInfo[ii].lstCON[i].drop_script, iSerial);
                                            writer.WriteLine(mark);
                                        }

                                        for (int i = 0; i < tablesInfo[ii].lstIDX.Count; i++)
                                        {
                                            iSerial++;
                                            mark = string.Format("-- {1}\r\n{0}", tablesInfo[ii].lstIDX[i].drop_script, iSerial);
                                            writer.WriteLine(mark);
                                        }
                                        mark = "--Passos a executar - Create :";
                                        writer.WriteLine(mark);

                                        for (int i = 0; i < tablesInfo[ii].lstPK.Count; i++)
                                        {
                                            iSerial++;
                                            mark = string.Format("-- {1}\r\n{0}", tablesInfo[ii].lstPK[i].create_script, iSerial);
                                            writer.WriteLine(mark);
                                        }

                                        for (int i = 0; i < tablesInfo[ii].lstCON.Count; i++)
                                        {
                                            iSerial++;
                                            mark = string.Format("-- {1}\r\n{0}", tablesInfo[ii].lstCON[i].create_script, iSerial);
                                            writer.WriteLine(mark);
                                        }

                                        for (int i = 0; i < tablesInfo[ii].lstIDX.Count; i++)
                                        {
                                            iSerial++;
                                            mark = string.Format("-- {1}\r\n{0}", tablesInfo[ii].lstIDX[i].create_script, iSerial);
                                            writer.WriteLine(mark);
                                        }

                                        for (int i = 0; i < tablesInfo[ii].lstStatistics.Count; i++)
                                        {
                                            iSerial++;
                                            mark = string.Format("-- {1}\r\n{0}", tablesInfo[ii].lstStatistics[i].create_script, iSerial);
                                            writer.WriteLine(mark);
                                        }

                                        mark = "-- Passos executados :";
                                        writer.WriteLine(mark);
                                        // Numbering restarts so that each executed step carries
                                        // the same number it had in the plan above.
                                        iSerial = 0;
                                        // Statistics, the primary key, unique constraints and
                                        // indexes must all be dropped first: SQL Server refuses
                                        // ALTER COLUMN on a column that an index, key or statistic
                                        // depends on when its collation changes.
                                        for (int i = 0; i < tablesInfo[ii].lstStatistics.Count; i++)
                                        {
                                            iSerial++;
                                            cmd.CommandText = tablesInfo[ii].lstStatistics[i].drop_script;
                                            mark = string.Format("-- {1}\r\n{0}", cmd.CommandText, iSerial);
                                            writer.WriteLine(mark);
                                            cmd.ExecuteNonQuery();
                                        }

                                        for (int i = 0; i < tablesInfo[ii].lstPK.Count; i++)
                                        {
                                            iSerial++;
                                            cmd.CommandText = tablesInfo[ii].lstPK[i].drop_script;
                                            mark = string.Format("-- {1}\r\n{0}", cmd.CommandText, iSerial);
                                            writer.WriteLine(mark);
                                            cmd.ExecuteNonQuery();
                                        }

                                        for (int i = 0; i < tablesInfo[ii].lstCON.Count; i++)
                                        {
                                            iSerial++;
                                            cmd.CommandText = tablesInfo[ii].lstCON[i].drop_script;
                                            mark = string.Format("-- {1}\r\n{0}", cmd.CommandText, iSerial);
                                            writer.WriteLine(mark);
                                            cmd.ExecuteNonQuery();
                                        }

                                        for (int i = 0; i < tablesInfo[ii].lstIDX.Count; i++)
                                        {
                                            iSerial++;
                                            cmd.CommandText = tablesInfo[ii].lstIDX[i].drop_script;
                                            mark = string.Format("-- {1}\r\n{0}", cmd.CommandText, iSerial);
                                            writer.WriteLine(mark);
                                            cmd.ExecuteNonQuery();
                                        }



                                        // Runs with no transaction; any column that fails is
                                        // logged by ChangeCollation, and the table is then left
                                        // with its objects dropped.
                                        if (!this.ChangeCollation(null, conn, DB_Name, DB_Collation_Name, table_name, writer))
                                        {
                                            cmd.Dispose();
                                            conn.Close();
                                            conn.Dispose();

                                            Cursor.Current = Cursors.Default;
                                            lblInfo.Text = "";
                                            pgBar.Visible = false;
                                            MessageBox.Show(string.Format("Não é possível continuar a operação. Falha ao mudar collation da tabela {0}.\r\nAnalise o log para identificar as colunas afetadas",
                                                table_name), "Atenção:",
                                                MessageBoxButtons.OK, MessageBoxIcon.Error);

                                            // A failure at this stage stops the whole operation
                                            return;
                                        }

                                        // Recreated in the order primary key, unique constraints,
                                        // indexes, statistics, the same order as in the planned
                                        // section of the log.
                                        for (int i = 0; i < tablesInfo[ii].lstPK.Count; i++)
                                        {
                                            iSerial++;
                                            cmd.CommandText = tablesInfo[ii].lstPK[i].create_script;
                                            mark = string.Format("-- {1}\r\n{0}", cmd.CommandText, iSerial);
                                            writer.WriteLine(mark);
                                            cmd.ExecuteNonQuery();
                                        }

                                        for (int i = 0; i < tablesInfo[ii].lstCON.Count; i++)
                                        {
                                            iSerial++;
                                            cmd.CommandText = tablesInfo[ii].lstCON[i].create_script;
                                            mark = string.Format("-- {1}\r\n{0}", cmd.CommandText, iSerial);
                                            writer.WriteLine(mark);
                                            cmd.ExecuteNonQuery();
                                        }

                                        for (int i = 0; i < tablesInfo[ii].lstIDX.Count; i++)
                                        {
                                            iSerial++;
                                            cmd.CommandText = tablesInfo[ii].lstIDX[i].create_script;
                                            mark = string.Format("-- {1}\r\n{0}", cmd.CommandText, iSerial);
                                            writer.WriteLine(mark);
                                            cmd.ExecuteNonQuery();
                                        }

                                        // A statistic that cannot be recreated is skipped without
                                        // a log entry for the error, so it does not stop the table
                                        // or the run.
                                        for (int i = 0; i < tablesInfo[ii].lstStatistics.Count; i++)
                                        {
                                            iSerial++;
                                            cmd.CommandText = tablesInfo[ii].lstStatistics[i].create_script;
                                            mark = string.Format("-- {1}\r\n{0}", cmd.CommandText, iSerial);
                                            writer.WriteLine(mark);
                                            try
                                            {
                                                cmd.ExecuteNonQuery();
                                            }
                                            catch (System.Exception)
                                            {
                                            }
                                        }

                                        // The second CLEANTABLE runs after the column changes and
                                        // the rebuild of the table's objects.
                                        cmd.CommandText = string.Format("DBCC CLEANTABLE ([{0}], [{1}])", DB_Name, table_name);
                                        writer.WriteLine(cmd.CommandText);
                                        cmd.ExecuteNonQuery();

                                        // Closing banner for the table, built by MainMod.ZerarD in
                                        // the same way as the opening one.
                                        mark = MainMod.ZerarD("-- ", 80, "*");
                                        writer.WriteLine(mark);

                                    }

                                }
                                catch (Exception ex)
                                {
                                    // The database is listed as failed, the error is logged with
                                    // the table name, and the loop stops; any tables after this
                                    // one are not converted.
                                    sbErr.AppendLine("\\par");
                                    sbErr.AppendLine(DB_Name);
                                    sbErr.Append("\\par");
                                    writer.WriteLine("--Falha:\r\n--Tabela: {0}\r\n{1}", table_name, ex.Message);
                                    Cursor.Current = Cursors.Default;
                                    MessageBox.Show(string.Format("Ocorreu na conversão.\r\n{0}", ex.Message),
                                       "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Error);

                                    failed = true;
                                    break;
                                }
                                finally
                                {
                                    // use master
                                    cmd.CommandText = "use master";
                                    try
                                    {
                                        cmd.ExecuteNonQuery();
                                    }
                                    catch { /* Dont care */}
                                }
                            }


                            // Only a run with no failed table is shrunk again and listed as
                            // converted.
                            if (!failed)
                            {
                                lblInfo.Text = string.Format("Processando base de dados ({0}), shrink ", DB_Name);
                                lblInfo.Refresh();
                                cmd.CommandText = string.Format("DBCC SHRINKDATABASE ([{0}])", DB_Name);
                                writer.WriteLine(cmd.CommandText);
                                cmd.ExecuteNonQuery();

                                sbOk.AppendLine("\\par");
                                sbOk.AppendLine(DB_Name);
                                sbOk.AppendLine("\\par");
                            }

                            // Shows the bar full whether or not a table failed.
                            pgBar.Value = pgBar.Maximum;
                            pgBar.Refresh();
                        }
                        catch (Exception ex)
                        {
                            // Catches failures outside the per-table loop, such as shrink,
                            // scripting, backup or ALTER DATABASE errors, and records the database
                            // as failed; the loop then moves on to the next checked database.
                            Cursor.Current = Cursors.Default;
                            MessageBox.Show(string.Format("Ocorreu uma falha na conversão.\r\n{0}", ex.Message),
                               "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            sbErr.AppendLine("\\par");
                            sbErr.AppendLine(DB_Name);
                            sbErr.AppendLine("\\par");
                        }
                        finally
                        {
                            // Always returns the session to master and then releases the
                            // connection and the log file, whichever path was taken.
                            Cursor.Current = Cursors.Default;
                            // use master
                            cmd.CommandText = "use master";
                            try
                            {
                                cmd.ExecuteNonQuery();
                            }
                            catch { /* dont care */}

                            conn.Close();
                            conn.Dispose();
                            // Closing the writer flushes the per-database log.
                            writer.Close();
                        }

                        // Clears progress feedback before the next database.
                        lblInfo.Text = "";
                        pgBar.Visible = false;
                    }

                    Cursor.Current = Cursors.Default;
                }

                // Request to show panFinal before building the string 
                panFinal.BringToFront();
                // panFinal is brought to the front and moved to the origin while still hidden; it
                // is made visible only after the report is loaded.
                panFinal.Location = new Point(0, 0);

                // Final output
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                // With no failures the error section says so instead of being left empty.
                if (sbErr.Length == 0)
                {
                    sbErr.AppendLine("Não foram detetadas falhas");
                }

                // RTF header with Windows-1252 code page and a font table; the color table defines
                // \cf1 as red and \cf2 as blue, used below for failures and generated scripts.
                sb.AppendLine("{\\rtf1\\ansi\\ansicpg1252\\deff0\\nouicompat\\deflang2070{\\fonttbl{\\f0\\fswiss\\fprq2\\fcharset0 Arial;}{\\f1\\fnil\\fcharset0 Microsoft Sans Serif;}}");
                sb.AppendLine("{\\colortbl;\\red255\\green0\\blue0;\\red0\\green0\\blue255;}");
                sb.AppendLine("{\\*\\generator Riched20 10.0.26100}\\viewkind4\\uc1");
                // Accented letters are written as \' hex escapes in the 1252 code page, because
                // the header declares ANSI text.
                sb.AppendLine("\\pard\\widctlpar\\sa160\\sl252\\slmult1\\kerning2\\b\\f0\\fs24 Relat\\'f3rio final:\\par");
                sb.AppendLine("\\fs22 Bases de dados convertidas com sucesso:\\par");
                sb.Append("\\b0 ");
                // sbOk already holds \par-separated database names, so it is inserted raw.
                sb.AppendFormat("{0}", sbOk.ToString());
                sb.Append("\\par\\r\\n");
                sb.AppendLine("\\cf1\\b Falhas reportadas\\par");
                // Failures, or the no-failure line, appear in red after the bold heading is turned
                // off with \b0.
                sb.AppendFormat("\\b0 {0}\\par", sbErr.ToString());
                sb.AppendLine("\\cf0\\par");
                sb.AppendLine("Scripts para CheckDB:\\par");
                // CheckDB commands are printed in blue for the user to run afterwards.
                sb.AppendFormat("\\cf2 {0}\r\n ", sbExec.ToString());
                sb.AppendLine("\\cf0 Verifica\\'e7\\'e3o de collations diferentes nas bds\\par");
                sb.AppendLine("(Tem que vir tudo vazio\\par");
                // The collation check query for each database, printed in blue.
                sb.AppendFormat("\\cf2 {0}\\par", sbColQuery.ToString());
                sb.AppendLine("\\cf0\\par");
                sb.AppendLine("Caso tenham sido exibidas mensagens de erro, proceda em conformidade (Restore das bases de dados e reposi\\'e7\\'e3o do collation do servidor caso o mesmo tenha sido alterado).\\par");
                sb.AppendLine("\\par");
                sb.AppendLine("Execute DBCC CheckDB em todas as bases de dados. Caso existam falhas, corrija -as ou reponha os backups e, caso necess\\'e1rio, o servidor (bases de dados de sistema).\\kerning0\\b\\i\\f1\\fs32\\par");
                sb.AppendLine("}");


                // Setting Rtf parses the built string; a malformed fragment here would make the
                // assignment throw.
                this.richTextBox1.Rtf = sb.ToString();

                // The report is saved with a timestamp of its own, separate from the per-database
                // logs.
                this.richTextBox1.SaveFile(string.Format("{0}\\Result_{1}.rtf", log_path, System.DateTime.Now.ToString("s").Replace(":", "_")));
                // Read-only only after loading, since the program itself has to write the text
                // first.
                this.richTextBox1.ReadOnly = true;

                panFinal.Visible = true;

                // Recarregar a lista de Bds (Nomes nas tabelas de sistemas podem ter passado a caixa alta)
                Connect_Load_Databases();
                // Elapsed time measured from the start of the click, after the password check.
                TimeSpan difT = DateTime.Now - Ti;
                // Shows the duration in fractional minutes, for example 2.5 for two and a half
                // minutes.
                MessageBox.Show("FIM!\n"+ difT.TotalMinutes.ToString() + " minutos.");

            }
        }

        private void Cmd_StatementCompleted(object sender, StatementCompletedEventArgs e)
        {
            if(breakpoint)
            {
                string stop = "";
            }
        }

        /// <summary>
        /// Runs CheckIndex for every primary key, for each unique constraint and for each index
        /// whose script contains "unique"; failures collect in dbTable.sbErrors. The sp_help result
        /// is loaded at most once per table, and only if at least one key needs checking.
        /// </summary>
        private void CheckKeys(System.Data.SqlClient.SqlConnection conn, Table dbTable)
        {
            System.Data.DataSet ds = null;

            for (int i = 0; i < dbTable.lstPK.Count; i++)
            {
                if (dbTable.lstPK[i].create_script.ToLower().Contains("primary key"))
                {
                    // Loaded lazily so that tables with no key to check never run sp_help.
                    if (ds == null)
                        ds = Load_spHelpDataSet(conn, dbTable.tableName);
                    this.CheckIndex(conn, dbTable, dbTable.lstPK[i], ds);
                }
            }

            for (int i = 0; i < dbTable.lstCON.Count; i++)
            {
                if (dbTable.lstCON[i].create_script.ToLower().Contains("unique"))
                {
                    if (ds == null)
                        ds = Load_spHelpDataSet(conn, dbTable.tableName);

                    this.CheckIndex(conn, dbTable, dbTable.lstCON[i], ds);
                }
            }

            for (int i = 0; i < dbTable.lstIDX.Count; i++)
            {
                if (dbTable.lstIDX[i].create_script.ToLower().Contains("unique"))
                {
                    if (ds == null)
                        ds = Load_spHelpDataSet(conn, dbTable.tableName);
                    this.CheckIndex(conn, dbTable, dbTable.lstIDX[i], ds);
                }
            }
        }

        /// <summary>
        /// Runs sp_help for one table and returns all of its result sets; CheckIndex tells them
        /// apart by their first column name.
        /// </summary>
        private System.Data.DataSet Load_spHelpDataSet(System.Data.SqlClient.SqlConnection conn, string TableName)
        {
            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "sp_help @tn";
            cmd.Parameters.Add("@tn", System.Data.SqlDbType.NVarChar).Value = TableName;
            System.Data.SqlClient.SqlDataAdapter sda = new System.Data.SqlClient.SqlDataAdapter(cmd);
            System.Data.DataSet retDs = new DataSet();
            // Fill adds one DataTable per result set, so the column, identity, index and
            // constraint lists each arrive as a separate table.
            sda.Fill(retDs);
            return retDs;
        }

        private void CheckIndex(System.Data.SqlClient.SqlConnection conn, Table dbTable, Indexes idx, System.Data.DataSet set)
        {
            /*
             * Checks whether a unique key of the table would reject rows once the collation changes:
             * the key columns are copied into an empty temporary table that carries the same index
             * with the new collation, using the data types reported by sp_help
             */

            string create_script = idx.create_script;

            // Re-checks the script text, so a call for a non-unique index does nothing.
            if (create_script.ToLower().Contains("unique") || create_script.ToLower().Contains("primary key"))
            {

                // Get index name ...
                string index_name = idx.pkname;

                System.Collections.Generic.List<string> colsInIndex = new List<string>();
                // The scratch table is named from the real one, for example COLLATE_Orders_Check
                // for Orders.
                string tmpTable = string.Format("COLLATE_{0}_Check", dbTable.tableName);

                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = conn;

                try
                {
                    // Create a temporary table
                    cmd.CommandText = string.Format("Create Table [{0}] ([{0}_col] int null)", tmpTable);
                    // A table needs at least one column, so a nullable int placeholder is created
                    // first and the key columns are added afterwards.
                    cmd.ExecuteNonQuery();

                    // Wee need just a few columns now
                    bool got = false;
                    // The first result set that yields the key's columns wins; got stops the
                    // search after that.
                    foreach (System.Data.DataTable table in set.Tables)
                    {
                        // Extract the index/constraints columns, needed to build our structure ...
                        if (got) break;
                        // Index list: first column index_name, with index_keys holding a
                        // comma-separated list of key columns.
                        if (table.Columns[0].ColumnName.ToLower().Equals("index_name"))
                        {
                            for (int x = 0; x < table.Rows.Count; x++)
                            {
                                if (table.Rows[x][0].ToString().ToLower().Equals(index_name.ToLower()))
                                {
                                    // Example: "CustId, OrderNo(-)" becomes "CustId" and "
                                    // OrderNo" once the "(-)" descending marker is removed; spaces
                                    // are trimmed later.
                                    string[] ky = table.Rows[x]["index_keys"].ToString().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                    // we need to remove tags, like (-) or (desc) from keys
                                    for (int ww = 0; ww < ky.Length; ww++)
                                    {
                                        ky[ww] = ky[ww].Replace("(-)", "");
                                        ky[ww] = ky[ww].Replace("(desc)", "");
                                    }
                                    colsInIndex.AddRange(ky);
                                    got = true;
                                    break;
                                }
                            }
                        }
                        else if (table.Columns[0].ColumnName.ToLower().Equals("constraint_type"))
                        {
                            for (int x = 0; x < table.Rows.Count; x++)
                            {
                                if (table.Rows[x]["constraint_name"].ToString().ToLower().Equals(index_name.ToLower()))
                                {
                                    string[] ky = table.Rows[x]["constraint_keys"].ToString().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                    colsInIndex.AddRange(ky);
                                    got = true;
                                    break;
                                }
                            }

                        }
                    }

                    /*
                     * In Colls list we store the columns and data types for the temp table
                     */

                    List<ColsToCreate> Colls = new List<ColsToCreate>();

                    // If no key columns were found, nothing is added or inserted and only the
                    // scratch table is created and dropped.
                    if (colsInIndex.Count > 0)
                    {
                        for (int ii = 0; ii < colsInIndex.Count; ii++)
                        {
                            colsInIndex[ii] = colsInIndex[ii].Trim();
                        }
                        // After got the key columns, we search for the data types, and collations and identity definitions (if any)
                        foreach (System.Data.DataTable table in set.Tables)
                        {
                            // Column list: the first column holds the column name, with type,
                            // Length, Prec, Scale and Nullable used below.
                            if (table.Columns[0].ColumnName.ToLower().Equals("column_name"))
                            {
                                foreach (System.Data.DataRow dr in table.Rows)
                                {
                                    // Colls is filled in the order of the sp_help column list, not
                                    // the key order. Both sides of the insert use that same order,
                                    // so they stay aligned.
                                    for (int ii = colsInIndex.Count - 1; ii >= 0; ii--)
                                    {
                                        if (colsInIndex[ii].Equals(dr[0].ToString(), StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            ColsToCreate cls = new ColsToCreate();
                                            cls.colName = colsInIndex[ii];
                                            //get type
                                            if (dr["type"].ToString().ToLower().Equals("numeric"))
                                            {
                                                // Exact numerics keep their precision and scale so
                                                // the copied values fit unchanged.
                                                cls.colDataType = string.Format("numeric ({0},{1})", dr["Prec"], dr["Scale"]);
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("decimal"))
                                            {
                                                cls.colDataType = string.Format("decimal ({0},{1})", dr["Prec"], dr["Scale"]);
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("real"))
                                            {
                                                cls.colDataType = "real";
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("float"))
                                            {
                                                cls.colDataType = "float";
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("money"))
                                            {
                                                cls.colDataType = "money";
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("smallmoney"))
                                            {
                                                cls.colDataType = "smallmoney";
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("int"))
                                            {
                                                cls.colDataType = "int";
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("smallint"))
                                            {
                                                cls.colDataType = "smallint";
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("tinyint"))
                                            {
                                                cls.colDataType = "tinyint";
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("bigint"))
                                            {
                                                cls.colDataType = "bigint";
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("datetime"))
                                            {
                                                cls.colDataType = "datetime";
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("smalldatetime"))
                                            {
                                                cls.colDataType = "smalldatetime";
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("varchar"))
                                            {
                                                // Character key columns are declared with the target
                                                // collation; this is what makes the scratch index
                                                // compare values as the converted table will.
                                                cls.colDataType = string.Format("varchar ({0}) COLLATE {1}", dr["length"], this.lblCollation.Text);
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("nvarchar"))
                                            {
                                                cls.colDataType = string.Format("nvarchar ({0}) COLLATE {1}", dr["length"], this.lblCollation.Text);
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("char"))
                                            {
                                                cls.colDataType = string.Format("char ({0}) COLLATE {1}", dr["length"], this.lblCollation.Text);
                                            }
                                            else if (dr["type"].ToString().ToLower().Equals("nchar"))
                                            {
                                                cls.colDataType = string.Format("nchar ({0}) COLLATE {1}", dr["length"], this.lblCollation.Text);
                                            }
                                            else
                                            {
                                                // Unknown type ...
                                                throw new System.Exception("Tipo não suportado " + dr["type"].ToString());
                                            }

                                            // Nullability follows sp_help's Nullable column, which
                                            // may read "yes" or, on a Portuguese server, "sim".
                                            if (dr["nullable"].ToString().Trim().ToLower().Equals("yes") || dr["nullable"].ToString().Trim().ToLower().Equals("sim"))
                                            {
                                                cls.colDataType = string.Format("{0} NULL", cls.colDataType);
                                            }
                                            else
                                            {
                                                cls.colDataType = string.Format("{0} NOT NULL", cls.colDataType);
                                            }

                                            Colls.Add(cls);
                                        }
                                    }
                                }

                            }
                            else if (table.Columns[0].ColumnName.ToLower().Equals("identity"))
                            {
                                // there is the possibility of the key being and identity
                                if (table.Rows.Count > 0)
                                {
                                    for (int ii = 0; ii < Colls.Count; ii++)
                                    {
                                        if (Colls[ii].colName.Equals(table.Rows[0].ToString()))
                                        {
                                            Colls[ii].colDataType = string.Format("{0} identity ({1},{2})", Colls[ii].colDataType, table.Rows[0]["Seed"], table.Rows[0]["Increment"]);
                                        }
                                    }
                                }
                            }
                        }
                        // By colls we predict the sizes, data types and collations of the columns of the index ...
                        for (int ll = 0; ll < Colls.Count; ll++)
                        {
                            // Each key column is added to the scratch table with its derived type,
                            // collation and nullability.
                            cmd.CommandText = string.Format("Alter Table [{0}] Add [{1}] {2}", tmpTable, Colls[ll].colName, Colls[ll].colDataType);
                            cmd.ExecuteNonQuery();

                        }

                        // Create index / constraint in our temp table
                        cmd.CommandText = idx.create_script.Replace("." + dbTable.tableName, "." + tmpTable).Replace("[" + dbTable.tableName + "] ADD CONSTRAINT [", "[" + tmpTable + "] ADD CONSTRAINT [" + tmpTable + "_");
                        cmd.ExecuteNonQuery();

                        System.Text.StringBuilder sbc = new StringBuilder();
                        System.Text.StringBuilder sbc2 = new StringBuilder();

                        for (int ll = 0; ll < Colls.Count; ll++)
                        {
                            if (sbc.Length > 0)
                            {
                                sbc.Append(", ");
                                sbc2.Append(", ");
                            }
                            sbc.AppendFormat("[{0}]", Colls[ll].colName);
                            sbc2.AppendFormat("[{0}]", Colls[ll].colName);
                            // The SELECT side adds COLLATE to character columns so the source
                            // values are read under the target collation.
                            if (Colls[ll].colDataType.Contains(string.Format(" COLLATE {0}", this.lblCollation.Text)))
                            {
                                sbc2.AppendFormat(" COLLATE {0}", this.lblCollation.Text);
                            }

                        }

                        // Insert values into this table ignoring errors - where not inserted, we have constraint error

                        cmd.CommandText = string.Format("Insert Into [{0}] ({1}) (Select {2} from [{3}])",
                                                tmpTable, sbc.ToString(), sbc2.ToString(), dbTable.tableName);


                        try
                        {
                            // Copies every row's key columns in one INSERT ... SELECT. Under a
                            // case-insensitive target, "abc" and "ABC" collide on the scratch
                            // unique index, the whole statement fails and no rows are kept.
                            cmd.ExecuteNonQuery();

                        }
                        catch (System.Exception e)
                        {

                            // The server's error text is kept with the table and key name;
                            // CheckKeys' caller then stops before any change.
                            dbTable.sbErrors.AppendFormat("Chaves duplicadas {0}.{1}:\r\n{2}\r\n", dbTable.tableName, index_name, e.Message);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Any other failure, such as an unsupported type or a bad script, is also
                    // recorded, and it stops the run in the same way.
                    dbTable.sbErrors.AppendFormat("Falha na verificação {0}.{1}:\r\n{2}\r\n", dbTable.tableName, index_name, e.Message);
                }
                finally
                {
                    // Remove the temporary table ...
                    cmd.CommandText = string.Format("Drop Table [{0}]", tmpTable);
                    // The scratch table is dropped on every path; an error from this drop is not
                    // caught here and reaches butConverter_Click's outer handler.
                    cmd.ExecuteNonQuery();
                    // Destroy command
                    cmd.Dispose();
                }
            }

        }

        /// <summary>
        /// Alters each character column of table_name whose collation differs from the target,
        /// logging every statement. It keeps going after a failed column and returns false if any
        /// column failed. The caller drops the table's keys, indexes and statistics before calling
        /// and recreates them after.
        /// </summary>
        private bool ChangeCollation(System.Data.SqlClient.SqlTransaction trans,
                System.Data.SqlClient.SqlConnection conn, string dbname,
                string collation, string table_name, System.IO.StreamWriter writer)
        {
            bool retVal = true;

            System.Data.DataTable coll_data = new DataTable();
            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            cmd.Connection = conn;
            // The caller passes null, so each ALTER runs on its own with no enclosing transaction.
            cmd.Transaction = trans;
            cmd.CommandTimeout = 3600;

            System.Data.SqlClient.SqlDataAdapter sda = new System.Data.SqlClient.SqlDataAdapter(cmd);

            System.Text.StringBuilder sb = new StringBuilder();

            // Lists every column with its stored byte length, collation, type name and
            // nullability; the collation is empty for columns that are not character columns.
            sb.AppendLine(" SELECT c.name,c.max_length as Data_MaxLen,c.collation_name,TYP.name AS DataTypeName, TYP.max_length AS Type_MaxLen, c.is_nullable  ");
            sb.AppendLine(" FROM SYS.COLUMNS c ");
            sb.AppendLine(" JOIN SYS.TABLES t ON t.object_id = c.object_id ");
            sb.AppendLine(" INNER JOIN sys.types TYP ON TYP.user_type_id = c.user_type_id ");
            sb.AppendLine(" WHERE t.name = @tabela ");

            cmd.CommandText = sb.ToString();

            cmd.Parameters.Add("@tabela", SqlDbType.VarChar).Value = table_name;

            sda.SelectCommand = cmd;
            // SelectCommand is the same object as cmd, so this sets the fill timeout to 36000
            // seconds; it is set back to 3600 before the ALTERs.
            sda.SelectCommand.CommandTimeout = 36000;
            sda.Fill(coll_data);

            foreach (System.Data.DataRow dr in coll_data.Rows)
            {
                string db_col_collation = dr["collation_name"].ToString();
                string db_col_name = dr["name"].ToString();
                string dataTypeName = dr["DataTypeName"].ToString();
                string maxLen = dr["Data_MaxLen"].ToString();

                // Unicode types store two bytes per character, so max_length is halved.
                // nvarchar(50) has max_length 100 and becomes 50; "numeric" also starts with "n"
                // and is excluded.
                if (dataTypeName.ToLower().StartsWith("n") && !dataTypeName.ToLower().Equals("numeric"))
                {
                    maxLen = (MainMod.drint(dr["Data_MaxLen"])/2).ToString();
                }
                string alter_table_string = "";

                // Checked after the halving. For nvarchar(max), max_length is -1, which halves to
                // "0", and this branch then sets the length to "max".
                if (MainMod.drint(dr["Data_MaxLen"]) == -1)
                {
                    maxLen = "max";
                }

                string isNull = " NULL";
                // The ALTER restates nullability, since ALTER COLUMN resets it when the clause is
                // left out.
                if(MainMod.drint(dr["is_nullable"]) == 0)
                {
                    isNull = " NOT NULL";
                }

                // text and ntext take no length, so they get the form without brackets.
                if (dataTypeName.ToLower().Contains("text"))
                {
                    alter_table_string = string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] {2} COLLATE {3} {4}",
                                           table_name, db_col_name, dataTypeName, collation, isNull);
                }
                else
                {
                    // Example: "ALTER TABLE [Orders] ALTER COLUMN [Name] nvarchar(50) COLLATE
                    // Latin1_General_CI_AS  NOT NULL".
                    alter_table_string = string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] {2}({3}) COLLATE {4} {5}",
                                            table_name, db_col_name, dataTypeName, maxLen, collation, isNull);
                }

                // Removes the @tabela parameter from the earlier select, since the ALTER text uses
                // none.
                cmd.Parameters.Clear();
                cmd.CommandTimeout = 3600;

                // A column already in the target collation is left untouched; the test ignores
                // case and surrounding spaces.
                if (!db_col_collation.ToLower().Equals(collation.Trim().ToLower()))
                {

                    if (db_col_collation != null)
                    {
                        // Non-character columns have an empty collation and are skipped here, so
                        // only text-type columns are altered.
                        if (db_col_collation.Trim().Length > 0)
                        {
                            try
                            {
                                cmd.CommandText = alter_table_string;
                                
                                writer.WriteLine(cmd.CommandText);
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                // One failed column marks the result false and is logged with its
                                // old collation, but the remaining columns are still tried.
                                retVal = false;

                                writer.WriteLine(e.Message+db_col_collation);
                            }
                        }
                    }
                }

            }
            return retVal;
        }

        /// <summary>
        /// Returns true as soon as one column of tabela has a non-empty collation that differs from
        /// lblCollation, ignoring case and surrounding spaces; otherwise false. For example, a
        /// table whose columns have no collation and SQL_Latin1_General_CP1_CI_AS, compared with
        /// Latin1_General_CI_AS as target, returns true.
        /// </summary>
        private bool TemCollationDiferenteNaTabela(System.Data.SqlClient.SqlTransaction trans,System.Data.SqlClient.SqlConnection conn,    string tabela)
        {
            bool retVal = false;

            string dbCollation = this.lblCollation.Text;

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            cmd.Connection = conn;
            // The caller passes null here as well, so the query runs outside any transaction.
            cmd.Transaction = trans;

            System.Text.StringBuilder sb = new StringBuilder();

            sb.AppendLine(" SELECT c.name,c.max_length as Data_MaxLen,c.collation_name,TYP.name AS DataTypeName, TYP.max_length AS Type_MaxLen ");
            sb.AppendLine(" FROM SYS.COLUMNS c ");
            sb.AppendLine(" Inner JOIN SYS.TABLES t ON t.object_id = c.object_id ");
            sb.AppendLine(" INNER JOIN sys.types TYP ON TYP.user_type_id = c.user_type_id ");
            // OBJECT_ID resolves the bare name in the caller's default schema, like the object_id
            // lookups in the scripting queries.
            sb.AppendLine(" WHERE t.object_id = OBJECT_ID(@tabela) ");

            cmd.CommandText = sb.ToString();

            // 128 characters is the longest name SQL Server allows for an object.
            cmd.Parameters.Add("@tabela", SqlDbType.VarChar, 128).Value = tabela;

            // The reader holds the connection until it is closed below; the caller's next command
            // would fail while it is open.
            System.Data.SqlClient.SqlDataReader cursor = cmd.ExecuteReader();

            while (cursor.Read())
            {
                string db_col_collation = cursor["collation_name"].ToString();
                if (db_col_collation != null)
                {
                    db_col_collation = db_col_collation.Trim().ToLower();
                    if (db_col_collation.Length > 0)
                    {

                        // The target is trimmed and lower-cased on every row, just as the column's
                        // value is.
                        if (!db_col_collation.Equals(dbCollation.Trim().ToLower()))
                        {
                            retVal = true;
                            break;
                        }

                    }
                }
            }
            // Closed on both paths, since the early break leaves the loop before this line.
            cursor.Close();
            return retVal;
        }

        /// <summary>
        /// Hides the report panel and returns to the database list, which was reloaded after the
        /// run.
        /// </summary>
        private void butContinuar_Click(object sender, EventArgs e)
        {
            this.panFinal.Visible = false;
        }

        /// <summary>
        /// Checking or unchecking a row also selects it.
        /// </summary>
        private void lvwDatabases_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            this.lvwDatabases.setSelectedItem(e.Index);
        }

        /// <summary>
        /// Shows the help panel over the database list, disabling the authentication box and the
        /// convert button while it is open.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            this.groupBox1.Enabled = false;
            this.panRM.Visible = true;
            this.butConverter.Enabled = false;
        }

        /// <summary>
        /// Hides the help panel and enables the controls that button1_Click disabled.
        /// </summary>
        private void butRMast_Click(object sender, EventArgs e)
        {
            this.groupBox1.Enabled = true;
            this.panRM.Visible = false;
            this.butConverter.Enabled = true;
        }
    }
}
