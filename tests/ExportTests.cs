/*
 * Checks the files that one default export writes below C:\export\. xUnit creates the
 * DefaultExport fixture once for the class, so every test reads the output of that single run
 * through AppRun.Exported. Users, distribution lists, greetings, voicemail and contacts are each
 * compared with the tenant that TestTenant writes. One test runs the program a second time in the
 * same folder to check that voicemail already saved is skipped.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace O365VoicemailExport.Tests
{
    /// <summary>One export with the default options, shared by the jobs it does.</summary>
    public sealed class DefaultExport
    {
        /// <summary>
        /// Run("") adds no options to TestTenant.Login, so every default applies.
        /// </summary>
        internal readonly AppRun App = new AppRun().Run("");
    }

    public class ExportTests : IClassFixture<DefaultExport>
    {
        private readonly AppRun _app;

        public ExportTests(DefaultExport export)
        {
            _app = export.App;
        }

        /// <summary>
        /// Parses a JSON file from the export, given its Windows path below C:\export\.
        /// </summary>
        private JObject Json(string windowsPath)
        {
            return JObject.Parse(File.ReadAllText(_app.Exported(windowsPath)));
        }

        [Fact]
        public void AGoodCommandLineRunsWithTheDefaultsApplied()
        {
            foreach (var line in new[] { "Include contacts=True", "Include lists=True", "Include greetings=True", "Include Call Answer Rules=False",
                                         "Only include UM users=False", "Include messages=voice mail 60 days old or newer", "Fetch All Users" })
                Assert.Contains(line, _app.Log);
            Assert.Contains("Complete. 0 errors", _app.Log);
        }

        [Fact]
        public void UsersAreTheLicensedOnesWithAUsageLocation()
        {
            // Only alice and bob pass the filters. Without -o, bob's PhoneNumber is the
            // directory's 555-0000, not the 4102 of his UM record. dave has an empty usage
            // location, erin is unlicensed and frank is blocked, so no files exist for them.
            Assert.Equal("alice Test", (string)Json("users\\alice\\alice.json")["DisplayName"]);
            Assert.Equal("555-0000", (string)Json("users\\bob\\bob.json")["PhoneNumber"]);
            foreach (var skipped in new[] { "dave", "erin", "frank" })
                Assert.False(File.Exists(_app.Exported("users\\" + skipped + "\\" + skipped + ".json")), skipped);
            var csv = File.ReadAllLines(_app.Exported("Users.csv"));
            // Three lines: the header, then alice and bob.
            Assert.Equal(3, csv.Length);
            Assert.Contains("UserPrincipalName", csv[0]);
        }

        [Fact]
        public void DistributionListsAreWrittenWithTheirMembersExpanded()
        {
            var members = Json("distributionlists\\sales@test.onmicrosoft.com.json")["Members"];
            // Sales' members come back in tenant order: alice as a mailbox, carol as a contact,
            // support as a list, and an address the tenant does not know as OneOff.
            Assert.Equal(new[] { "Mailbox", "Contact", "PublicGroup", "OneOff" }, members.Select(m => (string)m["MailboxType"]));
            Assert.Equal("Carol Chen", (string)members[1]["DisplayName"]);
            Assert.Equal("bob@test.onmicrosoft.com", (string)Json("distributionlists\\support@test.onmicrosoft.com.json")["Members"][0]["Address"]);
            var csv = File.ReadAllLines(_app.Exported("DistributionLists.csv"));
            // A header and three rows: Sales, Support and Staff Security.
            Assert.Equal(4, csv.Length);
            Assert.Contains(csv, line => line.Contains("Staff Security")); // a group without an address is listed, not expanded
        }

        [Fact]
        public void GreetingsAreNamedByTheirClass()
        {
            // TestTenant stores the External greeting in external.wav and the Oof greeting in
            // oof.wav, and the export names them Standard and Extended. The Internal class has no
            // such name, so it is written as Internal_Unknown and a warning is logged.
            Assert.Equal("content of external.wav", File.ReadAllText(_app.Exported("users\\alice\\alice_Standard.wav")));
            Assert.Equal("content of oof.wav", File.ReadAllText(_app.Exported("users\\alice\\alice_Extended.wav")));
            Assert.Equal("content of internal.wav", File.ReadAllText(_app.Exported("users\\alice\\alice_Internal_Unknown.wav")));
            Assert.Matches(@"WARN .*\(warning\) the greeting ItemClass does not match.*Internal", _app.Log);
            // bob has no greetings, so the log says so and no file of his exists.
            Assert.Contains("no greetings found for this user.", _app.Log);
            Assert.False(File.Exists(_app.Exported("users\\bob\\bob_Standard.wav")));
        }

        [Fact]
        public void VoicemailWithinTheDaysIsExportedOnceAndSkippedLater()
        {
            var alice = _app.Exported("users\\alice\\messages");
            Assert.Equal("content of vm-recent.eml", File.ReadAllText(Path.Combine(alice, "Recent call_vm-recent.eml@test.eml")));
            Assert.True(File.Exists(Path.Combine(alice, "Old call_vm-old.eml@test.eml")));
            Assert.Equal(2, Directory.GetFiles(alice).Length);
            Assert.True(File.Exists(Path.Combine(_app.Exported("users\\bob\\messages"), "Bob call_vm-bob.eml@test.eml")));

            // A second run in the same folder with -d 30 and -l, -g and -c set to false. Recent
            // call, 2 days old, is already on disk, so it is skipped and alice's folder still
            // holds two files.
            _app.Run("-d 30 -l false -g false -c false");
            Assert.Contains("voice message already backed up, skipping: " + Path.Combine("C:\\export\\users\\alice\\messages", "Recent call"), _app.Log);
            Assert.Equal(2, Directory.GetFiles(alice).Length);
        }

        [Fact]
        public void ContactsAreWrittenToJsonAndCsv()
        {
            var carol = Json("contacts\\carol@partner.example.json");
            // Company comes from TestTenant's contact, and RecipientType MailContact is expected
            // from the export.
            Assert.Equal("Partner", (string)carol["Company"]);
            Assert.Equal("MailContact", (string)carol["RecipientType"]);
            // A header plus the one contact.
            Assert.Equal(2, File.ReadAllLines(_app.Exported("Contacts.csv")).Length);
        }
    }
}
