/*
 * Holds one distribution list and its member entries as plain settable properties. Alias is worked
 * out from EmailAddress each time it is read, not stored. The constructor starts Members as an
 * empty list, so callers can add members without a null check.
 */
using System.Collections.Generic;

namespace O365VoicemailExport.Model
{
    public class DistributionList
    {

        public bool Selected { get; set; }

        public string TargetConnectionDistributionListObjectId { get; set; }

        public string TargetConnectionPartitionObjectId { get; set; }

        public string Alias
        {
            get
            {
                if (string.IsNullOrEmpty(EmailAddress)) { return ""; }

                int iPos = EmailAddress.IndexOf("@");
                if (iPos < 2) return "";
                return this.EmailAddress.Substring(0, iPos);

            }
        }           // Read Only

        public string AliasNew { get; set; }

        public string EmailAddress { get; set; }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        public string PhoneNumber { get; set; }

        public bool IsSystem { get; set; }

        public List<DistributionListMember> Members { get; set; }

        public override string ToString()
        {
            return "List, name=" + this.DisplayName + ", address=" + this.EmailAddress;
        }

        public DistributionList()
        {
            this.Members = new List<DistributionListMember>();
        }

    }

    public class DistributionListMember
    {

        public string DisplayName { get; set; }

        public string Address { get; set; }

        public string MailboxType { get; set; }

    }
}
