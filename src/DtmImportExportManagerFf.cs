using System;
using System.Globalization;
using System.IO;
using System.Xml;

using SDKTYPELIBLib;
using SDKTYPELIBLib.Extension.ImportExport.ImportExportDataProcessing;
using SDKTYPELIBLib.Extension.ImportExport.ImportReportProcessing;
using DeviceDriverAccess;

namespace XPComponent.DDSDK1Manager
{
    /// <summary>
    /// Class that implements SDKHost's ISDKInteractionMessageReceiver
    /// and provides access to functions of the DTM's IDeviceDriver
    /// interface.
    /// </summary>
    public sealed class DtmImportExportManagerFf : DtmImportExportManagerBase
    {
        /// <summary>
        /// Import/Export schema names and values. 
        /// </summary>
        /// <remarks>
        /// Additional general schema names and values are defined in DtmImportExportManagerBase class.
        /// </remarks>
        #region constants

        //LiveList elements
        private const string TloNameAttribute      = "tloName";
        private const string VersionAttribute      = "version";
        private const string TloValueAttribute     = "value";
        private const string TloTypeAttribute      = "type";
        private const string TloTypeDDSAttribute   = "typeDDS";
        private const string OfflineDataTag        = "OfflineData";

        // Persistency/Record constants
        private const string DeviceTypePersistencePath = "//DeviceTypePersistence";
        private const string OfflineDataPath      = "//DeviceTypePersistence/OfflineData";

        // import constants
        private const string ExpectedSourceVersion = "3";

        #endregion

        public DtmImportExportManagerFf(CWGenericBase.CWBaseDTM cWBaseDTM) : base(cWBaseDTM)
        {
        }

        /// <summary>
        /// Converts the DD persistence containing FF data to an ImportExportData object.
        /// </summary>
        /// <param name="persistencyFromDeviceDriver">
        /// Persistency from the device driver.
        /// </param>
        /// <returns>
        /// An ImportExportDataProcessing.ImportExportData object.
        /// </returns>
        protected override ImportExportData ConvertPersistence(object persistencyFromDeviceDriver)
        {
            // The FF driver delivers its persistency as an XML string. Any other object turns into
            // null here, and LoadXml then throws; the caller reports that as an aborted export.
            string persistenceStr = persistencyFromDeviceDriver as string;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(persistenceStr);

            // get DeviceTypePersistence element
            XmlElement deviceTypePersistenceElement = doc.ChildNodes[1] as XmlElement;

            // create export data
            ImportExportData exportData = new ImportExportData();
            // The overall source version is copied from the driver's root. On import it must equal
            // ExpectedSourceVersion "3", or the file is rejected.
            exportData.SourceVersion = deviceTypePersistenceElement.Attributes[VersionAttribute].Value;

            // Offline Persistency
            XmlNode offlineNode = base.FindOfflineValuesInDeviceDriverPersistency(doc, OfflineDataTag);

            // Without an OfflineData element the export carries the read SourceVersion and no
            // variables.
            if (offlineNode == null)
            {
                return exportData;
            }

            // read all exportable variables    
            GetAllValues(exportData.Offline.VariableCollection, offlineNode);

            return exportData; // all data read
        }

        /// <summary>
        /// Converts data read from an import file into native DD persistence format.
        /// </summary>
        /// <param name="dataFromModule">
        /// Parameter that contains import data in XML format.
        /// </param>
        /// <param name="importReport">
        /// Parameter that contains an ImportReport object.
        /// </param>
        /// <returns>
        /// Parameter that contains the converted import data.
        /// </returns>
        protected override object ConvertImportData(string dataFromModule, out ImportReport importReport)
        {
            // The import always merges into a persistency freshly created by the driver, not into
            // the one currently loaded.
            string importPersistency = ((IDriverManagement)DeviceDriver).CreatePersistency() as string;

            // The merged XML string, or null, is handed on unchanged. FF needs no byte framing,
            // unlike HART.
            return MergePersistency(importPersistency, dataFromModule, out importReport);
        }

        /// <summary>
        /// Merges already read data from an import file to the persistency data of the device driver.
        /// </summary>
        /// <param name="persistencyFromDeviceDriver">
        /// Parameter that contains persistency data from the device driver.
        /// </param>
        /// <param name="dataFromModule">
        /// Parameter that contains import data in XML format.
        /// </param>
        /// <param name="importReport">
        /// Parameter that contains an ImportReport object.
        /// </param>
        /// <returns>
        /// Parameter that contains the merged data.
        /// </returns>
        private object MergePersistency(string persistencyFromDeviceDriver, string dataFromModule, out ImportReport importReport)
        {
            string importMergePersistency = null;
            bool anyVariableMissing = false;
            // This flag is overwritten by every SetValue call, so it only describes the current
            // variable. anyTypeMismatch keeps the result across the whole loop.
            bool typeMismatchOccured = false;
            bool anyTypeMismatch = false;
            bool generalImportErrorOccured = false;

