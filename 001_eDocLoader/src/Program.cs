using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;

namespace eDocLoader
{
    class Program
    {
        // The scanner, mail reader, OCR and quick launch of the workstation are not in this code:
        // each request is printed, and a scan is marked finished with no file created.
        static void Main(string[] args)
        {
            string uriPrefix = args.Length > 0 ? args[0] : "http://localhost:8080/";
            WebServer server = new WebServer(uriPrefix);
            // With no setting, "" gives an empty list, and RemoveEmptyEntries drops blanks, so
            // "a;;b;" adds only a and b.
            server.AllowedOrigins.AddRange((ConfigurationManager.AppSettings["AllowedOrigins"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            server.OnWebLogEvent += Console.WriteLine;
            server.OnWebScanEvent += delegate(NameValueCollection QueryString)
            {
                PrintRequest("Scan", QueryString);
                server.ScanState.IsCompleted = true;
                server.ScanState.InProgress = false;
            };
            server.OnCheckinEvent += delegate(NameValueCollection QueryString) { PrintRequest("Check-in", QueryString); };
            server.OnWebMailEvent += delegate(NameValueCollection QueryString) { PrintRequest("Mail", QueryString); };
            server.OnOCREvent += delegate(NameValueCollection QueryString) { PrintRequest("OCR", QueryString); };
            server.OnQuickLaunchEvent += delegate(NameValueCollection QueryString) { PrintRequest("Quick launch", QueryString); };
            if (server.Start())
                Console.WriteLine("eDocLoader is listening on " + uriPrefix + ". Press Enter to stop.");
            else
                Console.WriteLine("eDocLoader cannot listen on " + uriPrefix);
            // Returns on Enter and also at end of input, which is how ProgramTests stops this
            // process by closing its standard input.
            Console.ReadLine();
            server.Stop();
        }

        static void PrintRequest(string request, NameValueCollection QueryString)
        {
            // Joins the pairs with &, so the query ?doc=contract prints "Scan request:
            // doc=contract".
            Console.WriteLine(request + " request: " + String.Join("&", QueryString.AllKeys.Select(x => x + "=" + QueryString[x])));
        }
    }
}
