/*
 * Drives DDSDK1Manager's import and export only through ReceiveMessage, once with an XML string
 * persistency (last constructor argument false) and once with UTF-8 bytes (true), and reads the
 * driver's Persistency to see what an import wrote. Every call goes through Send, which puts the
 * payload in OwnerData and reads the outcome from that same status object. Export and Values turn
 * an export result into one flat string for the asserts. The error cases also check by reference
 * that a failed or refused import leaves the driver's persistency object in place.
 */
using System.Text;
using SDKTYPELIBLib;
using SDKTYPELIBLib.Extension.ImportExport.ImportExportDataProcessing;
using DeviceDriverAccess;
using CWGenericBase;
using Xunit;

namespace XPComponent.DDSDK1Manager.Tests
{
    public class ImportExportTests
    {
        /// <summary>
        /// Version "3" becomes the source version that export reports and that an import must
        /// match; values are stored as hex, and the export assert below shows how each type comes
        /// out readable, with unsigned8 left as hex.
        /// </summary>
        private const string FfPersistency =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><DeviceTypePersistence version=\"3\"><OfflineData><!-- offline values -->" +
            "<VariableParameter tloName=\"PV\" type=\"float\" value=\"0000C842\"/>" +
            "<Record><RecordElement tloName=\"GAIN\" type=\"double\" value=\"000000000000F03F\"/></Record>" +
            "<Array type=\"float\"><ArrayElement tloName=\"LIMIT\" value=\"0000803F\"/></Array>" +
            "<List typeDDS=\"unsigned8\"><ListElement tloName=\"CHANNEL\" value=\"0A\"/></List>" +
            "</OfflineData></DeviceTypePersistence>";

        /// <summary>
        /// The outer version "0" and the OfflineDatabase version "2" become the export's source
        /// version and offline source version; values here are plain text, not hex.
        /// </summary>
        private const string HartPersistency =
            "<Persistency version=\"0\"><OfflineDatabase version=\"2\"><!-- offline values -->" +
            "<Variable Name=\"TAG\" Type=\"PackedAscii\">PT-101</Variable>" +
            "<Variable Name=\"DAMPING\" Type=\"Float\">0.5</Variable>" +
            "</OfflineDatabase></Persistency>";

        /// <summary>
        /// Internal so TriggerUDLTests can reuse it. The parameters come in target-then-name order,
        /// but SDKInteractionMessage takes the name first. ReceiveMessage must return true even for
        /// rejected or unknown messages, so success or failure is read only from the returned
        /// status.
        /// </summary>
        internal static SDKAsyncStatus Send(DDSDK1Manager manager, string target, string name, string sender, object ownerData)
        {
            SDKAsyncStatus status = new SDKAsyncStatus();
            status.OwnerData = ownerData;
            Assert.True(manager.ReceiveMessage(new SDKInteractionMessage(name, target, sender, status)));
            return status;
        }

        private static SDKAsyncStatus Import(DDSDK1Manager manager, string importXml)
        {
            // The import XML travels as OwnerData; an export sends null instead.
            return Send(manager, DtmImportExportManagerBase.Name, "DtmImportMessage", "Module", importXml);
        }

        /// <summary>
        /// Builds a one-variable import document. options is pasted verbatim before Offline, and an
        /// empty offlineVersion still writes sourceVersion="", which the string-persistency imports
        /// accept, since they complete below.
        /// </summary>
        private static string ImportXml(string version, string sourceVersion, string offlineVersion, string options, string name, string type, string value)
        {
            return "<ImportExportData version=\"" + version + "\" sourceVersion=\"" + sourceVersion + "\">" + options +
                "<Offline sourceVersion=\"" + offlineVersion + "\"><Variable name=\"" + name + "\" type=\"" + type + "\" value=\"" + value + "\"/></Offline></ImportExportData>";
        }

