/*
 * Checks how Alias and Id are derived, on model objects built directly without running the
 * program.
 */
using O365VoicemailExport.Model;
using Xunit;

namespace O365VoicemailExport.Tests
{
    /// <summary>The aliases name the export's folders and files.</summary>
    public class ModelTests
    {
        [Fact]
        public void AUserAliasIsAliasNewOrThePartOfTheUserPrincipalNameBeforeTheAt()
        {
            Assert.Equal("alice", new MailboxUser { UserPrincipalName = "alice@test.onmicrosoft.com" }.Alias);
            Assert.Equal("al", new MailboxUser { UserPrincipalName = "alice@test.onmicrosoft.com", AliasNew = "al" }.Alias);
            // A one-letter part before the @, as in a@, gives an empty alias rather than "a". A
            // user with no UserPrincipalName also gives an empty alias.
            Assert.Equal("", new MailboxUser { UserPrincipalName = "a@test.onmicrosoft.com" }.Alias);
            Assert.Equal("", new MailboxUser().Alias);
            // Id joins FirstName and LastName with nothing between them: Ann and Lee give AnnLee.
            Assert.Equal("AnnLee", new MailboxUser { FirstName = "Ann", LastName = "Lee" }.Id);
        }

        [Fact]
        public void AListAliasIsThePartOfItsAddressBeforeTheAt()
        {
            Assert.Equal("sales", new DistributionList { EmailAddress = "sales@test.onmicrosoft.com" }.Alias);
            // Lists behave the same way: a one-letter part before the @, or an address without an
            // @, gives an empty alias.
            Assert.Equal("", new DistributionList { EmailAddress = "s@test.onmicrosoft.com" }.Alias);
            Assert.Equal("", new DistributionList { EmailAddress = "no-at-sign" }.Alias);
        }
    }
}