            // Check import data. Any errors, missing values, ... are
            // logged in the import report. Returns null if import data
            // is not valid; there is nothing to do then.
            ImportExportData importExportData = base.CheckData(dataFromModule, out importReport);
            if (importExportData == null)
            {
                return null;
            }

            // String comparison, so "3" passes and "3.0" does not. A null version is reported as
            // "NULL".
            if (!ExpectedSourceVersion.Equals(importExportData.SourceVersion))
            {
                importReport.SetError(string.Format(_CWBaseDTM.Dict("[Import/Export-Source-version-not-supported-Expected-{0}-was-{1}]"), ExpectedSourceVersion, importExportData.SourceVersion != null ? importExportData.SourceVersion : "NULL"));
                return null;
            }

            bool allowMissingVariables = false;
            if (importExportData.ImportOptions != null)
            {
                allowMissingVariables = importExportData.ImportOptions.IgnoreNotExistingVariables;
            }

            // Load DD persistency into XmlDocument to be able to search/modify the data.
            XmlDocument docDevicePersistency = new XmlDocument();
            // This XmlDocument is a private copy. Edits reach the driver only if the serialized
            // string below is returned.
            docDevicePersistency.LoadXml(persistencyFromDeviceDriver);

            // get DataRecordPackets
            XmlNode offlineNode = base.FindOfflineValuesInDeviceDriverPersistency(docDevicePersistency, OfflineDataTag);

            // Change values in the local copy of the offline DD persistency.
            foreach (Variable variable in importExportData.Offline.VariableCollection)
            {
                // A null value means "leave the stored value as it is". Conversion is skipped and
                // SetValue writes nothing.
                if (variable.Value != null)
                {
                    try
                    {
                        // The readable value is replaced in place by its hex encoding. SetValue
                        // then writes this encoded form into the persistency.
                        variable.Value = ConvertToBytes(variable.Type, variable.Value);
                    }
                    catch (Exception e)
                    {
                        // A value that cannot be parsed (for example "abc" for a float) is
                        // reported per variable. It also blocks the whole import through
                        // generalImportErrorOccured, and its lookup is skipped.
                        importReport.AddOfflineVariableError(variable.Name, e.Message);
                        generalImportErrorOccured = true;
                        continue;
                    }
                }
                // Values of variables processed before a failing one have already been written
                // into the copy. That is harmless, because the copy is discarded whenever any
                // error flag is set.
                bool valueSet = (offlineNode != null) && SetValue(variable, docDevicePersistency, offlineNode, importReport, out typeMismatchOccured);
                if (typeMismatchOccured)
                {
                    anyTypeMismatch = true;
                }
                if (!valueSet)
                {
                    // An unknown variable name makes the result null unless
                    // IgnoreNotExistingVariables is set. It is reported either way.
                    anyVariableMissing = true;
                    importReport.AddOfflineVariableError(variable.Name, _CWBaseDTM.Dict(MsgVariableIsMissingInDD));
                }
            }

            // Check whether the local copy of the DD persistence can be 
            // stored as import data.
            if (!anyTypeMismatch)
            {
                // are all variables found, or may missing ones be ignored
                if (allowMissingVariables || !anyVariableMissing)
                {
                    // are all general import errors handled
                    if (!generalImportErrorOccured)
                    {
                        // convert DD persistency back to string
                        StringWriter sw = new StringWriter();
                        // Serializes the whole modified document, including the XML declaration,
                        // back into a string for the driver.
                        XmlTextWriter xw = new XmlTextWriter(sw);
                        docDevicePersistency.WriteTo(xw);
                        xw.Flush();
                        importMergePersistency = sw.GetStringBuilder().ToString();
                    }
                }
            }

            // Null signals "do not import" to ProcessImportMessage. The report then still carries
            // the reasons.
            return importMergePersistency;
        }

