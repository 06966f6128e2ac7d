/*
 * Helpers shared by the tests. They start socat ptys at a given link path with a program behind
 * them, run the BootDevice and UpdateServer programs from stubs/bin with mono, make temporary
 * folders and encode hex text into .hfe. Tests in the assembly run one at a time, since they share
 * fixed link paths, bootloader.log in the working folder and the FWUPDATE_URI variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // starts the stand-ins of stubs/ (built into stubs/bin by run.sh) and makes .hfe files
    static class StandIns
    {
        /// <summary>
        /// This is four folders up from the test build output, the folder that holds stubs/.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        public const string Hex =
            ":10000000123456780F04050F5566778899AABBCC31\n" +
            ":0401000001020304F1\n" +
            ":00000001FF\n";

        // the .hfe coding: every character of the hex text shifted by +38
        public static string Encode(string hexText)
        {
            StringBuilder encoded = new StringBuilder();
            // Each character is shifted by 38: for example ':' (58) becomes '`' (96), and '0' (48)
            // becomes 'V' (86).
            foreach (char c in hexText)
                encoded.Append((char)(c + 38));
            return encoded.ToString();
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "btl-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // a pty linked as a serial port, with program talking on its standard input and output
        public static Process Serial(string link, string program)
        {
            // A leftover link is removed first, so the wait below cannot be satisfied by an old
            // one.
            File.Delete(link);
            Process socat = Start("socat", "pty,raw,echo=0,link=" + link + " \"EXEC:" + program + "\"");
            // Waits up to 100 × 100 ms, about 10 s, for socat to create the link. It returns the
            // process even if the link never appears.
            for (int i = 0; i < 100 && !File.Exists(link); i++)
                Thread.Sleep(100);
            return socat;
        }

        public static Process Device(string link, string imageFile)
        {
            return Serial(link, "mono " + Path.Combine(Root, "stubs/bin/BootDevice.exe") + " " + imageFile);
        }

        public static Process UpdateServer(string folder, string prefix)
        {
            Process server = Start("mono", Path.Combine(Root, "stubs/bin/UpdateServer.exe") + " " + folder + " " + prefix);
            Uri uri = new Uri(prefix);
            // Polls for up to about 10 s until the listener accepts a TCP connection. After that
            // it returns without an error.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new System.Net.Sockets.TcpClient(uri.Host, uri.Port).Close();
                    break;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return server;
        }

        public static Process Start(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            return Process.Start(info);
        }

        public static void Stop(Process process, string link)
        {
            Start("kill", process.Id.ToString()).WaitForExit();   // socat removes its link and ends its program
            process.WaitForExit();
            // Removes the link in case it is still there after socat ends.
            File.Delete(link);
        }
    }
}
