/*
 * Drives a serial port at 115200 baud for a boot loader link. The constructor opens the port and
 * allocates a 64 KiB receive buffer only if opening succeeds; STRead fills that buffer and getData
 * exposes it. The open, close and break methods each record a status code (0 on success, 1, 2, 10
 * or 20 for their own failure) that getStatus reports, and each returns 1 on success or 0 on
 * failure. STWrite sends bytes on the same port.
 */
namespace BootLoader
{
    using System;
    using System.IO.Ports;
    using System.Threading;         // must use Thread.Sleep(ms)

    internal class FTInterface
    {
        // Fields
        private System.IO.Ports.SerialPort handle; 	// handle for the port

        private bool connected;		// open/close

        private byte[] data;		// received data
	
        private int status;		// status code of the last port operation

        private string name;		// name of the port

        // Methods
        public FTInterface(string name)
        {
            this.connected = false;
            this.name = name;
            this.handle = new System.IO.Ports.SerialPort(name);
            this.STOpen();

            // STOpen sets status on both its paths, so this tells whether Open threw.
            this.status = getStatus();

            if (this.status == 0)
            {
                this.connected = true;
                // 0x10000 is 65536 bytes, the most one STRead call can gather.
                this.data = new byte[0x10000];
            }
            else
            {
                this.connected = false;
            }
        }

        public int STOpen()
        {
            try
            {
                this.handle.BaudRate = 115200;
                this.handle.Open();
                this.status = 0; // code of FT_status.ok
            }
            catch (Exception)
            {
                this.status = 1; // FT_status.failed_open;
                return 0;
            }
            return 1;
        }

        public int STClose()
        {
            try
            {
                this.handle.Close();
                this.status = 0; // code of FT_status.ok
            }
            catch (Exception)
            {
                this.status = 2; // FT_status.failed_close;
                return 0;
            }
            return 1;
        }

        // returns number of bytes read
        public int STRead(int delay)
        {
            int i;
            byte[] buffer = new byte[0x10000];
            int count, total, last, seq;
            bool done=true;

            total = 0;          // total bytes received
            seq = 0;            // number of polls without change
            last = 0;           // this iteration's number of bytes

	        int previous_last = 0;		// num bytes on prev iter
	    	byte previous = 0x00;		// prev byte read from port

            done = true;
            while (done)
            {
                // The sleep comes before each poll, so every call waits at least one delay.
                System.Threading.Thread.Sleep(delay);
                last = handle.BytesToRead;

                if (last > 0)
                {
                    // The read size is capped by the bytes waiting, the temporary buffer and the
                    // space left in data, so copies never pass the end of data. For example, with
                    // total 65500 and 100 bytes waiting, 36 are read.
                    count = Math.Min(this.handle.BytesToRead, Math.Min(buffer.Length, data.Length - total));
                    // Read may return fewer bytes than asked for, so the copy loop uses the actual
                    // count.
                    count = this.handle.Read(buffer, 0, count);

                    for (i = 0; i < count; i++)
                    {
                        data[i + total] = buffer[i];

                        // end of transmission: EOT not preceded by ENQ
                        if ((buffer[i] == 0x04) && previous != 0x05)
                        {
                            // The result counts the EOT byte itself. Any bytes after it in this
                            // chunk were already taken from the port and are dropped.
                            return i + 1 + total;
                        }
                        // An ENQ escapes only the next byte. For ENQ ENQ EOT, the second ENQ is
                        // escaped, previous resets to 0, and the EOT then ends reception.
                        previous = (previous == 0x05) ? (byte)0x00 : buffer[i];    // an escaped byte escapes nothing
                    }

                    total += count;

                    if (total >= data.Length)
                    {
                        return total;
                    }
                }

                // seq counts consecutive empty polls and is reset by any poll that finds data.
                if (previous_last == last && last == 0)   // nothing read on this poll
                    seq += 1;
                else
                    seq = 0;

                previous_last = last;       // look for a number of iters. w/o change & consider reception of packets done

                // Eleven empty polls in a row, about eleven delays of silence, end reception with
                // whatever total was gathered.
                if (seq > 10)            // arbitrary cutoff for end of packets
                {
                    done = false;
                    break;
                }
            }

            return total;
        }

        public bool isConnected()
        {
            // This reports the port's own state, not the connected field.
            return this.handle.IsOpen;
        }

        public int getStatus()
        {
            return this.status;
        }

        public void STWrite(byte[] ptr, int count)
        {
            int i;
            // count must not exceed 0x2000 or the length of ptr, or the copy loop throws.
            byte[] buffer = new byte[0x2000];
            for (i = 0; i < 0x2000; i++)
            {
                buffer[i] = 0;
            }
            for (i = 0; i < count; i++)
            {
                buffer[i] = ptr[i];
            }
            this.handle.Write(buffer, 0, count);
        }

        public int BytesOnPort()
        {
            int i;
            try {
                i = handle.BytesToRead;
            }
            catch(NullReferenceException)
            {
                // -2 marks a null handle, which callers can tell apart from a real byte count.
                i = -2;
            }
            return i;
        }

        public int STSetBreakOn()
        {
            try
            {
                this.handle.BreakState = true;
                this.status = 0;
            }
            catch (Exception)
            {
                this.status = 10;
                return 0;
            }
            return 1;
        }

        public int STSetBreakOff()
        {
            try
            {
                this.handle.BreakState = false;
                this.status = 0;
            }
            catch (Exception)
            {
                this.status = 20;
                return 0;
            }
            return 1;
        }

        public byte[] getData()
        {
            // The internal array itself is returned. Bytes past the last count returned by STRead
            // may still hold data from earlier reads.
            return this.data;
        }
    }
}
