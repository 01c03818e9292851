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
        /// Empties every table but for the counters and system settings of db/schema.sql, then
        /// runs the given statements.
        /// </summary>
        public static void Reset(params string[] asSql)
        {
            Configure();
            File.Delete(ZenteVik.Nucleus_Common.NucleusService.JournalPath);
            Exec("DO $$ DECLARE t text; BEGIN FOR t IN SELECT tablename FROM pg_tables WHERE schemaname = 'public' LOOP EXECUTE 'TRUNCATE TABLE ' || quote_ident(t); END LOOP; END $$");
            Exec("INSERT INTO SYS_COUNTERS (NEXT_DOC_ID, NEXT_FILE_ID, NEXT_MAIL_ID, NEXT_PROJECT_MAIL_DETAILS_ID) VALUES (1, 1, 1, 1)");
            Exec("INSERT INTO SYS_CONFIG (NATIVE_SERVER_ID, DB_TYPE, IS_SMTP_AUTH_ENABLED, SSL_MODE) VALUES (1, 'SQL_SERVER', 0, 0)");
            foreach (string sSql in asSql)
                Exec(sSql);
        }

        /// <summary>
        /// Runs a job as the program does; returns its result, with its log and error.
        /// </summary>
        public static int Run(string sJob, out string sLog, out string sErr)
        {
            sLog = string.Empty;
            sErr = string.Empty;
            return Program.RunJob(sJob, ref sLog, ref sErr);
        }

        /// <summary>
        /// The calls recorded by the Nucleus service stand-ins since the last Reset.
        /// </summary>
        public static string Journal()
        {
            string sPath = ZenteVik.Nucleus_Common.NucleusService.JournalPath;
            return File.Exists(sPath) ? File.ReadAllText(sPath) : string.Empty;
        }

        /// <summary>
        /// The internal mails, one row a recipient: MAIL_TO, SUBJECT, MESSAGE, in mail order.
        /// </summary>
        public static DataTable Mails()
        {
            return Query("SELECT MR.MAIL_TO, MB.SUBJECT, MB.MESSAGE, MR.FOLDER_ID, MR.EXT_MAIL_PENDING FROM MAIL_BOX MB JOIN MAIL_RECIPIENTS MR ON MR.MAIL_ID = MB.MAIL_ID ORDER BY MB.MAIL_ID, MR.MAIL_TO");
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
