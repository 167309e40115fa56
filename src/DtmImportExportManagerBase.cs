using System;
using System.Xml;

using SDKTYPELIBLib;
using SDKTYPELIBLib.Extension.ImportExport.ImportExportDataProcessing;
using SDKTYPELIBLib.Extension.ImportExport.ImportReportProcessing;
using DeviceDriverAccess;

namespace XPComponent.DDSDK1Manager
{
    /// <summary>
    /// Abstract base class that implements SDKHost's ISDKInteractionMessageReceiver
    /// and provides access to functions of the DTM's IDeviceDriver interface.
    /// </summary>
    public abstract class DtmImportExportManagerBase: ISDKInteractionMessageReceiver
    {
        /// <summary>
        /// Import/Export schema names and values. 
        /// </summary>
        #region constants
        public static readonly string Name = "DtmImportExportManager";

        // Persistency/Record constants
        private const string ExpectedSchemaVersion = "1.0";

        // Messages
        protected const string MsgVariableIsMissingInDD = "[Import/Export-Variable missing in DD]";

        // Import/Export constants
        protected const bool IgnoreNotExistingVariablesDefaultValue = false;

        #endregion
        
        /// <summary>
        /// Used for localized messages via Dict and for the tracer during export.
        /// </summary>
        protected CWGenericBase.CWBaseDTM _CWBaseDTM;

        private IDeviceDriver _DeviceDriver;

        /// <summary>
        /// Converts the DD persistency. E.g. converts Byte[] to string.
        /// </summary>
        /// <param name="persistencyFromDeviceDriver">
        /// Parameter that contains DD persistency.
        /// </param>
        /// <returns>
        /// Parameter that contains an ImportExportDataProcessing.ImportExportData object.
        /// </returns>
        protected abstract ImportExportData ConvertPersistence(object persistencyFromDeviceDriver);

        /// <summary>
        /// Converts the import data to bytes.
        /// </summary>
        /// <param name="importExportData">
        /// Parameter that contains import data.
        /// </param>
        /// <param name="importReport">
        /// Parameter that contains an ImportReport object.
        /// </param>
        /// <returns>
        /// Parameter that contains the DD persistency.
        /// </returns>
        protected abstract object ConvertImportData(string importExportData, out ImportReport importReport);

        protected DtmImportExportManagerBase(CWGenericBase.CWBaseDTM cWBaseDTM)
        {
            _CWBaseDTM = cWBaseDTM;
        }

        /// <summary>
        /// Releases all references that this class has.
        /// </summary>
        public void Release()
        {
            // After Release, import or export throws through the null driver. ProcessImportMessage
            // and ProcessExportMessage turn that into an aborted status.
            _DeviceDriver = null;
        }

        /// <summary>
        /// Sets the DeviceDriver member.
        /// </summary>
        internal IDeviceDriver DeviceDriver
        {
            set
            {
                _DeviceDriver = value;
            }
            get
            {
                return _DeviceDriver;
            }
        }

