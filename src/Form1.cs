/*
 * Runs the bootloader window. The user loads an encoded firmware file, which openHex decodes into
 * memory, and an FWUpdate check may replace that stream with a newer server copy whose checksum
 * matches. Choosing a COM port and pressing Write creates a ThreadBootComponent in the flow panel
 * and starts it with the decoded stream. timer1 then polls each component's flags, starts waiting
 * ones while fewer than two run, and re-enables the controls once none is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BootLoader;

namespace pridabex
{
    public class Form1 : Form
    {

        System.IO.StreamReader ftp_file;
        System.IO.StreamReader hex_stream;
        /// <summary>
        /// Rebuilt on every tick by timer1_Tick; run_btl_process also increments processRunning as
        /// it starts components, which holds starts to at most two.
        /// </summary>
        private int processRunning, processFinished, processDone, processWaiting;
        String m_hexFile;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.IO.Ports.SerialPort serialPort1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Label label15;
        private System.ComponentModel.IContainer components;




        public Form1()
        {

            try {
                InitializeComponent();
                comboBox1.Items.AddRange(System.IO.Ports.SerialPort.GetPortNames());
            }
            catch {
                Dispose(true);
                throw;
            }

        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                try {
                    if (components != null) {
                        components.Dispose();
                    }
                } finally {
                    base.Dispose(true);
                }
            }
            else {
                base.Dispose(disposing);
            }
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.button1 = new System.Windows.Forms.Button();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.label1 = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.button2 = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.label15 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Enabled = false;
            this.button1.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 8.25F, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.button1.Location = new global::System.Drawing.Point(49, 120);
            this.button1.Name = "button1";
            this.button1.Size = new global::System.Drawing.Size(178, 31);
            this.button1.TabIndex = 0;
            this.button1.Text = "Write Firmware";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new global::System.EventHandler(this.button1_Click);
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Location = new global::System.Drawing.Point(27, 166);
            this.flowLayoutPanel1.MaximumSize = new global::System.Drawing.Size(280, 125);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new global::System.Drawing.Size(225, 125);
            this.flowLayoutPanel1.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.Location = new global::System.Drawing.Point(49, 46);
            this.label1.Name = "label1";
            this.label1.Size = new global::System.Drawing.Size(178, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "...";
            this.label1.TextAlign = global::System.Drawing.ContentAlignment.MiddleCenter;
            this.label1.TextChanged += new global::System.EventHandler(this.label1_TextChanged);
            // 
            // timer1
            // 
            this.timer1.Tick += new global::System.EventHandler(this.timer1_Tick);
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.Enabled = false;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new global::System.Drawing.Point(93, 81);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new global::System.Drawing.Size(96, 21);
            this.comboBox1.TabIndex = 14;
            this.comboBox1.SelectedIndexChanged += new global::System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // serialPort1
            // 
            this.serialPort1.BaudRate = 115200;
            // 
            // button2
            // 
            this.button2.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 8.25F, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.button2.Location = new global::System.Drawing.Point(49, 11);
            this.button2.Name = "button2";
            this.button2.Size = new global::System.Drawing.Size(178, 32);
            this.button2.TabIndex = 15;
            this.button2.Text = "Load Firmware File";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new global::System.EventHandler(this.button2_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            this.openFileDialog1.Filter = "FW files|*.hfe";
            this.openFileDialog1.Title = "Open FW data file";
            // 
            // label15
            // 
            this.label15.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 8.25F, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.label15.Location = new global::System.Drawing.Point(49, 65);
            this.label15.Name = "label15";
            this.label15.Size = new global::System.Drawing.Size(178, 13);
            this.label15.TabIndex = 16;
            this.label15.Text = "Select COM Port:";
            this.label15.TextAlign = global::System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new global::System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new global::System.Drawing.Size(285, 317);
            this.Controls.Add(this.label15);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "Jalvaria Serial Bootloader v2.02";
            this.ResumeLayout(false);

        }


        /// <summary>
        /// Decodes the same way as FWUpdate.getNewestDecodedDataStream: each character code minus
        /// 38 becomes one byte in a memory buffer, which is rewound and wrapped in a new reader. A
        /// read failure, or a value outside 0 to 255, shows a message and returns null.
        /// </summary>
        private System.IO.StreamReader openHex(String fname)
        {
            int input;
            System.IO.StreamReader streamReader;
            System.IO.MemoryStream memStream = null;

            streamReader = null;
            int checkSum;



            try {
                memStream = new System.IO.MemoryStream();


                streamReader = new System.IO.StreamReader(fname);


                checkSum = 0;
                while (streamReader.EndOfStream == false) {
                    input = streamReader.Read();
                    input = input - 38;
                    checkSum = checkSum ^ input;
                    memStream.WriteByte(Convert.ToByte(input));
                }
                streamReader.Close();


                memStream.Seek(0, System.IO.SeekOrigin.Begin);
                return new System.IO.StreamReader(memStream);
            }
            catch (Exception ex) {
                MessageBox.Show("Error while opening encoded hex file...: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Replaces any previous components with one for the selected port and disables the inputs
        /// while flashing; timer1_Tick re-enables them. run_btl_process starts the component at
        /// once instead of waiting for the first tick.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            String comPort = null;

            flowLayoutPanel1.Controls.Clear();

            comPort = comboBox1.Text;

            try {
                flowLayoutPanel1.Controls.Add(new ThreadBootComponent(comPort));
            }
            catch (NullReferenceException) {
                MessageBox.Show("Any connected device detected...");
                return;
            }

            button1.Enabled = false;
            comboBox1.Enabled = false;
            button2.Enabled = false;


            timer1.Start();
            run_btl_process();
        }

        /// <summary>
        /// Starts each component that is not done, finished or running, pausing 300 ms before each,
        /// until two are counted as running. The cast assumes the flow panel holds only
        /// ThreadBootComponent controls. Every start gets hex_stream, whose BaseStream
        /// run_with_parameters reads.
        /// </summary>
        private void run_btl_process()
        {
            ThreadBootComponent tCmp = null;
            System.Collections.IEnumerator enumerator = null;

            if (processRunning > 1) {
                return;
            }

            enumerator = flowLayoutPanel1.Controls.GetEnumerator();
            // Repaints so the new component shows before the sleeps below block the UI thread.
            this.Refresh();



            while (enumerator.MoveNext()) {
                tCmp = (ThreadBootComponent)enumerator.Current;

                if (tCmp.isDone()) {
                    continue;
                }

                if (tCmp.isFinished()) {
                    continue;
                }

                if (tCmp.isRunning()) {
                    continue;
                }

                if (processRunning > 1) {
                    break;
                }

                System.Threading.Thread.Sleep(300);
                tCmp.run_with_parameters(hex_stream);


                processRunning++;
            }
        }

        /// <summary>
        /// Raised when button2_Click shows the chosen path, and does the loading. If the file
        /// exists it decodes it and asks FWUpdate for a server file with the same name fields and a
        /// higher version. hex_stream is replaced only when that download succeeds and isCrcOk
        /// confirms it, so any failure keeps the local file. The call order matters, because
        /// isNewestFile stores the checksum that isCrcOk reads.
        /// </summary>
        private void label1_TextChanged(object sender, EventArgs e)
        {
            if (System.IO.File.Exists(m_hexFile) == true) {
                comboBox1.Enabled = true;
                if (comboBox1.Text.Length != 0) {
                    button1.Enabled = true;
                }
                else {
                    button1.Enabled = false;
                }


                hex_stream = openHex(m_hexFile);

                string fileName = System.IO.Path.GetFileName(m_hexFile);
                FWUpdate update = new FWUpdate();
                if (update.setNewestFile(fileName) && update.isNewestFile(fileName)) {
                    ftp_file = update.getNewestDecodedDataStream();
                    if (ftp_file != null && update.isCrcOk()) {
                        hex_stream = ftp_file;
                        MessageBox.Show("Newer firmware found on the update server, it will be written: " + update.getFileName());
                    }
                }
                update.Dispose();
            }
            else {
                label1.Text = "File not found.";
                button1.Enabled = false;
                comboBox1.Enabled = false;
            }
        }

        /// <summary>
        /// Recounts the four states from the components on each tick and tops up running work
        /// through run_btl_process. Once none is running, it stops itself and re-enables the
        /// inputs; a component stops counting as running when its RunWorkerCompleted clears the
        /// flag.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            ThreadBootComponent tCmp = null;
            System.Collections.IEnumerator enumerator = null;
            processRunning = 0; processFinished = 0; processWaiting = 0; processDone = 0;

            enumerator = flowLayoutPanel1.Controls.GetEnumerator();

            while (enumerator.MoveNext()) {
                tCmp = (ThreadBootComponent)enumerator.Current;

                if (tCmp.isRunning())
                    processRunning++;

                if (tCmp.isFinished())
                    processFinished++;

                if (tCmp.isWaiting())
                    processWaiting++;

                if (tCmp.isDone())
                    processDone++;
            }

            if (processRunning < 2)
                run_btl_process();

            if (processRunning == 0) {

                timer1.Stop();
                button1.Enabled = true;
                button2.Enabled = true;
                comboBox1.Enabled = true;
            }
        }

        /// <summary>
        /// Setting label1.Text raises label1_TextChanged, which loads the file. Paths over 35
        /// characters are shown as the first 3, six dots and the last 25, 34 characters in all; a
        /// 50-character path keeps indices 0 to 2 and 25 to 49.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            String tmpStr = null;

            if (openFileDialog1.ShowDialog() == DialogResult.OK) {
                m_hexFile = openFileDialog1.FileName;
                if (m_hexFile.Length > 35) {
                    tmpStr = "";

                    for (int i = 0; i < 3; i++)
                        tmpStr = tmpStr + m_hexFile[i];

                    tmpStr += "......";

                    for (int i = 0; i < 25; i++)
                        tmpStr = tmpStr + m_hexFile[m_hexFile.Length - 25 + i];

                    label1.Text = tmpStr;
                }
                else
                    label1.Text = m_hexFile;
            }
        }

        /// <summary>
        /// Enables Write once a port is chosen, and hides the port prompt after the first choice.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBox1.Text.Length != 0) {
                button1.Enabled = true;
                label15.Visible = false;
            }
            else {
                button1.Enabled = false;
            }
        }

    }
}
