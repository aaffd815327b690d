/*
 * Checks which users are exported under -o, -a, -f and -m, and how a wrong password ends.
 * UsersOnly turns the other exports off. UsersExported counts the rows of Users.csv minus its
 * header line.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace O365VoicemailExport.Tests
{
    public class UserSelectionTests
    {
        private const string UsersOnly = " -l false -g false -v false -c false";

        private static int UsersExported(AppRun app)
        {
            return File.ReadAllLines(app.Exported("Users.csv")).Length - 1;
        }

        [Fact]
        public void UmUsersAreMergedWithTheirDirectoryRecordAndTheirRulesExported()
        {
            var app = new AppRun().Run("-o -a" + UsersOnly);

            // -o keeps only the UM users alice and bob, and alice's JSON then carries the UM
            // record's 4101 instead of the directory's 555-0000.
            Assert.Equal(2, UsersExported(app));
            var alice = JObject.Parse(File.ReadAllText(app.Exported("users\\alice\\alice.json")));
            Assert.Equal("4101", (string)alice["PhoneNumber"]);
            Assert.Equal("4000", (string)alice["OperatorNumber"]);

            // -a writes alice's rule. Its nested fields arrive as {"CliXml": ...}, so only that
            // text is searched. bob's rule list is empty, and no file is written for him.
            var rule = JArray.Parse(File.ReadAllText(app.Exported("users\\alice\\alice_CallAnswerRules.json")))[0];
            Assert.Equal("After hours", (string)rule["Name"]);
            Assert.Contains("+15550100", (string)rule["CallerIds"]["CliXml"]);
            Assert.Contains("4101", (string)rule["ExtensionsDialed"]["CliXml"]);
            Assert.Contains("TransferToNumber", (string)rule["KeyMappings"]["CliXml"]);
            Assert.False(File.Exists(app.Exported("users\\bob\\bob_CallAnswerRules.json")));
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("-o ", false)]
        public void UsersFromACsvFileSkipUnknownAddresses(string umOnly, bool unknownIsAnError)
        {
            // The column is named SmtpAddress here, while other tests use smtpaddress, so the test
            // expects the header match to ignore case.
            var app = new AppRun().With("pick.csv", "name,SmtpAddress\nA,nobody@test.onmicrosoft.com\nB,bob@test.onmicrosoft.com\n")
                .Run(umOnly + "-f pick.csv" + UsersOnly);

            Assert.Equal(1, UsersExported(app));
            Assert.True(File.Exists(app.Exported("users\\bob\\bob.json")));
            // Without -o, the unknown address is logged as an error; with -o, it is passed over
            // without that line.
            Assert.Equal(unknownIsAnError, app.Log.Contains("(error) could not find msol user from UmUser fetch of primary smtp address:nobody@test.onmicrosoft.com"));
        }

        [Fact]
        public void MaxUsersLimitsTheUsersFetched()
        {
            // alice and bob both qualify, so -m 1 leaves exactly one row.
            var app = new AppRun().Run("-m 1" + UsersOnly);

            Assert.Contains("Max Users Returned=1", app.Log);
            Assert.Equal(1, UsersExported(app));
        }

        [Fact]
        public void AWrongPasswordEndsInLoggedErrorsNotACrash()
        {
            // The right admin with a wrong -p. The test expects the failed sign-in and the
            // Get-MsolUser call after it to be logged as errors, the run to finish, and Users.csv
            // to hold only its header.
            var app = new AppRun().Run("", "-b 'C:\\export' -n " + TestTenant.Admin + " -p wrong");

            Assert.Matches("ERROR .*Errors:Authentication Error", app.Log);
            Assert.Matches(@"running powershell: Get-MsolUser .*\r?\nERROR .*Errors: ", app.Log);
            Assert.Matches(@"Complete\. [1-9]\d* errors", app.Log);
            Assert.DoesNotContain("(error): ", app.Log);
            Assert.Equal(0, UsersExported(app));
        }
    }
}
