/*
 * Checks that CarAPIUtilities opens each listed adapter kind and that its protocol manager runs a
 * sequence only while a device is open. Closing the device makes the same call refused again. A
 * second theory checks that two kinds fail to open when a device name is given, and that they
 * leave the manager refusing sequences.
 */
using CarAPILib;
using CarExchangeStorageLib;
using Xunit;

namespace ML2Mini.Tests
{
    public class CarAPIUtilitiesTests
    {
        [Theory]
        [InlineData(DeviceType.cdtMSCAN)]
        [InlineData(DeviceType.cdtESPAR)]
        [InlineData(DeviceType.cdtJ2534Drivers)]
        [InlineData(DeviceType.cdtDiSco2Script)]
        [InlineData(DeviceType.cdtMSCANDLL)]
        public void EachKindOpensForTheProtocolManagerAndCloses(DeviceType deviceType)
        {
            CarAPIUtilities.CarAPIUtilities utilities = new CarAPIUtilities.CarAPIUtilities();
            IExchangeStorage storage = new CoExchangeStorageClass();

            Assert.True(utilities.OpenDevice(deviceType, "", ""));
            Assert.True(utilities.DeviceOpened());
            // An empty sequence name with a fresh storage is enough here, since only the returned
            // flag is checked against the open state.
            Assert.True(utilities.protocolManager.ExecuteSequence("", storage));

            utilities.CloseDevice();
            Assert.False(utilities.DeviceOpened());
            // After CloseDevice the same call through protocolManager must return false, so
            // running a sequence is tied to the device being open.
            Assert.False(utilities.protocolManager.ExecuteSequence("", storage));
        }

        [Theory]
        [InlineData(DeviceType.cdtDiSco2Script)]
        [InlineData(DeviceType.cdtMSCANDLL)]
        public void DiSco2AndMscanDllRefuseADeviceName(DeviceType deviceType)
        {
            CarAPIUtilities.CarAPIUtilities utilities = new CarAPIUtilities.CarAPIUtilities();

            // The kinds in the first theory open with an empty name. For these two kinds, passing
            // COM3 as the device name makes OpenDevice fail.
            Assert.False(utilities.OpenDevice(deviceType, "COM3", ""));
            Assert.False(utilities.DeviceOpened());
            Assert.False(utilities.protocolManager.ExecuteSequence("", new CoExchangeStorageClass()));
        }
    }
}
