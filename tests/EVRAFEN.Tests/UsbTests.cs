using FTD2XX_NET;
using Xunit;

namespace EVRAFEN.Tests
{
    public class UsbTests
    {
        [Fact]
        public void OpenTakesTheFirstEightCharactersOfTheSerial()
        {
            FTD2XX.DeviceListInfoNode[] devices;
            uint count = 0;
            FTD2XX.GetDeviceInfoList(out devices, ref count);
            var usb = new USB();

            Assert.True(usb.Open(0));
            usb.Close();

            Assert.Equal(devices[0].SerialNumber.Substring(0, 8), usb.SerialNumber);
        }

        [Fact]
        public void WrittenPacketsComeBackOnRead()
        {
            var usb = new USB();
            Assert.True(usb.Open(0));
            try
            {
                var buffer = new byte[0];
                // With nothing queued Read gives -1, not 0.
                Assert.Equal(-1, usb.Read(ref buffer, 16));

                Assert.Equal(3, usb.Write(new byte[] {1, 2, 3}, 3));
                Assert.Equal(2, usb.Write(new byte[] {4, 5}, 2));
                Assert.Equal(4, usb.Read(ref buffer, 4));
                Assert.Equal(new byte[] {1, 2, 3, 4}, buffer);
                // Only byte 5 is left, so Read gives 1.
                Assert.Equal(1, usb.Read(ref buffer, 4));
                Assert.Equal(5, buffer[0]);
                Assert.Equal(-1, usb.Read(ref buffer, 4));
            }
            finally
            {
                usb.Close();
            }
        }

        [Fact]
        public void OpenOfADevicePastTheListFails()
        {
            Assert.False(new USB().Open(1));
        }
    }
}
