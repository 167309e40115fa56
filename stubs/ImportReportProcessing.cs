// Stand-in for the SDK host's import report library (SDKTYPELIBLib.Extension.ImportExport),
// which can't be had here. It holds only the members that the component calls, written from those
// callers, and keeps every error it is given.
using System.Collections;
using System.Xml;

namespace SDKTYPELIBLib.Extension.ImportExport.ImportReportProcessing
{
    /// <summary>
    /// The findings of an import: general errors, errors of the offline data set and errors of
    /// single offline variables.
    /// </summary>
    public class ImportReport
    {
        internal readonly ArrayList Errors = new ArrayList();
        internal readonly ArrayList OfflineErrors = new ArrayList();
        /// <summary>
        /// Pairs of variable name and text, as two-element string arrays.
        /// </summary>
        internal readonly ArrayList OfflineVariableErrors = new ArrayList();

        public void SetError(string error)
        {
            Errors.Add(error);
        }

        public void SetOfflineError(string error)
        {
            OfflineErrors.Add(error);
        }

        public void AddOfflineVariableError(string variableName, string error)
        {
            OfflineVariableErrors.Add(new string[] { variableName, error });
        }

        /// <summary>
        /// Adds all findings of the other report after this report's own.
        /// </summary>
        public void MergeWith(ImportReport other)
        {
            Errors.AddRange(other.Errors);
            OfflineErrors.AddRange(other.OfflineErrors);
            OfflineVariableErrors.AddRange(other.OfflineVariableErrors);
        }
    }

    /// <summary>
    /// Writes an ImportReport as XML and reads it back.
    /// </summary>
    public static class ImportReportSerializer
    {
        public static string Serialize(ImportReport report, out string error)
        {
            error = null;
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ImportReport");
            doc.AppendChild(root);
            foreach (string text in report.Errors)
            {
                AppendError(root, "Error", null, text);
            }
            XmlElement offline = doc.CreateElement("Offline");
            root.AppendChild(offline);
            foreach (string text in report.OfflineErrors)
            {
                AppendError(offline, "Error", null, text);
            }
            foreach (string[] pair in report.OfflineVariableErrors)
            {
                AppendError(offline, "VariableError", pair[0], pair[1]);
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// Reads a report written by Serialize. Malformed XML gives null and the parser's message
        /// in error; otherwise error is null.
        /// </summary>
        public static ImportReport Deserialize(string xml, out string error)
        {
            error = null;
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(xml);
            }
            catch (XmlException e)
            {
                error = e.Message;
                return null;
            }
            ImportReport report = new ImportReport();
            foreach (XmlElement element in doc.SelectNodes("/ImportReport/Error"))
            {
                report.SetError(element.InnerText);
            }
            foreach (XmlElement element in doc.SelectNodes("/ImportReport/Offline/Error"))
            {
                report.SetOfflineError(element.InnerText);
            }
            foreach (XmlElement element in doc.SelectNodes("/ImportReport/Offline/VariableError"))
            {
                report.AddOfflineVariableError(element.GetAttribute("name"), element.InnerText);
            }
            return report;
        }

        private static void AppendError(XmlElement parent, string elementName, string variableName, string text)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(elementName);
            if (variableName != null)
            {
                element.SetAttribute("name", variableName);
            }
            element.InnerText = text;
            parent.AppendChild(element);
        }
    }
}
