/*
 * Tries to exempt the installed Edge app package from network-isolation loopback restrictions,
 * then starts eDocLoader.exe from this executable's folder. Main first calls
 * NormalizeEdgeSettings. That method runs Get-AppxPackage through RunPowerShell and scans the text
 * lines for the Edge package's family name. It then passes that name to CheckNetIsolation
 * LoopbackExempt in a second RunPowerShell call. The shared line list is the only state between
 * the two steps. Failures in the exemption step do not prevent the launch, though some wait for a
 * key press first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Management.Automation;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;

namespace eDocLoaderCompleter
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Please, wait. This window will be closed automatically");
            try
            {
                // This call has its own empty catch, so any failure here still lets the launch
                // below run.
                NormalizeEdgeSettings();
            }
            catch { }
           
            try
            {
                // CodeBase is a file URI string, so it goes through Uri.LocalPath to become a
                // file-system path before its directory is taken.
                string strDIR = Assembly.GetExecutingAssembly().CodeBase;

                //eDocLoaderCompleter.exe folder
                strDIR = Path.GetDirectoryName(new Uri(strDIR).LocalPath);

                //eDocLoader.exe path
                string strPathEdocLoader = Path.Combine(strDIR, "eDocLoader.exe");
                // Process.Start does not wait for eDocLoader.exe, and Main returns right after.
                Process.Start(strPathEdocLoader);

            }
            catch (Exception pException)
            {
                Console.WriteLine("Error: " + pException.Message);
                // Keeps the console open so the error can be read before the window closes.
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Runs scriptText in a new runspace and appends each line of its Out-String text to
        /// lstResult. The list is never cleared here, so callers clear it between runs. Any
        /// exception becomes one line starting with "ERROR: " instead of propagating.
        /// </summary>
        private static void RunPowerShell(string scriptText, List<string> lstResult)
        {
            Runspace runspace = null;
            try
            {
                // create Powershell runspace
                runspace = RunspaceFactory.CreateRunspace();

                // open it
                runspace.Open();

                // create a pipeline and feed it the script text
                Pipeline pipeline = runspace.CreatePipeline();
                pipeline.Commands.AddScript(scriptText);

                // add an extra command to transform the script
                // output objects into nicely formatted strings

                // remove this line to get the actual objects
                // that the script returns. For example, the script
                // "Get-Process" returns a collection
                // of System.Diagnostics.Process instances.
                pipeline.Commands.Add("Out-String");

                // execute the script
                Collection<PSObject> results = pipeline.Invoke();

                // close the runspace
                runspace.Close();

                // split the script result into lines
                foreach (PSObject obj in results)
                {
                    // Blank lines are kept, and NormalizeEdgeSettings relies on them to find the
                    // end of a package block.
                    StringReader strReader = new StringReader(obj.ToString());

                    string strLinha = null;

                    while ((strLinha = strReader.ReadLine()) != null)
                    {
                        lstResult.Add(strLinha);
                    }
                }
            }
            catch (Exception ex)
            {
                lstResult.Add("ERROR: " + ex.Message);
            }
            finally
            {
                // Dispose runs even when Open or Invoke throws, after the catch has recorded the
                // error.
                if (runspace != null)
                    runspace.Dispose();
            }
        }

        private static void NormalizeEdgeSettings()
        {
            string strPowerShellContent = "";
            List<string> lstResult = new List<string>();
            
            try
            {
                RunPowerShell("Get-AppxPackage", lstResult);

                if (lstResult.Count <= 0)
                    return;

                bool bEncontrouChave = false;
                int n = 0;

                foreach (string pStrLine in lstResult)
                {
                    string pStrLineLower = pStrLine.ToLower();

                    // Both checks use lowercased text. n ends as the index of the first line
                    // containing both "name" and the Edge package name, e.g. "Name :
                    // Microsoft.MicrosoftEdge".
                    if (pStrLineLower.Contains("name") && pStrLineLower.Contains("microsoft.microsoftedge"))
                    {
                        bEncontrouChave = true;
                        break;
                    }
                    else
                        n++;
                }

                if (!bEncontrouChave)
                    return;

                string strPackageFamilyName = "";

                // Searches forward only until the first empty line, so PackageFamilyName must sit
                // in the same package block. Reaching a blank line first leaves the name empty.
                for(int n1 = n; n1 < lstResult.Count; n1++)
                {
                    string pStrLine = lstResult[n1];

                    if(!String.IsNullOrEmpty(pStrLine))
                    {
                        pStrLine = pStrLine.ToLower();

                        if (pStrLine.Contains("packagefamilyname"))
                        {
                            // The value starts after the first colon. The line is already
                            // lowercased, so the family name is lowercase too.
                            int nPos = pStrLine.IndexOf(":");

                            if (nPos < 0)
                            { 
                                return;
                            }

                            strPackageFamilyName = pStrLine.Substring(nPos + 1).Trim();
                            break;
                        }
                    }
                    else
                        break;
                }

                if (strPackageFamilyName == "")
                    return;

                // Only lowercase letters, digits, dots, underscores and hyphens pass, because the
                // name is placed inside a quoted script string below.
                if (!Regex.IsMatch(strPackageFamilyName, @"^[a-z0-9._\-]+$"))
                    return;

                lstResult.Clear();
                strPowerShellContent = @"CheckNetIsolation LoopbackExempt -a -n=""" + strPackageFamilyName + @"""";
                RunPowerShell(strPowerShellContent, lstResult);

                // Finds the first non-empty output line. n equals Count when the output is empty
                // or all blank.
                for (n = 0; n < lstResult.Count;n++ )
                {
                    if(!String.IsNullOrEmpty(lstResult[n]))
                        break;
                }

                if (n == lstResult.Count)
                {
                    Console.WriteLine("No response from loopback");
                    Console.ReadKey();

                    return;
                }

                // Success means that first line contains "ok" anywhere. An "ERROR: " line from
                // RunPowerShell is reported here unless its text happens to contain "ok".
                if (!lstResult[n].ToLower().Trim().Contains("ok"))
                {
                    Console.WriteLine("Loopback definition cannot be completed: " + lstResult[n]);
                    Console.ReadKey();
                    return;
                }
                
            }
            catch (Exception)
            {
            }
        }
    }
}
