/*
 * Opens and closes one diagnostics device through CarAPILib COM objects, holding the open device
 * in diagDevice and a device used for security in securityDiagDevice. The constructor creates the
 * power and protocol managers once. OpenDevice picks an attach routine by device type; each
 * routine creates the COM device, attaches it, checks that the needed functionality can be opened
 * and then opens it. Only after a successful attach are both managers attached to diagDevice.
 * CloseDevice detaches the managers first and then both device fields, and each attach routine
 * catches exceptions from the COM calls and reports failure as false.
 */
using System ;
using System.Windows.Forms ;
using System.Runtime.CompilerServices ;

namespace CarAPIUtilities
{
    public partial class CarAPIUtilities
    {
        // COM variables
        public CarAPILib.IDiagnosticsDevice diagDevice;
        /// <summary>
        /// For MSCAN, DiSco2Script and MSCANDLL attaches this refers to the same object as
        /// diagDevice if it was null beforehand. For ESPAR and J2534 attaches it is a separate
        /// CoDiagnosticsDevice_SMClass object attached as cdtMSCAN, and a device already held here
        /// is reused.
        /// </summary>
        public CarAPILib.IDiagnosticsDevice securityDiagDevice;
        /// <summary>
        /// Both manager fields are set in the constructor and never reassigned, so they are
        /// non-null for the life of the instance.
        /// </summary>
        public CarAPILib.CoPowerManagment powerManagment;
        public CarAPILib.CoProtocolManager protocolManager;
        /// <summary>
        /// The result follows diagDevice alone: it becomes true after a successful attach and false
        /// after DetachDevices or an attach failure that clears the field. NoInlining on the
        /// methods keeps the JIT from inlining them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        public bool DeviceOpened()
        {
            if (diagDevice == null)
                return false;

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseDevice()
        {
            // The managers are detached while diagDevice is still attached, and only then are the
            // device objects detached and cleared.
            DetachManagers();

            DetachDevices();
        }

        // Method to open a diagnostics device of the given type
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpenDevice(CarAPILib.DeviceType deviceType, string deviceName, string deviceParameter)
        {
            // This stays false for any device type without a case, so an unknown type returns
            // false and the managers are not touched.
            bool attached = false;

            // each device type has its own attach method
            switch (deviceType)
            {
                case CarAPILib.DeviceType.cdtMSCAN:
                    attached = AttachMSCAN(deviceName, deviceParameter);
                    break;
                case CarAPILib.DeviceType.cdtESPAR:
                    attached = AttachESPAR(deviceName, deviceParameter);
                    break;
                // The J2534 drivers type is served by the ELM327 device class, which opens the
                // J2534 GMTP functionality rather than CAN.
                case CarAPILib.DeviceType.cdtJ2534Drivers:
                    attached = AttachELM327(deviceName, deviceParameter);
                    break;
                case CarAPILib.DeviceType.cdtDiSco2Script:
                    attached = AttachDiSco2MS(deviceName, deviceParameter);
                    break;
                case CarAPILib.DeviceType.cdtMSCANDLL:
                    attached = AttachMSCANDLL(deviceName, deviceParameter);
                    break;
            }

            // If the attach fails, the managers are not attached to anything.
            if (!attached)
            {
                return false;
            }

            // attach managers to the opened device
            powerManagment.AttachDevice(diagDevice);
            // Both managers work against diagDevice, not securityDiagDevice.
            protocolManager.AttachDevice(diagDevice);

            return true;
        }

        // Method to detach the managers from the diagnostics device
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DetachManagers()
        {
            // detach power management
            powerManagment.DetachDevice();

            // detach protocol manager
            protocolManager.DetachDevice();
        }

        // Method to detach the diagnostics devices
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DetachDevices()
        {
            // The null checks let this run when no device or only one device is held. Clearing
            // each field after detaching makes DeviceOpened return false.
            if (diagDevice != null)
            {
                // detach device
                diagDevice.DetachDevice();

                diagDevice = null;
            }

            if (securityDiagDevice != null)
            {
                // detach device
                securityDiagDevice.DetachDevice();

                securityDiagDevice = null;
            }
        }

        /// <summary>
        /// Device fields start null, so DeviceOpened is false until OpenDevice succeeds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CarAPIUtilities()
        {
            // create power management object
            powerManagment = new CarAPILib.CoPowerManagmentClass();

            // create protocol manager object
            protocolManager = new CarAPILib.CoProtocolManagerClass();
        }

        // Method to attach a diagnostics device
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AttachMSCAN(string deviceName, string deviceParameter)
        {
            try
            {
                diagDevice = new CarAPILib.CoDiagnosticsDevice_SMClass();

                // With no security device yet, the new device also fills that role, so both fields
                // reference one object.
                if (securityDiagDevice == null)
                {
                    securityDiagDevice = diagDevice;
                }

                // attach device
                if (!diagDevice.AttachDevice(CarAPILib.DeviceType.cdtMSCAN, deviceName, deviceParameter))
                {
                    // Both fields are cleared without calling DetachDevice. This also drops a
                    // security device that was held before this call.
                    diagDevice = null;
                    securityDiagDevice = null;

                    return false;
                }

                // open device down functionality
                if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(CarAPILib.DeviceFunctionality.dfCAN))
                {
                    // close device
                    DetachDevices();

                    return false;
                }

                // The functionality is opened only after the availability check passes.
                diagDevice.OpenDeviceFunctionality(CarAPILib.DeviceFunctionality.dfCAN);
            }
            catch
            {
                // failed to attach device

                // close device
                DetachDevices();

                // return failure
                return false;
            }

            // Reaching here means the device is attached and its CAN functionality is open.
            return true;
        }

