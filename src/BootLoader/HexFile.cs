namespace BootLoader
{
    using System;
    using System.Windows.Forms;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Loads the data records of an Intel HEX file into a flat image and serves it in BLOCK_SIZE
    /// blocks. Only type 00 records are used, so each address is the 16-bit record field alone.
    /// </summary>
    internal class HexFile
    {
        private int BLOCK_SIZE = 64;            // blocks in bytes
        private int INDEX = 0;
        private int MAX_ADDRESS = 0;            // size of the data image, highest address plus its record length
        private StreamReader stream;
        private byte[] DATA;                    // existing data in form: DATA[xxxx_addr] = {yy, zz}
        private byte[] START_DATA;

        public HexFile(int blocks, StreamReader stream)
        {
            this.BLOCK_SIZE = blocks;
            this.stream = stream;
            this.INDEX = 0;
            this.START_DATA = new byte[4];
            // Reads the stream in two passes, because the size must be known before DATA is
            // allocated; both passes rewind the stream.
            this.setMaxAddress();
            
            DATA = new byte[this.MAX_ADDRESS];

            for (int i = 0; i < this.MAX_ADDRESS; i++)      // put a 0xff in an undefined address
            {
                DATA[i] = 0xff;
            }

            this.ParseFile();
        }

        private void ParseFile()
        {
            string line;
            StreamReader reader;
            int i, data_sz, address, j;
            string hex_s=null, etype=null;

            reader = this.stream;
            reader.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);          // rewind to the beginning
            line = reader.ReadLine();
            while (line != null)
            {
                // Uses fixed columns: length at 1, address at 3, type at 7, data from 9. A line
                // shorter than 9 characters throws.
                data_sz = Int32.Parse(line.Substring(1, 2), NumberStyles.HexNumber);   // ":02xx" describes size of data
                address = Int32.Parse(line.Substring(3, 4), NumberStyles.HexNumber); // starting address on same line

                etype = line.Substring(7, 2);                              // "00" is valid hex data, ignoring "01" and all others.
                if (String.Compare(etype, "00") == 0)
                {
                    hex_s = line.Substring(9, data_sz * 2);                  // data chunck in file. Remember 2-chars per byte format
                    j = 0;

                    for (i = 0; i < hex_s.Length; i += 2)                     // two human-asciiitems per byte, i.e. "00", "01", ..."ff"
                    {
                        DATA[address+j] = Convert.ToByte( Int32.Parse(hex_s.Substring(i, 2), NumberStyles.HexNumber));
                        j++;
                    }
                 }
                line = reader.ReadLine();
            }

            // start bootloader packet is inherently included in hex file.
            Array.Copy(this.DATA, this.START_DATA, 4);    // save the first four bytes for packet 0

            // The first four image bytes are saved, then replaced by these fixed bytes. Block 0
            // and the read-back check use the fixed bytes, and the saved ones go out last via
            // getStartPacketData. The image must be at least 4 bytes.
            DATA[0] = 0x81;
            DATA[1] = 0xEF;
            DATA[2] = 0x7E;
            DATA[3] = 0xF0;
        }

        private void setMaxAddress()
        {
            string line;
            StreamReader reader;
            int address;
            string addr;
            string etype = null;
            addr = null;
            reader = this.stream;
            reader.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);          // rewind to the beginning
            line = reader.ReadLine();
            while (line != null)
            {
                etype = line.Substring(7, 2);                              // "00" is valid hex data, ignoring "01" and all others.
                if (String.Compare(etype, "00") == 0)
                {
                    int data_sz = Int32.Parse(line.Substring(1, 2), NumberStyles.HexNumber);
                    addr = line.Substring(3, 4);                     // starting address of the record
                    address = Int32.Parse(addr, NumberStyles.HexNumber);
                    // Only a record starting at or past the current end moves the end. Records of
                    // 16 bytes at 0x0000 and 0x0010 give 0x20.
                    if (address >= this.MAX_ADDRESS)
                    {
                        this.MAX_ADDRESS = address + data_sz;
                    }
                }
                line = reader.ReadLine();
            }
        }

        public byte[] getNextPacketData()
        {
            this.INDEX++;
            return this.getPacketData(this.INDEX - 1);
        }

        public byte[] getPacketData(int index)
        {
            int i;
            byte[] packet = new byte[this.BLOCK_SIZE];
            byte[] result;
            int address;


            int addr_size = this.DATA.Length / this.BLOCK_SIZE;
            // Serves indexes 0 to addr_size inclusive, and bytes past DATA read as 0xff. For
            // example, 7680 bytes in blocks of 3840 give three blocks, the last all 0xff. Past
            // that it returns null and resets INDEX, so the next call starts again at block 0.
            if (index > addr_size)
            {
                this.INDEX = 0;
                result = null;

            } else {
                for (i = 0; i < this.BLOCK_SIZE; i++)
                {
                    address = (index * this.BLOCK_SIZE) + i;
                    try
                    {
                        packet[i] = DATA[address];
                    }
                    catch (IndexOutOfRangeException)
                    {
                        packet[i] = 0xff;
                    }
                }
            result = packet;
            }
            return result;
        }

        // build a packet of BLOCK_SIZE bytes padded with 0xff, cp the four saved bytes from
        // the initial part of the hex dataset and return the packet.
        public byte[] getStartPacketData()
        {
            int i;
            // BLOCK_SIZE must be at least 64 to hold the four bytes copied at offset 60.
            byte[] packet = new byte[this.BLOCK_SIZE];

            for (i = 0; i < this.BLOCK_SIZE; i++)
            {
                packet[i] = 0xff;
            }

            // four bytes, starting at position 60
            Array.Copy(this.START_DATA, 0, packet, 60, 4);
            return packet;
        }

        public byte[] getDATA()
        {
            return this.DATA;
        }

        // returns the number of misses (count of mismatched elements.)
        public int checkData(byte[] data, int length)
        {
            // Image bytes beyond the read-back count as misses, and read-back bytes beyond the
            // image are ignored. 100 image bytes against 90 read, with 2 differing, give 12. A
            // null data throws.
            int i=0, n, misses = 0;

            if(DATA.Length >= data.Length)
                n = data.Length;
            else
                n = DATA.Length;
            misses = DATA.Length - n;   // image bytes not read back

            for (i = 0; i < n; i++)
                if (DATA[i] != data[i])
                    misses++;

            return misses;
        }
    }
}
