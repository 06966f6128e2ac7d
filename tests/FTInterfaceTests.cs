/*
 * Tests FTInterface over a pty serial port, once against the BootDevice program and once against
 * cat, which echoes bytes back. Each test checks the byte count that STRead returns.
 */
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
                // The erased flash holds only 0xFF, which never gets a DLE before it, so the count
                // is exact.
                Assert.Equal(2 + 0xF400 + 3, usb.STRead(100));    // STX echoed, STX, the erased flash, CRC, ETX
                usb.STClose();
            }
            finally
            {
                StandIns.Stop(device, link);
            }
        }

        [Fact]
        public void ReadsALoneByteAndCountsAFrameUpToItsEnd()
        {
            string link = "/dev/ttyUSB94";
            var echo = StandIns.Serial(link, "cat");
            try
            {
                FTInterface usb = new FTInterface(link);
                usb.STWrite(new byte[] { 0x0F }, 1);
                Assert.Equal(1, usb.STRead(100));
                usb.STWrite(new byte[] { 0x0F, 0x05, 0x05, 0x04, 0x0F }, 5);     // a frame to its ETX after an escaped DLE, and a stray STX
                // The count is four: STX, DLE, the escaped DLE and ETX. The 05 05 pair uses up the
                // escape, so the 04 ends the frame and the trailing 0F is not counted.
                Assert.Equal(4, usb.STRead(100));
                usb.STClose();
            }
            finally
            {
                StandIns.Stop(echo, link);
            }
        }
    }
}
