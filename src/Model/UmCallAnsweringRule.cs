/*
 * Carries one unified-messaging call answering rule as Get-UMCallAnsweringRule gives it. The nested
 * caller-ID, dialed-extension and key-mapping values land in their own classes as CliXml text.
 */
namespace O365VoicemailExport.Model
{
    public class UmCallAnsweringRule
    {

        public string Identity { get; set; }

        public string Mailbox { get; set; }

        public string Name { get; set; }

        public int Priority { get; set; }

        public bool Enabled { get; set; }

        public bool CallersCanInterruptGreeting { get; set; }

        public bool CheckAutomaticReplies { get; set; }

        public CallerIds CallerIds { get; set; }

        public ExtensionsDialed ExtensionsDialed { get; set; }

        public KeyMappings KeyMappings { get; set; }

    }
}
