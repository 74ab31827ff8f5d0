using System.Data.SqlClient;

namespace GarvoVik
{
    /// <summary>
    /// Classe para Criar/Editar DML da BD Txt
    /// </summary>
    public static class cSQL
    {
        #region Create Table

        /// <summary>
        /// Cria Tabela na Base de Dados
        /// </summary>
        /// <param name="connDB">Ligação a BD Destino</param>
        /// <param name="TableName">Nome da Tabela a Criar</param>
        /// <param name="IDFieldName">Nome do Campo Autonumber a Criar</param>
        /// <param name="CreatePK">SE TRUE Cria a chave principal da Tabela</param>
        /// <param name="Clustered"> Nas PKs se True Indice Clustered </param>
        public static bool CreateTable(SqlConnection connDB, string TableName, string IDFieldName, bool CreatePK, bool Clustered)
        {
            // The connection must already be open: a closed connection makes ExecuteNonQuery
            // throw, and that is reported only as a false result. A null IDFieldName throws here,
            // before any try block.
            bool bRes = false;
            if (IDFieldName.Trim().Length == 0)
            {
                IDFieldName = "NumRegisto";
            }

            // cria a table e o campo Autonumber
            try
            {
                // The table gets one column: a numeric(18,0) identity starting at 1 and stepping
                // by 1. TableName and IDFieldName go into the text unchanged, so they must already
                // be valid SQL Server identifiers.
                string SQL = string.Format("Create Table {0} ( {1} numeric (18,0) not null Identity (1,1))", TableName, IDFieldName);
                var cmd = new SqlCommand();
                cmd.Connection = connDB;
                cmd.CommandText = SQL;
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                bRes = true;
            }
            catch
            {
            }

            // cria os indices
            if (CreatePK)
            {
                // This step runs even when Create Table failed, for example when the table already
                // exists. A failure here turns a successful create into false.
                try
                {
                    string ixClustered = "";
                    if (Clustered)
                    {
                        ixClustered = "Clustered";
                    }
                    // Example: "Clientes", "NumRegisto", Clustered true gives "Alter Table
                    // Clientes With NoCheck add Constraint PK_Clientes Primary Key Clustered
                    // (NumRegisto)". With Clustered false the slot is empty, so SQL Server applies
                    // its default index type for the key.
                    string SQL = string.Format("Alter Table {0} With NoCheck add Constraint PK_{0} Primary Key {1} ({2})", TableName, ixClustered, IDFieldName);
                    var cmd = new SqlCommand();
                    cmd.Connection = connDB;
                    cmd.CommandText = SQL;
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                }
                catch
                {
                    bRes = false;
                }
            }
            // This is true only if Create Table succeeded and, when requested, the key was added.
            // A key added to an existing table still returns false.
            return bRes;
        }

        #endregion

        #region Alterar Estrutura de tabelas

        /// <summary>
        /// Adiciona Campo Nova Tabela (ALTER TABLE)
        /// </summary>
        /// <param name="connDb">Ligação a BD Destino</param>
        /// <param name="TableName">Nome da Tabela a Criar/Alterar</param>
        /// <param name="FieldName">Nome Campo a Criar</param>
        /// <param name="FieldDef">Definição do campo Ex: VarChar(100), Decimal(36,13)</param>
        /// <returns>TRUE se Campo criado</returns>
        public static bool AddField(SqlConnection connDb, string TableName, string FieldName, string FieldDef)
        {
            bool bRes = false;
            try
            {
                // Example: "Clientes", "Nome", "VarChar(100)" gives "Alter Table Clientes Add Nome
                // VarChar(100)". Any error, such as a duplicate column name, yields false.
                string SQL = string.Format("Alter Table {0} Add {1} {2}", TableName, FieldName, FieldDef);
                var cmd = new SqlCommand();
                cmd.CommandText = SQL;
                cmd.Connection = connDb;
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                bRes = true;
            }
            catch
            {
            }
            return bRes;
        }

        /// <summary>
        /// Altera campo (ALTER Table)
        /// </summary>
        /// <param name="connDb">ligação BD</param>
        /// <param name="TableName">Nome da Tabela</param>
        /// <param name="FieldName">Nome do Campo</param>
        /// <param name="FieldDef">Novo type de campo</param>
        /// <returns>TRUE no Sucesso</returns>
        public static bool ChangeField(SqlConnection connDb, string TableName, string FieldName, string FieldDef)
        {
            bool bRes = false;
            try
            {
                // FieldDef must be the full new type, for example "Decimal(36,13)". SQL Server
                // rejects the change if existing data cannot convert, and that shows here only as
                // false.
                string SQL = string.Format("Alter Table {0} Alter Column {1} {2}", TableName, FieldName, FieldDef);
                var cmd = new SqlCommand();
                cmd.CommandText = SQL;
                cmd.Connection = connDb;
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                bRes = true;
            }
            catch
            {
            }
            return bRes;
        }

        #endregion

        #region Gestão de Indices da Tabelas

        /// <summary>
        /// Cria Index na Tabela
        /// </summary>
        /// <param name="connDb">Ligaçao BD</param>
        /// <param name="TableName">Tabela</param>
        /// <param name="IXName">Nome do Indice</param>
        /// <param name="ColumnList">Colunas do Indice separadas por ,</param>
        /// <param name="Unique">Indice Unique</param>
        /// <param name="Clustered">Indice Clustered</param>
        /// <returns>TRUE no Sucesso</returns>
        public static bool CreateIndex(SqlConnection connDb, string TableName, string IXName, string ColumnList, bool Unique, bool Clustered)
        {
            bool bRes = false;
            string xUni = "";
            string xCLust = "";
            if (Unique)
            {
                xUni = "Unique";
            }

            if (Clustered)
            {
                xCLust = "Clustered";
            }

            // Example: Unique true and Clustered false gives "Create Unique  Index IX_A on T
            // (a,b)". The extra space from the empty slot does not matter. The text is built
            // before the try, and only execution errors return false.
            string SQL = string.Format("Create {0} {1} Index {2} on {3} ({4})", xUni, xCLust, IXName, TableName, ColumnList);
            try
            {
                var cmd = new SqlCommand();
                cmd.Connection = connDb;
                cmd.CommandText = SQL;
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                bRes = true;
            }
            catch (System.Exception)
            {
            }
            return bRes;
        }

        #endregion

        #region Execução de Comados

        /// <summary>
        /// Execura Statements de Alteração de Schemas constroi Statements para sqlo Pure
        /// </summary>
        /// <param name="connDb">Ligaçao BD</param>
        /// <param name="ToExec">Statement a executar</param>
        public static bool ExecStatement(SqlConnection connDb, string ToExec)
        {
            bool bRes = false;
            try
            {
                // ToExec runs exactly as given, with no parameters. Any SQL error returns false.
                var cmd = new SqlCommand();
                cmd.CommandText = ToExec;
                cmd.Connection = connDb;
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                bRes = true;
            }
            catch
            {
            }
            return bRes;
        }
        #endregion
    }
}
