using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Npgsql;

namespace ZenteVik.Tests
{
    /// <summary>
    /// The tests' own database (WRENCH_TEST_DB, loaded by the test command): EPCSysConfig.xml beside
    /// the test exe is pointed at it, and each test starts from empty tables.
    /// </summary>
    public static class TestDatabase
    {
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("WRENCH_TEST_DB")
            ?? "Host=127.0.0.1;Port=5432;Database=wrench_test;Username=wrench;Password=wrench";

        private static bool mbConfigured;

        public static void Configure()
        {
            if (mbConfigured) return;
            string sEncrypted = string.Empty, sErr = string.Empty;
            Shared.Cryptography.Encrypt_String(ConnectionString, ref sEncrypted, ref sErr);
            DataSet oDs = new DataSet();
            string sPath = Path.Combine(Application.StartupPath, "EPCSysConfig.xml");
            oDs.ReadXml(sPath, XmlReadMode.ReadSchema);
            oDs.Tables["CONFIG_DATA"].Rows.Find(new object[] { "OPTIONS", "Native DB Connect String" })["KEY_VALUE"] = sEncrypted;
            oDs.WriteXml(sPath, XmlWriteMode.WriteSchema);
            mbConfigured = true;
        }

        /// <summary>
        /// Empties every table, then runs the given statements.
        /// </summary>
        public static void Reset(params string[] asSql)
        {
            Configure();
            Exec("DO $$ DECLARE t text; BEGIN FOR t IN SELECT tablename FROM pg_tables WHERE schemaname = 'public' LOOP EXECUTE 'TRUNCATE TABLE ' || quote_ident(t) || ' RESTART IDENTITY'; END LOOP; END $$");
            foreach (string sSql in asSql)
                Exec(sSql);
        }

        public static void Exec(string sSql)
        {
            using (NpgsqlConnection oConn = new NpgsqlConnection(ConnectionString))
            {
                oConn.Open();
                using (NpgsqlCommand oCmd = new NpgsqlCommand(sSql, oConn))
                    oCmd.ExecuteNonQuery();
            }
        }

        public static DataTable Query(string sSql)
        {
            using (NpgsqlConnection oConn = new NpgsqlConnection(ConnectionString))
            {
                oConn.Open();
                DataTable oTable = new DataTable();
                using (NpgsqlCommand oCmd = new NpgsqlCommand(sSql, oConn))
                using (NpgsqlDataReader oReader = oCmd.ExecuteReader())
                    oTable.Load(oReader);
                return oTable;
            }
        }

        public static object Scalar(string sSql)
        {
            DataTable oTable = Query(sSql);
            return oTable.Rows.Count == 0 ? null : oTable.Rows[0][0];
        }
    }
}
