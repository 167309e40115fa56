// Stand-in for the device driver library (DeviceDriverAccess), which can't be had here.
// It holds only the members that the component calls, written from those callers: one driver that
// keeps a persistency in memory, XML text for FF and bytes for HART.
using System;
using System.Xml;

using SDKTYPELIBLib.Extension.ImportExport.ImportReportProcessing;

namespace DeviceDriverAccess
{
    /// <summary>
    /// A device driver; the component only hands it on.
    /// </summary>
    public interface IDeviceDriver
    {
    }

    /// <summary>
    /// Creates the driver's persistency and loads one back.
    /// </summary>
    public interface IDriverManagement
    {
        object CreatePersistency();
        void ReadPersistency(object persistency);
    }

    /// <summary>
    /// A driver holding its persistency in memory: a string of XML, or bytes of UTF-8 XML that
    /// may be framed by four 0xFF bytes in front.
    /// </summary>
    public class DeviceDriver : IDeviceDriver, IDriverManagement
    {
        private object _Persistency;

        public DeviceDriver(object persistency)
        {
            _Persistency = persistency;
        }

        /// <summary>
        /// The persistency the driver holds now.
        /// </summary>
        public object Persistency
        {
            get
            {
                return _Persistency;
            }
        }

        /// <summary>
        /// Returns a fresh copy of the persistency on each call.
        /// </summary>
        public object CreatePersistency()
        {
            byte[] bytes = _Persistency as byte[];
            if (bytes != null)
            {
                return bytes.Clone();
            }
            return _Persistency;
        }

        /// <summary>
        /// Keeps the given persistency. One that cannot be loaded as XML is refused with an
        /// ArgumentException whose message is a serialized ImportReport.
        /// </summary>
        public void ReadPersistency(object persistency)
        {
            string xml = persistency as string;
            byte[] bytes = persistency as byte[];
            if (bytes != null)
            {
                int start = (bytes.Length >= 4 && bytes[0] == 255 && bytes[1] == 255 && bytes[2] == 255 && bytes[3] == 255) ? 4 : 0;
                xml = System.Text.Encoding.UTF8.GetString(bytes, start, bytes.Length - start);
            }
            try
            {
                new XmlDocument().LoadXml(xml);
            }
            catch (Exception e)
            {
                ImportReport report = new ImportReport();
                report.SetError("The device driver cannot load the persistency: " + e.Message);
                string error;
                throw new ArgumentException(ImportReportSerializer.Serialize(report, out error));
            }
            _Persistency = persistency;
        }
    }
}
