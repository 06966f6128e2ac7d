using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using pridabex;
using Xunit;

namespace Tests
{
    public class Form1Tests
    {
        [Fact]
        public void OpensTheWindowWithThePortsAndChoosingOneEnablesWriting()
        {
            string link = "/dev/ttyUSB92";
            var port = StandIns.Serial(link, "dd of=/dev/null");
            try
            {
                using (Form1 form = new Form1())
                {
                    Assert.Equal("Jalvaria Serial Bootloader v2.02", form.Text);
                    Assert.Equal("Load Firmware File", form.Controls["button2"].Text);
                    Button write = (Button)form.Controls["button1"];
                    Assert.Equal("Write Firmware", write.Text);
                    Assert.False(write.Enabled);

                    ComboBox ports = (ComboBox)form.Controls["comboBox1"];
                    Assert.Contains(link, ports.Items.Cast<string>());
                    ports.SelectedItem = link;
                    Assert.True(write.Enabled);
                }
            }
            finally
            {
                StandIns.Stop(port, link);
            }
        }

        [Fact]
        public void LoadingAFileDecodesItAndEnablesThePortList()
        {
            Environment.SetEnvironmentVariable("FWUPDATE_URI", "http://127.0.0.1:8099/update_test/");   // no update server
            string file = Path.Combine(StandIns.TempFolder(), "JAL_MAIN_100_A_7.hfe");
            File.WriteAllText(file, StandIns.Encode(StandIns.Hex));

            using (Form1 form = new Form1())
            {
                ComboBox ports = (ComboBox)form.Controls["comboBox1"];
                Label label = (Label)form.Controls["label1"];
                FieldInfo hexFile = typeof(Form1).GetField("m_hexFile", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo hexStream = typeof(Form1).GetField("hex_stream", BindingFlags.NonPublic | BindingFlags.Instance);

                hexFile.SetValue(form, file);       // as button2_Click sets it from the file dialog
                label.Text = file;
                Assert.True(ports.Enabled);
                Assert.Equal(StandIns.Hex, ((StreamReader)hexStream.GetValue(form)).ReadToEnd());

                hexFile.SetValue(form, file + ".gone");
                label.Text = file + ".gone";
                Assert.Equal("File not found.", label.Text);
                Assert.False(ports.Enabled);
            }
        }
    }
}