        // Method to attach a diagnostics device
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AttachESPAR(string deviceName, string deviceParameter)
        {
            try
            {
                // ESPAR devices need a separate security device. One attached by an earlier call
                // is reused rather than created again.
                if (securityDiagDevice == null)
                {
                    securityDiagDevice = new CarAPILib.CoDiagnosticsDevice_SMClass();

                    // attach security device
                    if (!securityDiagDevice.AttachDevice(CarAPILib.DeviceType.cdtMSCAN,
                                                                             "SM",
                                                                             "SM"))
                    {
                        securityDiagDevice = null;

                        // A message box is shown to the user before returning failure.
                        MessageBox.Show("");

                        return false;
                    }
                }

                // The ESPAR device is a COM-class device. The deviceParameter argument is not
                // used, and AttachDevice receives an empty parameter instead.
                diagDevice = new CarAPILib.CoDiagnosticsDevice_COMClass();

                // attach device
                if (!diagDevice.AttachDevice(CarAPILib.DeviceType.cdtESPAR, deviceName, ""))
                {
                    // close device
                    DetachDevices();

                    // DetachDevices also detaches the security device created above, so a failed
                    // ESPAR attach leaves both fields null.
                    return false;
                }

                // open device down functionality
                if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(CarAPILib.DeviceFunctionality.dfCAN))
                {
                    // close device
                    DetachDevices();

                    return false;
                }

                diagDevice.OpenDeviceFunctionality(CarAPILib.DeviceFunctionality.dfCAN);
            }
            catch
            {
                // failed to attach device

                // close device
                DetachDevices();

                // return failure
                return false;
            }

            return true;
        }