        private static ImportExportData Export(DDSDK1Manager manager)
        {
            SDKAsyncStatus status = Send(manager, DtmImportExportManagerBase.Name, "DtmExportMessage", "Module", null);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, status.Status);
            string error;
            // The exported XML is the string in Result; a non-null serializer error fails the test
            // before any value is compared.
            ImportExportData data = ImportExportDataSerializer.Deserialize((string)status.Result, out error);
            Assert.Null(error);
            return data;
        }

        /// <summary>
        /// Flattens the variables in document order to "name:type=value;", e.g.
        /// "DAMPING:Float=0.5;", so one string comparison checks names, types, values and their
        /// order.
        /// </summary>
        private static string Values(ImportExportData data)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Variable variable in data.Offline.VariableCollection)
            {
                sb.Append(variable.Name + ":" + variable.Type + "=" + variable.Value + ";");
            }
            return sb.ToString();
        }

        [Fact]
        public void FfExportIsReadableAndImportWritesHex()
        {
            DeviceDriver driver = new DeviceDriver(FfPersistency);
            DDSDK1Manager manager = new DDSDK1Manager(new CWDeviceDTM(), driver, false);

            ImportExportData data = Export(manager);
            Assert.Equal("3", data.SourceVersion);
            Assert.Equal("PV:float=100;GAIN:double=1;LIMIT:float=1;CHANNEL:unsigned8=0A;", Values(data));

            SDKAsyncStatus status = Import(manager, ImportXml("1.0", "3", "", "", "GAIN", "double", "2.5"));
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, status.Status);
            // The import writes 2.5 back into the string persistency in the same hex form as the
            // stored values, replacing GAIN's value in place.
            Assert.Contains("tloName=\"GAIN\" type=\"double\" value=\"0000000000000440\"", (string)driver.Persistency);
        }

        [Fact]
        public void HartExportGivesVersionsAndImportGivesFramedBytes()
        {
            DeviceDriver driver = new DeviceDriver(Encoding.UTF8.GetBytes(HartPersistency));
            DDSDK1Manager manager = new DDSDK1Manager(new CWDeviceDTM(), driver, true);

            ImportExportData data = Export(manager);
            Assert.Equal("0", data.SourceVersion);
            Assert.Equal("2", data.Offline.SourceVersion);
            Assert.Equal("TAG:PackedAscii=PT-101;DAMPING:Float=0.5;", Values(data));

            SDKAsyncStatus status = Import(manager, ImportXml("1.0", "0", "2", "", "DAMPING", "Float", "2"));
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, status.Status);
            // With byte persistency, the import's result is a byte array: it begins with four 0xFF
            // bytes and the XML starts only at offset 4, so the text check skips them.
            byte[] bytes = (byte[])driver.Persistency;
            Assert.Equal(new byte[] { 255, 255, 255, 255 }, bytes[0..4]);
            Assert.Contains("<Variable Name=\"DAMPING\" Type=\"Float\">2</Variable>", Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4));
            driver.ReadPersistency(Encoding.Latin1.GetBytes("\u00FF\u00FF\u00FF\u00FF" + HartPersistency + "\n"));
            Assert.Equal("TAG:PackedAscii=PT-101;DAMPING:Float=0.5;", Values(Export(manager)));
        }

        /// <summary>
        /// Each row is one rejection: an unsupported data version, a source version other than 3
        /// (string) or 0 (bytes), an offline source version other than 2 or 3, an unknown variable
        /// with no options or with ignoreNotExistingVariables false, a type that differs from the
        /// DD type, and an unparsable value, whose message names the variable.
        /// </summary>
        [Theory]
        [InlineData(false, "2.0", "3", "", "", "GAIN", "double", "2", "Data-version-not-supported")]
        [InlineData(false, "1.0", "4", "", "", "GAIN", "double", "2", "Source-version-not-supported-Expected-3-was-4")]
        [InlineData(true, "1.0", "1", "2", "", "DAMPING", "Float", "2", "Source-version-not-supported-Expected-0-was-1")]
        [InlineData(true, "1.0", "0", "4", "", "DAMPING", "Float", "2", "Offline-Source-version-not-supported-Expected-2' or '3-was-4")]
        [InlineData(false, "1.0", "3", "", "", "OTHER", "double", "2", "Variable missing in DD")]
        [InlineData(true, "1.0", "0", "2", "<ImportOptions ignoreNotExistingVariables=\"false\"/>", "OTHER", "Float", "2", "Variable missing in DD")]
        [InlineData(false, "1.0", "3", "", "", "GAIN", "float", "2", "Found-type-double-Expected-float")]
        [InlineData(true, "1.0", "0", "2", "", "DAMPING", "Enum", "2", "Found-type-Float-Expected-Enum")]
        [InlineData(false, "1.0", "3", "", "", "GAIN", "double", "abc", "name=\"GAIN\"")]
        public void ImportErrorsLeaveTheDriverUnchanged(bool isHart, string version, string sourceVersion, string offlineVersion, string options, string name, string type, string value, string reason)
        {
            // The persistency object is kept so that Assert.Same can show that the driver still
            // holds this exact object, not merely an equal one.
            object persistency = isHart ? (object)Encoding.UTF8.GetBytes(HartPersistency) : FfPersistency;
            DeviceDriver driver = new DeviceDriver(persistency);
            DDSDK1Manager manager = new DDSDK1Manager(new CWDeviceDTM(), driver, isHart);

            SDKAsyncStatus status = Import(manager, ImportXml(version, sourceVersion, offlineVersion, options, name, type, value));

            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_ERROR, status.Status);
            Assert.Contains(reason, status.ErrorInformation);
            Assert.Same(persistency, driver.Persistency);
        }

        [Fact]
        public void MissingVariableIsReportedButIgnoredWhenTheImportSaysSo()
        {
            DeviceDriver driver = new DeviceDriver(FfPersistency);
            DDSDK1Manager manager = new DDSDK1Manager(new CWDeviceDTM(), driver, false);
            // The unknown OTHER comes before PV, so the import has to go on past a missing
            // variable rather than stop at it.
            string xml = "<ImportExportData version=\"1.0\" sourceVersion=\"3\"><ImportOptions ignoreNotExistingVariables=\"true\"/><Offline>" +
                "<Variable name=\"OTHER\" type=\"float\" value=\"1\"/><Variable name=\"PV\" type=\"float\" value=\"1\"/></Offline></ImportExportData>";

            SDKAsyncStatus status = Import(manager, xml);

            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_COMPLETE, status.Status);
            // A complete status does not mean an empty ErrorInformation: the skipped variable is
            // reported there as a VariableError entry.
            Assert.Contains("<VariableError name=\"OTHER\">[Import/Export-Variable missing in DD]", status.ErrorInformation);
            // PV gets the same hex form that LIMIT already has, and LIMIT exports as 1.
            Assert.Contains("tloName=\"PV\" type=\"float\" value=\"0000803F\"", (string)driver.Persistency);
        }

        [Fact]
        public void UnknownMessageAndImportAfterReleaseEndInError()
        {
            DeviceDriver driver = new DeviceDriver(FfPersistency);
            DDSDK1Manager manager = new DDSDK1Manager(new CWDeviceDTM(), driver, false);

            // An unknown name sent to the import/export target ends in error, and the error names
            // the two accepted messages.
            SDKAsyncStatus unknown = Send(manager, DtmImportExportManagerBase.Name, "DtmOtherMessage", "Module", null);
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_ERROR, unknown.Status);
            Assert.Contains("Expected either 'DtmImportMessage' or 'DtmExportMessage'", unknown.ErrorInformation);

            // After Release the manager still takes the message, since Send asserts true, but the
            // import fails and the persistency stays the same object.
            manager.Release();
            SDKAsyncStatus status = Import(manager, ImportXml("1.0", "3", "", "", "GAIN", "double", "2"));
            Assert.Equal(enumSDKAsyncStatus.SDKASYNC_ERROR, status.Status);
            Assert.Same(FfPersistency, driver.Persistency);
        }
    }
}
