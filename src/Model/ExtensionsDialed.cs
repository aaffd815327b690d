/*
 * Holds dialed-extension settings as one CliXml text value, stored unparsed.
 */
namespace O365VoicemailExport.Model
{
    public class ExtensionsDialed
    {
        public string CliXml { get; set; }
    }
}
