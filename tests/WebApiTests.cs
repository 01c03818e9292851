/*
 * Checks cWebAPI against a one-shot HTTP listener on a free loopback port. Serve starts the
 * listener, points a fresh SchedulerTools at it and runs the test's call. It then hands back what
 * the server received, so each test can check the request sent and the result returned. The
 * remaining tests cover a missing URL and the conversion of typed field lists into a DataSet,
 * which needs no server.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Nucleus_GateWay.Utilities;
using Xunit;
using ZenteVik.Meeting;

namespace ZenteVik.Tests
{
    /// <summary>
    /// cWebAPI against a Web API on a loopback port of the test's own.
    /// </summary>
    public class WebApiTests
    {
        /// <summary>
        /// Answers a single request with the given status and body and runs oCall against that
        /// server. It returns the request body, and the request path through sPath.
        /// </summary>
        private static string Serve(int iStatus, string sAnswer, Action<SchedulerTools> oCall, out string sPath)
        {
            // Binding to port 0 lets the system choose a free port; the listener is stopped at
            // once so that HttpListener can take the port.
            TcpListener oFree = new TcpListener(IPAddress.Loopback, 0);
            oFree.Start();
            int iPort = ((IPEndPoint)oFree.LocalEndpoint).Port;
            oFree.Stop();
            using (HttpListener oListener = new HttpListener())
            {
                oListener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
                oListener.Start();
                string sBody = null, sUrl = null;
                // The server task accepts exactly one request, then closes the response.
                Task oServer = Task.Run(() =>
                {
                    HttpListenerContext oContext = oListener.GetContext();
                    sUrl = oContext.Request.Url.AbsolutePath;
                    sBody = new StreamReader(oContext.Request.InputStream).ReadToEnd();
                    byte[] abAnswer = Encoding.UTF8.GetBytes(sAnswer);
                    oContext.Response.StatusCode = iStatus;
                    oContext.Response.OutputStream.Write(abAnswer, 0, abAnswer.Length);
                    oContext.Response.Close();
                });
                SchedulerTools oTools = new SchedulerTools { WebAPIURL = "http://127.0.0.1:" + iPort };
                oCall(oTools);
                // Waits up to ten seconds; if oCall sent no request, the body and path come back
                // null.
                oServer.Wait(10000);
                sPath = sUrl;
                return sBody;
            }
        }

        [Fact]
        public void PostSendsTheRequestAndReturnsTheTypedResponse()
        {
            MeetingReponse oResponse = null;
            MeetingRequest oRequest = new MeetingRequest { meeting = new List<Meeting.Meeting> { new Meeting.Meeting { meetingHeader = new MeetingHeader { SUBJECT = "Site review", ORDER_ID = 5 } } } };
            string sBody = Serve(200, "{\"OutputCreateMeetings\":[{\"MEETING_ID\":17}],\"meetingMailDetails\":{\"MAILS\":[[{\"FieldName\":\"MAIL_ID\",\"ValueType\":\"Int32\",\"Value\":5}]]}}",
                oTools => oResponse = new cWebAPI(ref oTools).Post<MeetingRequest, MeetingReponse>("Meeting/CreateMeeting", oRequest), out string sPath);

            // The relative route is sent under "/api/".
            Assert.Equal("/api/Meeting/CreateMeeting", sPath);
            Assert.Contains("\"SUBJECT\":\"Site review\"", sBody);
            Assert.Equal(17, oResponse.OutputCreateMeetings[0].MEETING_ID);
            // The "Int32" string in the JSON is read back as the DataType enum value.
            Assert.Equal(DataType.Int32, oResponse.meetingMailDetails["MAILS"][0][0].ValueType);
        }

        [Fact]
        public void PostReturnsDefaultAndKeepsTheErrorBodyOnAnHttpError()
        {
            // Error bodies are written to a dated file under DiagResult; deleting it first ensures
            // the text found below comes from this call.
            string sDiag = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DiagResult", "DiagResult_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt");
            File.Delete(sDiag);
            MeetingReponse oResponse = new MeetingReponse();
            Serve(500, "Meeting service failed: no venue", oTools => oResponse = new cWebAPI(ref oTools).Post<MeetingRequest, MeetingReponse>("Meeting/CreateMeeting", new MeetingRequest()), out _);

            // On a 500 status, Post returns null instead of throwing.
            Assert.Null(oResponse);
            Assert.Contains("Meeting service failed: no venue", File.ReadAllText(sDiag));
        }

        [Fact]
        public void PostWithoutAWebApiUrlThrowsItsMessage()
        {
            SchedulerTools oTools = new SchedulerTools();
            // With no WebAPIURL set, Post throws this message before any request is made.
            Exception oError = Assert.ThrowsAny<Exception>(() => new cWebAPI(ref oTools).Post<MeetingRequest, MeetingReponse>("Meeting/CreateMeeting", new MeetingRequest()));
            Assert.Equal("Please configure the Wrench WebAPI URL.", oError.Message);
        }

        [Fact]
        public void ConvertDataListToDataSetMakesOneTypedTablePerKey()
        {
            SchedulerTools oTools = null;
            Dictionary<string, List<List<BaseDataType>>> oList = new Dictionary<string, List<List<BaseDataType>>>
            {
                { "MAILS", new List<List<BaseDataType>> {
                    new List<BaseDataType> { new BaseDataType { FieldName = "MAIL_ID", ValueType = DataType.Int32, Value = 5L }, new BaseDataType { FieldName = "SUBJECT", ValueType = DataType.String, Value = "Agenda" } },
                    new List<BaseDataType> { new BaseDataType { FieldName = "MAIL_ID", ValueType = DataType.Int32, Value = 6L }, new BaseDataType { FieldName = "SUBJECT", ValueType = DataType.String, Value = null } } } },
                { "EMPTY", new List<List<BaseDataType>>() }
            };

            // The conversion does not need the tools, so null is passed.
            DataSet oDs = new cWebAPI(ref oTools).ConvertDataListToDataSet(oList);

            Assert.Equal(new[] { "MAILS", "EMPTY" }, new[] { oDs.Tables[0].TableName, oDs.Tables[1].TableName });
            // Column types follow ValueType rather than the value itself: the long 5L becomes an
            // int column.
            Assert.Equal(typeof(int), oDs.Tables["MAILS"].Columns["MAIL_ID"].DataType);
            Assert.Equal(typeof(string), oDs.Tables["MAILS"].Columns["SUBJECT"].DataType);
            Assert.Equal(6, oDs.Tables["MAILS"].Rows[1]["MAIL_ID"]);
            // A null Value is stored as DBNull.
            Assert.Equal(DBNull.Value, oDs.Tables["MAILS"].Rows[1]["SUBJECT"]);
            // A key with no rows gives a table with no columns.
            Assert.Empty(oDs.Tables["EMPTY"].Columns);

            oList["MAILS"].Add(new List<BaseDataType> { new BaseDataType { FieldName = "SENDER", ValueType = DataType.String, Value = "ann" } });
            // A third row holding only a SENDER field, which no column has, makes the conversion
            // throw.
            Assert.ThrowsAny<Exception>(() => new cWebAPI(ref oTools).ConvertDataListToDataSet(oList));
        }
    }
}
