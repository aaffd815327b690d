/*
 * Writes the tests' own tenant data file (see ../shared/tenant-format.md) with its greeting and
 * voicemail files: alice and bob are UM users, dave has no usage location, erin is not licensed
 * and frank is blocked; two lists, a group with no address, one contact.
 */
using System.IO;
using Newtonsoft.Json;

namespace O365VoicemailExport.Tests
{
    internal static class TestTenant
    {
        public const string Admin = "admin@test.onmicrosoft.com";
        /// <summary>
        /// This must match Admin.Password in tenant.json; passing any other -p makes the sign-in
        /// fail, as AWrongPasswordEndsInLoggedErrorsNotACrash relies on.
        /// </summary>
        public const string Password = "Right-Pass1";
        public const string Login = "-b 'C:\\export' -n " + Admin + " -p " + Password;
        /// <summary>
        /// The prefix of each greeting's ItemClass. The suffixes External, Oof and Internal decide
        /// the names the export gives the .wav files.
        /// </summary>
        private const string Greeting = "IPM.Configuration.Um.CustomGreetings.";

        public static void WriteTo(string folder)
        {
            // Every item points into this folder at a file holding "content of " plus its name;
            // for example files/oof.wav holds "content of oof.wav". The export tests compare
            // against that text.
            Directory.CreateDirectory(Path.Combine(folder, "files"));
            foreach (var name in new[] { "external.wav", "oof.wav", "internal.wav", "vm-recent.eml", "vm-old.eml", "vm-ancient.eml", "vm-bob.eml" })
                File.WriteAllText(Path.Combine(folder, "files", name), "content of " + name);

            // alice's one call answering rule. CallerIds, ExtensionsDialed and KeyMappings are
            // nested objects, which UserSelectionTests expects back as CliXml text.
            var rule = new
            {
                Name = "After hours", Priority = 1, Enabled = true,
                CallerIds = new[] { new { CallerIdType = "PhoneNumber", PhoneNumbers = new[] { "+15550100" } } },
                ExtensionsDialed = new[] { "4101" },
                KeyMappings = new[] { new { KeyMappingType = "TransferToNumber", Key = 1, TransferToNumber = "4102" } }
            };
            // alice's voicemail ages of 2, 40 and 90 days put one message inside -d 30, one
            // between 30 and the default 60, and one beyond both.
            var tenant = new
            {
                Admin = new { UserName = Admin, Password },
                Users = new[]
                {
                    User("alice", um: new { PhoneNumber = "4101", OperatorNumber = "4000", CallAnsweringRules = new[] { rule } },
                        greetings: new[] { Item(Greeting + "External", "external.wav"), Item(Greeting + "Oof", "oof.wav"), Item(Greeting + "Internal", "internal.wav") },
                        voiceMail: new[] { Item("IPM.Note.Microsoft.Voicemail.UM.CA", "vm-recent.eml", "Recent call", 2), Item("IPM.Note.Microsoft.Voicemail.UM.CA", "vm-old.eml", "Old call", 40),
                            Item("IPM.Note.Microsoft.Voicemail.UM.CA", "vm-ancient.eml", "Ancient call", 90) }),
                    User("bob", um: new { PhoneNumber = "4102", OperatorNumber = "4000", CallAnsweringRules = new object[0] },
                        voiceMail: new[] { Item("IPM.Note.Microsoft.Voicemail.UM.CA", "vm-bob.eml", "Bob call", 1) }),
                    User("dave", usageLocation: ""),
                    User("erin", licensed: false),
                    User("frank", blocked: true)
                },
                Groups = new[]
                {
                    new { EmailAddress = "sales@test.onmicrosoft.com", DisplayName = "Sales", Description = "", IsSystem = false,
                          Members = new[] { "alice@test.onmicrosoft.com", "carol@partner.example", "support@test.onmicrosoft.com", "someone@elsewhere.example" } },
                    new { EmailAddress = "support@test.onmicrosoft.com", DisplayName = "Support", Description = "", IsSystem = false,
                          Members = new[] { "bob@test.onmicrosoft.com" } },
                    new { EmailAddress = (string)null, DisplayName = "Staff Security", Description = "", IsSystem = false, Members = new[] { "alice@test.onmicrosoft.com" } }
                },
                Contacts = new[] { new { WindowsEmailAddress = "carol@partner.example", DisplayName = "Carol Chen", FirstName = "Carol", LastName = "Chen", Company = "Partner" } }
            };
            // NullValueHandling.Ignore drops null members. Users without UM, greetings or
            // voicemail, the items without a subject, and the Staff Security group therefore lack
            // those keys instead of holding null.
            File.WriteAllText(Path.Combine(folder, "tenant.json"), JsonConvert.SerializeObject(tenant, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        /// <summary>
        /// Builds one directory user. The defaults give a licensed, unblocked user in US, and dave,
        /// erin and frank each change exactly one of them. UM, Greetings and VoiceMail stay null
        /// unless given.
        /// </summary>
        private static object User(string alias, string usageLocation = "US", bool licensed = true, bool blocked = false, object um = null, object[] greetings = null, object[] voiceMail = null)
        {
            return new
            {
                UserPrincipalName = alias + "@test.onmicrosoft.com", SignInName = alias + "@test.onmicrosoft.com",
                DisplayName = alias + " Test", FirstName = alias, LastName = "Test", PhoneNumber = "555-0000",
                UsageLocation = usageLocation, IsLicensed = licensed, BlockCredential = blocked,
                UM = um, Greetings = greetings, VoiceMail = voiceMail
            };
        }

        private static object Item(string itemClass, string file, string subject = null, int ageDays = 0)
        {
            return new { ItemClass = itemClass, File = "files/" + file, Subject = subject, InternetMessageId = subject == null ? null : "<" + file + "@test>", AgeDays = ageDays };
        }
    }
}
