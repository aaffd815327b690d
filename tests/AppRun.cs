/*
 * Runs the built program under mono as a user would: from a copy of its output folder, in a folder
 * of its own that is also its working directory (the export's Windows paths land there as literal
 * file names), against a tenant file written by TestTenant, with standard input redirected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Xunit;

namespace O365VoicemailExport.Tests
{
    internal sealed class AppRun
    {
        private static readonly string BuiltApp = typeof(AppRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "AppDir").Value;

        public readonly string Root = Path.Combine(Path.GetTempPath(), "o365export-" + Guid.NewGuid().ToString("N"));

        public string App { get { return Path.Combine(Root, "app"); } }

        public string FirstRunFile { get { return App + "\\FirstRunFile.txt"; } }

        public string Output { get; private set; }

        public string Log { get { return File.ReadAllText(Path.Combine(App, "logs", "O365VoicemailExport.log")); } }

        public AppRun(bool firstRunDone = true)
        {
            foreach (var dir in Directory.GetDirectories(BuiltApp, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(BuiltApp, App));
            foreach (var file in Directory.GetFiles(BuiltApp, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(BuiltApp, App));
            if (Directory.Exists(Path.Combine(App, "logs")))
                Directory.Delete(Path.Combine(App, "logs"), true); // left by a run from the build folder
            if (firstRunDone)
                File.WriteAllText(FirstRunFile, "First Run File check");
            TestTenant.WriteTo(Root);
        }

        /// <summary>Writes a file, such as a CSV of addresses, into the program's working directory.</summary>
        public AppRun With(string name, string text)
        {
            File.WriteAllText(Path.Combine(Root, name), text);
            return this;
        }

        /// <summary>A file the export wrote, by its Windows path below C:\export\.</summary>
        public string Exported(string windowsPath)
        {
            return Path.Combine(Root, "C:\\export\\" + windowsPath);
        }

        public AppRun Run(string arguments, string login = TestTenant.Login)
        {
            var info = new ProcessStartInfo("mono", "app/O365VoicemailExport.exe " + login + " " + arguments)
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["STANDIN_TENANT"] = Path.Combine(Root, "tenant.json");
            using (var process = Process.Start(info))
            {
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEndAsync();
                Assert.True(process.WaitForExit(300000), "the program did not end");
                Output = output.Result;
                Assert.Equal(0, process.ExitCode);
            }
            return this;
        }
    }
}
