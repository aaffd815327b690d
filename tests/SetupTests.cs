/*
 * Checks the first-run setup and the impersonation setup. AppRun(firstRunDone: false) leaves out
 * FirstRunFile.txt, so the program takes its first-run path. The first test writes the WinRM
 * AllowBasic value as 0, expects the run to set it to 1, and deletes the key in finally whatever
 * the outcome.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace O365VoicemailExport.Tests
{
    public class SetupTests
    {
        private const string WinRmClient = @"SOFTWARE\Policies\Microsoft\Windows\WinRM\Client";

        [Fact]
        public void AFirstRunChecksTheInstallsAndMarksTheProgramAsRun()
        {
            // Mono's registry stands in for Windows' own.
            using (var key = Registry.LocalMachine.CreateSubKey(WinRmClient))
                key.SetValue("AllowBasic", 0);
            AppRun app;
            try
            {
                app = new AppRun(firstRunDone: false).Run("");
                Assert.Equal(1, Registry.LocalMachine.OpenSubKey(WinRmClient).GetValue("AllowBasic"));
            }
            finally
            {
                // Without this, the key would stay in Mono's registry for later runs.
                Registry.LocalMachine.DeleteSubKeyTree(WinRmClient);
            }

            Assert.Contains("Checking for WinRM client allowbasic setting in the registry", app.Log);
            Assert.Contains("running powershell: Set-ExecutionPolicy RemoteSigned", app.Log);
            Assert.Contains("running powershell: Import-Module MSOnline", app.Log);
            Assert.Contains("One time library install check complete", app.Log);
            Assert.True(File.Exists(app.FirstRunFile));
            // The test expects a first run to stop after the setup checks, before any EWS
            // connection.
            Assert.DoesNotContain("Attaching to Exchange via EWS", app.Log);
        }

        [Fact]
        public void AFirstRunThatCannotImportMsOnlineStaysAFirstRun()
        {
            var app = new AppRun(firstRunDone: false);
            Directory.Delete(Path.Combine(app.App, "Modules", "MSOnline"), true);
            app.Run("");

            Assert.Matches(@"ERROR .*Errors:.*MSOnline", app.Log);
            Assert.Contains("the first time run check will continue to execute", app.Log);
            // The file is not written, so the next run is a first run again.
            Assert.False(File.Exists(app.FirstRunFile));
        }

        [Fact]
        public void ImpersonationSetupAssignsTheRoleToTheLoginUserAndDoesNothingElse()
        {
            // With -i, the test expects only the impersonation role assignment: no errors, no
            // warnings and no export.
            var app = new AppRun().Run("-i");

            Assert.Contains("\"Role\": \"ApplicationImpersonation\"", app.Log);
            Assert.Contains("Impersonation setup complete", app.Log);
            Assert.Contains("Complete. 0 errors and 0 warnings encountered.", app.Log);
            // Export paths become literal file names under Root, so the pattern C:\export\*
            // matches any file the export wrote.
            Assert.Empty(Directory.GetFiles(app.Root, "C:\\export\\*"));
        }
    }
}
