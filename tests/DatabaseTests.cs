/*
 * Checks the scheduler's database gateway against a test database that each test reseeds through
 * TestDatabase.Reset before calling SchedulerTools, then reads the outcome back with TestDatabase.
 * The cases cover how GetData names and orders its tables, how GetNextID advances one counter
 * column, the rollback of a failing ExecuteSQL batch, and the SYS_CONFIG row behind the native
 * server id and the database type.
 */
using System.Data;
using Xunit;

namespace ZenteVik.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void GetDataReturnsOneTablePerStatementInOrder()
        {
            TestDatabase.Reset("INSERT INTO USER_MSTR (LOGIN_NAME, USER_NAME) VALUES ('ann', 'Ann'), ('bob', 'Bob')",
                "INSERT INTO ORDER_MASTER (ORDER_ID, ORDER_NO) VALUES (5, 'P-5')");
            DataSet oDs = new DataSet();
            // The stale table OLD makes the count of two below show that GetData replaces the
            // DataSet passed in rather than adding to it.
            oDs.Tables.Add("OLD");
            string sErr = "";
            // The "*" statement keeps the default table name. The second statement names its table
            // ORDERS and uses the SQL Server form TOP 1.
            int iRet = new SchedulerTools().GetData(new[] { "*, SELECT LOGIN_NAME FROM USER_MSTR ORDER BY LOGIN_NAME", "ORDERS, SELECT TOP 1 ORDER_NO FROM ORDER_MASTER" }, ref oDs, ref sErr);
            Assert.Equal(1, iRet);
            Assert.Equal(2, oDs.Tables.Count);
            Assert.Equal(new object[] { "ann", "bob" }, new[] { oDs.Tables[0].Rows[0]["LOGIN_NAME"], oDs.Tables[0].Rows[1]["LOGIN_NAME"] });
            Assert.Equal("ORDERS", oDs.Tables[1].TableName);
            Assert.Equal("P-5", oDs.Tables[1].Rows[0]["ORDER_NO"]);
        }

        [Fact]
        public void GetNextIdGivesConsecutiveIds()
        {
            TestDatabase.Reset("UPDATE SYS_COUNTERS SET NEXT_FILE_ID = 41, NEXT_DOC_ID = 7");
            SchedulerTools oTools = new SchedulerTools();
            int iFirst = 0, iSecond = 0;
            string sErr = "";
            Assert.Equal(1, oTools.GetNextID("NEXT_FILE_ID", "SYS_COUNTERS", ref iFirst, ref sErr));
            Assert.Equal(1, oTools.GetNextID("NEXT_FILE_ID", "SYS_COUNTERS", ref iSecond, ref sErr));
            // Seeded at 41, the counter gives 41 and then 42 and ends at 43. NEXT_DOC_ID staying
            // at 7 shows that only the named column moves.
            Assert.Equal(new[] { 41, 42 }, new[] { iFirst, iSecond });
            Assert.Equal(43, TestDatabase.Scalar("SELECT NEXT_FILE_ID FROM SYS_COUNTERS"));
            Assert.Equal(7, TestDatabase.Scalar("SELECT NEXT_DOC_ID FROM SYS_COUNTERS"));
        }

        [Fact]
        public void ExecuteSqlRollsAFailingBatchBack()
        {
            TestDatabase.Reset();
            int[] aiStatus = new int[1];
            string sErr = "";
            // The valid INSERT runs before the UPDATE on a missing table, so an empty USER_MSTR
            // afterwards shows the whole batch was rolled back.
            int iRet = new SchedulerTools().ExecuteSQL(new[] { "INSERT INTO USER_MSTR (LOGIN_NAME) VALUES ('ann')", "UPDATE NO_SUCH_TABLE SET X = 1" }, ref aiStatus, ref sErr);
            Assert.Equal(-1, iRet);
            Assert.Equal(-1, aiStatus[0]);
            // PostgreSQL folds unquoted names to lower case, so its error names the table that
            // way; its COUNT(*) is a bigint, hence 0L.
            Assert.Contains("no_such_table", sErr);
            Assert.Equal(0L, TestDatabase.Scalar("SELECT COUNT(*) FROM USER_MSTR"));
        }

        [Fact]
        public void NativeServerAndDatabaseTypeComeFromSysConfig()
        {
            TestDatabase.Reset("DELETE FROM SYS_CONFIG");
            SchedulerTools oTools = new SchedulerTools();
            string sErr = "";
            // With SYS_CONFIG empty both lookups fail. After the row is added, the same instance
            // gives 3 and succeeds, so a failed lookup is not kept between calls.
            Assert.Equal(-1, oTools.GetNativeServerID());
            Assert.Equal(-1, oTools.SetDatabaseType(ref sErr));
            Assert.Equal("Control data is missing, please contact your administrator", sErr);
            TestDatabase.Exec("INSERT INTO SYS_CONFIG (NATIVE_SERVER_ID, DB_TYPE) VALUES (3, 'ORACLE')");
            Assert.Equal(3, oTools.GetNativeServerID());
            Assert.Equal(1, oTools.SetDatabaseType(ref sErr));
        }
    }
}
