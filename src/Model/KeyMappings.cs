/*
 * Holds key-mapping settings as one CliXml text value, stored unparsed.
 */
namespace O365VoicemailExport.Model
{
    public class KeyMappings
    {
        public string CliXml { get; set; }
    }
}
