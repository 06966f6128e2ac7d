/*
 * Drives Form1 through reflection and control names. Load sets the private m_hexFile field as the
 * file dialog would, HfeFile writes an encoded image with the update URI pointed at a port where
 * no server listens, and Write picks a port, clicks Write Firmware and pumps messages until the
 * buttons come back. The tests cover the window, file loading, a full write into the BootDevice
 * flash file, and the status shown when nothing answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using pridabex;
using Xunit;

namespace Tests
{
    public class Form1Tests
    {
        // what button2_Click does once the file dialog has given a file
        static void Load(Form1 form, string file)
        {
            typeof(Form1).GetField("m_hexFile", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, file);
            // The field has to be set first: after the label text changes, the form holds the
            // decoded text in hex_stream and the port list is enabled, as the loading test checks.
            form.Controls["label1"].Text = file;
        }

        static string HfeFile()
        {
            Environment.SetEnvironmentVariable("FWUPDATE_URI", "http://127.0.0.1:8099/update_test/");   // no update server
            string file = Path.Combine(StandIns.TempFolder(), "JAL_MAIN_100_A_7.hfe");
            File.WriteAllText(file, StandIns.Encode(StandIns.Hex));
            return file;
        }

        // chooses the port, clicks Write Firmware and waits until the buttons come back; returns the status
        static string Write(string link)
        {
            bool? done = null;
            using (Form1 form = new Form1())
            {
                form.Show();
                Load(form, HfeFile());
                ComboBox ports = (ComboBox)form.Controls["comboBox1"];
                Button write = (Button)form.Controls["button1"];
                // Write Firmware stays disabled until a port is chosen.
                Assert.False(write.Enabled);
                Assert.Contains(link, ports.Items.Cast<string>());
                ports.SelectedItem = link;
                Assert.True(write.Enabled);

                write.PerformClick();
                Assert.False(write.Enabled);
                // The click adds one ThreadBootComponent as the first child of flowLayoutPanel1,
                // and it shows this port's progress.
                ThreadBootComponent component = (ThreadBootComponent)form.Controls["flowLayoutPanel1"].Controls[0];
                // The loop runs at most 1200 rounds of 50 ms, about a minute. DoEvents lets the
                // form's updates from the worker run on this thread.
                for (int i = 0; i < 1200 && !write.Enabled; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                    if (done == null && component.isFinished())
                        done = component.isDone();
                }
                Control process = component.Controls["groupBox1"];
                Assert.Equal(link, process.Controls["serial"].Text);
                Assert.Equal(process.Controls["status"].Text == "DONE", done);     // done already when it showed itself finished
                return process.Controls["status"].Text;
            }
        }

        [Fact]
        public void OpensTheWindow()
        {
            using (Form1 form = new Form1())
            {
                Assert.Equal("Jalvaria Serial Bootloader v2.02", form.Text);
                Assert.Equal("Load Firmware File", form.Controls["button2"].Text);
                Assert.Equal("Write Firmware", form.Controls["button1"].Text);
                // The port list holds exactly the names SerialPort.GetPortNames gives when the
                // form is built.
                Assert.Equal(System.IO.Ports.SerialPort.GetPortNames(), ((ComboBox)form.Controls["comboBox1"]).Items.Cast<string>());
            }
        }

        [Fact]
        public void LoadingAFileDecodesItAndEnablesThePortList()
        {
            string file = HfeFile();
            using (Form1 form = new Form1())
            {
                ComboBox ports = (ComboBox)form.Controls["comboBox1"];
                FieldInfo hexStream = typeof(Form1).GetField("hex_stream", BindingFlags.NonPublic | BindingFlags.Instance);

                Load(form, file);
                Assert.True(ports.Enabled);
                Assert.Equal(StandIns.Hex, ((StreamReader)hexStream.GetValue(form)).ReadToEnd());

                // For a missing file the label shows a message instead of the name, and the port
                // list is disabled again.
                Load(form, file + ".gone");
                Assert.Equal("File not found.", form.Controls["label1"].Text);
                Assert.False(ports.Enabled);
            }
        }

        [Fact]
        public void WritesTheImageIntoTheDevice()
        {
            string link = "/dev/ttyUSB90";
            string flashFile = Path.Combine(StandIns.TempFolder(), "flash.bin");
            var device = StandIns.Device(link, flashFile);
            try
            {
                Assert.Equal("DONE", Write(link));
            }
            finally
            {
                StandIns.Stop(device, link);
            }

            byte[] flash = File.ReadAllBytes(flashFile);
            // Bytes 4 to 7 are the image's own, and the first four are the replaced ones that
            // HexFile gives out.
            byte[] expected = { 0x81, 0xEF, 0x7E, 0xF0, 0x0F, 0x04, 0x05, 0x0F };    // the jump over the first four bytes
            Assert.Equal(expected, flash.Take(8));
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04, 0xFF }, flash.Skip(0x100).Take(5));
            // The 64-byte start block is written at 0xFCFC. Its last four bytes, 60 in, are the
            // image's first four original bytes.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, flash.Skip(0xFCFC + 60).Take(4));  // the start packet
            // bootloader.log is appended in the working folder, so it may also hold lines from
            // earlier runs.
            Assert.Contains("MAIN: BootLoad process looks OK", File.ReadAllText("bootloader.log"));
        }

        [Fact]
        public void FailsWhenNothingAnswersOnThePort()
        {
            string link = "/dev/ttyUSB91";
            // dd discards everything it reads and never writes, so no STX ever comes back and the
            // write ends with status FAILED: 1.
            var silent = StandIns.Serial(link, "dd of=/dev/null");
            try
            {
                Assert.Equal("FAILED: 1", Write(link));
            }
            finally
            {
                StandIns.Stop(silent, link);
            }
        }
    }
}
