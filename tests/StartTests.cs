/*
 * Checks start-up and helper behaviour. Building a SchedulerTools must load settings from the test
 * database and the config files. A job must fail with a readable reason when its config file is
 * absent. The text helpers of Nucleus_GateWay and the object-type mapping of Enumerators must give
 * the expected results. Tests that read the database call TestDatabase.Reset first, so each one
 * starts from the same seeded rows.
 */
using System.Collections.Generic;
using Xunit;

namespace ZenteVik.Tests
{
    public class StartTests
    {
        [Fact]
        public void OpenConfigReadsAndDecryptsTheConfiguration()
        {
            // Reset seeds SYS_CONFIG with server id 1, and this update changes it to 7, so the
            // ServerID check below proves the value is read from the table rather than taken from
            // the seed.
            TestDatabase.Reset("UPDATE SYS_CONFIG SET NATIVE_SERVER_ID = 7");
            SchedulerTools oTools = new SchedulerTools();
            Assert.Equal("http://127.0.0.1:8085/Wrench/WrenchENTService.asmx", oTools.oTools.ServerURL);
            Assert.Equal("ADMIN", oTools.oTools.LoginName);
            // Configure stored this connection string encrypted in EPCSysConfig.xml, so equality
            // with the plain string shows it was decrypted on load.
            Assert.Equal(TestDatabase.ConnectionString, oTools.oTools.Native);
            Assert.Equal(7, oTools.oTools.ServerID);
            Assert.Equal(-1, oTools.oTools.LocalServerID);
        }

        [Fact]
        public void AJobWithoutItsConfigurationFileFailsWithTheReason()
        {
            string sConfig = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "WrenchConfig.xml");
            // The file is moved rather than deleted, so the finally block can restore it for the
            // tests that run after this one.
            System.IO.File.Move(sConfig, sConfig + ".away");
            try
            {
                // RunJob reports failure as -1 and puts the reason in sErr.
                Assert.Equal(-1, TestDatabase.Run("CorrespondenceNotification", out _, out string sErr));
                Assert.Contains("Configuration file is missing", sErr);
            }
            finally
            {
                System.IO.File.Move(sConfig + ".away", sConfig);
            }
        }

        [Fact]
        public void AlignTextPadsLabelsToTheLongestAndUpperCasesTheFirstValue()
        {
            string sText = Nucleus_GateWay.AlignText(new List<string> { "Name:abc", "Project:xyz", "", "plain line" });
            // Labels are upper-cased and padded to the longest label, so "PROJECT" (7 letters) is
            // followed by a space before its colon. Only the first value is upper-cased ("ABC",
            // but "xyz"), the empty entry is dropped, and a line without a colon passes through
            // unchanged.
            Assert.Equal("NAME    :     ABC            \nPROJECT :     xyz            \nplain line", sText);
        }

        [Fact]
        public void RemoveMessageTagStripsIdTagsAndSkipsNulls()
        {
            // "<ID 12>" is stripped, the null entry is skipped, and the rest are joined with "\n";
            // a null array yields an empty string.
            Assert.Equal("Failed to save\nplain", Nucleus_GateWay.RemoveMessageTag(new[] { "<ID 12>Failed to save", null, "plain" }));
            Assert.Equal(string.Empty, Nucleus_GateWay.RemoveMessageTag(null));
        }

        [Fact]
        public void GetObjectTypeCodeMapsNamesAndAbbreviations()
        {
            Assert.Equal((int)Enumerators.Objects.Document, Enumerators.GetObjectTypeCode("doc"));
            Assert.Equal((int)Enumerators.Objects.Task, Enumerators.GetObjectTypeCode("TASK"));
            Assert.Equal((int)Enumerators.Objects.ChangeRequest, Enumerators.GetObjectTypeCode("Change Request"));
            Assert.Equal((int)Enumerators.Objects.ProductStructure, Enumerators.GetObjectTypeCode("BOM"));
            // Each object type, turned into its name for the MinutesOfMeeting module, must map
            // back to the same code.
            foreach (Enumerators.Objects eObject in new[] { Enumerators.Objects.ChangeRequest, Enumerators.Objects.Workflow, Enumerators.Objects.Masters, Enumerators.Objects.TimeSheet })
                Assert.Equal((int)eObject, Enumerators.GetObjectTypeCode(Enumerators.GetObjectTypeCode(eObject, Enumerators.Nucleus_Modules.MinutesOfMeeting)));
            // "BOM" maps to ProductStructure but the spelled-out name does not, and the failure is
            // a plain Exception carrying this message.
            Assert.Equal("Object type undefined!", Assert.Throws<System.Exception>(() => Enumerators.GetObjectTypeCode("PRODUCTSTRUCTURE")).Message);
        }
    }
}
