/*
 * Sets up and ends one bootloader session. The constructor opens an appending log and writes the
 * port name to it, opens the port through FTInterface, and parses the hex text into blocks of 3840
 * bytes. Cleanup must come last: it logs the session time, then closes the port and then the log,
 * so nothing can log after it.
 */
using System;
using System.IO;
using System.ComponentModel;

namespace BootLoader
{
    partial class BootLoaderClass
    {
        public BootLoaderClass(BackgroundWorker bw, StreamReader stream, string port)
        {
            this.bw = bw;
            this.stream = stream;
            t_start = DateTime.Now;

            log_file = new StreamWriter("bootloader.log", true);
            // With AutoFlush on, each line reaches the file as it is written, even if Cleanup
            // never runs.
            log_file.AutoFlush = true;
            log(null, 0, "BTL: port " + port);

            usb = new FTInterface(port);
            hex = new HexFile(3840, stream);

            buf_out = new byte[16];
            packet = new byte[3840 + 10];

            CONSTRUCT = "OK";
        }

        // writes a time stamped line to the log, the first length bytes of data in hex
        private void log(byte[] data, int length, string text)
        {
            dt = DateTime.Now;
            log_file.Write(dt.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text);
            for (int i = 0; i < length; i++)
            {
                log_file.Write(" " + data[i].ToString("X2"));
            }
            log_file.WriteLine();
        }

        private void Cleanup()
        {
            t_stop = DateTime.Now;
            log(null, 0, "BTL: port closed after " + Convert.ToString((t_stop - t_start).TotalSeconds) + " s");
            usb.STClose();
            log_file.Close();
        }
    }
}