        /// <summary>
        /// Sets a variable value.
        /// </summary>
        /// <param name="variable">
        /// Parameter that contains the variable that shall be set.
        /// </param>
        /// <param name="doc">
        /// Parameter that contains the document where the ValueElement will be searched.
        /// </param>
        /// <param name="node">
        /// Parameter that contains the DataRecordPackets node where the ValueElement will be searched.
        /// </param>
        /// <param name="importReport">
        /// Parameter that contains an ImportReport object.
        /// </param>
        /// <param name="typeMismatchOccured">
        /// Parameter that contains a boolean value whether the variable type is different to 
        /// the type that is defined in the DeviceTypePersistency.
        /// </param>
        /// <returns>
        /// Parameter that contains a boolean value whether the variable is found in the DeviceTypePersistency.
        /// </returns>
        private bool SetValue(Variable variable, XmlDocument doc, XmlNode node, ImportReport importReport, out bool typeMismatchOccured)
        {
            // Each call starts from "no mismatch". A value set in a deeper recursive call is
            // overwritten as the recursion returns, so it is only valid for the branch where the
            // name was found.
            typeMismatchOccured = false;
            bool isVariableInDeviceTypePersistence = false;
            // Depth-first search: descendants are checked before the node itself, and the first
            // match anywhere in the subtree ends the search. If several elements share a tloName,
            // only the first one in document order is updated.
            foreach (XmlNode childnode in node.ChildNodes)
            {
                isVariableInDeviceTypePersistence = SetValue(variable, doc, childnode, importReport, out typeMismatchOccured);
                if (isVariableInDeviceTypePersistence)
                {
                    break;
                }
            }
            // Nodes without a tloName attribute, such as text nodes or containers, are only
            // searched through and never matched.
            if (!isVariableInDeviceTypePersistence && (node.Attributes != null) && (node.Attributes[TloNameAttribute] != null)
                && (node.Attributes[TloNameAttribute].Value == variable.Name))
            {
                isVariableInDeviceTypePersistence = true;

                // type could be described in the import element or in the element itself
                XmlAttribute typeAttribute = node.Attributes[TloTypeAttribute];

                if (typeAttribute == null)
                {
                    // Array and list items carry no type of their own, so the parent's "type"
                    // attribute is used. A match with no type on either element counts as found,
                    // but nothing is written and no mismatch is raised.
                    typeAttribute = node.ParentNode.Attributes[TloTypeAttribute];
                }

                // is the type given in the import element?
                if (typeAttribute != null)
                {
                    // Exact string comparison of type names. A mismatch leaves the stored value
                    // untouched.
                    if (variable.Type == typeAttribute.Value)
                    {
                        // find value element.
                        XmlAttribute valueElement = node.Attributes[TloValueAttribute];
                        // An element that had no value yet gets a new "value" attribute, but only
                        // when there is something to write.
                        if (valueElement == null)
                        {
                            if (variable.Value != null)
                            {
                                valueElement = doc.CreateAttribute(TloValueAttribute);
                                node.Attributes.Append(valueElement);
                            }
                        }
                        if (variable.Value != null)
                        {
                            valueElement.Value = variable.Value;
                        }
                    }
                    else
                    {
                        typeMismatchOccured = true;
                        string mismatchMsg = string.Format(_CWBaseDTM.Dict("[Import/Export-Found-type-{0}-Expected-{1}]"), typeAttribute.Value, variable.Type);
                        importReport.AddOfflineVariableError(variable.Name, mismatchMsg);
                    }
                }
            }

            return isVariableInDeviceTypePersistence;
        }

        /// <summary>
        /// Gets all values below the passed node.
        /// </summary>
        /// <param name="variables">
        /// Parameter which stores all values od variables.
        /// </param>
        /// <param name="node">
        /// Parameter which node should be search for variables with values.
        /// </param>
        private void GetAllValues(VariableCollection variables, XmlNode node)
        {
            foreach (XmlNode childnode in node.ChildNodes)
            {
                GetAllValues(variables, childnode);
            }

            // Children are added before their parent because the recursion runs first. Export
            // order is therefore post-order.
            switch (node.Name)
            {
                case "VariableParameter" :
                case "RecordElement" :
                    {
                        Variable variable = new Variable();
                        // tloName and type are required on these elements. A missing attribute
                        // throws, and the whole export aborts.
                        variable.Name = node.Attributes[TloNameAttribute].Value;
                        variable.Type = node.Attributes[TloTypeAttribute].Value;
                        if (node.Attributes[TloValueAttribute] != null)
                        {
                            variable.Value = ConvertFromBytes(variable.Type, node.Attributes[TloValueAttribute].Value);
                        }
                        else
                        {
                            // An element without a stored value exports as an empty string, not as
                            // an absent value.
                            variable.Value = string.Empty;
                        }
                        variables.Add(variable);
                        break;
                    }
                case "ArrayElement" :
                    {
                        Variable variable = new Variable();
                        variable.Name = node.Attributes[TloNameAttribute].Value;
                        // Array items take their type from the enclosing array element.
                        variable.Type = node.ParentNode.Attributes[TloTypeAttribute].Value;
                        if (node.Attributes[TloValueAttribute] != null)
                        {
                            variable.Value = ConvertFromBytes(variable.Type, node.Attributes[TloValueAttribute].Value);
                        }
                        else
                        {
                            variable.Value = string.Empty;
                        }
                        variables.Add(variable);
                        break;
                    }
                case "ListElement" :
                    {
                        // get type
                        Variable variable = new Variable();
                        variable.Name = node.Attributes[TloNameAttribute].Value;
                        // List items take their type from the parent's "typeDDS" attribute, not
                        // "type". SetValue on import only looks at "type", so the two can differ.
                        variable.Type = node.ParentNode.Attributes[TloTypeDDSAttribute].Value;
                        if (node.Attributes[TloValueAttribute] != null)
                        {
                            variable.Value = ConvertFromBytes(variable.Type, node.Attributes[TloValueAttribute].Value);
                        }
                        else
                        {
                            variable.Value = string.Empty;
                        }
                        variables.Add(variable);
                        break;
                    }
            }
        }

