// Stand-in for the application server's HTTP file endpoints, on a loopback port: PUT and GET of
// <base>/TEMP/<name>, and POST <base>/Upload.aspx (a multipart form with one file), all on the
// server's temporary folder of the file manager stand-in.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ZenteVik.Nucleus_FileManager;

namespace ZenteVik.Nucleus_Common
{
    public class FileServer : IDisposable
    {
        private readonly HttpListener moListener = new HttpListener();

        /// <summary>
        /// Serves http://127.0.0.1:iPort/ until disposed.
        /// </summary>
        public FileServer(int iPort)
        {
            Directory.CreateDirectory(FileManager.TempFolder);
            moListener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
            moListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (moListener.IsListening)
            {
                HttpListenerContext oContext;
                try { oContext = moListener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                try
                {
                    Answer(oContext);
                }
                catch (Exception ex)
                {
                    oContext.Response.StatusCode = 500;
                    byte[] abError = Encoding.UTF8.GetBytes(ex.Message);
                    oContext.Response.OutputStream.Write(abError, 0, abError.Length);
                }
                oContext.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext oContext)
        {
            HttpListenerRequest oRequest = oContext.Request;
            string sName = Path.GetFileName(oRequest.Url.AbsolutePath);
            if (oRequest.HttpMethod == "POST" && sName.Equals("Upload.aspx", StringComparison.OrdinalIgnoreCase))
            {
                MemoryStream oBody = new MemoryStream();
                oRequest.InputStream.CopyTo(oBody);
                SaveMultipartFile(oBody.ToArray(), oRequest.ContentType);
            }
            else if (oRequest.Url.AbsolutePath.Contains("/TEMP/") && oRequest.HttpMethod == "PUT")
            {
                using (FileStream oFile = File.Create(Path.Combine(FileManager.TempFolder, sName)))
                    oRequest.InputStream.CopyTo(oFile);
            }
            else if (oRequest.Url.AbsolutePath.Contains("/TEMP/") && oRequest.HttpMethod == "GET" && File.Exists(Path.Combine(FileManager.TempFolder, sName)))
            {
                using (FileStream oFile = File.OpenRead(Path.Combine(FileManager.TempFolder, sName)))
                    oFile.CopyTo(oContext.Response.OutputStream);
            }
            else
                oContext.Response.StatusCode = 404;
        }

        // The part of a multipart form that carries a file name is stored under that name.
        private static void SaveMultipartFile(byte[] abBody, string sContentType)
        {
            Encoding oLatin = Encoding.GetEncoding("ISO-8859-1");
            string sBody = oLatin.GetString(abBody);
            string sBoundary = "--" + sContentType.Substring(sContentType.IndexOf("boundary=", StringComparison.Ordinal) + 9).Trim('"');
            foreach (string sPart in sBody.Split(new[] { sBoundary }, StringSplitOptions.None))
            {
                int iName = sPart.IndexOf("filename=\"", StringComparison.Ordinal);
                if (iName < 0)
                    continue;
                string sFile = sPart.Substring(iName + 10, sPart.IndexOf('"', iName + 10) - iName - 10);
                int iData = sPart.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
                byte[] abData = oLatin.GetBytes(sPart.Substring(iData, sPart.Length - iData - 2));
                File.WriteAllBytes(Path.Combine(FileManager.TempFolder, Path.GetFileName(sFile.Replace('\\', '/'))), abData);
            }
        }

        public void Dispose()
        {
            moListener.Close();
        }
    }
}
