// Stand-in for DiscoAPILib, the licence dongle's device API (COM). The dongle is a device that can't
// be had here: this device opens for any parameters given, and its GUID is worked out from them.
using System.Security.Cryptography;
using System.Text;

namespace DiscoAPILib
{
    public enum DeviceOpenMode
    {
        DeviceOpenModeShared
    }

    public enum DeviceUpdateMode
    {
        DeviceUpdateModeNone
    }

    public interface IDevice
    {
        object GUID { get; }
        bool InitEx(ref string deviceName, ref string deviceParameters, DeviceOpenMode openMode, DeviceUpdateMode updateMode);
        void Uninit();
    }

    public class CoDiscoAPIClass : IDevice
    {
        public object GUID { get; private set; }

        public bool InitEx(ref string deviceName, ref string deviceParameters, DeviceOpenMode openMode, DeviceUpdateMode updateMode)
        {
            if (string.IsNullOrEmpty(deviceParameters))
            {
                return false;
            }
            using (MD5 md5 = MD5.Create())
            {
                GUID = md5.ComputeHash(Encoding.UTF8.GetBytes(deviceParameters));
            }
            return true;
        }

        public void Uninit()
        {
            GUID = null;
        }
    }
}
