/*
 * Carries a reduced per-user record of unified-messaging contact details as plain settable strings
 * with no derived values.
 */
namespace O365VoicemailExport.Model
{
    public class UmUser
    {

        public string DisplayName { get; set; }

        public string PhoneNumber { get; set; }

        public string OperatorNumber { get; set; }

        public string PrimarySmtpAddress { get; set; }

    }
}
