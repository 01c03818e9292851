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
    /// <summary>
    /// Wraps calls to the scheduler's web service: JSON in, JSON out, with error bodies appended to
    /// a daily diagnostic file instead of being thrown.
    /// </summary>
    public class cWebAPI
    {
        private SchedulerTools oTools;
        /// <summary>
        /// The tools object supplies the base URL on every call, so a URL changed after
        /// construction takes effect on the next request.
        /// </summary>
        public cWebAPI(ref SchedulerTools roTools)
        {
            this.oTools = roTools;
        }

        /// <summary>
        /// Returns default(TResponse) when the server answers with an HTTP error that carries a
        /// body; callers must treat null or zero as a failed call. Connection failures that have no
        /// response still throw.
        /// </summary>
        public TResponse Post<TRequest, TResponse>(string endPoint, TRequest RequestData)
        {
            TResponse local;
            local = default(TResponse);
            try
            {
                HttpWebRequest now = (HttpWebRequest)WebRequest.Create(this.FrameUrl(endPoint));
                now.ContentType = "application/json";
                now.Method = "POST";
                // Thirty minutes, in milliseconds, because some service calls run long jobs before
                // they reply.
                now.Timeout = 1800000;
                // The body must be fully written and the stream closed before GetResponse is
                // called, or the request is sent incomplete.
                using (StreamWriter streamWriter = new StreamWriter(now.GetRequestStream()))
                {
                    string str = JsonConvert.SerializeObject(RequestData);
                    streamWriter.Write(str);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                HttpWebResponse httpWebResponse = (HttpWebResponse)now.GetResponse();
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    string str = streamReader.ReadToEnd();
                    local = JsonConvert.DeserializeObject<TResponse>(str);
                }
            }
            catch (WebException ex)
            {
                // Only errors that carry a server reply are logged and swallowed; timeouts and DNS
                // or connection failures have no Response and are rethrown.
                if (ex.Response != null)
                {
                    // Disposing the error response releases the connection back to the pool.
                    using (WebResponse response = ex.Response)
                    {
                        HttpWebResponse httpWebResponse = (HttpWebResponse)response;
                        Console.WriteLine("Error code: {0}", httpWebResponse.StatusCode);
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            using (StreamReader streamReader = new StreamReader(responseStream))
                            {
                                string str = streamReader.ReadToEnd();
                                string str2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DiagResult");
                                if (!Directory.Exists(str2))
                                    Directory.CreateDirectory(str2);
                                // One file per calendar day, named day-month-year, so a sortable
                                // listing does not run in date order.
                                string str3 = Path.Combine(str2, "DiagResult_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt");
                                string str4 = "\r\n" + "************************************";
                                // Each entry is a separator line, a timestamp down to
                                // ten-thousandths of a second, and then the raw error body.
                                string str5 = string.Concat(str4 + "\r\n" + DateTime.Now.ToString("dd-MMM-yyyy h:mm:ss:ffff tt"), "\r\n", str);
                                // AppendAllText creates the file on the first error of the day and
                                // appends to it afterwards.
                                File.AppendAllText(str3, str5);
                                Debug.Print(str);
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
            return local;
        }

        private string FrameUrl(string endUrl)
        {
            string dataField = oTools.WebAPIURL;
            if (string.IsNullOrEmpty(dataField))
            {
                throw new Exception("Please configure the Wrench WebAPI URL.");
            }
            // Adds a trailing slash so that a base URL given either with or without one yields the
            // same address.
            if (!dataField.EndsWith("/"))
            {
                dataField += "/";
            }
            return string.Format("{0}api/{1}", dataField, endUrl);
        }

        /// <summary>
        /// Builds one DataTable per dictionary key, using the key as the table name. Each inner
        /// list is one row of field/value pairs.
        /// </summary>
        public DataSet ConvertDataListToDataSet(Dictionary<string, List<List<BaseDataType>>> oDataList)
        {
            // Stays null when the input is null. Any exception is thrown to the caller.
            DataSet oDataSource = null;
            DataTable item = null;
            DataColumn column = null;
            DataRow row = null;
            
            try
            {
                if (oDataList != null)
                {
                    oDataSource = new DataSet();
                    int num = oDataList.Count - 1;
                    int num2 = 0;
                    while (true)
                    {
                        if (num2 > num)
                        {
                            break;
                        }
                        KeyValuePair<string, List<List<BaseDataType>>> source = oDataList.ElementAt<KeyValuePair<string, List<List<BaseDataType>>>>(num2);
                        item = new DataTable
                        {
                            TableName = source.Key
                        };
                        int num3 = source.Value.Count - 1;
                        int num4 = 0;
                        while (true)
                        {
                            if (num4 > num3)
                            {
                                break;
                            }
                            List<BaseDataType> list = source.Value[num4];
                            // The schema comes only from the first row of each table; later rows
                            // must use the same field names or the assignment below throws. A key
                            // with no rows gives a table with no columns.
                            if (item.Columns.Count == 0)
                            {
                                int num5 = list.Count - 1;
                                int num6 = 0;
                                while (true)
                                {
                                    if (num6 > num5)
                                    {
                                        break;
                                    }
                                    column = new DataColumn
                                    {
                                        ColumnName = list[num6].FieldName,
                                        DataType = Type.GetType("System." + ((DataType)list[num6].ValueType).ToString())
                                    };
                                    item.Columns.Add(column);
                                    num6++;
                                }
                                item.AcceptChanges();
                            }
                            row = item.NewRow();
                            int num7 = list.Count - 1;
                            for (int i = 0; i <= num7; i++)
                            {
                                // A null value becomes DBNull because a DataRow cannot hold a CLR
                                // null.
                                row[list[i].FieldName] = (list[i].Value == null) ? DBNull.Value : list[i].Value;
                            }
                            item.Rows.Add(row);
                            num4++;
                        }
                        oDataSource.Tables.Add(item);
                        // Marks all rows Unchanged, so a later GetChanges on the set starts out
                        // empty.
                        oDataSource.AcceptChanges();
                        num2++;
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