        // Method to attach a diagnostics device
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AttachELM327(string deviceName, string deviceParameter)
        {
            try
            {
                if (securityDiagDevice == null)
                {
                    // As with ESPAR, a separate security device is created only when none is held.
                    securityDiagDevice = new CarAPILib.CoDiagnosticsDevice_SMClass();

                    // attach security device
                    if (!securityDiagDevice.AttachDevice(CarAPILib.DeviceType.cdtMSCAN,
                                                                             "SM",
                                                                             "SM"))
                    {
                        securityDiagDevice = null;

                        MessageBox.Show("");

                        return false;
                    }
                }

                // deviceParameter is ignored here as well, and only deviceName is passed to
                // AttachDevice.
                diagDevice = new CarAPILib.CoDiagnosticsDevice_ELM327Class();

                // attach device
                if (!diagDevice.AttachDevice(
                                         CarAPILib.DeviceType.cdtJ2534Drivers,
                                         deviceName,
                                         ""))
                {
                    // close device
                    DetachDevices();

                    // return failure
                    return false;
                }

                // open device down functionality
                if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(CarAPILib.DeviceFunctionality.dfJ2534_GMTP))
                {
                    // close device
                    DetachDevices();

                    // return failure
                    return false;
                }

                // Unlike the CAN devices, this opens the J2534 GMTP functionality that was checked
                // just above.
                diagDevice.OpenDeviceFunctionality(CarAPILib.DeviceFunctionality.dfJ2534_GMTP);
            }
            catch (Exception)
            {
                // failed to attach device

                // close device
                DetachDevices();

                // return failure
                return false;
            }

            return true;
        }

        // Method to attach a diagnostics device
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AttachDiSco2MS(string deviceName, string deviceParameter)
        {
            try
            {
                // Only an empty deviceName is accepted. Any other name returns false before any
                // object is created, leaving both fields as they were.
                if (deviceName != "")
                {
                    return false;
                }

                // The script device may also become the security device when none is held.
                diagDevice = new CarAPILib.CoDiagnosticsDevice_DiSco2CANClass();

                if (securityDiagDevice == null)
                {
                    securityDiagDevice = diagDevice;
                }

                // attach device
                if (!diagDevice.AttachDevice(CarAPILib.DeviceType.cdtDiSco2Script,
                                deviceName,
                                deviceParameter))
                {
                    // The attach failed, so both references are dropped without detaching.
                    diagDevice = null;
                    securityDiagDevice = null;

                    return false;
                }

                // open device down functionality
                if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(CarAPILib.DeviceFunctionality.dfDiSco2Script))
                {
                    // close device
                    DetachDevices();

                    return false;
                }

                // The DiSco2Script functionality is opened after the availability check.
                diagDevice.OpenDeviceFunctionality(CarAPILib.DeviceFunctionality.dfDiSco2Script);
            }
            catch (Exception)
            {
                // failed to attach device

                // close device
                DetachDevices();

                // return failure
                return false;
            }

            return true;
        }

        // Method to attach a diagnostics device
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AttachMSCANDLL(string deviceName, string deviceParameter)
        {
            try
            {
                // As with DiSco2Script, a non-empty deviceName returns false at once without
                // changing the fields.
                if (deviceName != "")
                {
                    return false;
                }

                // The ScanMaster CAN class is used, attached with the cdtMSCANDLL type.
                diagDevice = new CarAPILib.CoDiagnosticsDevice_ScanMasterCANClass();

                if (securityDiagDevice == null)
                {
                    securityDiagDevice = diagDevice;
                }

                // attach device
                if (!diagDevice.AttachDevice(CarAPILib.DeviceType.cdtMSCANDLL,
                                deviceName,
                                deviceParameter))
                {
                    // Clearing securityDiagDevice here also drops any security device held before
                    // this call.
                    diagDevice = null;
                    securityDiagDevice = null;

                    return false;
                }

                // open device down functionality
                if (!diagDevice.IsDeviceFunctionalityAvailableForOpening(CarAPILib.DeviceFunctionality.dfCAN))
                {
                    // close device
                    DetachDevices();

                    // return failure
                    return false;
                }

                // Opens CAN, the same functionality that the MSCAN and ESPAR routines open.
                diagDevice.OpenDeviceFunctionality(CarAPILib.DeviceFunctionality.dfCAN);
            }
            catch (Exception)
            {
                // failed to attach device

                // close device
                DetachDevices();

                // return failure
                return false;
            }

            // On success OpenDevice goes on to attach both managers to the new diagDevice.
            return true;
        }
    }
}
