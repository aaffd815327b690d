/*
 * Carries one mail contact's directory fields, as Get-Contact selects them, as plain settable
 * strings with no derived values.
 */
namespace O365VoicemailExport.Model
{
    /// <summary>
    /// All twenty properties are auto-implemented strings, so each starts as null and stays null
    /// when the source leaves it unset; nothing checks, trims or converts a value, so nulls and
    /// empty strings reach callers as given.
    /// </summary>
    public class ContactUser
    {

        public string City { get; set; }

        public string Company { get; set; }

        public string CountryOrRegion { get; set; }

        public string Department { get; set; }

        public string DisplayName { get; set; }

        public string Fax { get; set; }

        public string FirstName { get; set; }

        public string HomePhone { get; set; }

        public string LastName { get; set; }

        /// <summary>
        /// Manager holds text, not another ContactUser object.
        /// </summary>
        public string Manager { get; set; }

        public string MobileNumber { get; set; }

        public string Office { get; set; }

        public string Phone { get; set; }

        public string PostalCode { get; set; }

        /// <summary>
        /// RecipientType is a string rather than an enum, so any value is accepted.
        /// </summary>
        public string RecipientType { get; set; }

        public string StateOrProvince { get; set; }

        public string StreetAddress { get; set; }

        public string Title { get; set; }

        public string WebPage { get; set; }

        public string WindowsEmailAddress { get; set; }

    }
}
