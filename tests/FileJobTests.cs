/*
 * Runs the scheduler's file jobs against throwaway folders under the temp path and a reseeded test
 * database. Each test then checks the files left on disk, the rows left in the tables, and the
 * log, journal or error text the job gives back. TestDatabase.Run starts a job by name and returns
 * its status with a log and an error text, while uploads and associations call Nucleus_GateWay and
 * SchedulerTools directly. Several tests point servers at localhost URLs and pin down how far a
 * job gets before a licence check stops it.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using ZenteVik.Nucleus_Common;
using ZenteVik.Nucleus_FileManager;

namespace ZenteVik.Tests
{
    /// <summary>
    /// The jobs that move, create or delete files: replication, the PDF queue, thumbnails, the
    /// cache, the drive checkout list, uploads and associated files.
    /// </summary>
    public class FileJobTests
    {
        /// <summary>
        /// A new empty folder of the test's own.
        /// </summary>
        private static string Folder(string sName)
        {
            string sPath = Path.Combine(Path.GetTempPath(), "wrench-tests", sName);
            // Deleting recursively first removes what an earlier run left, so existence checks see
            // only this run's files.
            if (Directory.Exists(sPath))
                Directory.Delete(sPath, true);
            Directory.CreateDirectory(sPath);
            return sPath;
        }

        /// <summary>
        /// Returning the path lets a test create and name a file in one expression.
        /// </summary>
        private static string Write(string sPath, string sText)
        {
            File.WriteAllText(sPath, sText);
            return sPath;
        }

        [Fact]
        public void HandleReplicationDeletesLocalRequestsAndLeavesSatelliteOnesAtTheLicenceCheck()
        {
            string sOld = Write(Path.Combine(Folder("replication"), "old.pdf"), "old");
            // Server 1 is type 0 with no parent, and server 2 is type 2 under it with a URL.
            // Request 5 is for server 1 and names a real file, and request 6 is for server 2.
            TestDatabase.Reset(
                "INSERT INTO SERVER_MST (SERVER_ID, SERVER_TYPE, PARENT_SERVER_ID, DISABLED, ALLOW_REPLICATION, SERVER_URL) VALUES"
                + " (1, 0, NULL, 0, 1, ''), (2, 2, 1, 0, 1, 'http://localhost/Satellite/WrenchServer.asmx')",
                "INSERT INTO FILE_REPLICA_DEL_REQUEST (FILE_ID, SERVER_ID, VAULT_PATH) VALUES (5, 1, '" + sOld + "'), (6, 2, '/vault/6_plan.pdf')");

            // The job still returns 1 when the request for the satellite stops at the licence
            // check. That request stays queued while the local file is deleted.
            Assert.Equal(1, TestDatabase.Run("HandleReplication", out string sLog, out _));

            Assert.False(File.Exists(sOld));
            Assert.Equal(new object[] { 6 }, TestDatabase.Query("SELECT FILE_ID FROM FILE_REPLICA_DEL_REQUEST").Rows.Cast<DataRow>().Select(r => r[0]));
            Assert.Contains("License file doesnot exists", sLog);
        }

        [Fact]
        public void FileReplicationTriesCopiesUpToTheLicenceCheckAndDeletesLocalFiles()
        {
            string sFolder = Folder("file-replication");
            string sPlan = Write(Path.Combine(sFolder, "plan.pdf"), "plan");
            string sOld = Write(Path.Combine(sFolder, "old.pdf"), "old");
            // File 5 sits on server 1 with a replica on server 2 at status 1. File 6 has a
            // deletion request on server 1 that points at a real file.
            TestDatabase.Reset(
                "INSERT INTO SERVER_MST (SERVER_ID, SERVER_TYPE, DISABLED, ALLOW_REPLICATION, SERVER_URL, SERVER_VAULT_PATH) VALUES"
                + " (1, 0, 0, 1, 'http://localhost/Wrench/WrenchENTService.asmx', '" + sFolder + "'), (2, 2, 0, 1, 'http://localhost/Satellite/WrenchServer.asmx', '/satellite/vault')",
                "INSERT INTO FILE_INDEX (FILE_ID, SERVER_ID, VAULT_PATH) VALUES (5, 1, '" + sPlan + "')",
                "INSERT INTO FILE_REPLICA (FILE_ID, SERVER_ID, STATUS) VALUES (5, 2, 1)",
                "INSERT INTO FILE_REPLICATION_LOG (FILE_ID, STATUS) VALUES (5, 1)",
                "INSERT INTO FILE_REPLICA_DEL_REQUEST (FILE_ID, SERVER_ID, VAULT_PATH) VALUES (6, 1, '" + sOld + "')");

            // The failed copy to server 2 makes the whole run return -1 and count one failure in
            // its log.
            Assert.Equal(-1, TestDatabase.Run("CFileReplication.HandleReplication", out string sLog, out _));

            Assert.Contains("There were 1 Failures.", sLog);
            DataRow oReplica = TestDatabase.Query("SELECT STATUS, VAULT_PATH, REMARKS FROM FILE_REPLICA").Rows[0];
            // The failed replica drops back to status 0 with no vault path and keeps the licence
            // message in REMARKS, and the source file is left in place.
            Assert.Equal(new object[] { 0, DBNull.Value }, new[] { oReplica["STATUS"], oReplica["VAULT_PATH"] });
            Assert.Contains("License file not found.", oReplica["REMARKS"].ToString());
            Assert.True(File.Exists(sPlan));
            // The local deletion request is still carried out and removed in the run that failed.
            Assert.False(File.Exists(sOld));
            Assert.Equal(0L, TestDatabase.Scalar("SELECT COUNT(*) FROM FILE_REPLICA_DEL_REQUEST"));

            TestDatabase.Reset();
            // With nothing seeded, the same job returns 1.
            Assert.Equal(1, TestDatabase.Run("CFileReplication.HandleReplication", out _, out _));
        }

        [Fact]
        public void HandlePdfQueueInvokesEachPublishingServerWithQueuedRequestsOnce()
        {
            // Server 3 is marked deleted. Server 1 has two requests at status 0, server 2 one at
            // status 2, server 3 one at status 0 and server 4 one at status 1.
            TestDatabase.Reset(
                "INSERT INTO PUBLISH_MST (PUBLISH_SERV_ID, PUBLISH_SERVER_URL, IS_DELETED) VALUES (1, 'http://localhost/Publish1', 0), (2, 'http://localhost/Publish2', 0), (3, 'http://localhost/Publish3', 1), (4, 'http://localhost/Publish4', 0)",
                "INSERT INTO PDF_CONVERSION_REQUEST (PUBLISH_SERV_ID, STATUS) VALUES (1, 0), (1, 0), (2, 2), (3, 0), (4, 1)");

            Assert.Equal(1, TestDatabase.Run("HandlePDFQueue", out _, out _));

            // Each matching journal line is one publishing call. The sorted second fields must be
            // exactly 1 and 2, so server 1's two requests give a single call and servers 3 and 4
            // get none.
            string[] asServers = Regex.Matches(TestDatabase.Journal(), @"InvokePublisingServer -1 (\S+) (\d),FORCE").Cast<Match>().Select(m => m.Groups[2].Value).OrderBy(s => s).ToArray();
            Assert.Equal(new[] { "1", "2" }, asServers);
        }

        [Fact]
        public void GenerateThumbNailsMakesThumbnailsOfTheVaultImagesAndSkipsOtherFiles()
        {
            string sVault = Folder("thumbnails");
            // A 600 by 300 image gives a 2:1 shape that the thumbnail size can be checked against.
            using (Bitmap oImage = new Bitmap(600, 300))
            using (FileStream oFile = File.Create(Path.Combine(sVault, "plan.png")))
                oImage.Save(oFile, ImageFormat.Png);
            Write(Path.Combine(sVault, "notes.txt"), "not an image");
            // The vault paths are joined with a backslash. Only file 5 has a replica row.
            TestDatabase.Reset(
                "INSERT INTO FILE_INDEX (FILE_ID, SERVER_ID, VAULT_PATH, TN_STATUS) VALUES (5, 1, '" + sVault + "\\plan.png', 0), (6, 1, '" + sVault + "\\notes.txt', 0)",
                "INSERT INTO FILE_REPLICA (FILE_ID, SERVER_ID, STATUS) VALUES (5, 2, 1)");

            Assert.Equal(1, TestDatabase.Run("GenerateThumbNails", out _, out _));

            string sThumbnail = Path.Combine(sVault, "ThumbNails", "5thumbnail.jpeg");
            // Reading the bytes into memory first leaves no handle open on the thumbnail file,
            // which Image.FromFile would hold until disposal.
            using (Image oThumbnail = Image.FromStream(new MemoryStream(File.ReadAllBytes(sThumbnail))))
                Assert.Equal(new[] { 120, 60 }, new[] { oThumbnail.Width, oThumbnail.Height });
            // SelectMany flattens the rows in FILE_ID order. File 5 gets status 1 and the
            // thumbnail's path, and the text file stays at status 0 with no path.
            Assert.Equal(new object[] { 1, sThumbnail, 0, DBNull.Value }, TestDatabase.Query("SELECT TN_STATUS, TN_FILE_PATH FROM FILE_INDEX ORDER BY FILE_ID").Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));
        }

        [Fact]
        public void ClearCacheDeletesOldTempFilesAndOldViewerCacheFolders()
        {
            // This folder sits under the application's startup path and is not emptied first, so
            // only the two named files are checked.
            string sTemp = Path.Combine(Application.StartupPath, "TEMP");
            Directory.CreateDirectory(sTemp);
            string sOldFile = Write(Path.Combine(sTemp, "old.tmp"), "old"), sNewFile = Write(Path.Combine(sTemp, "new.tmp"), "new");
            // The test expects entries last written two days ago to go and entries written now to
            // stay, both in TEMP and in the viewer cache.
            File.SetLastWriteTime(sOldFile, DateTime.Now.AddDays(-2));
            string sCache = Folder("viewer-cache");
            string sOldDir = Directory.CreateDirectory(Path.Combine(sCache, "old")).FullName, sNewDir = Directory.CreateDirectory(Path.Combine(sCache, "new")).FullName;
            Directory.SetLastWriteTime(sOldDir, DateTime.Now.AddDays(-2));
            // The CONFIG_JVUE row gives the viewer cache folder; without it the job fails with the
            // message checked at the end.
            TestDatabase.Reset("INSERT INTO CONFIG_JVUE (JVIEW_CASHE_FOLDER, USER_PROFILE_FILE_PATH, MARKUP_PATH) VALUES ('" + sCache + "', '/profiles', '')");

            Assert.Equal(1, TestDatabase.Run("ClearCache", out _, out _));

            Assert.Equal(new[] { false, true, false, true }, new[] { File.Exists(sOldFile), File.Exists(sNewFile), Directory.Exists(sOldDir), Directory.Exists(sNewDir) });
            TestDatabase.Reset();
            Assert.Equal(-1, TestDatabase.Run("ClearCache", out _, out string sErr));
            Assert.Equal("Jview setting not found.", sErr);
        }

        [Fact]
        public void ManageWrenchDriveCheckOutXmlListsTheCheckedOutDriveDocumentsWhenDirty()
        {
            string sShare = Folder("drive-share");
            // Server 1 shares the drive as letter W and is flagged dirty. Documents 100 and 101
            // map to files 5 and 6, and only file 5 is checked out, by ann.
            TestDatabase.Reset(
                "INSERT INTO SERVER_MST (SERVER_ID, DISABLED, WRENCH_DRIVE_SHARED_PATH, WRENCH_DRIVE_LETTER) VALUES (1, 0, '" + sShare + "', 'W')",
                "INSERT INTO SERVER_OBJECT_DIRTY_STATUS (SERVER_ID, DOC_DIRTY) VALUES (1, 1)",
                "INSERT INTO DOC_INFO (IDOC_ID, FILE_ID) VALUES (100, 5), (101, 6)",
                "INSERT INTO FILE_INDEX (FILE_ID, SERVER_ID, VAULT_TYPE, IS_CHECKEDOUT, COUT_BY, COUT_ON, VAULT_PATH) VALUES"
                + " (5, 1, 1, 1, 'ann', localtimestamp, '" + sShare + "/Harbour/plan.pdf'), (6, 1, 1, 0, NULL, NULL, '" + sShare + "/Harbour/notes.pdf')");

            Assert.Equal(1, TestDatabase.Run("ManageWrenchDriveCheckOutXml", out _, out _));

            DataSet oList = new DataSet();
            oList.ReadXml(Path.Combine(sShare, "TEMP", "Checkout.xml"));
            // The listed path swaps the share folder for the drive letter: the share path followed
            // by /Harbour/plan.pdf becomes W:/Harbour/plan.pdf.
            Assert.Equal(new object[] { "100", "ann", "W:/Harbour/plan.pdf" }, new[] { oList.Tables[0].Rows[0]["IDOC_ID"], oList.Tables[0].Rows[0]["CHECKOUTBY"], oList.Tables[0].Rows[0]["PATH"] });
            Assert.Single(oList.Tables[0].Rows);
            // The run clears the dirty flag. After the list is deleted, a second run with the flag
            // at 0 must not write it again.
            Assert.Equal(0, TestDatabase.Scalar("SELECT DOC_DIRTY FROM SERVER_OBJECT_DIRTY_STATUS"));
            File.Delete(Path.Combine(sShare, "TEMP", "Checkout.xml"));
            Assert.Equal(1, TestDatabase.Run("ManageWrenchDriveCheckOutXml", out _, out _));
            Assert.False(File.Exists(Path.Combine(sShare, "TEMP", "Checkout.xml")));
        }

        [Theory]
        [InlineData(1, 0)]
        [InlineData(2, 0)]
        [InlineData(3, 0)]
        [InlineData(1, 1)]
        public void UploadFileSendsTheFileToTheServersTempFolderInEachTransportMode(int iMode, int iEncryption)
        {
            // Binding port 0 gets a free port from the system; the listener is stopped at once so
            // FileServer can take that port.
            TcpListener oFree = new TcpListener(IPAddress.Loopback, 0);
            oFree.Start();
            int iPort = ((IPEndPoint)oFree.LocalEndpoint).Port;
            oFree.Stop();
            // At 2500 bytes the file is larger than a chunk size of 1 whether that counts bytes or
            // kilobytes.
            string sFile = Write(Path.Combine(Folder("upload"), "report.txt"), new string('x', 2500));
            // The transport mode comes from the test data. The seeded DP_LEVEL_DOC row has
            // GENO_KEY 3, the same value UploadFile gets as its last argument, and carries the
            // encryption flag.
            TestDatabase.Reset("UPDATE SYS_CONFIG SET FILE_CHUNK_SIZE = 1",
                "INSERT INTO CONFIG_TRANSPORT (FILE_TRANSPORT) VALUES (" + iMode + ")",
                "INSERT INTO USER_MSTR (LOGIN_NAME, FILE_UPLOAD_MODE) VALUES ('ADMIN', 1)",
                "INSERT INTO SERVER_MST (SERVER_ID, SERVER_URL) VALUES (1, 'http://127.0.0.1:" + iPort + "/Wrench/WrenchENTService.asmx')",
                "INSERT INTO DP_LEVEL_DOC (GENO_KEY, DOC_ENCRYPTION) VALUES (3, " + iEncryption + ")");
            string sUrl = "", sErr = "";
            int iEncrypted = -1;

            // FileServer listens on the chosen port only inside this block, so the download must
            // happen here.
            using (new FileServer(iPort))
            {
                Assert.Equal(1, new Nucleus_GateWay().UploadFile(sFile, ref sUrl, ref iEncrypted, ref sErr, 3));
                // The returned URL must point into the server's /Wrench/TEMP folder and keep the
                // .txt extension.
                Assert.Matches("^http://127.0.0.1:" + iPort + "/Wrench/TEMP/[^/]+\\.txt$", sUrl);
                byte[] abServed = new WebClient().DownloadData(sUrl);
                Assert.Equal(iEncryption, iEncrypted);
                // Plain uploads must come back byte for byte. For encrypted ones only the first 16
                // bytes are compared, so the check does not depend on the encrypted copy's length.
                if (iEncryption == 0)
                    Assert.Equal(File.ReadAllBytes(sFile), abServed);
                else
                    Assert.NotEqual(File.ReadAllBytes(sFile).Take(16), abServed.Take(16));
            }
        }

        /// <summary>
        /// Builds a one-row DataSet: columns ending in _ON are typed DateTime and all others
        /// object. Only the association type, link object and revision and the description are set,
        /// so the other fields start as DBNull.
        /// </summary>
        private static DataSet Association(string sLinkType)
        {
            DataSet oDs = new DataSet();
            DataTable oTable = oDs.Tables.Add();
            foreach (string sColumn in "ASSOCIATION_TYPE,LINK_OBJECT_ID,LINK_OBJECT_TYPE,LINK_OBJECT_REV_NO,ASSO_VER_NO,ASSOC_PURPOSE,LINK_OBJECT_VER_NO,RUN_ID,ROUTING_ID,ROUTING_SUB_ID,ORIGINAL_F_NAME,DESCRIPTION,REMARKS,DOC_ID_ASSO,FILE_ID,CREATED_BY,CREATED_ON,LAST_EDITED_BY,LAST_EDITED_ON".Split(','))
                oTable.Columns.Add(sColumn, sColumn.EndsWith("_ON") ? typeof(DateTime) : typeof(object));
            DataRow oRow = oTable.NewRow();
            oRow["ASSOCIATION_TYPE"] = 6;
            oRow["LINK_OBJECT_ID"] = 100;
            oRow["LINK_OBJECT_TYPE"] = sLinkType;
            oRow["LINK_OBJECT_REV_NO"] = 0;
            oRow["DESCRIPTION"] = "Site photo";
            oTable.Rows.Add(oRow);
            return oDs;
        }

        [Fact]
        public void AddAssociatedStoresTheFileEncryptedInTheVaultAndLinksIt()
        {
            string sVault = Folder("vault");
            string sFile = Write(Path.Combine(Folder("associate"), "photo.txt"), "photo of the site");
            // The counters make the new document id 70 and the file id 40. The DP_LEVEL_DOC row
            // with GENO_KEY 0 has encryption on, and document 100 is the one linked to.
            TestDatabase.Reset("UPDATE SYS_COUNTERS SET NEXT_DOC_ID = 70, NEXT_FILE_ID = 40",
                "INSERT INTO SERVER_MST (SERVER_ID, SERVER_VAULT_PATH, SERVER_URL) VALUES (1, '" + sVault + "', 'http://localhost/Wrench/WrenchENTService.asmx')",
                "INSERT INTO DP_LEVEL_DOC (GENO_KEY, DOC_ENCRYPTION) VALUES (0, 1)",
                "INSERT INTO DOC_INFO (IDOC_ID, REVISION_NO) VALUES (100, 0)");
            DataSet oDs = Association("DOC");
            string sErr = "";

            Assert.Equal(1, new SchedulerTools().Add_Associated(sFile, ref oDs, ref sErr));

            // The stored name is the file id, an underscore and the original name: 40_photo.txt.
            string sStored = Path.Combine(sVault, "40_photo.txt");
            Assert.True(File.Exists(sStored));
            Assert.NotEqual(File.ReadAllBytes(sFile), File.ReadAllBytes(sStored));
            // The vault path is stored with a backslash, and IS_ENCRYPTED is set to match the
            // differing bytes.
            Assert.Equal(new object[] { sVault + "\\40_photo.txt", 1 }, TestDatabase.Query("SELECT VAULT_PATH, IS_ENCRYPTED FROM FILE_INDEX WHERE FILE_ID = 40").Rows[0].ItemArray);
            Assert.Equal(new object[] { 70, 40, "photo.txt", "DOC" }, TestDatabase.Query("SELECT DOC_ID_ASSO, FILE_ID, ORIGINAL_F_NAME, LINK_OBJECT_TYPE FROM DOC_INFO_ASSO").Rows[0].ItemArray);
            // The new document id is also written back into the row of the DataSet passed in.
            Assert.Equal(70, oDs.Tables[0].Rows[0]["DOC_ID_ASSO"]);
            Assert.Equal(2, TestDatabase.Scalar("SELECT ASSOCIATION_STATUS FROM DOC_INFO WHERE IDOC_ID = 100"));
        }

        [Fact]
        public void AddAssociatedRefusesReadOnlyAndEmptyFilesAndFilesWithoutAnId()
        {
            string sFolder = Folder("associate-refused");
            string sReadOnly = Write(Path.Combine(sFolder, "locked.txt"), "locked");
            File.SetAttributes(sReadOnly, FileAttributes.ReadOnly);
            string sEmpty = Write(Path.Combine(sFolder, "empty.txt"), "");
            string sPhoto = Write(Path.Combine(sFolder, "photo.txt"), "photo");
            // A null NEXT_FILE_ID leaves no file id to issue.
            TestDatabase.Reset("UPDATE SYS_COUNTERS SET NEXT_FILE_ID = NULL",
                "INSERT INTO SERVER_MST (SERVER_ID, SERVER_VAULT_PATH) VALUES (1, '" + Folder("vault-refused") + "')");
            DataSet oDs = Association("DOC");
            string sErr = "";

            // Assert.Throws matches the exact type, so read-only and empty files must throw a
            // plain Exception, not return -1.
            Assert.Contains("'ReadOnly'", Assert.Throws<Exception>(() => new SchedulerTools().Add_Associated(sReadOnly, ref oDs, ref sErr)).Message);
            Assert.Equal("You cannot add a blank file.Please select another file.", Assert.Throws<Exception>(() => new SchedulerTools().Add_Associated(sEmpty, ref oDs, ref sErr)).Message);
            // A missing id is reported through the return value and sErr instead, and FILE_INDEX
            // must stay empty.
            Assert.Equal(-1, new SchedulerTools().Add_Associated(sPhoto, ref oDs, ref sErr));
            Assert.Contains("Failed to generate new object id", sErr);
            Assert.Equal(0L, TestDatabase.Scalar("SELECT COUNT(*) FROM FILE_INDEX"));
        }

        [Fact]
        public void FileEncryptStoresTheEncryptedFileAndReportsAFailedCopy()
        {
            string sFolder = Folder("encrypt");
            string sFile = Write(Path.Combine(sFolder, "plan.txt"), "plan of the harbour");
            // Random.Next excludes its upper bound, so the id falls between 1000 and 999999.
            int iFileId = new Random().Next(1000, 1000000);
            string sVaultFile = Path.Combine(sFolder, iFileId + "_plan.txt");
            TestDatabase.Reset();
            string sErr = "";

            Assert.Equal(1, new SchedulerTools().FileEncrypt(sFile, sVaultFile, iFileId, "", ref sErr));
            Assert.NotEqual(File.ReadAllBytes(sFile), File.ReadAllBytes(sVaultFile));
            // The second call aims at the target the first one created. The test expects -1 and
            // the target's name in sErr.
            Assert.Equal(-1, new SchedulerTools().FileEncrypt(sFile, sVaultFile, iFileId, "", ref sErr));
            Assert.Contains(iFileId + "_plan.txt", sErr);
        }
    }
}
