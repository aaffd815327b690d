/*
 * Runs the program with command lines it must refuse and checks what it prints and logs. Each case
 * passes an empty login, so the arguments hold the whole command line. AppRun.Run asserts exit
 * code 0, so a refused command line must still end normally, on the exit prompt.
 */
using Xunit;

namespace O365VoicemailExport.Tests
{
    public class CommandLineTests
    {
        [Theory]
        [InlineData(TestTenant.Login + " -d 0", "Invalid max message days old")]
        [InlineData(TestTenant.Login + " -f missing.csv", "Invalid path to CSV provided:missing.csv")]
        [InlineData(TestTenant.Login + " -f names.csv", "csv file does not contain a column named 'smtpaddress'")]
        public void ABadCommandLineIsRefused(string arguments, string message)
        {
            // names.csv has no smtpaddress column. Only the third case reads it; the first two
            // fail on their own options.
            var app = new AppRun().With("names.csv", "name,address\nA,alice@test.onmicrosoft.com\n").Run(arguments, "");

            Assert.Contains(message, app.Output);
            Assert.Contains("Press any key to exit", app.Output);
            Assert.DoesNotContain("Selected command options", app.Log);
        }

        [Fact]
        public void AMissingPasswordShowsTheErrorTheOptionsAndTheExample()
        {
            // This gives -b and -n but leaves out -p, so the required-option check fails before
            // anything else runs.
            var app = new AppRun().Run("-b 'C:\\export' -n admin@test.onmicrosoft.com", "");

            Assert.Contains("Invalid command line: Option 'p:Password' is required", app.Output);
            Assert.Contains("--MaxMessageDaysOld\tMax message age to include", app.Output);
            Assert.Contains("Example:", app.Output);
        }
    }
}
