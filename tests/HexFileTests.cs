/*
 * Tests HexFile on the Intel HEX text StandIns.Hex. It holds a 16-byte record at 0, a 4-byte
 * record at 0x100 and an end-of-file record.
 */
using System.IO;
using System.Linq;
using System.Text;
using BootLoader;
using Xunit;

namespace Tests
{
    public class HexFileTests
    {
        static HexFile Parse(int blockSize)
        {
            return new HexFile(blockSize, new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(StandIns.Hex))));
        }

        [Fact]
        public void PlacesRecordsAtTheirAddressesAndJumpsOverTheFirstFourBytes()
        {
            byte[] data = Parse(3840).getDATA();

            // The length is 0x100 plus 4 bytes, so it is 0x104.
            Assert.Equal(0x104, data.Length);                       // up to the end of the highest record
            // The record begins 12 34 56 78, but other bytes take their place here. Only bytes 4
            // to 7 match the record.
            Assert.Equal(new byte[] { 0x81, 0xEF, 0x7E, 0xF0, 0x0F, 0x04, 0x05, 0x0F }, data.Take(8));
            // Addresses no record covers read as 0xFF.
            Assert.All(data.Skip(0x10).Take(0xF0), b => Assert.Equal(0xFF, b));   // the gap between records
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04 }, data.Skip(0x100));
        }

        [Fact]
        public void CutsTheImageIntoPaddedBlocksAndKeepsTheFirstFourBytesForTheStartPacket()
        {
            HexFile hex = Parse(64);
            byte[] block;
            int blocks = 0;
            byte[] last = null;
            while ((block = hex.getNextPacketData()) != null)
            {
                Assert.Equal(64, block.Length);
                last = block;
                blocks++;
            }
            // 0x104 is 260 bytes: four full blocks of 64, then a fifth holding 4 data bytes and 60
            // bytes of 0xFF.
            Assert.Equal(5, blocks);                                // 0x104 bytes in blocks of 64
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04, 0xFF }, last.Take(5));
            Assert.All(last.Skip(4), b => Assert.Equal(0xFF, b));

            byte[] start = hex.getStartPacketData();
            Assert.Equal(64, start.Length);
            // The start packet carries the four bytes that were replaced at address 0,
            // right-aligned and padded in front with 0xFF.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, start.Skip(60));
            Assert.All(start.Take(60), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void CountsTheMissesAndTheBytesNotReadBack()
        {
            HexFile hex = Parse(3840);
            // The 100 extra bytes lie past the image, and checkData does not count them.
            byte[] readBack = hex.getDATA().Concat(Enumerable.Repeat((byte)0xFF, 100)).ToArray();
            Assert.Equal(0, hex.checkData(readBack, readBack.Length));

            readBack[5] = 0x00;
            readBack[0x103] = 0x00;
            // Byte 5 and byte 0x103 differ, so the result is 2.
            Assert.Equal(2, hex.checkData(readBack, readBack.Length));
            // Only 0x10 bytes come back. That gives 1 miss at index 5 plus 0x104 - 0x10 = 244
            // bytes not read back, so 245.
            Assert.Equal(1 + 0x104 - 0x10, hex.checkData(readBack.Take(0x10).ToArray(), 0x10));   // bytes not read back are misses
        }
    }
}
