// Stand-in for CarAPILib, the adapter maker's diagnostics-adapter library (COM). The adapters are
// devices that can't be had here: a device of this stand-in attaches only as its own kind, offers
// its one functionality once attached, and answers each request with the response its exchange
// expects. The protocol manager sends a storage's requests only through an attached, open device.
using System;
using CarExchangeStorageLib;

namespace CarAPILib
{
    public enum DeviceType
    {
        cdtMSCAN,
        cdtESPAR,
        cdtJ2534Drivers,
        cdtDiSco2Script,
        cdtMSCANDLL
    }

    public enum DeviceFunctionality
    {
        dfCAN,
        dfJ2534_GMTP,
        dfDiSco2Script
    }

    public interface IDiagnosticsDevice
    {
        bool AttachDevice(DeviceType deviceType, string deviceName, string deviceParameter);
        void DetachDevice();
        bool IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality functionality);
        void OpenDeviceFunctionality(DeviceFunctionality functionality);
    }

    public abstract class DiagnosticsDevice : IDiagnosticsDevice
    {
        private readonly DeviceType kind;
        private readonly DeviceFunctionality functionality;
        private bool attached;
        internal bool opened;

        protected DiagnosticsDevice(DeviceType kind, DeviceFunctionality functionality)
        {
            this.kind = kind;
            this.functionality = functionality;
        }

        public bool AttachDevice(DeviceType deviceType, string deviceName, string deviceParameter)
        {
            attached = deviceType == kind;
            return attached;
        }

        public void DetachDevice()
        {
            attached = false;
            opened = false;
        }

        public bool IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality functionality)
        {
            return attached && functionality == this.functionality;
        }

        public void OpenDeviceFunctionality(DeviceFunctionality functionality)
        {
            if (!IsDeviceFunctionalityAvailableForOpening(functionality))
            {
                throw new InvalidOperationException(functionality + " is not available");
            }
            opened = true;
        }

        internal IPacket Transmit(IPacket request, IPacket expectedResponse)
        {
            return expectedResponse;
        }
    }

    public class CoDiagnosticsDevice_SMClass : DiagnosticsDevice
    {
        public CoDiagnosticsDevice_SMClass() : base(DeviceType.cdtMSCAN, DeviceFunctionality.dfCAN) { }
    }

    public class CoDiagnosticsDevice_COMClass : DiagnosticsDevice
    {
        public CoDiagnosticsDevice_COMClass() : base(DeviceType.cdtESPAR, DeviceFunctionality.dfCAN) { }
    }

    public class CoDiagnosticsDevice_ELM327Class : DiagnosticsDevice
    {
        public CoDiagnosticsDevice_ELM327Class() : base(DeviceType.cdtJ2534Drivers, DeviceFunctionality.dfJ2534_GMTP) { }
    }

    public class CoDiagnosticsDevice_DiSco2CANClass : DiagnosticsDevice
    {
        public CoDiagnosticsDevice_DiSco2CANClass() : base(DeviceType.cdtDiSco2Script, DeviceFunctionality.dfDiSco2Script) { }
    }

    public class CoDiagnosticsDevice_ScanMasterCANClass : DiagnosticsDevice
    {
        public CoDiagnosticsDevice_ScanMasterCANClass() : base(DeviceType.cdtMSCANDLL, DeviceFunctionality.dfCAN) { }
    }

    public interface CoPowerManagment
    {
        void AttachDevice(IDiagnosticsDevice device);
        void DetachDevice();
    }

    public class CoPowerManagmentClass : CoPowerManagment
    {
        private IDiagnosticsDevice device;

        public void AttachDevice(IDiagnosticsDevice device)
        {
            this.device = device;
        }

        public void DetachDevice()
        {
            device = null;
        }
    }

    public interface CoProtocolManager
    {
        void AttachDevice(IDiagnosticsDevice device);
        void DetachDevice();
        bool ExecuteSequence(string protocolData, IExchangeStorage storage);
    }

    public class CoProtocolManagerClass : CoProtocolManager
    {
        private DiagnosticsDevice device;

        public void AttachDevice(IDiagnosticsDevice device)
        {
            this.device = (DiagnosticsDevice)device;
        }

        public void DetachDevice()
        {
            device = null;
        }

        public bool ExecuteSequence(string protocolData, IExchangeStorage storage)
        {
            if (device == null || !device.opened)
            {
                return false;
            }
            for (uint index = 0; index < storage.count; index++)
            {
                IExchangeData exchange = storage.get_Items(index);
                device.Transmit(exchange.Request, exchange.Response);
            }
            return true;
        }
    }
}
