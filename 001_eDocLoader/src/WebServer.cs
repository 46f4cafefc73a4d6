/*
 * Runs a small HTTP listener that answers browser requests according to the file name in the URL
 * path. Names starting with "x" get short text replies with cross-origin headers, and names
 * starting with "z" get a PDF from the application's Temporary\pdf folder. All other names get a
 * PNG whose pixel size encodes the current scan state. Scan, mail, OCR, quick-launch and check-in
 * work is handed to host subscribers through events, each invoked asynchronously with the
 * request's query string. The shared ScanStateObject is marked as in progress here when a scan
 * starts, and its fields are read back on later progress or image requests. Start must be called
 * before anything is served.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Assembly = System.Reflection.Assembly;
using Image = System.Drawing.Image;

namespace eDocLoader
{
    /// <summary>
    /// Holds the scan status shared between the web server and its host. The server writes the
    /// start values and reads all fields to build replies; these are plain public fields with no
    /// locking.
    /// </summary>
    public class ScanStateObject
    {
        public bool InProgress = false;
        public bool IsCompleted = false;
        /// <summary>
        /// Set true when a scan starts, so a completed scan reports "multiple or none" unless the
        /// host clears this field.
        /// </summary>
        public bool MultipleOrNoneFilesCreated=false;
        /// <summary>
        /// Set to -1 while a scan runs; together with MultipleOrNoneFilesCreated it decides whether
        /// image replies encode an item id.
        /// </summary>
        public int SPItemID = 0;
        public string SPListID = "";
        public string SPServerRelatedDocURL = "";
        public string SPRootSiteDocURL = "";
        public bool SPCheckedOut = false;
        /// <summary>
        /// Once a scan completes without a single item, the two CRM flags choose the width of the
        /// status image (25 or 35 instead of 30).
        /// </summary>
        public bool CRMSPNoLocation = false;
        public bool CRMDiscoveryNotDefined = false;
    }

    public delegate void WebServerScanEvent(NameValueCollection QueryString);
    public delegate void WebServerLogEvent(string msg);

    public class WebServer
    {
        #region Класс веб-сервера
        /// <summary>
        /// The single listener for the constructor's prefix; ListenerCallback queues the next
        /// accept after each request.
        /// </summary>
        private HttpListener _listener;
        //Event template for host execution of scanner:
        public event WebServerScanEvent OnWebScanEvent;
        //Event template for host handling of mailReader:
        public event WebServerScanEvent OnWebMailEvent;
        //Event template for host handling of OCR:
        public event WebServerScanEvent OnOCREvent;
        //Event template for host handling of quick launch:
        public event WebServerScanEvent OnQuickLaunchEvent;

        public event WebServerScanEvent OnCheckinEvent;
        public event WebServerLogEvent OnWebLogEvent;
        private string imagePath = "";
        public ScanStateObject ScanState = new ScanStateObject();
        //Origins of the pages that may read the replies:
        public List<string> AllowedOrigins = new List<string>();

        public WebServer(string uriPrefix)
        {
            // Lets the pool keep up to 50 worker threads ready for request handling and the
            // BeginInvoke calls that raise the host events.
            ThreadPool.SetMaxThreads(50, 1000);
            ThreadPool.SetMinThreads(50, 50);
            _listener = new HttpListener();
            _listener.Prefixes.Add(uriPrefix);
            // The reference image is located beside the executing assembly, with CodeBase turned
            // into a local path; the file itself is loaded on each image request.
            string imgPath = Assembly.GetExecutingAssembly().CodeBase;
            imgPath = Path.GetDirectoryName(new Uri(imgPath).LocalPath);
            imagePath = Path.Combine(imgPath, "etalon.png");
        }

        /// <summary>
        /// Returns true if already listening and false when HttpListener.Start throws. Only one
        /// accept is ever pending, so requests are taken one at a time.
        /// </summary>
        public bool Start()
        {
            if (_listener.IsListening)
                return true;
            try
            {
                _listener.Start();
            }
            catch
            {
                return false;
            }
            _listener.BeginGetContext(ListenerCallback, _listener);
            return true;
        }

        public void Stop()
        {
            if (_listener.IsListening)
                _listener.Stop();
        }

        /// <summary>
        /// Ends the pending accept and serves the request synchronously before queuing the next
        /// accept, so a slow reply delays the requests that follow. Exceptions from either step are
        /// swallowed so the loop keeps running. After Stop, the IsListening check ends the chain.
        /// </summary>
        private void ListenerCallback(IAsyncResult result)
        {
            if (!_listener.IsListening) return;
            try
            {
                HttpListenerContext context = _listener.EndGetContext(result);
                SendResponse(context);
            }
            catch 
            {
            }
            try
            {
                _listener.BeginGetContext(ListenerCallback, _listener);
            }
            catch
            {
            }
        }

        void WriteToLog(string info)
        {
            // Log subscribers run asynchronously, so logging does not hold up the reply, and
            // nothing waits for them to finish.
            if (OnWebLogEvent != null) OnWebLogEvent.BeginInvoke(info, null, null);
        }

        string AllowedOrigin(HttpListenerContext context)
        {
            string origin = context.Request.Headers["Origin"];
            return AllowedOrigins.Contains(origin) ? origin : "undefined";
        }

        /// <summary>
        /// Sends a UTF-8 plain-text body with CORS headers that allow credentials. An error while
        /// reading the Origin header falls back to "undefined". Disposing the output stream
        /// completes the response.
        /// </summary>
        void SendXmlHttpResponse(HttpListenerContext context, string responseText)
        {
            string origin = "undefined";
            try
            {
                origin = AllowedOrigin(context);
            }
            catch { }
            byte[] buffer = Encoding.UTF8.GetBytes(responseText);

            context.Response.AppendHeader("Access-Control-Allow-Origin", origin);
            context.Response.AppendHeader("Access-Control-Allow-Credentials", "true");
            context.Response.ContentLength64 = buffer.Length;
            context.Response.ContentType = "text/plain";
            using (Stream outs = context.Response.OutputStream)
            {
                outs.Write(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// Sends external.pdf as a binary body and then deletes it, so each file is served once. If
        /// the file is missing, the body is the three ASCII characters "000" with the default
        /// status. Any other failure ends the request with status 500.
        /// </summary>
        void SendExternalFileResponse(HttpListenerContext context)
        {
            try
            {
                string pathToPdf = Assembly.GetExecutingAssembly().CodeBase;
                pathToPdf = Path.Combine(Path.GetDirectoryName(new Uri(pathToPdf).LocalPath), "Temporary", "pdf", "external.pdf");
                byte[] buffer;
                if (!File.Exists(pathToPdf))
                {
                    WriteToLog("SendExternalFileResponse. Error. File not found: " + pathToPdf);
                    buffer = Encoding.ASCII.GetBytes("000");
                    context.Response.Headers.Clear();
                    context.Response.AppendHeader("Access-Control-Allow-Origin", AllowedOrigin(context));
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.ContentLength64 = buffer.Length;
                    using (Stream outs = context.Response.OutputStream)
                    {
                        outs.Write(buffer, 0, buffer.Length);
                    }
                    WriteToLog("SendExternalFileResponse. File not found. Sent empty response");
                    return;

                }
                buffer = File.ReadAllBytes(pathToPdf);
                context.Response.Headers.Clear();
                context.Response.AppendHeader("Access-Control-Allow-Origin", AllowedOrigin(context));
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = buffer.Length;
                using (Stream outs = context.Response.OutputStream)
                {
                    outs.Write(buffer, 0, buffer.Length);
                }
                try
                {
                    // Deletion happens only after the response is written. A failure here is only
                    // logged, so the file stays and is sent again on the next "z" request.
                    File.Delete(pathToPdf);
                }
                catch (Exception e)
                {
                    WriteToLog("SendExternalFileResponse. Error delete source file: " + e.Message);
                }
            }
            catch (Exception e)
            {
                WriteToLog("SendExternalFileResponse. Global Error: " + e.Message);
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        }

        /// <summary>
        /// Handles the text endpoints; every branch, including unknown codes, answers with plain
        /// text.
        /// </summary>
        void ServeXmlHttp(HttpListenerContext context, string requestCode)
        {
            switch (requestCode)
            {
                // Starts a scan only when none is in progress. The state is reset before the event
                // is raised so that a progress poll arriving next sees InProgress. "OK" is sent
                // without waiting for the scan.
                case "xscan":
                    if (!ScanState.InProgress)
                    {
                        ScanState.InProgress = true;
                        ScanState.IsCompleted = false;
                        ScanState.MultipleOrNoneFilesCreated = true;
                        ScanState.SPItemID = -1;
                        OnWebScanEvent.BeginInvoke(context.Request.QueryString, null, null);
                        SendXmlHttpResponse(context, "OK");
                    }
                    else
                    {
                        SendXmlHttpResponse(context, "The eDocStation is serving previous request");
                    }
                    break;

                case "xcheckin":
                    // The check-in handler is optional, and the reply is "OK" whether or not one
                    // is attached.
                    if (OnCheckinEvent != null)
                    {
                        OnCheckinEvent.BeginInvoke(context.Request.QueryString, null, null);
                    }
                    SendXmlHttpResponse(context, "OK");
                    
                    break;

                // Replies with semicolon-separated key=value pairs. While a scan runs, the reply
                // holds completed=false and progress=true. After completion it carries the item
                // id, list id, checked-out flag and both URLs, for example spitemid=42 and
                // multornone=false.
                case "xprogress":
                    Dictionary<string, string> response = new Dictionary<string, string>();
                    if (ScanState.IsCompleted)
                    {
                        response.Add("completed", "true");
                        response.Add("spitemid", ScanState.SPItemID.ToString());
                        response.Add("multornone", ScanState.MultipleOrNoneFilesCreated.ToString().ToLower());
                        response.Add("splistid", ScanState.SPListID);
                        response.Add("spcheckedout", ScanState.SPCheckedOut.ToString().ToLower());
                        response.Add("sprootsite", ScanState.SPRootSiteDocURL);
                        response.Add("spsrvrelatedurl", ScanState.SPServerRelatedDocURL);
                    }
                    else
                    {
                        response.Add("completed", "false");
                        if (ScanState.InProgress)
                            response.Add("progress", "true");
                        else
                            response.Add("progress", "false");
                    }

                   
                    SendXmlHttpResponse(context, String.Join(";", response.Select(x => x.Key + "=" + x.Value)));
                    break;

                default:
                    SendXmlHttpResponse(context, "Unrecognized request");
                    break;

            }
        }

        void SendResponse(HttpListenerContext context)
        {
            int width = 0;
            int height = 0;
            try
            {
                // Substring(1) drops the leading slash, and the file name is taken without its
                // extension and lowercased, so "/Scan.png?a=1" becomes "scan".
                string requestCode = Path.GetFileNameWithoutExtension(context.Request.Url.LocalPath.Substring(1)).ToLower();
                if (requestCode.StartsWith("x"))
                {
                    ServeXmlHttp(context,requestCode);
                    return;
                }
                if (requestCode.StartsWith("z"))
                {
                    SendExternalFileResponse(context);
                    return;
                }


                switch (requestCode)
                {
                    // Starts a scan exactly as xscan does, but always replies with a 5x2 image,
                    // whether or not a new scan began.
                    case "scan":
                        width = 5;
                        height = 2;
                        if (!ScanState.InProgress)
                        {
                            ScanState.InProgress = true;
                            ScanState.IsCompleted = false;
                            ScanState.MultipleOrNoneFilesCreated = true;
                            ScanState.SPItemID = -1;
                            OnWebScanEvent.BeginInvoke(context.Request.QueryString, null, null);
                        }
                        break;
                    // For mail, OCR and quick launch the width stays 0, so the image is returned
                    // at its original size.
                    case "mail":
                        OnWebMailEvent.BeginInvoke(context.Request.QueryString, null, null);
                        break;
                    case "ocr":
                        OnOCREvent.BeginInvoke(context.Request.QueryString, null, null);
                        break;
                    case "quicklaunch":
                        OnQuickLaunchEvent.BeginInvoke(context.Request.QueryString, null, null);
                        break;
                    // Status image. Before completion it is 10x2 while a scan runs and 20x2 when
                    // idle. After completion without a single item it is 25x2, 35x2 or 30x2
                    // depending on the CRM flags.
                    default:
                        if (!ScanState.IsCompleted)
                        {

                            if (ScanState.InProgress)
                            {
                                width = 10;
                            }
                            else
                            {
                                width = 20;
                            }
                            height = 2;
                        }
                        else
                        {
                            if (ScanState.MultipleOrNoneFilesCreated || ScanState.SPItemID == -1)
                            {
                                if (ScanState.CRMSPNoLocation)
                                    width = 25;
                                else if (ScanState.CRMDiscoveryNotDefined)
                                    width = 35;
                                else
                                    width = 30;
                                height = 2;
                            }
                            else
                            {
                                // Encodes the item id in the image size: width = 100 + thousands
                                // and height = 1 + remainder. For example, 2345 gives ws 2, width
                                // 102 and height 346, while 42 gives width 100 and height 43. For
                                // ids of 0 and above, the height is between 1 and 1000.
                                int ws = 0;
                                if (ScanState.SPItemID >= 1000)
                                {
                                    ws = ScanState.SPItemID / 1000;
                                }
                                width = ws + 100;
                                height = 1 + ScanState.SPItemID - ws * 1000;
                            }
                        }
                        
                        break;

                }

                
                byte[] buffer = null;
                // The reference image is reloaded from disk and rescaled on every request; a width
                // of 0 keeps its original size.
                using (Image image = Image.FromFile(imagePath))
                {
                    using (var ms = new MemoryStream())
                    {
                        var newSize = width == 0 ? image.Size : new Size(width, height);
                        using (var newImage = new Bitmap(image, newSize))
                        {
                            newImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        buffer = ms.ToArray();
                    }
                }
                context.Response.ContentLength64 = buffer.Length;
                context.Response.ContentType = "image/png";
                using (Stream outs = context.Response.OutputStream)
                {
                    outs.Write(buffer, 0, buffer.Length);
                }

            }
            catch (Exception e)
            {
                // Request errors go to the console rather than the log event; the client gets
                // status 500 and the response is closed.
                Console.WriteLine("Request error: " + e.ToString());
                context.Response.StatusCode = 500;
                context.Response.Close();

            }
        }
        #endregion
    }
    public enum LicenseRequest
    {
        Trial=0,
        License=1,
        Support=2
    }
}
