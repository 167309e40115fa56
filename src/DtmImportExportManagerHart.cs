using System;
using System.Collections;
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
    public sealed class DtmImportExportManagerHart : DtmImportExportManagerBase
    {
        /// <summary>
        /// Import/Export schema names and values. 
        /// </summary>
        /// <remarks>
        /// Additional general schema names and values are defined in DtmImportExportManagerBase class.
        /// </remarks>
        #region constants
        // Attribute names
        private const string AttrNameVariableName = "Name";
        private const string AttrNameVariableType = "Type";

        // Persistency/Record constants
        private const string PersistencyPath = "//Persistency";
        /// <summary>
        /// OfflineDatabase holds one child element per variable. The name and type come from
        /// attributes, and the value is the element's inner text.
        /// </summary>
        private const string OfflineDatabasePath = "//Persistency/OfflineDatabase";
        private const string AttrNameVersion = "version";

        // import constants
        private const string ExpectedSourceVersion = "0";

        #endregion

        /// <summary>
        /// List store all supported source versions for offline exports after software change. 
        /// </summary>
        private ArrayList SupportedSourceVersionsOffline = new ArrayList();

        public DtmImportExportManagerHart(CWGenericBase.CWBaseDTM cWBaseDTM) : base(cWBaseDTM)
        {
            // Only offline versions "2" and "3" are accepted on import. This order also sets the
            // order in the error message.
            SupportedSourceVersionsOffline.Add("2");
            SupportedSourceVersionsOffline.Add("3");
        }

        /// <summary>
        /// Converts the DD persistence containing HART data to an ImportExportData object.
        /// </summary>
        /// <param name="persistencyFromDeviceDriver">
        /// Persistency from the device driver.
        /// </param>
        /// <returns>
        /// An ImportExportDataProcessing.ImportExportData object.
        /// </returns>
        protected override ImportExportData ConvertPersistence(object persistencyFromDeviceDriver)
        {
            // The HART driver delivers its persistency as bytes, possibly framed by a four-byte
            // marker that must be removed before parsing.
            string persistenceStr = GetValidPersistenceXmlFromDeviceDriver(persistencyFromDeviceDriver);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(persistenceStr);

            // Get required XML nodes/elements/attributes
            XmlNode persistenceNode = doc.SelectSingleNode(PersistencyPath);
            // The Persistency root and its version attribute are required. If the offline section
            // exists but the root lacks them, an exception is thrown.
            XmlElement persistenceElement = persistenceNode as XmlElement;

            XmlNode offlineNode = doc.SelectSingleNode(OfflineDatabasePath);
            if (offlineNode == null)
            {
                // If there is no OfflineDatabase, an empty object without any versions is
                // returned.
                return new ImportExportData();
            }

            XmlElement offlineElement = offlineNode as XmlElement;

            // Create export data object and initialize with general persistency version information.
            ImportExportData exportData = new ImportExportData();
            exportData.SourceVersion = persistenceElement.Attributes[AttrNameVersion].Value;

            // Set offline source version...
            exportData.Offline.SourceVersion = offlineElement.Attributes[AttrNameVersion].Value;

            // Add all offline variables...
            foreach (XmlNode variableNode in offlineElement.ChildNodes)
            {
                // Every element child of OfflineDatabase is treated as a variable element. Comments
                // or text nodes in between have no attributes and are passed over.
                if (variableNode.Attributes == null)
                {
                    continue;
                }
                Variable variable = new Variable();
                variable.Name = variableNode.Attributes[AttrNameVariableName].Value;
                variable.Type = variableNode.Attributes[AttrNameVariableType].Value;
                variable.Value = variableNode.InnerText;

                exportData.Offline.VariableCollection.Add(variable);
            }

            return exportData;    // all data read
        }

        /// <summary>
        /// Converts data read from an import file into native DD persistence format.
        /// </summary>
        /// <param name="persitencyFromModule">
        /// Parameter that contains persistency data from the module.
        /// </param>
        /// <param name="importReport">
        /// Parameter that contains an ImportReport object.
        /// </param>
        /// <returns>
        /// Parameter that contains the converted persistency data.
        /// </returns>
        protected override object ConvertImportData(string persitencyFromModule, out ImportReport importReport)
        {
            // Stays null when merging fails, which tells ProcessImportMessage not to import.
            object bytesToImport = null;

            // Retrieve the current persistency from the device driver.
            string importPersistency = GetValidPersistenceXmlFromDeviceDriver(((IDriverManagement)DeviceDriver).CreatePersistency());

            // Merge the persitency from module with the current device driver's persistency.
            object mergedPersistencyXml = MergePersistencies(importPersistency, persitencyFromModule, out importReport); 

            // If the XML document is ok the byte array can be sent to the Device Server.
            if (mergedPersistencyXml != null)
            {
                // convert to array of bytes
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes((string)mergedPersistencyXml);

                // The marker is put back in front so the driver receives the framed form it
                // delivers itself.
                bytesToImport = Add4BytesToPersistence(bytes);
            }

            return bytesToImport;
        }

        /// <summary>
        /// Merges already read data from an import file to the persistency data of the device driver.
        /// </summary>
        /// <param name="persistencyFromDeviceDriver">
        /// Parameter that contains persistency data from the device driver.
        /// </param>
        /// <param name="importExportDataXml">
        /// Parameter that contains import data in XML format.
        /// </param>
        /// <param name="importReport">
        /// Parameter that contains an ImportReport object.
        /// </param>
        /// <returns>
        /// Parameter that contains the merged data.
        /// </returns>
        private object MergePersistencies(string persistencyFromDeviceDriver, string importExportDataXml, out ImportReport importReport)
        {
            string importMergePersistency = null;

            // Check import data. Any errors, missing values, ... are
            // logged in the import report. Returns null if import data
            // is not valid; there is nothing to do then.
            ImportExportData importExportData = base.CheckData(importExportDataXml, out importReport);

            if (importExportData == null)
            {
                return null;
            }

            if (!ExpectedSourceVersion.Equals(importExportData.SourceVersion))
            {
                importReport.SetError(string.Format(_CWBaseDTM.Dict("[Import/Export-Source-version-not-supported-Expected-{0}-was-{1}]"), ExpectedSourceVersion, (importExportData.SourceVersion != null ? importExportData.SourceVersion : "NULL")));
                return null;
            }
            else
            {
                // Check offline version.
                if (!SupportedSourceVersionsOffline.Contains(importExportData.Offline.SourceVersion))
                {
                    string allowedOfflineSourceVersions = string.Empty;
                    // first element does not have a separator
                    bool isFirstLoop = true;
                    // Builds the text "2' or '3", with separators only between entries.
                    foreach (string allowedSourceVersion in SupportedSourceVersionsOffline)
                    {
                        if (!isFirstLoop)
                        {
                            allowedOfflineSourceVersions += "' or '";
                        }
                        else
                        {
                            isFirstLoop = false;
                        }
                        allowedOfflineSourceVersions += allowedSourceVersion;
                    }
                    importReport.SetOfflineError(string.Format( _CWBaseDTM.Dict("[Import/Export-Offline-Source-version-not-supported-Expected-{0}-was-{1}]"), allowedOfflineSourceVersions, (importExportData.Offline.SourceVersion != null ? importExportData.Offline.SourceVersion : "NULL")));

                    return null;
                }

                bool allowMissingVariables = false;
                if (importExportData.ImportOptions != null)
                {
                    allowMissingVariables = importExportData.ImportOptions.IgnoreNotExistingVariables;
                }

                // Load DD persistency into XmlDocument to be able to search/modify the data.
                XmlDocument docDevicePersistency = new XmlDocument();
                docDevicePersistency.LoadXml(persistencyFromDeviceDriver);

                XmlNode offlineNode = docDevicePersistency.SelectSingleNode(OfflineDatabasePath);

                // Change values in the local copy of the offline DD persistency.
                bool anyTypeMismatch = false;
                // Missing variables make the result null unless IgnoreNotExistingVariables is set.
                bool anyVariableMissing = false;
                bool typeMismatchDetected = false;
                foreach (Variable variable in importExportData.Offline.VariableCollection)
                {
                    if ((offlineNode == null) || !SetValue(variable, offlineNode, importReport, out typeMismatchDetected)) 
                    {
                        anyVariableMissing = true;
                        importReport.AddOfflineVariableError(variable.Name, _CWBaseDTM.Dict(MsgVariableIsMissingInDD));
                    }
                    // Any mismatch discards the whole merge.
                    if (typeMismatchDetected)
                    {
                        anyTypeMismatch = true;
                    }
                }

                // Check whether the local copy of the DD persistence can be 
                // stored as import data.
                if (!anyTypeMismatch)
                {
                    // On success the result is the whole driver persistency, including values that
                    // were not imported.
                    if (allowMissingVariables || !anyVariableMissing)
                    {
                        StringWriter sw = new StringWriter();
                        XmlTextWriter xw = new XmlTextWriter(sw);
                        docDevicePersistency.WriteTo(xw);
                        xw.Flush();

                        importMergePersistency = sw.GetStringBuilder().ToString();
                    }
                }
            }

            return importMergePersistency;
        }

        /// <summary>
        /// Converts a raw persistence XML byte array to a string that can be loaded into a XmlDocument.
        /// </summary>
        /// <param name="persistencyFromDeviceDriver">
        /// Parameter that contains the persistence XML byte array.
        /// </param>
        /// <returns>
        /// Parameter that contains the persistency as string.
        /// </returns>
        private string GetValidPersistenceXmlFromDeviceDriver(object persistencyFromDeviceDriver)
        {
            // The input must be a byte array of at least 4 bytes, or this line throws.
            byte[] bytes = persistencyFromDeviceDriver as byte[];
            int length = bytes.Length;
            // Four 0xFF bytes at the start mark the framed form. Without them the bytes are
            // decoded as they are.
            if (bytes[0] == 255 && bytes[1] == 255 && bytes[2] == 255 && bytes[3] == 255)
            {
                // The content is shifted 4 bytes to the left in place, so the caller's array is
                // changed. For example, FF FF FF FF 3C 61 3E becomes 3C 61 3E 00 00 00 00.
                for (int i = 0; i < bytes.Length - 4; i++)
                {
                    bytes[i] = bytes[i + 4];
                }
                // Add empty space at the end. This will remove unnecessary bytes at the end of persistence...
                bytes[bytes.Length - 4] = 0;
                bytes[bytes.Length - 3] = 0;
                bytes[bytes.Length - 2] = 0;
                bytes[bytes.Length - 1] = 0;
                length -= 4;
            }
            // The four trailing zero bytes are left out, so the string holds the XML alone.
            return System.Text.Encoding.UTF8.GetString(bytes, 0, length);
        }

        /// <summary>
        /// Adds four bytes that defines the end of the persistency.
        /// </summary>
        /// <param name="importBytes">
        /// Parameter that contains an array of import bytes.
        /// </param>
        /// <returns>
        /// Parameter that contains an array of import bytes with four bytes that defines the end of the persistency.
        /// </returns>
        private byte[] Add4BytesToPersistence(byte[] importBytes)
        {
            // The result is always 4 bytes longer: 10 input bytes give 14, with 0xFF in positions
            // 0 to 3.
            byte[] result = new byte[importBytes.Length + 4];
            result[0] = 255;
            result[1] = 255;
            result[2] = 255;
            result[3] = 255;
            for (int i = 0; i < importBytes.Length; i++)
            {
                result[i + 4] = importBytes[i];
            }

            return result;
        }
        
        /// <summary>
        /// Sets a variable value.
        /// </summary>
        /// <param name="variable">
        /// Parameter that contains the variable that shall be set.
        /// </param>
        /// <param name="node">
        /// Parameter that contains the DataRecordPackets node where the ValueElement will be searched.
        /// </param>
        /// <param name="importReport">
        /// Parameter that contains an ImportReport object.
        /// </param>
        /// <param name="typeMismatchDetected">
        /// Parameter that defines whether missmatch has been detected.
        /// </param>
        /// <returns>
        /// Parameter that contains a boolean value whether the variable is found in the DeviceTypePersistency.
        /// </returns>
        private bool SetValue(Variable variable, XmlNode node, ImportReport importReport, out bool typeMismatchDetected)
        {
            // Initialize by defining no missmatch...
            typeMismatchDetected = false;

            // set value node...
            bool isVariableInDeviceTypePersistence = false;

            // Unlike the FF search, this is flat and does not stop at the first hit. Every direct
            // child with the same Name is updated or checked.
            foreach(XmlNode childNode in node.ChildNodes)
            {
                if ((childNode.Attributes != null) && (childNode.Attributes[AttrNameVariableName] != null) && (childNode.Attributes[AttrNameVariableName].Value == variable.Name))
                {
                    isVariableInDeviceTypePersistence = true;

                    // Compare type
                    if (childNode.Attributes[AttrNameVariableType].Value == variable.Type)
                    {
                        // A null value keeps the stored inner text. Any other value, including an
                        // empty string, replaces it.
                        if (variable.Value != null)
                        {
                            childNode.InnerText = variable.Value;
                        }
                    }
                    else
                    {
                        string mismatchMsg = string.Format(_CWBaseDTM.Dict("[Import/Export-Found-type-{0}-Expected-{1}]"), childNode.Attributes[AttrNameVariableType].Value, variable.Type);
                        importReport.AddOfflineVariableError(variable.Name, mismatchMsg);
                        typeMismatchDetected = true;
                    }
                }
            }
            return isVariableInDeviceTypePersistence;
        }
    }
}
