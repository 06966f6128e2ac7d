namespace BootLoader
{
    using System;
    using System.CodeDom.Compiler;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Security.Permissions;
    using System.Windows.Forms;
    using System.Globalization;
    using System.IO;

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
            this.setMaxAddress();
            
            DATA = new byte[this.MAX_ADDRESS];

            for (int i = 0; i < this.MAX_ADDRESS; i++)      // put a 0xff in an undefined address
            {
                DATA[i] = (Byte)0xff;
            }

            this.ParseFile();
        }

        private void ParseFile()
        {
            string text1;
            StreamReader reader1;
            int i, data_sz, num_data_bytes, j;
            string hex_s=null, etype=null;

            text1 = null;

            reader1 = this.stream;
            reader1.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);          // rewind to the beginning
            text1 = (string)reader1.ReadLine();
            while (text1 != null)
            {
                data_sz = Int32.Parse(text1.Substring(1, 2), NumberStyles.HexNumber);   // ":02xx" describes size of data
                num_data_bytes = Int32.Parse(text1.Substring(3, 4), NumberStyles.HexNumber); // starting address on same line

                etype = text1.Substring(7, 2);                              // "00" is valid hex data, ignoring "01" and all others.
                if (String.Compare(etype, "00") == 0)
                {
                    hex_s = text1.Substring(9, data_sz * 2);                  // data chunck in file. Remember 2-chars per byte format
                    j = 0;

                    for (i = 0; i < hex_s.Length; i += 2)                     // two human-asciiitems per byte, i.e. "00", "01", ..."ff"
                    {
                        DATA[num_data_bytes+j] = Convert.ToByte( Int32.Parse(hex_s.Substring(i, 2), NumberStyles.HexNumber));
                        j++;
                    }
                 }
                text1 = (string)reader1.ReadLine();
            }

            // start bootloader packet is inherently included in hex file.
            Array.Copy(this.DATA, this.START_DATA, 4);    // save the first four bytes for packet 0

            DATA[0] = 0x81;
            DATA[1] = 0xEF;
            DATA[2] = 0x7E;
            DATA[3] = 0xF0;
        }

        private void setMaxAddress()
        {
            string text1;
            StreamReader reader1;
            int num_data_bytes;
            string addr;
            string etype = null;
            addr = null;
            reader1 = this.stream;
            reader1.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);          // rewind to the beginning
            text1 = (string)reader1.ReadLine();
            while (text1 != null)
            {
                etype = text1.Substring(7, 2);                              // "00" is valid hex data, ignoring "01" and all others.
                if (String.Compare(etype, "00") == 0)
                {
                    int data_sz = Int32.Parse(text1.Substring(1, 2), NumberStyles.HexNumber);
                    addr = text1.Substring(3, 4);                     // starting address of the record
                    num_data_bytes = Int32.Parse(addr, NumberStyles.HexNumber);
                    if (num_data_bytes >= this.MAX_ADDRESS)
                    {
                        this.MAX_ADDRESS = num_data_bytes + data_sz;
                    }
                }
                text1 = (string)reader1.ReadLine();
            }
        }

        public byte[] getNextPacketData()
        {
            this.INDEX++;
            byte[] buffer1 = this.getPacketData(this.INDEX - 1);
            return buffer1;
        }

        public byte[] getPacketData(int index)
        {
            int i;
            byte[] buffer1 = null;
            buffer1 = new byte[this.BLOCK_SIZE];
            byte[] buffer2;
            int address;


            int addr_size = this.DATA.Length / this.BLOCK_SIZE;
            if (index > addr_size)
            {
                this.INDEX = 0;
                buffer2 = null;

            } else {
                for (i = 0; i < this.BLOCK_SIZE; i++)
                {
                    address = (index * this.BLOCK_SIZE) + i;
                    try
                    {
                        buffer1[i] = DATA[address];
                    }
                    catch (IndexOutOfRangeException)
                    {
                        buffer1[i] = 0xff;
                    }
                }
            buffer2 = buffer1;
            }
            return buffer2;
        }

        // build a packet of BLOCK_SIZE bytes padded with 0xff, cp the four saved bytes from
        // the initial part of the hex dataset and return the packet.
        public byte[] getStartPacketData()
        {
            int i;
            byte[] buffer1 = null;
            buffer1 = new byte[this.BLOCK_SIZE];

            for (i = 0; i < this.BLOCK_SIZE; i++)
            {
                buffer1[i] = 0xff;
            }

            // four bytes, starting at position 60
            Array.Copy(this.START_DATA, 0, buffer1, 60, 4);
            byte[] buffer2 = buffer1;
            return buffer2;
        }

        public byte[] getDATA()
        {
            byte[] buffer1 = this.DATA;
            return buffer1;
        }

        // returns the number of misses (count of mismatched elements.)
        public int checkData(byte[] data, int length)
        {
            int i=0, n, misses = 0;

            if(DATA.Length >= data.Length)
                n = data.Length;
            else
                n = DATA.Length;
            misses = DATA.Length - n;   // image bytes not read back

            for (i = 0; i < n; i++)
                if (DATA[i] != data[i])
                    misses++;

            int i2 = misses;
            return i2;
        }
    }
}
