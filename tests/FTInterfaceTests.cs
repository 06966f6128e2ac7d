using System.IO;
using BootLoader;
using Xunit;

namespace Tests
{
    public class FTInterfaceTests
    {
        [Fact]
        public void ReadsALongAnswerToItsEnd()
        {
            string link = "/dev/ttyUSB93";
            var device = StandIns.Device(link, Path.Combine(StandIns.TempFolder(), "flash.bin"));
            try
            {
                FTInterface usb = new FTInterface(link);
                byte[] read = { 0x0F, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0xF4, 0x00, 0x00, 0x04 };  // 0xF400 bytes from 0
                usb.STWrite(read, read.Length);
                Assert.Equal(2 + 0xF400 + 3, usb.STRead(100));    // STX echoed, STX, the erased flash, CRC, ETX
                usb.STClose();
            }
            finally
            {
                StandIns.Stop(device, link);
            }
        }
    }
}
