// Stand-in for the application server's Shared.Tools data gateway. The server's native database
// is PostgreSQL here: the code's SQL Server statements are translated by SqlServerDialect and run
// through Npgsql. The connection string is the encrypted "Native DB Connect String" of
// EPCSysConfig.xml in ApplicationPath, read when Initilise is called.
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Npgsql;

namespace Shared
{
    public class Tools
    {
        public class ToolsArgs : EventArgs
        {
            public bool Busy { get; set; }
        }

        public delegate void DelegateCallLights(object Sender, ToolsArgs e);

        public event DelegateCallLights CallLights;

        public string ApplicationName { get; set; }
        public string LoginName { get; set; }
        public string ApplicationPath { get; set; }
        public string ServerURL { get; set; }
        public string ProxyURL { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public int ServerID { get; set; } = -1;
        public int LocalServerID { get; set; } = -1;
        public string sToken { get; set; } = string.Empty;
        public ICredentials oCredentials { get; set; } = CredentialCache.DefaultCredentials;

        /// <summary>
        /// The connection string of the native database.
        /// </summary>
        public string Native { get; private set; }

        public int Initilise()
        {
            string sErr = string.Empty;
            string sEncrypted = string.Empty;
            string sConnection = string.Empty;
            try
            {
                DataSet oDs = new DataSet();
                oDs.ReadXml(Path.Combine(ApplicationPath, "EPCSysConfig.xml"), XmlReadMode.ReadSchema);
                DataRow oRow = oDs.Tables["CONFIG_DATA"].Rows.Find(new object[] { "OPTIONS", "Native DB Connect String" });
                if (oRow == null || Cryptography.Decrypt_String(oRow["KEY_VALUE"].ToString(), ref sConnection, ref sErr) != 1)
                    return -1;
                Native = sConnection.Replace("\0", "");
                return 1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public string CompileSQL(string sText)
        {
            return sText == null ? sText : sText.Trim().Replace("'", "''");
        }

        public int GetDate(ref string sDate, ref string rsErr)
        {
            DataSet oDs = null;
            if (GetData(Native, new[] { "*, SELECT GETDATE()" }, ref oDs, ref rsErr) != 1)
                return -1;
            sDate = Convert.ToDateTime(oDs.Tables[0].Rows[0][0]).ToString("yyyy-MM-dd HH:mm:ss");
            return 1;
        }

        /// <summary>
        /// Each statement is "&lt;table name&gt;, &lt;SQL&gt;" ("*" for the default name) and fills one
        /// table of a new DataSet, in order; empty slots of the array are skipped. "GET_NEXT_ID
        /// column, table" returns the counter and increments it.
        /// </summary>
        public int GetData(string sNative, string[] vsSqls, ref DataSet roDS, ref string rsErr)
        {
            DataSet oDs = new DataSet();
            int iRet = Batch(sNative, vsSqls, ref rsErr, (oCommand, i) =>
            {
                int iComma = vsSqls[i].IndexOf(',');
                string sName = vsSqls[i].Substring(0, iComma).Trim();
                string sSql = vsSqls[i].Substring(iComma + 1).Trim();
                DataTable oTable = new DataTable(sName == "*" ? "Table" + (i == 0 ? "" : i.ToString()) : sName);
                Match oNext = Regex.Match(sSql, @"^GET_NEXT_ID\s+(\w+)\s*,\s*(\w+)$", RegexOptions.IgnoreCase);
                oCommand.CommandText = oNext.Success
                    ? string.Format("UPDATE {1} SET {0} = {0} + 1 RETURNING {0} - 1 AS {0}", oNext.Groups[1].Value, oNext.Groups[2].Value)
                    : SqlServerDialect.Translate(sSql);
                using (NpgsqlDataReader oReader = oCommand.ExecuteReader())
                    oTable.Load(oReader);
                UpperCase(oTable);
                oDs.Tables.Add(oTable);
            });
            if (iRet == 1)
            {
                oDs.AcceptChanges();
                roDS = oDs;
            }
            return iRet;
        }

        /// <summary>
        /// Runs the batch (empty slots skipped, a leading "*," marker dropped) in one transaction;
        /// returns 1 when it is committed, or -1 with the database's message after rolling the
        /// batch back.
        /// </summary>
        public int ExecuteSQL(string sNative, string[] vsSqls, ref string[] vasMsg, ref string rsErr)
        {
            return Batch(sNative, vsSqls, ref rsErr, (oCommand, i) =>
            {
                oCommand.CommandText = SqlServerDialect.Translate(Regex.Replace(vsSqls[i], @"^\s*\*\s*,", ""));
                oCommand.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Runs oStatement for each statement of the batch that is not empty, in one transaction.
        /// </summary>
        private int Batch(string sNative, string[] vsSqls, ref string rsErr, Action<NpgsqlCommand, int> oStatement)
        {
            Lights(true);
            try
            {
                using (NpgsqlConnection oConn = Open(sNative))
                using (NpgsqlTransaction oTran = oConn.BeginTransaction())
                {
                    for (int i = 0; i < vsSqls.Length; i++)
                        if (!string.IsNullOrWhiteSpace(vsSqls[i]))
                            using (NpgsqlCommand oCommand = new NpgsqlCommand(string.Empty, oConn, oTran))
                                oStatement(oCommand, i);
                    oTran.Commit();
                }
                return 1;
            }
            catch (Exception ex)
            {
                rsErr = ex.Message;
                return -1;
            }
            finally
            {
                Lights(false);
            }
        }

        /// <summary>
        /// Runs a PostgreSQL query for the other stand-ins, its values passed as parameters @p0,
        /// @p1, ...; the columns come back upper-case, as GetData gives them.
        /// </summary>
        internal DataTable Query(string sSql, params object[] aoValues)
        {
            using (NpgsqlConnection oConn = Open(Native))
            using (NpgsqlCommand oCmd = Command(sSql, oConn, aoValues))
            using (NpgsqlDataReader oReader = oCmd.ExecuteReader())
            {
                DataTable oTable = new DataTable();
                oTable.Load(oReader);
                UpperCase(oTable);
                return oTable;
            }
        }

        /// <summary>
        /// Runs a PostgreSQL statement for the other stand-ins, its values passed as parameters;
        /// returns the number of rows it changed.
        /// </summary>
        internal int Execute(string sSql, params object[] aoValues)
        {
            using (NpgsqlConnection oConn = Open(Native))
            using (NpgsqlCommand oCmd = Command(sSql, oConn, aoValues))
                return oCmd.ExecuteNonQuery();
        }

        private static void UpperCase(DataTable oTable)
        {
            foreach (DataColumn oColumn in oTable.Columns)
                oColumn.ColumnName = oColumn.ColumnName.ToUpperInvariant();
        }

        private static NpgsqlCommand Command(string sSql, NpgsqlConnection oConn, object[] aoValues)
        {
            NpgsqlCommand oCmd = new NpgsqlCommand(sSql, oConn);
            for (int i = 0; i < aoValues.Length; i++)
                oCmd.Parameters.AddWithValue("p" + i, aoValues[i] ?? DBNull.Value);
            return oCmd;
        }

        private static NpgsqlConnection Open(string sNative)
        {
            if (string.IsNullOrEmpty(sNative))
                throw new InvalidOperationException("The native database is not configured (EPCSysConfig.xml, Native DB Connect String).");
            NpgsqlConnection oConn = new NpgsqlConnection(sNative);
            oConn.Open();
            return oConn;
        }

        private void Lights(bool bBusy)
        {
            CallLights?.Invoke(this, new ToolsArgs { Busy = bBusy });
        }
    }
}
