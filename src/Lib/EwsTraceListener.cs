/*
 * Receives EWS trace callbacks and writes each one through the program's Debug log. Nothing
 * appears unless DebugMode is on.
 */
using System.Xml;

namespace O365VoicemailExport.Lib
{
    public class EwsTraceListener : Microsoft.Exchange.WebServices.Data.ITraceListener
    {

        public void Trace(string traceType, string traceMessage)
        {
            WriteTraceToLog(traceType, traceMessage);
        }

        private void WriteTraceToLog(string traceType, string traceContent)
        {
            Program.Log.Debug("[DEBUG] EWS trace output (" + traceType + "):");

            try
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver stops LoadXml from fetching external DTDs or entities.
                doc.XmlResolver = null;
                doc.LoadXml(traceContent);
                Program.Log.Debug(doc.OuterXml);
            }
            catch
            {
                // Content that is not well-formed XML is logged unchanged instead of failing.
                Program.Log.Debug(traceContent);
            }
        }
    }
}
