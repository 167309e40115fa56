/*
 * Runs one command against DDSDK1Manager from the command line. Main checks the arguments, loads
 * the persistency file into a DeviceDriver (bytes for HART, text for FF) and builds the manager
 * over a fresh CWDeviceDTM. It then sends messages through Send, which gives each one a new
 * SDKAsyncStatus and returns it, so Print can show what the managers wrote into it; Describe
 * renders the driver's persistency after an import. Usage errors exit with 2, and a finished
 * command exits with 0 after the manager is released.
 */
using System;
using System.IO;
using System.Text;

using SDKTYPELIBLib;
using DeviceDriverAccess;
using CWGenericBase;

namespace XPComponent.DDSDK1Manager.Example
{
    /// <summary>
    /// Plays the SDK host and the DTM: builds the DTM and the driver from a persistency file,
    /// creates DDSDK1Manager, sends it one message and prints the outcome.
    /// </summary>
    class Program
    {
        private const string Usage = "usage: COMMAND ff|hart PERSISTENCY [FILE]; COMMAND is export, import with FILE, download, upload or cancel";

        static int Main(string[] args)
        {
            if (args.Length < 3 || (args[1] != "ff" && args[1] != "hart"))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            bool isHart = args[1] == "hart";
            // HART persistency is kept as raw bytes and FF as text, the two forms
            // DeviceDriver.ReadPersistency accepts.
            object persistency = isHart ? (object)File.ReadAllBytes(args[2]) : File.ReadAllText(args[2]);
            CWDeviceDTM deviceDtm = new CWDeviceDTM();
            DeviceDriver deviceDriver = new DeviceDriver(persistency);
            DDSDK1Manager manager = new DDSDK1Manager(deviceDtm, deviceDriver, isHart);

            switch (args[0])
            {
                case "export":
                    Print(Send(manager, DtmImportExportManagerBase.Name, "DtmExportMessage", null));
                    break;
                case "import":
                    if (args.Length < 4)
                    {
                        Console.Error.WriteLine(Usage);
                        return 2;
                    }
                    // The import file's XML travels as the status's OwnerData, and printing the
                    // driver's persistency afterwards shows what the driver holds after the
                    // import.
                    Print(Send(manager, DtmImportExportManagerBase.Name, "DtmImportMessage", File.ReadAllText(args[3])));
                    Console.WriteLine("Persistency: " + Describe(deviceDriver.Persistency));
                    break;
                case "download":
                case "upload":
                    SDKAsyncStatus transfer = Send(manager, TriggerUDLManager.Name, args[0] == "download" ? CWBaseDTM.TriggerUDLMessageNames.DTMTRIGGERDOWNLOADMESSAGE : CWBaseDTM.TriggerUDLMessageNames.DTMTRIGGERUPLOADMESSAGE, null);
                    Print(transfer);
                    Console.WriteLine("(the device answers)");
                    // The same status is printed before and after FinishTransfer, which ends the
                    // running transfer with success and tells its handler, so the second print
                    // shows what that answer changed.
                    deviceDtm.FinishTransfer(true, null);
                    Print(transfer);
                    break;
                case "cancel":
                    SDKAsyncStatus upload = Send(manager, TriggerUDLManager.Name, CWBaseDTM.TriggerUDLMessageNames.DTMTRIGGERUPLOADMESSAGE, null);
                    // Nothing ends the upload before the cancel is sent, because no FinishTransfer
                    // call comes between the two messages.
                    SDKAsyncStatus cancel = Send(manager, TriggerUDLManager.Name, CWBaseDTM.TriggerUDLMessageNames.DTMCANCELTRIGGERUDLMESSAGE, null);
                    Console.WriteLine("Upload:");
                    Print(upload);
                    Console.WriteLine("Cancel:");
                    Print(cancel);
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            manager.Release();
            return 0;
        }

        /// <summary>
        /// Sends one message from the example's module and returns its status.
        /// </summary>
        private static SDKAsyncStatus Send(DDSDK1Manager manager, string target, string name, object ownerData)
        {
            SDKAsyncStatus status = new SDKAsyncStatus();
            status.OwnerData = ownerData;
            manager.ReceiveMessage(new SDKInteractionMessage(name, target, "Example", status));
            return status;
        }

        private static void Print(SDKAsyncStatus status)
        {
            Console.WriteLine("Status: " + status.Status);
            Console.WriteLine("Result: " + status.Result);
            Console.WriteLine("ErrorInformation: " + status.ErrorInformation);
        }

        /// <summary>
        /// FF: the text. HART: the bytes as text, behind the four 0xFF bytes where they frame it.
        /// </summary>
        private static string Describe(object persistency)
        {
            byte[] bytes = persistency as byte[];
            if (bytes == null)
            {
                // A string comes back as it is, and a null persistency gives null.
                return persistency as string;
            }
            // Fewer than four bytes, or any other first bytes, are decoded whole; with the frame,
            // 10 bytes give the marker text followed by the UTF-8 of the last 6.
            if (bytes.Length >= 4 && bytes[0] == 255 && bytes[1] == 255 && bytes[2] == 255 && bytes[3] == 255)
            {
                return "FF FF FF FF " + Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4);
            }
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
