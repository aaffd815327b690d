/*
 * Holds caller-ID settings as one CliXml text value, stored unparsed.
 */
namespace O365VoicemailExport.Model
{
    public class CallerIds
    {
        public string CliXml { get; set; }
    }
}