        /// <summary>
        /// Finds the OfflineValues element in the persistency from device driver.
        /// </summary>
        /// <param name="doc">
        /// Parameter that contains XmlDocument where the DataLinkPackets will be searched.
        /// </param>
        /// <param name="nodeName">
        /// Parameter that contains name of the search node.
        /// </param>
        /// <returns>
        /// Parameter that contains the DataLinkPackets element.
        /// </returns>
        protected XmlNode FindOfflineValuesInDeviceDriverPersistency(XmlDocument doc, string nodeName)
        {
            XmlNode ret = null;

            // get PersistencyData node
            foreach (XmlNode childNode in doc.ChildNodes[1].ChildNodes)
            {
                // Name comparison is exact and case-sensitive. The first match wins.
                if (childNode.Name == nodeName)
                {
                    ret = childNode;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Check the import. If import data is valid, the import data is accepted 
        /// (it sets result = true). Else an error is logged in SPM object.
        /// </summary>
        /// <param name="importDataFromModule">
        /// Parameter that contains the import data with schema version info.
        /// </param>
        /// <param name="importReport">
        /// Parameter that contains an ImportReport object.
        /// </param>
        /// <returns>
        /// Parameter that contains logs (errors, warnings ...) parsed import data or null by any errors.
        /// </returns>
        protected ImportExportData CheckData(string importDataFromModule, out ImportReport importReport)
        {
            // log errors, warning, ... of import data in formatted step.
            ImportExportData parsedData = null;

            // init message container
            importReport = new ImportReport();

            // parse import data
            string error;
            // Deserialization errors reach the caller either as an exception or through the error
            // out value. Both are mapped to an error in the report and a null result.
            try
            {
                parsedData = ImportExportDataSerializer.Deserialize(importDataFromModule, out error);
            }
            catch (Exception e)
            {
                importReport.SetError(string.Format(_CWBaseDTM.Dict("[Exception-by-parsing-import/export-{0}]"), e.Message));
                return parsedData;
            }

            // log errors by parsing process
            if (parsedData == null || (error != null && error != String.Empty))
            {
                importReport.SetError(error);
                return null;
            }

            // Reject import data if schema version doesn't match.
            if (!ExpectedSchemaVersion.Equals(parsedData.Version))
            {
                importReport.SetError(string.Format(_CWBaseDTM.Dict("[Import/Export-Data-version-not-supported-Expected-{0}-was-{1}]"), ExpectedSchemaVersion, (parsedData.Version != null ? parsedData.Version : "NULL")));
                
                // no further import
                return null;
            }
            return parsedData;
        }

        /// <summary>
        /// This function is called to pass messages to the manager.
        /// </summary>
        /// <param name="message">
        /// The ISDKInteractionMessage object.
        /// </param>
        public bool ReceiveMessage(ISDKInteractionMessage message)
        {
            // Returns true only for messages addressed to this manager. Others are left for other
            // receivers.
            if (message.TargetModuleId == Name)
            {
                switch (message.Name)
                {
                    case "DtmExportMessage" :
                        {
                            ProcessExportMessage(message);
                            break;
                        }
                    case "DtmImportMessage" :
                        {
                            ProcessImportMessage(message);
                            break;
                        }
                    default :
                        {
                            // Unknown message names addressed here are aborted but still count as
                            // handled.
                            string error = string.Format("Expected either '{0}' or '{1}' message", "DtmImportMessage", "DtmExportMessage");
                            message.AsyncStatus.Result = null;
                            message.AsyncStatus.ErrorInformation = error;
                            message.AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
                            break;
                        }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Processes the import message.
        /// </summary>
        /// <param name="message">
        /// Parameter that contains an ISDKInteractionMessage object.
        /// </param>
        private void ProcessImportMessage(ISDKInteractionMessage message)
        {
            ISDKAsyncStatus asyncStatus = message.AsyncStatus;
            try
            {
                // Convert import data.
                ImportReport importReport;
                // OwnerData carries the import XML. A non-string becomes null and is reported by
                // CheckData.
                object importPersistency = ConvertImportData(asyncStatus.OwnerData as string, out importReport); // convert import data 

                // Make string for import report.
                string er;
                // The report is serialized before the driver is called, so it holds only
                // conversion and merge findings.
                string importReportString = ImportReportSerializer.Serialize(importReport, out er);

                // Null means the merge rejected the data. The driver is left untouched and the
                // report is returned with an aborted status.
                if (importPersistency != null)
                {
                    try
                    {
                        // Apply import data to device driver. 
                        ((IDriverManagement)DeviceDriver).ReadPersistency(importPersistency);

                        asyncStatus.ErrorInformation = importReportString;
                        asyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_COMPLETE;
                    }
                    catch (ArgumentException ex)
                    {
                        // merge errors from between import report and error message.
                        ImportReport ddError = ImportReportSerializer.Deserialize(ex.Message, out er);
                        ddError.MergeWith(importReport);
                        string ddErrorString = ImportReportSerializer.Serialize(ddError, out er);

                        asyncStatus.ErrorInformation = ddErrorString;
                        asyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
                    }
                }
                else
                {
                    asyncStatus.ErrorInformation = importReportString;
                    asyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
                }
            }
            catch (Exception ee)
            {
                message.AsyncStatus.ErrorInformation = ee.ToString();
                message.AsyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
            }
        }

        /// <summary>
        /// Processes the export message.
        /// </summary>
        /// <param name="message">
        /// Parameter that contains an ISDKInteractionMessage object.
        /// </param>
        private void ProcessExportMessage(ISDKInteractionMessage message)
        {
            ISDKAsyncStatus asyncStatus = message.AsyncStatus;
            try
            {
                // request offline dataset from device driver
                CWGenericBase.Helper.DeviceDriverHelper deviceDriverHelper;
                deviceDriverHelper = new CWGenericBase.Helper.DeviceDriverHelper(_CWBaseDTM.Tracer, _DeviceDriver, new CWGenericBase.Helper.DeviceDriverDatasetRequestInfo(ZenbeFen.BaseDefinitions.DATASET.DATASET_OFFLINE));
                // The offline dataset is requested for the duration of CreatePersistency and
                // released right afterwards, also when the driver throws.
                deviceDriverHelper.RequestDataset(true);
                object persistencyFromDeviceDriver;
                try
                {
                    persistencyFromDeviceDriver = ((IDriverManagement)this.DeviceDriver).CreatePersistency(); // create persistency in the correct format
                }
                finally
                {
                    deviceDriverHelper.RequestDataset(false);
                }

                // convert persistency from device driver to export data
                ImportExportData exportData = ConvertPersistence(persistencyFromDeviceDriver);

                // serialize export data
                string error;
                string resultString = ImportExportDataSerializer.Serialize(exportData, false, out error);

                // detect serialization error 
                if (error == null)
                {
                    asyncStatus.Result = resultString;
                    asyncStatus.ErrorInformation = null;
                    asyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_COMPLETE;
                }
                else   // show export errors. Serialization error occured 
                {
                    asyncStatus.Result = null;
                    asyncStatus.ErrorInformation = error;
                    asyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
                }
            }
            catch (Exception exception)
            {
                asyncStatus.Result = null;
                asyncStatus.ErrorInformation = exception.ToString();
                asyncStatus.Status = enumSDKAsyncStatus.SDKASYNC_ERROR;
            }
        }
    }
}
