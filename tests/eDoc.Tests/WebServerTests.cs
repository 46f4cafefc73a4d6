/*
 * Runs a WebServer inside the test process, each test on its own localhost port. Requests go
 * through WebClient with no proxy, and the tests check the text, bytes, CORS header and PNG
 * dimensions that come back. Raised events are put into BlockingCollections, so a test can wait up
 * to five seconds for them with TryTake. Tests write ScanState fields directly to play the part of
 * a scan's outcome, then read how xprogress and state.png report it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Net;
using eDocLoader;
using Xunit;

namespace eDoc.Tests
{
    public class WebServerTests
    {
        internal static string Get(string url)
        {
            // No proxy, so localhost requests go straight to the server.
            using (WebClient client = new WebClient { Proxy = null })
                return client.DownloadString(url);
        }

        static byte[] GetData(string url)
        {
            using (WebClient client = new WebClient { Proxy = null })
                return client.DownloadData(url);
        }

        // The Access-Control-Allow-Origin that a page of the origin is answered with.
        static string AllowedOrigin(string url, string origin)
        {
            using (WebClient client = new WebClient { Proxy = null })
            {
                client.Headers.Add("Origin", origin);
                client.DownloadData(url);
                // The header is read from the response after the body has been downloaded.
                return client.ResponseHeaders["Access-Control-Allow-Origin"];
            }
        }

        static Size ImageSize(string url)
        {
            // The PNG is decoded only for its Size, which is the value the server uses to signal
            // state.
            using (Image image = Image.FromStream(new MemoryStream(GetData(url))))
                return image.Size;
        }

        [Fact]
        public void ScanIsRaisedAndItsProgressReported()
        {
            const string prefix = "http://localhost:18601/";
            WebServer server = new WebServer(prefix);
            BlockingCollection<NameValueCollection> scans = new BlockingCollection<NameValueCollection>();
            server.OnWebScanEvent += scans.Add;
            Assert.True(server.Start());
            // Before any scan, both flags are false.
            Assert.Equal("completed=false;progress=false", Get(prefix + "xprogress"));
            // An origin added after Start is honoured on later requests.
            server.AllowedOrigins.Add("http://crm.example");
            Assert.Equal("http://crm.example", AllowedOrigin(prefix + "xprogress", "http://crm.example"));
            // An origin that is not listed gets the literal text "undefined" instead of no header.
            Assert.Equal("undefined", AllowedOrigin(prefix + "xprogress", "http://other.example"));
            Assert.Equal("OK", Get(prefix + "xscan?doc=invoice"));
            NameValueCollection query;
            Assert.True(scans.TryTake(out query, 5000));
            Assert.Equal("invoice", query["doc"]);
            // An accepted scan sets InProgress until whoever handles it clears the flag.
            Assert.Equal("completed=false;progress=true", Get(prefix + "xprogress"));
            // While a scan is in progress, a second scan is refused and raises no event, as
            // Assert.Empty confirms below.
            Assert.Equal("The eDocStation is serving previous request", Get(prefix + "xscan?doc=other"));

            server.ScanState.MultipleOrNoneFilesCreated = false;
            server.ScanState.SPItemID = 42;
            server.ScanState.SPListID = "list";
            server.ScanState.SPCheckedOut = true;
            server.ScanState.SPRootSiteDocURL = "http://sp";
            server.ScanState.SPServerRelatedDocURL = "/docs/a.pdf";
            server.ScanState.IsCompleted = true;
            server.ScanState.InProgress = false;
            // Once completed, the answer lists the item, file and SharePoint fields in this fixed
            // order.
            Assert.Equal("completed=true;spitemid=42;multornone=false;splistid=list;spcheckedout=true;sprootsite=http://sp;spsrvrelatedurl=/docs/a.pdf",
                Get(prefix + "xprogress"));
            Assert.Empty(scans);
            server.Stop();
        }

        [Fact]
        public void CheckinIsRaisedAndOtherXRequestsAreUnrecognized()
        {
            const string prefix = "http://localhost:18602/";
            WebServer server = new WebServer(prefix);
            Assert.True(server.Start());
            // With no handler attached, xcheckin still answers OK, unlike mail below.
            Assert.Equal("OK", Get(prefix + "xcheckin?doc=1"));
            BlockingCollection<NameValueCollection> checkins = new BlockingCollection<NameValueCollection>();
            server.OnCheckinEvent += checkins.Add;
            Assert.Equal("OK", Get(prefix + "xcheckin?doc=7"));
            NameValueCollection query;
            Assert.True(checkins.TryTake(out query, 5000));
            Assert.Equal("7", query["doc"]);
            // An x-prefixed path the server does not know gets this text, not an error status.
            Assert.Equal("Unrecognized request", Get(prefix + "xdelete"));
            server.Stop();
        }

        [Fact]
        public void ExternalFileIsServedOnceThenDeleted()
        {
            const string prefix = "http://localhost:18603/";
            // The server looks for the file in Temporary/pdf beside its own assembly.
            string folder = Path.Combine(Path.GetDirectoryName(new Uri(typeof(WebServer).Assembly.CodeBase).LocalPath), "Temporary", "pdf");
            Directory.CreateDirectory(folder);
            byte[] pdf = { 37, 80, 68, 70, 0, 1, 2 };
            File.WriteAllBytes(Path.Combine(folder, "external.pdf"), pdf);
            WebServer server = new WebServer(prefix);
            Assert.True(server.Start());
            // zfile returns the file's bytes unchanged and then deletes the file.
            Assert.Equal(pdf, GetData(prefix + "zfile"));
            Assert.False(File.Exists(Path.Combine(folder, "external.pdf")));
            // Once the file is gone, zfile answers with the text "000".
            Assert.Equal("000", Get(prefix + "zfile"));
            // The file is written again, so this origin check gets a normal zfile response, and
            // that response consumes the file once more.
            File.WriteAllBytes(Path.Combine(folder, "external.pdf"), pdf);
            Assert.Equal("undefined", AllowedOrigin(prefix + "zfile", "http://other.example"));
            server.Stop();
        }

        [Fact]
        public void StatusImageSizeTellsTheScanState()
        {
            const string prefix = "http://localhost:18604/";
            WebServer server = new WebServer(prefix);
            BlockingCollection<NameValueCollection> scans = new BlockingCollection<NameValueCollection>();
            server.OnWebScanEvent += scans.Add;
            Assert.True(server.Start());
            // Each state gets its own image width: 20 when idle, then 10 in progress, 30 when
            // completed, 25 with no CRM location and 35 with no discovery definition.
            Assert.Equal(new Size(20, 2), ImageSize(prefix + "state.png"));
            Assert.Equal(new Size(5, 2), ImageSize(prefix + "scan.png?doc=card"));
            NameValueCollection query;
            Assert.True(scans.TryTake(out query, 5000));
            Assert.Equal("card", query["doc"]);
            Assert.Equal(new Size(10, 2), ImageSize(prefix + "state.png"));

            server.ScanState.IsCompleted = true;
            server.ScanState.InProgress = false;
            Assert.Equal(new Size(30, 2), ImageSize(prefix + "state.png"));
            server.ScanState.CRMSPNoLocation = true;
            Assert.Equal(new Size(25, 2), ImageSize(prefix + "state.png"));
            server.ScanState.CRMSPNoLocation = false;
            server.ScanState.CRMDiscoveryNotDefined = true;
            Assert.Equal(new Size(35, 2), ImageSize(prefix + "state.png"));
            server.ScanState.MultipleOrNoneFilesCreated = false;
            server.ScanState.SPItemID = 12345;
            // With a single file and an item ID, the image size depends on the ID: 12345 gives
            // 112x346, and 7 gives 100x8.
            Assert.Equal(new Size(112, 346), ImageSize(prefix + "state.png"));
            server.ScanState.SPItemID = 7;
            Assert.Equal(new Size(100, 8), ImageSize(prefix + "state.png"));
            server.Stop();
        }

        [Fact]
        public void MailOcrAndQuickLaunchAreRaisedWithTheirQueries()
        {
            const string prefix = "http://localhost:18605/";
            WebServer server = new WebServer(prefix);
            BlockingCollection<string> requests = new BlockingCollection<string>();
            Assert.True(server.Start());
            // A request that fails, here for want of a handler, ends its connection instead of leaving the page waiting.
            WebRequest failing = WebRequest.Create(prefix + "mail?id=1");
            failing.Proxy = null;
            failing.Timeout = 5000;
            // ProtocolError means an HTTP error status came back, so the failing request ended
            // instead of timing out.
            Assert.Equal(WebExceptionStatus.ProtocolError, Assert.Throws<WebException>(() => failing.GetResponse()).Status);
            server.OnWebMailEvent += q => requests.Add("mail " + q["id"]);
            server.OnOCREvent += q => requests.Add("ocr " + q["id"]);
            server.OnQuickLaunchEvent += q => requests.Add("quicklaunch " + q["id"]);
            foreach (string request in new[] { "mail", "ocr", "quicklaunch" })
            {
                // Each of these requests answers with an image and raises its own event with the
                // query.
                Assert.NotEqual(Size.Empty, ImageSize(prefix + request + "?id=3"));
                string raised;
                Assert.True(requests.TryTake(out raised, 5000));
                Assert.Equal(request + " 3", raised);
            }
            server.Stop();
        }

        [Fact]
        public void StartIsFalseWhenThePrefixIsTaken()
        {
            const string prefix = "http://localhost:18606/";
            WebServer first = new WebServer(prefix);
            Assert.True(first.Start());
            // A second server on a prefix already in use returns false from Start instead of
            // throwing.
            Assert.False(new WebServer(prefix).Start());
            first.Stop();
        }
    }
}
