// Stand-in for the robot's microcontroller bootloader at the other end of the serial line.
// It speaks the protocol of BootLoaderClass on its standard input and output (socat puts it
// behind a pty that the program opens as a serial port) and keeps a 64 KiB flash, erased to 0xFF.
// After every erase and write it saves the flash to the file named by its first argument
// (device_flash.bin in the working folder by default), to be compared with the hex file.
using System;
using System.Collections.Generic;
using System.IO;

class BootDevice
{
    const byte STX = 0x0F, ETX = 0x04, DLE = 0x05;
    const int PAGE = 64;

    static byte[] flash = new byte[0x10000];
    static Stream output;
    static string imageFile;

    static void Main(string[] args)
    {
        imageFile = args.Length > 0 ? args[0] : "device_flash.bin";
        for (int i = 0; i < flash.Length; i++)
        {
            flash[i] = 0xFF;
        }
        Save();

        Stream input = Console.OpenStandardInput();
        output = Console.OpenStandardOutput();
        List<byte> frame = null;
        bool escaped = false;
        int b;
        while ((b = input.ReadByte()) >= 0)
        {
            if (escaped)
            {
                escaped = false;
                if (frame != null)
                    frame.Add((byte)b);
            }
            else if (b == DLE)
            {
                escaped = true;
            }
            else if (b == STX)          // a probe, or the start of a frame: answered with STX
            {
                output.WriteByte(STX);
                output.Flush();
                frame = new List<byte>();
            }
            else if (b == ETX && frame != null)
            {
                Execute(frame.ToArray());
                frame = null;
            }
            else if (frame != null)
            {
                frame.Add((byte)b);
            }
        }
    }

    // frame: command, its arguments and data, then two CRC bytes (not checked, as the host sends none)
    static void Execute(byte[] frame)
    {
        if (frame.Length == 0)
            return;
        int address = frame.Length > 3 ? frame[1] | frame[2] << 8 | frame[3] << 16 : 0;
        switch (frame[0])
        {
            case 0x00:                  // bootloader info: command, flash size in KiB
                Send(new byte[] { 0x00, (byte)(flash.Length >> 10) });
                break;
            case 0x03:                  // erase: ADDRL ADDRH ADDRU 00 PAGES
                for (int i = 0; i < frame[5] * PAGE; i++)
                    Store(address + i, 0xFF);
                Save();
                Send(new byte[] { 0x03 });
                break;
            case 0x04:                  // write: ADDRL ADDRH ADDRU 00 BLOCKS DATA
                for (int i = 0; i < frame[5] * PAGE && 6 + i < frame.Length - 2; i++)
                    Store(address + i, frame[6 + i]);
                Save();
                Console.Error.WriteLine("BootDevice: wrote {0} bytes at 0x{1:X4}", frame[5] * PAGE, address);
                Send(new byte[] { 0x04 });
                break;
            case 0x01:                  // read: ADDRL ADDRH ADDRU 00 COUNTL COUNTH
                int count = frame[5] | frame[6] << 8;
                byte[] data = new byte[Math.Max(0, Math.Min(count, flash.Length - address))];
                Array.Copy(flash, address, data, 0, data.Length);
                Send(data);
                break;
            case 0x08:                  // run the application: no answer
                Console.Error.WriteLine("BootDevice: application starts, flash image in " + imageFile);
                break;
        }
    }

    static void Store(int address, byte value)
    {
        if (address < flash.Length)     // bytes past the end of the flash are dropped
            flash[address] = value;
    }

    static void Save()
    {
        File.WriteAllBytes(imageFile, flash);
    }

    // one frame: STX payload CRCL CRCH ETX, with DLE before every STX, ETX or DLE inside
    static void Send(byte[] payload)
    {
        List<byte> packet = new List<byte>();
        packet.Add(STX);
        foreach (byte b in payload)
        {
            if (b == STX || b == ETX || b == DLE)
                packet.Add(DLE);
            packet.Add(b);
        }
        packet.Add(0x00);
        packet.Add(0x00);
        packet.Add(ETX);
        output.Write(packet.ToArray(), 0, packet.Count);
        output.Flush();
    }
}
