/*
 * Sends JSON POST requests to a web API whose base address comes from the SchedulerTools given to
 * the constructor, and turns a dictionary of field lists into a DataSet. Post builds the address
 * through FrameUrl on each call, so WebAPIURL must be set before the first request. It serializes
 * the request with Json.NET and deserializes the reply into the response type. When the server
 * answers with an error body, Post records that body in a daily log file and returns the default
 * value instead of throwing. ConvertDataListToDataSet does not use the stored tools.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Nucleus_GateWay;
using Nucleus_GateWay.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace ZenteVik
{
    public class cWebAPI
    {
        /// <summary>
        /// Read only by FrameUrl, for the base address.
        /// </summary>
        private SchedulerTools oTools;
        public cWebAPI(ref SchedulerTools roTools)
        {
            this.oTools = roTools;
        }

        public TResponse Post<TRequest, TResponse>(string endPoint, TRequest RequestData)
        {
            TResponse oResponse = default(TResponse);
            try
            {
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(this.FrameUrl(endPoint));
                oRequest.ContentType = "application/json";
                oRequest.Method = "POST";
                // Timeout is in milliseconds, so 1800000 is 30 minutes. When it expires the
                // WebException carries no response and is rethrown below.
                oRequest.Timeout = 1800000;
                // Disposing the writer closes the request stream, which must happen before
                // GetResponse sends the body.
                using (StreamWriter streamWriter = new StreamWriter(oRequest.GetRequestStream()))
                {
                    string sBody = JsonConvert.SerializeObject(RequestData);
                    streamWriter.Write(sBody);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                // GetResponse throws WebException for error status codes, which moves control to
                // the catch below and skips deserialization.
                HttpWebResponse httpWebResponse = (HttpWebResponse)oRequest.GetResponse();
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    string sBody = streamReader.ReadToEnd();
                    oResponse = JsonConvert.DeserializeObject<TResponse>(sBody);
                }
            }
            catch (WebException ex)
            {
                // When the server sent a response, the error is logged and swallowed, so Post
                // returns default(TResponse), null for reference types. Without one, as on a
                // timeout or connection failure, the exception is rethrown.
                if (ex.Response != null)
                {
                    using (WebResponse response = ex.Response)
                    {
                        HttpWebResponse httpWebResponse = (HttpWebResponse)response;
                        Console.WriteLine("Error code: {0}", httpWebResponse.StatusCode);
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            using (StreamReader streamReader = new StreamReader(responseStream))
                            {
                                string sBody = streamReader.ReadToEnd();
                                string sDiagFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DiagResult");
                                if (!Directory.Exists(sDiagFolder))
                                    Directory.CreateDirectory(sDiagFolder);
                                // One log file per day under DiagResult in the application base
                                // directory, named by day-month-year. Each entry is appended after
                                // an asterisk separator and a timestamp.
                                string sDiagFile = Path.Combine(sDiagFolder, "DiagResult_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt");
                                string sSeparator = "\r\n" + "************************************";
                                string sEntry = string.Concat(sSeparator + "\r\n" + DateTime.Now.ToString("dd-MMM-yyyy h:mm:ss:ffff tt"), "\r\n", sBody);
                                File.AppendAllText(sDiagFile, sEntry);
                                Debug.Print(sBody);
                            }
                        }
                    }
                }
                else
                    throw;
            }
            catch (Exception)
            {
                throw;
            }
            return oResponse;
        }

        /// <summary>
        /// Adds a slash to the base when missing, then "api/" and the endpoint, so a base with or
        /// without a trailing slash gives the same address. A null or empty base throws before any
        /// request is made.
        /// </summary>
        private string FrameUrl(string endUrl)
        {
            string sBaseUrl = oTools.WebAPIURL;
            if (string.IsNullOrEmpty(sBaseUrl))
            {
                throw new Exception("Please configure the Wrench WebAPI URL.");
            }
            if (!sBaseUrl.EndsWith("/"))
            {
                sBaseUrl += "/";
            }
            return string.Format("{0}api/{1}", sBaseUrl, endUrl);
        }

        /// <summary>
        /// Builds one DataTable per dictionary entry, named by its key and taken in the
        /// dictionary's enumeration order through ElementAt.
        /// </summary>
        public DataSet ConvertDataListToDataSet(Dictionary<string, List<List<BaseDataType>>> oDataList)
        {
            // Stays null when the input is null. Any exception is thrown to the caller.
            DataSet oDataSource = null;
            DataTable oTable = null;
            DataColumn oColumn = null;
            DataRow oRow = null;
            
            try
            {
                if (oDataList != null)
                {
                    oDataSource = new DataSet();
                    int iLastTable = oDataList.Count - 1;
                    int iTable = 0;
                    while (true)
                    {
                        if (iTable > iLastTable)
                        {
                            break;
                        }
                        KeyValuePair<string, List<List<BaseDataType>>> oPair = oDataList.ElementAt<KeyValuePair<string, List<List<BaseDataType>>>>(iTable);
                        oTable = new DataTable
                        {
                            TableName = oPair.Key
                        };
                        int iLastRow = oPair.Value.Count - 1;
                        int iRow = 0;
                        while (true)
                        {
                            if (iRow > iLastRow)
                            {
                                break;
                            }
                            List<BaseDataType> oFields = oPair.Value[iRow];
                            // Columns come from the first row only. Later rows set values by field
                            // name, so a field absent from the first row makes the indexer throw,
                            // and a field a row omits stays DBNull. A table with no rows gets no
                            // columns but is still added.
                            if (oTable.Columns.Count == 0)
                            {
                                int iLastField = oFields.Count - 1;
                                int iField = 0;
                                while (true)
                                {
                                    if (iField > iLastField)
                                    {
                                        break;
                                    }
                                    // The column type is the System type named by ValueType's
                                    // text; for example, text Int32 gives System.Int32. Text with
                                    // no matching System type makes Type.GetType return null.
                                    oColumn = new DataColumn
                                    {
                                        ColumnName = oFields[iField].FieldName,
                                        DataType = Type.GetType("System." + oFields[iField].ValueType.ToString())
                                    };
                                    oTable.Columns.Add(oColumn);
                                    iField++;
                                }
                                oTable.AcceptChanges();
                            }
                            oRow = oTable.NewRow();
                            int iLastValue = oFields.Count - 1;
                            for (int i = 0; i <= iLastValue; i++)
                            {
                                // Null values become DBNull.Value, the marker DataRow uses for
                                // empty cells.
                                oRow[oFields[i].FieldName] = (oFields[i].Value == null) ? DBNull.Value : oFields[i].Value;
                            }
                            oTable.Rows.Add(oRow);
                            iRow++;
                        }
                        oDataSource.Tables.Add(oTable);
                        // AcceptChanges leaves every added row Unchanged, so the returned DataSet
                        // reports no pending changes.
                        oDataSource.AcceptChanges();
                        iTable++;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return oDataSource;
        }
    }
}
