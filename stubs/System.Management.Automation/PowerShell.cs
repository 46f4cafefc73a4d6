// Stand-in for Windows PowerShell's hosting API (System.Management.Automation), which these machines lack.
// It holds only what eDocLoaderCompleter calls: a pipeline runs its script text with /bin/sh and returns
// what the script printed on standard output as one PSObject, as Out-String would.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;

namespace System.Management.Automation
{
    public class PSObject
    {
        private readonly object _value;

        public PSObject(object value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        public void Open()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline();
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class CommandCollection
    {
        internal readonly StringBuilder Script = new StringBuilder();

        public void AddScript(string scriptContents)
        {
            Script.AppendLine(scriptContents);
        }

        // Out-String is the one command this stand-in knows: Invoke's single string result is already its output.
        public void Add(string command)
        {
            if (command != "Out-String")
                throw new NotSupportedException(command);
        }
    }

    public class Pipeline
    {
        public readonly CommandCollection Commands = new CommandCollection();

        public Collection<PSObject> Invoke()
        {
            ProcessStartInfo info = new ProcessStartInfo("/bin/sh");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write(Commands.Script.ToString());
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new Collection<PSObject> { new PSObject(output) };
            }
        }
    }
}
