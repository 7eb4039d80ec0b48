// Stand-in for ServiceAPILib, the licence dongle's licence service (COM). It is a licence stand-in
// and always refuses: it holds no licence of any dongle, so the licence state and every update file
// checked are LicenseFileStateInvalidSerial, and an upload is refused. The serial is the GUID of
// the dongle it was opened with. It gathers its service log in this process; CoLogHelperClass
// exports it as text.
using System;
using System.Collections.Generic;
using System.IO;

namespace ServiceAPILib
{
    public enum LicenseFileStateInfo
    {
        LicenseFileStateValid,
        LicenseFileStateInvalidSC,
        LicenseFileStateInvalidSerial,
        LicenseFileStateValidIfTerminalAppVersionRight,
        LicenseFileStateInvalidCRC16,
        LicenseFileStateInvalidLfuoChange,
        LicenseFileStateTerminalAppMissing
    }

    public interface IXMLDOMNode
    {
    }

    public class CoSenselockUtilityClass
    {
        internal static readonly List<string> serviceLog = new List<string>();
        private byte[] guid;

        public bool Open(byte[] deviceGuid)
        {
            if (deviceGuid == null || deviceGuid.Length == 0)
            {
                Log("Open refused: no dongle GUID");
                return false;
            }
            guid = deviceGuid;
            Log("Open: dongle " + BitConverter.ToString(guid));
            return true;
        }

        public LicenseFileStateInfo LicenseFileState
        {
            get
            {
                Log("LicenseFileState: no licence of this dongle is held, " + LicenseFileStateInfo.LicenseFileStateInvalidSerial);
                return LicenseFileStateInfo.LicenseFileStateInvalidSerial;
            }
        }

        // Every upload is refused, so no update was ever installed.
        public int LicenseFileUpdateIndex => 0;

        public object deviceSerial => guid.Clone();

        public LicenseFileStateInfo CheckUpdateFile(IXMLDOMNode licenseNode)
        {
            Log("CheckUpdateFile: refused, " + LicenseFileStateInfo.LicenseFileStateInvalidSerial);
            return LicenseFileStateInfo.LicenseFileStateInvalidSerial;
        }

        public void UploadUpdate(IXMLDOMNode licenseNode)
        {
            Log("UploadUpdate: refused");
            throw new UnauthorizedAccessException("The licence service refuses every update.");
        }

        public void Close()
        {
            Log("Close");
            guid = null;
        }

        private static void Log(string entry)
        {
            serviceLog.Add(DateTime.Now.ToString("s") + " " + entry);
        }
    }

    public interface ILogHelper
    {
        void ExportToFile(string path);
    }

    public interface CoLogHelper : ILogHelper
    {
    }

    public class CoLogHelperClass : CoLogHelper
    {
        public void ExportToFile(string path)
        {
            File.WriteAllLines(path, CoSenselockUtilityClass.serviceLog);
        }
    }
}
