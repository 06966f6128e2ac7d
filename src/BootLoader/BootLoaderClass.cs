/*
 * Drives a firmware upload to a device over the usb interface. Run calls btl_start, btl_clear,
 * btl_write, btl_read, btl_write_start and btl_app in that order, and stops at the first step
 * whose result it rejects. Each step probes the link with wait_for_0F, builds a frame in a shared
 * buffer, writes it and reads the reply through usb. Except for btl_start and btl_app, the frame
 * starts with 0x0F, ends with 0x04 and is escaped by dle_packet before it is written. Firmware
 * blocks come from hex, and btl_read unescapes the read-back reply with get_clean_data and
 * compares it with hex. The steps share the packet and tmp_packet buffers and the percent counter
 * reported through bw.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.ComponentModel;
using System.Xml.Serialization;

namespace BootLoader
{
    partial class BootLoaderClass : IDisposable 
    {
        /// <summary>
        /// All port traffic goes through usb: STWrite sends bytes, STRead returns a reply count,
        /// getData returns the bytes read, and wait_for_0F polls BytesOnPort. Callers treat an
        /// STRead result of -12345 as a disconnected device.
        /// </summary>
        FTInterface usb;
        /// <summary>
        /// Run writes its step results here, and btl_status closes it when the connection status is
        /// not 0.
        /// </summary>
        StreamWriter log_file;
        StreamReader stream;
        /// <summary>
        /// Source of firmware data: getNextPacketData yields blocks until it returns null,
        /// getStartPacketData yields the block for btl_write_start, and getDATA and checkData serve
        /// the read-back check.
        /// </summary>
        HexFile hex;

        /// <summary>
        /// Reply buffer, replaced by usb.getData after each successful read.
        /// </summary>
        byte[] buf_in = null;
        /// <summary>
        /// Holds short frames that are sent without escaping: one 0x0F byte in wait_for_0F, five
        /// bytes in btl_start and three in btl_app.
        /// </summary>
        byte[] buf_out = null;
        /// <summary>
        /// Unescaped frame built before dle_packet. btl_write and btl_write_start fill indices up
        /// to BLOCK_SIZE + 9, so with the 3840 that Run passes it needs at least 3850 bytes.
        /// </summary>
        byte[] packet = null;
        /// <summary>
        /// Reused in turn for a block from hex, the escaped frame returned by dle_packet and, in
        /// btl_read, the cleaned reply.
        /// </summary>
        byte[] tmp_packet = null;
        byte[] tmp_data = null;

        // debbuging time
        private DateTime dt;
        private DateTime t_start;
        private DateTime t_stop;

        // comunication staff
        private BackgroundWorker bw;
        /// <summary>
        /// Shared progress value: btl_start sets 1, btl_clear starts at 5 and adds 1 per erase
        /// frame, and btl_write starts at 30 and adds 3 per block. btl_read sets 85, 90 and 95,
        /// btl_write_start sets 98 and btl_app sets 100.
        /// </summary>
        private int percent;  // 0-100%

        
        /// <summary>
        /// Run goes ahead only when this equals "OK"; otherwise it logs an error and returns -1
        /// without touching the port.
        /// </summary>
        private string CONSTRUCT;

        /// <summary>
        /// Returns the STRead reply count (Run accepts only a positive value), 0 when no reply came
        /// or a negative STRead code. It returns -1 if progress reporting throws, -666 when
        /// reopening the port fails and -33 when both handshake attempts fail.
        /// </summary>
        public int btl_start()
        {
            int status;

            int txbytes;

            // BackgroundWorker.ReportProgress throws when the worker is not set to report
            // progress, so such a worker ends this step with -1 before any port traffic.
            try
            {
                percent = 1;
                bw.ReportProgress(percent, "Start BTL");

            }
            catch (Exception e)
            {
                status = -1;
                string msg = e.Message;
                return status;
            }

            // PRVNI POKUS - PUSTENI A ZMACKNUTI SETBREAK na 2 s
            // proc? - pri startu je asi zarizeni vytize a vysledek je timeout

            log(null, 0, "1. pokus break on - sleep 2000ms");
            // First attempt holds the break condition for 2 s, releases it and waits 500 ms before
            // the port status is checked.
            txbytes = usb.STSetBreakOn();
            Thread.Sleep(2000);
            txbytes = usb.STSetBreakOff();

            Thread.Sleep(500);
            
            // check pripojeni->
            if (usb.getStatus() != 0)
            {
                MessageBox.Show("CHYBA otevirani, pokus o zavreni a otevreni....");
                Thread.Sleep(500);
                // STClose and STOpen are taken as failing when they return 0. A failed close only
                // shows a message and the method carries on; only a failed reopen aborts with
                // -666.
                if (usb.STClose() == 0)
                {
                    MessageBox.Show("CHYBA ZAVIRANI....");
                }
                else
                {
                    if (usb.STOpen() == 0)
                    {
                        MessageBox.Show("CHYBA otevirani se nepodarilo ani na druhy pokus....");
                        status = -666;
                        return status;
                    }
                }

            }




            // Handshake of up to 20 probes 200 ms apart, about 4 s. If nothing arrives, a second
            // attempt holds break for 3 s, reopens the port and probes again, and only that second
            // failure returns -33.
            if (!wait_for_0F(20, 200))
            {
                log(null, 0, "2. pokus break on + reset - sleep 3000ms");

                //--------------- Rutina pro reset 2 ------------------------------------
                Thread.Sleep(500);
                usb.STSetBreakOn();
                Thread.Sleep(3000);
                usb.STSetBreakOff();

                Thread.Sleep(500);
                usb.STOpen();

                if (!wait_for_0F(20, 200))
                {

                    status = -33;
                    return status;

                }

            }

            // The frame 0F 00 00 00 04 goes out unescaped; its only 0x0F and 0x04 are the first
            // and last bytes, which dle_packet would leave bare anyway.
            buf_out[0] = 0x0F;
            buf_out[1] = 0x00;
            buf_out[2] = 0x00;
            buf_out[3] = 0x00;
            buf_out[4] = 0x04;

            log(buf_out, 5, "ZAPSANO");
            usb.STWrite(buf_out, 5);

            Thread.Sleep(100);
            // A positive count, 0 for no answer or a negative STRead code is returned to Run
            // unchanged.
            int pocet = usb.STRead(100);

            // vysledkem by tentokrat nemely byt primo odpovedi procesoru, ale paket s puvodnimi daty

            if (pocet > 0)
            {
                buf_in = usb.getData();
                log(buf_in, 0, "NACTENO - DISABLED9");
                status = pocet;

            }
            else if (pocet == 0) // TIMEOUT NENI PRIPOJENO ZARIZENI
            {
                log(buf_in, 0, "NACTENO - CHYBA bez odpovedi!");
                status = 0;

            }
            else
            {
                log(buf_in, 0, "NACTENO - CHYBA ODPOJENO!");
                log(buf_in, 0, "RESET ZARIZENI... a novy start");
                status = pocet;
  

            }


            return status;

        }
        /// <summary>
        /// Erases from the address HIGH:LOW down to 0, one frame per BLOCK * BLOCK_SIZE bytes.
        /// Returns the byte count of the last reply, so Run needs it to be positive; otherwise it
        /// returns -33 on a failed handshake or a negative STRead code.
        /// </summary>
        public int btl_clear(byte HIGH, byte LOW, byte BLOCK, uint BLOCK_SIZE)
        {
            int status = 0;
            int rxbytes = 0;
            UInt16 ADDR, tmp;
            UInt16 START;


            percent = 5;
            bw.ReportProgress(percent, "Erasing");

            // The product is truncated to 16 bits; Run's 60 * 64 gives 3840 (0x0F00).
            UInt16 ERASE_SIZE = (UInt16)(BLOCK * BLOCK_SIZE);
            tmp = HIGH;
            tmp <<= 8;
            tmp |= LOW;
            byte H_BYTE;
            byte L_BYTE;

            // With Run's arguments START is 0xFCC0 (64704). Frames go to 0xFCC0, 0xEDC0 and on
            // down to 0x1BC0 (sixteen steps of 0x0F00), then to the leftover 0x0CC0, then to 0:
            // eighteen frames in all.
            START = tmp;
            bool cycle = true;
            while (cycle)
            {
                percent += 1;
                bw.ReportProgress(percent, "Erasing");

                // START reaching 0 marks the last pass: the frame for address 0 is still sent in
                // this iteration and the loop ends after it. A starting address of 0 sends just
                // that one frame.
                if (START == 0)
                {
                    ADDR = 0;
                    cycle = false;
                }
                if (START >= ERASE_SIZE)
                {
                    ADDR = START;
                    START -= ERASE_SIZE;

                }
                else
                {
                    ADDR = START;
                    START = 0;

                }

                tmp = ADDR;


                // Assigning the left shift back to a UInt16 drops the high byte, so shifting back
                // leaves ADDR & 0xFF, and H_BYTE is ADDR >> 8. For 0xEDC0 this gives L_BYTE 0xC0
                // and H_BYTE 0xED.
                tmp <<= 8;
                tmp >>= 8;

                L_BYTE = (byte)(tmp);

                tmp = ADDR;
                tmp >>= 8;
                H_BYTE = (byte)(tmp);
                if (!wait_for_0F(100, 100))
                {
                    status = -33;
                    return status;
                }

                // Erase frame: 0F 03, the address low byte then high byte, 00 00, BLOCK, then 00
                // 00 04. Run's first frame is 0F 03 C0 FC 00 00 3C 00 00 04, which has no interior
                // byte for dle_packet to escape.
                packet[0] = 0x0F;
                packet[1] = 0x03;
                packet[2] = L_BYTE;
                packet[3] = H_BYTE;
                packet[4] = 0x00;
                packet[5] = 0x00;
                packet[6] = BLOCK; // 60
                packet[7] = 0x00;
                packet[8] = 0x00;
                packet[9] = 0x04;
                tmp_packet = dle_packet(packet, 10);


                log(null, 0, "ZAPSANO - DISABLED");
                usb.STWrite(tmp_packet, tmp_packet.Length);

                // A count of 0 is not rejected here, and only the last iteration's count becomes
                // the result.
                rxbytes = usb.STRead(100);

                if (rxbytes == -12345)
                {
                    log(buf_in, 0, "NACTENO - CHYBA ODPOJENO");
                    status = rxbytes;
                    return status;
                }
                if (rxbytes < 0)
                {

                    log(buf_in, 0, "NACTENO - CHYBA timeout: " + Convert.ToString(rxbytes));
                    status = rxbytes;
                    return status;
                }

                buf_in = usb.getData();

                log(null, 0, "NACTENO - DISABLED1");
            }

            status = rxbytes;



            return status;
        }
        /// <summary>
        /// Sends each block returned by hex.getNextPacketData, with its byte offset as a 24-bit
        /// address, until the call returns null. Returns the last reply count, so a hex with no
        /// blocks gives 0, which Run treats as failure.
        /// </summary>
        public int btl_write(int BLOCK_SIZE)
        {
            int rxbytes = 0;
            int status = 0;
            byte HIGH, MID, LOW;

            percent = 30;
            bw.ReportProgress(percent, "Writing");

            int I;


            I = 0;

            tmp_packet = hex.getNextPacketData();


            //MAIN-------  
            while (tmp_packet != null)
            {
                percent += 3;

                bw.ReportProgress(percent, "Writing");


                // where I=0 .. as address. 

                int addr = I;
                addr = addr << 24;
                addr = addr >> 24;
                LOW = (byte)(addr);

                addr = I;
                addr = addr << 16;
                addr = addr >> 24;
                MID = (byte)(addr);

                addr = I;
                addr = addr << 8;
                addr = addr >> 24;
                HIGH = (byte)(addr);


                if (!wait_for_0F(100, 100))
                {
                    status = -33;
                    return status;
                }
                // Write frame: 0F 04, the three address bytes low first, 00, 60 (0x3C), the data
                // from index 7, then 00 00 04, making BLOCK_SIZE + 10 bytes before escaping. The
                // 60 matches the block count Run gives btl_clear, and 60 * 64 is the 3840 block
                // size Run passes here.
                packet[0] = 0x0F;
                packet[1] = 0x04;
                packet[2] = LOW;
                packet[3] = MID;
                packet[4] = HIGH;
                packet[5] = 0x00;
                packet[6] = 60;
                tmp_packet.CopyTo(packet, 7);
                packet[BLOCK_SIZE + 7] = 0x00;
                packet[BLOCK_SIZE + 8] = 0x00;
                packet[BLOCK_SIZE + 9] = 0x04;
                // The 0x04 at index 1 is always escaped, as is any address or data byte of 0x0F,
                // 0x04 or 0x05. The second block therefore begins 0F 05 04 00 05 0F 00 00 3C once
                // escaped.
                tmp_packet = dle_packet(packet, BLOCK_SIZE + 10);

                usb.STWrite(tmp_packet, tmp_packet.Length);
                log(null, 0, "ZAPSANO - DISABLED");

                rxbytes = usb.STRead(100);

                if (rxbytes == -12345)
                {
                    log(buf_in, 0, "NACTENO CHYBA ODPOJENO");
                    status = rxbytes;
                    return status;
                }
                if (rxbytes < 0)
                {

                    log(buf_in, 0, "NACTENO CHYBA timeout");
                    status = rxbytes;
                    return status;
                }

                buf_in = usb.getData();
                log(null, 0, "NACTENO - DISABLED2");

                // Addresses advance by BLOCK_SIZE, and the trailer sits at BLOCK_SIZE + 7, so
                // blocks from hex are expected to be exactly BLOCK_SIZE bytes.
                I += BLOCK_SIZE;
                tmp_packet = hex.getNextPacketData();
            }



            status = rxbytes;


            return status;
        }

        /// <summary>
        /// Sends the block from hex.getStartPacketData in a write frame with the fixed address
        /// bytes FC FC 00. Returns the reply count, -33 on a failed handshake or a negative STRead
        /// code.
        /// </summary>
        public int btl_write_start(int BLOCK_SIZE)
        {
            int rxbytes = 0;
            int status = 0;

            percent = 98;
            bw.ReportProgress(percent, "Write START");


            tmp_packet = hex.getStartPacketData();


            if (!wait_for_0F(100, 100))
            {
                status = -33;
                return status;
            }
            // Same layout as btl_write, so packet must again hold BLOCK_SIZE + 10 bytes; the 0xFC
            // bytes need no escape, while the 0x04 at index 1 does.
            packet[0] = 0x0F;
            packet[1] = 0x04;
            packet[2] = 0xFC;
            packet[3] = 0xFC;
            packet[4] = 0x00;
            packet[5] = 0x00;
            packet[6] = 60;
            tmp_packet.CopyTo(packet, 7);
            packet[BLOCK_SIZE + 7] = 0x00;
            packet[BLOCK_SIZE + 8] = 0x00;
            packet[BLOCK_SIZE + 9] = 0x04;
            tmp_packet = dle_packet(packet, BLOCK_SIZE + 10);

            usb.STWrite(tmp_packet, tmp_packet.Length);
            log(null, 0, "ZAPSANO - DISABLED8");

            rxbytes = usb.STRead(100);

            if (rxbytes == -12345)
            {
                log(buf_in, 0, "NACTENO CHYBA ODPOJENO");
                status = rxbytes;
                return status;
            }
            if (rxbytes < 0)
            {

                log(buf_in, 0, "NACTENO CHYBA timeout");
                status = rxbytes;
                return status;
            }

            buf_in = usb.getData();
            // Unlike the other steps, this reply is logged with its byte count.
            log(buf_in, rxbytes, "NACTENO");

            status = rxbytes;

            return status;
        }

        /// <summary>
        /// Requests read-back, unescapes the reply and compares it through hex.checkData. Returns 1
        /// - check, -33 on a failed handshake or a negative STRead code.
        /// </summary>
        public int btl_read()
        {
            int rxbytes = 0;
            int status = 0;

            int check = 0;

            if (!wait_for_0F(100, 100))
            {
                status = -33;
                return status;
            }
            percent = 85;
            bw.ReportProgress(percent, "Reading");

            // The 11-byte request 0F 01 00 00 00 00 00 F4 00 00 04 has no interior byte to escape,
            // so dle_packet returns it unchanged.
            packet[0] = 0x0F;
            packet[1] = 0x01;
            packet[2] = 0x00;
            packet[3] = 0x00;
            packet[4] = 0x00;
            packet[5] = 0x00;
            packet[6] = 0x00;
            packet[7] = 0xF4;
            packet[8] = 0x00;
            packet[9] = 0x00;
            packet[10] = 0x04;
            tmp_packet = dle_packet(packet, 11);


            usb.STWrite(tmp_packet, tmp_packet.Length);
            log(null, 0, "ZAPSANO READ - DISABLED");

            rxbytes = usb.STRead(100);


            if (rxbytes == -12345)
            {
                log(buf_in, 0, "NACTENO CHYBA ODPOJENO");
                status = rxbytes;
                return status;
            }
            if (rxbytes < 0)
            {

                log(buf_in, 0, "NACTENO CHYBA timeout");
                status = rxbytes;
                return status;
            }
            percent = 90;
            bw.ReportProgress(percent, "Reading");

            buf_in = usb.getData();

            log(null, 0, "NACTENO - DISABLED3");

            // get_clean_data gets the full reply count, including the leading 0x0F bytes and the
            // last three bytes that it strips.
            tmp_packet = get_clean_data(buf_in, rxbytes);
            log(null, 0, "CLEAN DATA - LOG DISABLED ");

            tmp_data = hex.getDATA();
            log(null, 0, "ORIGINAL DATA - LOG DISABLED ");

            try
            {
                // Any exception here, including a null tmp_packet from get_clean_data, is logged
                // with the read and expected data and counts as check 1.
                check = hex.checkData(tmp_packet, tmp_packet.Length);
            }
            catch (Exception e1)
            {
                check = 1;      // nothing compared: not verified
                log(null, 0, "KONTROLA CHYBA ->");
                log(tmp_packet, (tmp_packet == null) ? 0 : tmp_packet.Length, "KONTROLA CHYBA PRECTENO: ");
                tmp_packet = hex.getDATA();
                log(tmp_packet, tmp_packet.Length, "KONTROLA CHYBA v DATA: ");
                log(null, 0, "KONTROLA CHYBA EXCEPTION ->" + e1.Message);
            }



            percent = 95;
            bw.ReportProgress(percent, "Checking");

            // Run accepts only a positive result: a check of 1, as set in the catch, gives 0 and
            // fails the step, and a check above 1 gives a negative value.
            status = (check - 1) * -1; // v pripade rovnosti je check x=0, n+0-1 = -1 * -1 = 1


            return status;
        }

        /// <summary>
        /// Sends 0F 08 04 unescaped and reads no reply. Returns 0, the one step Run checks for 0
        /// rather than a positive value, or -33 when the handshake fails.
        /// </summary>
        public int btl_app()
        {

            int status = 0;


            percent = 100;
            bw.ReportProgress(percent, "RUN BTL APP");

            if (!wait_for_0F(100, 100))
            {
                status = -33;
                return status;
            }
            buf_out[0] = 0x0F;
            buf_out[1] = 0x08;
            buf_out[2] = 0x04;

            usb.STWrite(buf_out, 3);
            log(buf_out, 3, "ZAPSANO");

            status = 0;
            return status;

        }

        /// <summary>
        /// Returns usb.getStatus() as is; a nonzero status is written to log_file and the log is
        /// then closed.
        /// </summary>
        public int btl_status()
        {
            int status = usb.getStatus();

            if (status != 0)
            {
                log_file.WriteLine(" -BTL: CHYBA V PRIPOJENI K ZARIZENI");
                log_file.Close();
            }
            return status;
        }

        /// <summary>
        /// Escapes a frame of length bytes: each 0x0F, 0x04 or 0x05 other than the first and last
        /// byte gets a 0x05 inserted before it, in a new array of length plus the number of such
        /// bytes.
        /// </summary>
        private byte[] dle_packet(byte[] packet, int length)
        {
            int I;
            byte[] tmp = null;
            int j = 0;
            int position = 0;

            int tmp_l;


            log(null, 0, "DEBUG_DLE - START");
            log(null, 0, "DEBUG_DLE - VSTUP POLE O DELCE: " + Convert.ToString(length));
            // get number of DLE

            // START           
            try
            {
                // Counts over indices 1 to length - 2, the same range the second pass escapes, so
                // the new array is filled exactly.
                for (I = 1; I < (length - 1); I++)
                {
                    if ((packet[I] == 0x0F) || (packet[I] == 0x04) || (packet[I] == 0x05))
                    {
                        // tady je DLE - takze pro kontrolu
                        j++;
                    }
                }
            }
            catch (Exception e1)
            {
                log(null, 0, "DEBUG_DLE - CHYBA V METODE HLEDANI KONTROLNICH ZNAKU");
                log(null, 0, "DEBUG_DLE - EXCEPTION: " + e1.Message);

            }
            // END hledani kontrolky

            log(null, 0, "DEBUG_DLE - POCET KONTROLNICH ZNAKU: " + Convert.ToString(j));

            try
            {
                tmp = new byte[length + j];
            }
            catch (Exception e2)
            {
                log(null, 0, "DEBUG_DLE - CHYBA V ZAKLADANI POMOCNEHO POLE: " + Convert.ToString(length + j));
                log(null, 0, "DEBUG_DLE - EXCEPTION: " + e2.Message);

            }

            log(null, 0, "DEBUG_DLE - POMOCNE POLE ZALOZENO OK");


            position = 0;
            tmp_l = 0;

            // SECOND START
            try
            {
                // position counts escapes inserted so far, so each input byte lands at I +
                // position. For example, 0F 04 00 0F 04 becomes 0F 05 04 00 05 0F 04.
                for (I = 0; I < length; I++)
                {
                    tmp_l = I;
                    if ((packet[I] == 0x0F) || (packet[I] == 0x04) || (packet[I] == 0x05))
                    {

                        if ((I != 0) && (I != (length - 1)))
                        {
                            tmp[I + position] = 0x05;
                            position = position + 1;
                        }

                    }


                    tmp[I + position] = packet[I];
                }
            }
            catch (Exception e3)
            {
                log(null, 0, "DEBUG_DLE - CHYBA V PREVODU - POZICE: " + Convert.ToString(tmp_l));
                log(null, 0, "DEBUG_DLE - EXCEPTION: " + e3.Message);

            }
            return tmp;

        }

        /// <summary>
        /// Turns a reply back into plain data: it skips the leading run of 0x0F bytes, drops the
        /// last three bytes and removes each 0x05 escape while keeping the byte after it.
        /// </summary>
        private byte[] get_clean_data(byte[] packet, int length)
        {
            byte[] tmp = null;

            byte previous;

            int I;

            int dle_count = 0;
            int first_index = 0;

            int position;

            position = 0;

            log(null, 0, "DEBUG_CLEAN - START");
            log(null, 0, "DEBUG_CLEAN - VSTUP POLE O DELCE: " + Convert.ToString(length));
            // hledani posledniho 0x0F znaku (first_index)
            try
            {
                // first_index counts consecutive 0x0F bytes from the start and stops at the first
                // other byte, so it marks where the data begins.
                for (I = 0; I < (length - 3); I++)
                {
                    if (packet[I] == 0x0F)
                    {
                        first_index = first_index + 1;
                    }
                    else
                    {
                        break;
                    }

                }
            }

            catch (Exception e5)
            {
                log(null, 0, "DEBUG_CLEAN - CHYBA V METODE HLEDANI 0F ZNAKU");
                log(null, 0, "DEBUG_CLEAN - EXCEPTION: " + e5.Message);
                MessageBox.Show("NASTALA CHYBA 2 - UKONCETE PROGRAM A LOG ODESLETE PROSIM EMAILEM K ANALYZE...");

            }








            // START hledani kontrolky    
            previous = 0;

            try
            {

                // An escape pair is 0x0F, 0x04 or 0x05 right after an unescaped 0x05. Since the
                // escaped byte resets previous to 0, the sequence 05 05 0F counts as one pair, not
                // two.
                for (I = 0; I < (length - 3); I++)
                {
                    if (((packet[I] == 0x0F) || (packet[I] == 0x04) || (packet[I] == 0x05)) && (previous == 0x05))
                    {
                        // Tady existuje KONTROLA
                        dle_count = dle_count + 1;
                    }
                    previous = (previous == 0x05) ? (byte)0x00 : packet[I];   // an escaped byte escapes nothing
                }

            }
            catch (Exception e4)
            {
                log(null, 0, "DEBUG_CLEAN - CHYBA V METODE HLEDANI KONTROLNICH ZNAKU");
                log(null, 0, "DEBUG_CLEAN - EXCEPTION: " + e4.Message);
                MessageBox.Show("NASTALA CHYBA 1 - UKONCETE PROGRAM A LOG ODESLETE PROSIM EMAILEM K ANALYZE...");

            }
            // END hledani kontrolky            

            log(null, 0, "DEBUG_CLEAN - POCET KONTROLNICH ZNAKU: " + Convert.ToString(dle_count));

            try
            {
                // Size is the length less escape pairs, the three trailing bytes and the leading
                // 0x0F bytes. For 0F 0F AA 05 04 BB 00 00 04 that is 9 - 1 - 3 - 2 = 3.
                tmp = new byte[length - dle_count - 3 - first_index];
            }
            catch (Exception e2)
            {
                log(null, 0, "DEBUG_CLEAN - CHYBA V ZAKLADANI POMOCNEHO POLE: " + Convert.ToString(length + dle_count));
                log(null, 0, "DEBUG_CLEAN - EXCEPTION: " + e2.Message);
                MessageBox.Show("NASTALA CHYBA 2 - UKONCETE PROGRAM A LOG ODESLETE PROSIM EMAILEM K ANALYZE...");

            }





            int tmp_l = 0;

            previous = 0;
            // SECOND START

            try
            {
                // Copying starts after the leading 0x0F bytes, and on a 0x05 the index moves past
                // it so the next byte is stored instead; the example gives AA 04 BB.
                for (I = first_index; I < (length - 3); I++)
                {
                    tmp_l = I;
                    if (packet[I] == 0x05)   // DLE: the byte after it is data
                    {
                        I = I + 1;
                    }

                    tmp[position] = packet[I];


                    previous = packet[I];


                    position = position + 1;
                }
            }
            catch (Exception e3)
            {
                log(null, 0, "DEBUG_CLEAN - CHYBA V PREVODU - POZICE: " + Convert.ToString(tmp_l));
                log(null, 0, "DEBUG_CLEAN - EXCEPTION: " + e3.Message);
                MessageBox.Show("NASTALA CHYBA 3 - UKONCETE PROGRAM A LOG ODESLETE PROSIM EMAILEM K ANALYZE...");

            }
            // END SECOND

            return tmp;

        }

        /// <summary>
        /// Returns 0 on success, -1 when CONSTRUCT is not "OK", and -12345 when a step reports the
        /// device disconnected. Otherwise it returns the failed step's number: 1 start, 2 clear, 3
        /// write, 4 read-back, 5 start block, 6 run app. Every exit after the CONSTRUCT check calls
        /// Dispose.
        /// </summary>
        public int Run()
        {
            int st, status;

            if (CONSTRUCT != "OK")
            {
                log_file.WriteLine(" -BTL: firmware procedure finished with error... ");
                status = -1;
                return status;
            }


            // BOOTLOADING PROCESS START.....

            log_file.WriteLine("<--------- NEW BOOTLOADING START --------> ");

            log_file.WriteLine("MAIN: BTL init");


            // Every step but btl_app needs a positive result, and codes such as -33 or -666 are
            // folded into the step number.
            st = btl_start();
            if (st > 0)
            {
                log_file.WriteLine("MAIN: BTL init OK");
            }
            else
            {
                log_file.WriteLine("MAIN: BTL init FAIL " + Convert.ToString(st));
                log_file.WriteLine("<--------- NEW BOOTLOADING END --------> ");
                this.Dispose();
                if (st == -12345)
                {
                    status = -12345;
                    return status;
                }
                status = 1;
                return status;
            }


            // A 100 ms pause separates each step from the one before.
            Thread.Sleep(100);
            // Erases from 0xFCC0 down to 0 in frames of 60 blocks of 64 bytes, 3840 bytes each,
            // the same size btl_write uses.
            st = btl_clear(0xFC, 0xC0, 60, 64);
            if (st > 0)
            {
                log_file.WriteLine("MAIN: BTL CLEAR OK");

            }
            else
            {
                log_file.WriteLine("MAIN: BTL CLEAR FAIL: " + Convert.ToString(st));
                this.Dispose();
                if (st == -12345)
                {
                    status = -12345;
                    return status;
                }
                status = 2;
                return status;
            }


            Thread.Sleep(100);
            st = btl_write(3840);
            if (st > 0)
            {
                log_file.WriteLine("MAIN: BTL WRITING OK");

            }
            else
            {
                log_file.WriteLine("MAIN: BTL WRITING FAIL: " + Convert.ToString(st));
                log_file.WriteLine("<--------- NEW BOOTLOADING END --------> ");
                this.Dispose();
                if (st == -12345)
                {
                    status = -12345;
                    return status;
                }
                status = 3;
                return status;
            }

            Thread.Sleep(100);
            // The read-back check runs before btl_write_start, so a mismatch ends the run with 4
            // before the start block is written.
            st = btl_read();
            if (st > 0)
            {
                log_file.WriteLine("MAIN: BTL READING OK");

            }
            else
            {
                log_file.WriteLine("MAIN: BTL READING FAIL: " + Convert.ToString(st));
                log_file.WriteLine("<--------- NEW BOOTLOADING END --------> ");
                this.Dispose();
                if (st == -12345)
                {
                    status = -12345;
                    return status;
                }
                status = 4;
                return status;
            }

            Thread.Sleep(100);
            st = btl_write_start(3840);
            if (st > 0)
            {
                log_file.WriteLine("MAIN: BTL START WRITE OK");

            }
            else
            {
                log_file.WriteLine("MAIN: BTL START WRITE FAIL: " + Convert.ToString(st));
                log_file.WriteLine("<--------- NEW BOOTLOADING END --------> ");
                this.Dispose();
                if (st == -12345)
                {
                    status = -12345;
                    return status;
                }
                status = 5;
                return status;
            }

            Thread.Sleep(100);
            st = btl_app();
            if (st == 0)
            {
                log_file.WriteLine("MAIN: BTL START APP OK");

            }
            else
            {
                log_file.WriteLine("MAIN: BTL START APP FAIL: " + Convert.ToString(st));
                log_file.WriteLine("<--------- NEW BOOTLOADING END --------> ");
                this.Dispose();
                if (st == -12345)
                {
                    status = -12345;
                    return status;
                }
                status = 6;
                return status;
            }


            //-------------- BOOTLOADING WAS SUCCESFULLY END???? -------------------


            log_file.WriteLine("MAIN: BootLoad process looks OK");


            log_file.WriteLine("<--------- NEW BOOTLOADING END --------> ");

            this.Dispose();
            status = 0;
            return status;
 
        }

        /// <summary>
        /// Sends one 0x0F byte, waits time ms and returns true as soon as any byte of any value is
        /// waiting on the port. After cycles unanswered probes it returns false, so the longest
        /// wait is cycles * time ms, 10 s for the 100, 100 most steps use. It only checks
        /// BytesOnPort and does not read the bytes.
        /// </summary>
        public bool wait_for_0F(int cycles, int time)
        {
            int I = cycles;

            while (I > 0)
            {
                buf_out[0] = 0x0F;

                usb.STWrite(buf_out, 1);
                

                Thread.Sleep(time);
                int rxbytes = usb.BytesOnPort();
                if (rxbytes != 0)
                {
                    log(null, 0, "0F SEKVENCE OK");
                    return true;
                }
                I = I - 1;
            }
            log(null, 0, "0F SEKVENCE FAIL");
            return false;

        }

        /// <summary>
        /// Cleanup runs only when disposing is true; with false nothing is done.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Cleanup();
            }
        }
        /// <summary>
        /// GC.SuppressFinalize keeps a finalizer from running for this object once Cleanup has been
        /// called.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