        /// <summary>
        /// Converts raw value to type.
        /// </summary>
        /// <param name="type">
        /// Parameter that contains the type for the conversion.
        /// </param>
        /// <param name="rawValue">
        /// Parameter that contains the raw value.
        /// </param>
        /// <returns>
        /// Parameter that contains the converted value.
        /// </returns>
        private string ConvertFromBytes(string type, string rawValue)
        {
            string result;
            switch (type)
            {
                case "float" :
                    // The raw value is hex text, two characters per byte. With an odd length the
                    // last character is dropped by the integer division. Fewer than 4 bytes for
                    // float, or 8 for double, makes BitConverter throw.
                    byte[] bytesFloat = new byte[rawValue.Length / 2];
                    for (int i = 0; i < bytesFloat.Length; i++)
                    {
                        bytesFloat[i] = Convert.ToByte(rawValue.Substring(i * 2, 2), 16);
                    }
                    // BitConverter uses the machine's byte order, little-endian on the usual .NET
                    // Framework platforms. For example, "0000803F" gives bytes 00 00 80 3F and
                    // decodes to 1.
                    float floatValue = BitConverter.ToSingle(bytesFloat, 0);
                    // Invariant culture keeps '.' as the decimal separator, so exported files
                    // match the parse in ConvertToBytes on any locale.
                    result = floatValue.ToString(CultureInfo.InvariantCulture.NumberFormat);
                    break;
                case "double" :
                    byte[] bytesDouble = new byte[rawValue.Length / 2];
                    for (int i = 0; i < bytesDouble.Length; i++)
                    {
                        bytesDouble[i] = Convert.ToByte(rawValue.Substring(i * 2, 2), 16);
                    }
                    double doubleValue = BitConverter.ToDouble(bytesDouble, 0);
                    result = doubleValue.ToString(CultureInfo.InvariantCulture.NumberFormat);
                    break;
                // Strings and all unknown types pass through unchanged in both directions.
                case "euc_string" :
                    result = rawValue;
                    break;
                default :
                    result = rawValue;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Converts string to raw array of bytes.
        /// </summary>
        /// <param name="type">
        /// Parameter that contains the type for the conversion.
        /// </param>
        /// <param name="stringValue">
        /// Parameter that contains the string value.
        /// </param>
        /// <returns>
        /// Parameter that contains the converted value as string.
        /// </returns>
        private string ConvertToBytes(string type, string stringValue)
        {
            string result;
            switch (type)
            {
                case "float" :
                    // Throws FormatException or OverflowException for unparsable input.
                    // MergePersistency turns that into a per-variable error.
                    float floatValue = float.Parse(stringValue, CultureInfo.InvariantCulture.NumberFormat);
                    byte[] bytesFloat = BitConverter.GetBytes(floatValue);
                    // Exact inverse of ConvertFromBytes: each byte becomes two uppercase hex
                    // digits in BitConverter order. For example, 1.0f becomes "0000803F".
                    result = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", bytesFloat[0], bytesFloat[1], bytesFloat[2], bytesFloat[3]);
                    break;
                case "double" :
                    double doubleValue = double.Parse(stringValue, CultureInfo.InvariantCulture.NumberFormat);
                    byte[] bytesDouble = BitConverter.GetBytes(doubleValue);
                    // For example, 1.0 becomes "000000000000F03F": 8 bytes, 16 hex digits.
                    result = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}{6:X2}{7:X2}", bytesDouble[0], bytesDouble[1], bytesDouble[2], bytesDouble[3], bytesDouble[4], bytesDouble[5], bytesDouble[6], bytesDouble[7]);
                    break;
                case "euc_string" :
                    result = stringValue;
                    break;
                default :
                    result = stringValue;
                    break;
            }
            return result;
        }
    }
}
