// Stand-in for the SDK host's import/export data library (SDKTYPELIBLib.Extension.ImportExport),
// which can't be had here. It holds only the members that the component calls, written from those
// callers, and reads and writes the import/export XML described in README.md.
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace SDKTYPELIBLib.Extension.ImportExport.ImportExportDataProcessing
{
    /// <summary>
    /// One variable: its name, its type and its value in readable form. A null value is absent.
    /// </summary>
    public class Variable
    {
        public string Name;
        public string Type;
        public string Value;
    }

    /// <summary>
    /// The variables of a data set, in their order.
    /// </summary>
    public class VariableCollection : IEnumerable
    {
        private readonly ArrayList _Variables = new ArrayList();

        public void Add(Variable variable)
        {
            _Variables.Add(variable);
        }

        public IEnumerator GetEnumerator()
        {
            return _Variables.GetEnumerator();
        }
    }

    /// <summary>
    /// The offline data set: its source version and its variables.
    /// </summary>
    public class OfflineData
    {
        public string SourceVersion;
        public readonly VariableCollection VariableCollection = new VariableCollection();
    }

    /// <summary>
    /// Options that an import file may carry.
    /// </summary>
    public class ImportOptions
    {
        public bool IgnoreNotExistingVariables;
    }

    /// <summary>
    /// The content of an import/export file. Version is the file's schema version.
    /// </summary>
    public class ImportExportData
    {
        public string Version = "1.0";
        public string SourceVersion;
        public readonly OfflineData Offline = new OfflineData();
        public ImportOptions ImportOptions;
    }

    /// <summary>
    /// Writes ImportExportData as XML and reads it back.
    /// </summary>
    public static class ImportExportDataSerializer
    {
        /// <summary>
        /// Writes the data as XML. With compact true it stands on one line, else each element on
        /// a line of its own. error is null on success.
        /// </summary>
        public static string Serialize(ImportExportData data, bool compact, out string error)
        {
            error = null;
            StringWriter sw = new StringWriter();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = !compact;
            settings.OmitXmlDeclaration = true;
            using (XmlWriter xw = XmlWriter.Create(sw, settings))
            {
                xw.WriteStartElement("ImportExportData");
                WriteAttribute(xw, "version", data.Version);
                WriteAttribute(xw, "sourceVersion", data.SourceVersion);
                if (data.ImportOptions != null)
                {
                    xw.WriteStartElement("ImportOptions");
                    xw.WriteAttributeString("ignoreNotExistingVariables", XmlConvert.ToString(data.ImportOptions.IgnoreNotExistingVariables));
                    xw.WriteEndElement();
                }
                xw.WriteStartElement("Offline");
                WriteAttribute(xw, "sourceVersion", data.Offline.SourceVersion);
                foreach (Variable variable in data.Offline.VariableCollection)
                {
                    xw.WriteStartElement("Variable");
                    WriteAttribute(xw, "name", variable.Name);
                    WriteAttribute(xw, "type", variable.Type);
                    WriteAttribute(xw, "value", variable.Value);
                    xw.WriteEndElement();
                }
                xw.WriteEndElement();
                xw.WriteEndElement();
            }
            return sw.ToString();
        }

        /// <summary>
        /// Reads data written by Serialize. Malformed XML gives null and the parser's message in
        /// error; otherwise error is null.
        /// </summary>
        public static ImportExportData Deserialize(string xml, out string error)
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
            XmlElement root = doc.DocumentElement;
            if (root.Name != "ImportExportData")
            {
                error = "Expected the root element 'ImportExportData', found '" + root.Name + "'";
                return null;
            }
            ImportExportData data = new ImportExportData();
            data.Version = ReadAttribute(root, "version");
            data.SourceVersion = ReadAttribute(root, "sourceVersion");
            XmlElement options = root["ImportOptions"];
            if (options != null)
            {
                data.ImportOptions = new ImportOptions();
                data.ImportOptions.IgnoreNotExistingVariables = XmlConvert.ToBoolean(options.GetAttribute("ignoreNotExistingVariables"));
            }
            XmlElement offline = root["Offline"];
            if (offline != null)
            {
                data.Offline.SourceVersion = ReadAttribute(offline, "sourceVersion");
                foreach (XmlElement element in offline.GetElementsByTagName("Variable"))
                {
                    Variable variable = new Variable();
                    variable.Name = ReadAttribute(element, "name");
                    variable.Type = ReadAttribute(element, "type");
                    variable.Value = ReadAttribute(element, "value");
                    data.Offline.VariableCollection.Add(variable);
                }
            }
            return data;
        }

        private static void WriteAttribute(XmlWriter xw, string name, string value)
        {
            if (value != null)
            {
                xw.WriteAttributeString(name, value);
            }
        }

        private static string ReadAttribute(XmlElement element, string name)
        {
            XmlAttribute attribute = element.Attributes[name];
            return attribute != null ? attribute.Value : null;
        }
    }
}
