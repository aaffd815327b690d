/*
 * Checks the log file written with and without the -u option. The CSV lists an unknown address
 * before alice, so the run logs errors and warnings as well as info lines. Lists, voicemail and
 * contacts are turned off with -l, -v and -c false.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace O365VoicemailExport.Tests
{
    public class LoggingTests
    {
        private const string Arguments = "-f pick.csv -l false -v false -c false";

        private static AppRun RunWithAnUnknownAddress(string debug)
        {
            // The debug argument, empty or "-u ", is put in front of Arguments, which is why -u
            // carries its trailing space.
            return new AppRun().With("pick.csv", "smtpaddress\nnobody@test.onmicrosoft.com\nalice@test.onmicrosoft.com\n").Run(debug + Arguments);
        }

        [Fact]
        public void InfoWarnAndErrorReachTheLogFileAndTheClosingLineCountsThem()
        {
            var lines = RunWithAnUnknownAddress("").Log.Split('\n');

            Assert.Contains(lines, l => l.StartsWith("INFO [Thread "));
            // Lines are counted by their level prefix, and the closing line must report exactly
            // these two counts.
            var errors = lines.Count(l => l.StartsWith("ERROR "));
            var warnings = lines.Count(l => l.StartsWith("WARN "));
            Assert.True(errors > 0 && warnings > 0);
            Assert.Contains(lines, l => l.EndsWith($"Complete. {errors} errors and {warnings} warnings encountered."));
            Assert.DoesNotContain(lines, l => l.StartsWith("DEBUG "));
            Assert.DoesNotContain(lines, l => l.Contains("EWS trace output"));
        }

        [Fact]
        public void DebugModeLogsTheDebugLinesAndTheEwsTraces()
        {
            var log = RunWithAnUnknownAddress("-u ").Log;

            Assert.Contains("Debug mode=True", log);
            Assert.Matches(new Regex(@"^DEBUG .*\[DEBUG\] EWS trace output \(EwsRequest\):", RegexOptions.Multiline), log);
            Assert.Matches(new Regex(@"^DEBUG .*\[DEBUG\] EWS trace output \(EwsResponse\):", RegexOptions.Multiline), log);
            // The EWS traces must include alice's address, the one address in the CSV that the
            // tenant knows.
            Assert.Contains("alice@test.onmicrosoft.com", log.Substring(log.IndexOf("EWS trace output")));
        }
    }
}
