/*
 * Starts the built eDocLoader and eDocLoaderCompleter executables as child processes and drives
 * them through redirected standard input and output. The loader test sends a real scan over HTTP,
 * then stops the loader by closing its input. The completer tests put shell scripts named
 * Get-AppxPackage and CheckNetIsolation first on PATH. They check what the completer passes to
 * CheckNetIsolation and what it prints, and that it always goes on to start the loader.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace eDoc.Tests
{
    public class ProgramTests
    {
        static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Starts the executable from the test's output folder. When pathFirst is not null, that
        /// folder is put ahead of the inherited PATH, so its scripts are found before any others.
        /// </summary>
        static Process Run(string exe, string arguments, string pathFirst)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(BinFolder, exe), arguments);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            if (pathFirst != null)
                info.EnvironmentVariables["PATH"] = pathFirst + Path.PathSeparator + info.EnvironmentVariables["PATH"];
            return Process.Start(info);
        }

        [Fact]
        public void LoaderFinishesAScanThroughItsStart()
        {
            // Its port differs from those in WebServerTests, so the two classes' servers never
            // share a prefix.
            const string prefix = "http://localhost:18611/";
            using (Process loader = Run("eDocLoader.exe", prefix, null))
            {
                // The first printed line is the listening message, so reading it waits until Start
                // has finished.
                Assert.Contains("listening on " + prefix, loader.StandardOutput.ReadLine());
                Assert.Equal("OK", WebServerTests.Get(prefix + "xscan?doc=contract"));
                string progress = "";
                // Polls up to 50 times with 100 ms between tries, about five seconds, because the
                // scan handler sets completion on the loader's side.
                for (int i = 0; i < 50 && !progress.StartsWith("completed=true"); i++, Thread.Sleep(100))
                    progress = WebServerTests.Get(prefix + "xprogress");
                // A finished scan with no SharePoint data reports spitemid=-1, multornone=true and
                // empty strings.
                Assert.Equal("completed=true;spitemid=-1;multornone=true;splistid=;spcheckedout=false;sprootsite=;spsrvrelatedurl=", progress);
                // Closing input ends the loader's ReadLine, so it stops the server, and ReadToEnd
                // then collects everything it printed.
                loader.StandardInput.Close();
                Assert.Contains("Scan request: doc=contract", loader.StandardOutput.ReadToEnd());
                Assert.True(loader.WaitForExit(10000));
            }
        }

        // Runs the completer with stand-ins for Get-AppxPackage, which lists the Edge package second,
        // and CheckNetIsolation, which records its arguments and gives the answer; returns what was printed
        // and the arguments, or null where CheckNetIsolation was not run.
        static string RunCompleter(string edgeFamilyName, string answer, out string checkNetIsolationArguments)
        {
            // A fresh GUID folder keeps each run's scripts and recorded arguments apart.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // The quoted 'EOF' heredoc prints the list literally, in blocks separated by blank
            // lines, with the Edge family name placed into the second block.
            File.WriteAllText(Path.Combine(folder, "Get-AppxPackage"), "#!/bin/sh\ncat <<'EOF'\n\n" +
                "Name              : Microsoft.Windows.Photos\nPackageFamilyName : Microsoft.Windows.Photos_8wekyb3d8bbwe\n\n" +
                "Name              : Microsoft.MicrosoftEdge.Stable\nPackageFamilyName : " + edgeFamilyName + "\n\nEOF\n");
            File.WriteAllText(Path.Combine(folder, "CheckNetIsolation"), "#!/bin/sh\necho \"$@\" > \"" +
                Path.Combine(folder, "arguments") + "\"\necho '" + answer + "'\n");
            // The scripts must be executable to be found and run through PATH.
            Process.Start("chmod", "+x \"" + folder + "/Get-AppxPackage\" \"" + folder + "/CheckNetIsolation\"").WaitForExit();
            try
            {
                using (Process completer = Run("eDocLoaderCompleter.exe", "", folder))
                {
                    // Closing input at once means no read from it can hold the completer open.
                    completer.StandardInput.Close();
                    string output = completer.StandardOutput.ReadToEnd();
                    string arguments = Path.Combine(folder, "arguments");
                    // Trim removes the newline that echo adds. A missing file means
                    // CheckNetIsolation never ran.
                    checkNetIsolationArguments = File.Exists(arguments) ? File.ReadAllText(arguments).Trim() : null;
                    return output;
                }
            }
            finally
            {
                // Runs even when the completer fails, so temporary folders do not pile up.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CompleterExemptsEdgeFromLoopbackThenStartsLoader()
        {
            string arguments;
            string output = RunCompleter("Microsoft.MicrosoftEdge.Stable_8wekyb3d8bbwe", "OK.", out arguments);
            // The completer passes the family name in lower case after LoopbackExempt -a -n=.
            Assert.Equal("LoopbackExempt -a -n=microsoft.microsoftedge.stable_8wekyb3d8bbwe", arguments);
            Assert.DoesNotContain("Loopback", output);
            // Only the started eDocLoader prints its prefix, whether or not it can listen there.
            Assert.Contains("http://localhost:8080/", output);
        }

        /// <summary>
        /// An answer other than "OK." is reported after a fixed message, while an empty answer gets
        /// its own message. Either way, the loader still starts.
        /// </summary>
        [Theory]
        [InlineData("Microsoft.MicrosoftEdge.Stable_8wekyb3d8bbwe", "Access denied.", "Loopback definition cannot be completed: Access denied.")]
        [InlineData("Microsoft.MicrosoftEdge.Stable_8wekyb3d8bbwe", "", "No response from loopback")]
        public void CompleterReportsALoopbackFailureAndStillStartsLoader(string edgeFamilyName, string answer, string expected)
        {
            string arguments;
            string output = RunCompleter(edgeFamilyName, answer, out arguments);
            Assert.Contains(expected, output);
            Assert.Contains("http://localhost:8080/", output);
        }

        [Fact]
        public void CompleterNeverPassesAFamilyNameWithOtherCharacters()
        {
            string arguments;
            // A family name with quotes and a semicolon must not reach CheckNetIsolation at all.
            string output = RunCompleter("Microsoft.MicrosoftEdge\";touch x;\"", "OK.", out arguments);
            Assert.Null(arguments);
            Assert.Contains("http://localhost:8080/", output);
        }
    }
}
