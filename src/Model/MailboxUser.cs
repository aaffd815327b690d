/*
 * Carries one mailbox user's directory, phone and target-connection fields for the export. Two
 * values are computed on read. Alias prefers AliasNew and otherwise comes from UserPrincipalName.
 * Id joins the first and last names.
 */
using Microsoft.Exchange.WebServices.Data;

namespace O365VoicemailExport.Model
{

    public class MailboxUser
    {

        public string RootFolder { get; set; }

        public bool Selected { get; set; }

        public string TargetConnectionSubscriberObjectId { get; set; }

        public string TargetConnectionPartitionObjectId { get; set; }

        public string TargetConnectionSmtpAddress { get; set; }

        public string TargetMailboxId { get; set; }

        public string TargetMailDatabaseName { get; set; }

        public string Alias
        {
            get
            {
                // A non-empty AliasNew replaces the derived value outright, even when
                // UserPrincipalName is set.
                if (!string.IsNullOrEmpty(AliasNew)) {
                    return AliasNew;
                }

                if (string.IsNullOrEmpty(UserPrincipalName)) { return ""; }

                int iPos = UserPrincipalName.IndexOf("@");
                if (iPos <2 ) return "";
                return this.UserPrincipalName.Substring(0, iPos);

            }
        }           // Read Only

        public string AliasNew { get; set; }

        public string City { get; set; }

        public string Country { get; set; }

        public string Department { get; set; }

        public string DisplayName { get; set; }

        public string Fax { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string MobilePhone { get; set; }

        public string Office { get; set; }

        public string PhoneNumber { get; set; }

        public string OperatorNumber { get; set; }

        public string PostalCode { get; set; }

        public string PreferredLanguage { get; set; }

        public string State { get; set; }

        public string SignInName { get; set; }

        public string StreetAddress { get; set; }

        public string Title { get; set; }

        public string UsageLocation { get; set; }

        public string UserPrincipalName { get; set; }

        public string Id
        {
            // The names are joined with no separator: "Ann" and "Lee" give "AnnLee". A null part
            // adds nothing, so two nulls give an empty string.
            get { return FirstName + LastName; }
        }             // Read only


        public override string ToString()
        {
            // The SMTP label shows SignInName, not UserPrincipalName.
            return DisplayName + ": SMTP=" + SignInName;
        }

        public bool IsLicensed { get; set; }

    }
}
