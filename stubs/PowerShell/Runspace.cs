/*
 * Stand-in for System.Management.Automation.Runspaces: a runspace is one pwsh child (the dotnet tool
 * PowerShell, found on PATH) running StandInHost.ps1 with the stand-in's Modules folder first on
 * PSModulePath. Each Invoke sends the scripts as one JSON line and reads back one JSON line with
 * the output objects and the error messages. The child ends when its standard input ends: when the
 * runspace is closed or disposed, or when the program exits.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation.Runspaces
{
    public enum RunspaceState
    {
        BeforeOpen,
        Opening,
        Opened,
        Closed,
        Closing,
        Broken
    }

    public class RunspaceStateInfo
    {
        public RunspaceState State { get; internal set; }
    }

    public class Runspace : IDisposable
    {
        private Process _child;

        public RunspaceStateInfo RunspaceStateInfo { get; private set; }

        internal Runspace()
        {
            RunspaceStateInfo = new RunspaceStateInfo { State = RunspaceState.Opened };
        }

        internal JObject Invoke(IEnumerable<string> scripts)
        {
            if (RunspaceStateInfo.State != RunspaceState.Opened)
                throw new InvalidOperationException("The runspace is not open.");
            if (_child == null)
                _child = StartChild();

            _child.StandardInput.WriteLine(JsonConvert.SerializeObject(scripts, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii }));
            _child.StandardInput.Flush();
            var reply = _child.StandardOutput.ReadLine();
            if (reply == null)
                throw new InvalidOperationException("The PowerShell host ended unexpectedly.");
            return JObject.Parse(reply);
        }

        private static Process StartChild()
        {
            var folder = Path.GetDirectoryName(typeof(Runspace).Assembly.Location);
            var info = new ProcessStartInfo("pwsh", "-NoLogo -NoProfile -NonInteractive -File \"" + Path.Combine(folder, "StandInHost.ps1") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["PSModulePath"] = Path.Combine(folder, "Modules") + Path.PathSeparator + Environment.GetEnvironmentVariable("PSModulePath");
            return Process.Start(info);
        }

        public void Close()
        {
            if (_child != null)
            {
                _child.StandardInput.Close();
                _child.WaitForExit();
                _child.Dispose();
                _child = null;
            }
            RunspaceStateInfo.State = RunspaceState.Closed;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
