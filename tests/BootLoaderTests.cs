using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Threading;
using BootLoader;
using Xunit;

namespace Tests
{
    public class BootLoaderTests
    {
        // as ThreadBootComponent runs it: in a BackgroundWorker that reports progress
        static int Run(string port, StreamReader stream)
        {
            int status = -1000;
            ManualResetEvent done = new ManualResetEvent(false);
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += (s, e) => { status = new BootLoaderClass(worker, stream, port).Run(); done.Set(); };
            worker.RunWorkerAsync();
            Assert.True(done.WaitOne(120000));
            return status;
        }

        static StreamReader Image()
        {
            return new StreamReader(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(StandIns.Hex)));
        }

        [Fact]
        public void WritesTheImageIntoTheDevice()
        {
            string link = "/dev/ttyUSB90";
            string flashFile = Path.Combine(StandIns.TempFolder(), "flash.bin");
            var device = StandIns.Device(link, flashFile);
            try
            {
                Assert.Equal(0, Run(link, Image()));
            }
            finally
            {
                StandIns.Stop(device, link);
            }

            byte[] flash = File.ReadAllBytes(flashFile);
            byte[] expected = { 0x81, 0xEF, 0x7E, 0xF0, 0x0F, 0x04, 0x05, 0xAA };    // the jump over the first four bytes
            Assert.Equal(expected, flash.Take(8));
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04, 0xFF }, flash.Skip(0x100).Take(5));
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, flash.Skip(0xFCFC + 60).Take(4));  // the start packet
            Assert.Contains("MAIN: BootLoad process looks OK", File.ReadAllText("bootloader.log"));
        }

        [Fact]
        public void FailsWhenNothingAnswers()
        {
            string link = "/dev/ttyUSB91";
            var silent = StandIns.Serial(link, "dd of=/dev/null");
            try
            {
                Assert.Equal(1, Run(link, Image()));
            }
            finally
            {
                StandIns.Stop(silent, link);
            }
        }
    }
}
