/*
 * Shows one bootloader run for a serial port as a status panel with a progress bar, and runs it
 * off the UI thread. run_with_parameters sets the running flag and starts backgroundWorker1. Its
 * DoWork builds a BootLoader.BootLoaderClass on the port and input stream and stores the int from
 * Run() in BOOT_STATE, trying up to three times. The progress and completion handlers update the
 * labels and set the four flags that Form1 polls through the is methods.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace pridabex
{
    public class ThreadBootComponent : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// 0 after a successful Run, -200 while an attempt is under way or after one threw, -100
        /// after three failed attempts; any nonzero value is shown as FAILED.
        /// </summary>
        private int BOOT_STATE;
        System.IO.StreamReader input_stream;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label status;
        private System.Windows.Forms.Label serial;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label percent;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private bool finished, waiting, running, done;
        private System.ComponentModel.Container components = null;

        public ThreadBootComponent(String port)
        {
            try {
                InitializeComponent();
                serial.Text = port;
                groupBox1.Text = "Process #1";
                status.Text = "WAITING";
                waiting = true;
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
            this.label1 = new System.Windows.Forms.Label();
            this.status = new System.Windows.Forms.Label();
            this.serial = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.percent = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 43);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(40, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Status:";
            // 
            // status
            // 
            this.status.AutoSize = true;
            this.status.Location = new System.Drawing.Point(48, 43);
            this.status.Name = "status";
            this.status.Size = new System.Drawing.Size(10, 13);
            this.status.TabIndex = 1;
            this.status.Text = "-";
            // 
            // serial
            // 
            this.serial.AutoSize = true;
            this.serial.Location = new System.Drawing.Point(49, 19);
            this.serial.Name = "serial";
            this.serial.Size = new System.Drawing.Size(10, 13);
            this.serial.TabIndex = 3;
            this.serial.Text = "-";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(6, 19);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(40, 13);
            this.label4.TabIndex = 2;
            this.label4.Text = "PORT:";
            // 
            // percent
            // 
            this.percent.AutoSize = true;
            this.percent.Location = new System.Drawing.Point(171, 74);
            this.percent.Name = "percent";
            this.percent.Size = new System.Drawing.Size(21, 13);
            this.percent.TabIndex = 6;
            this.percent.Text = "0%";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.progressBar1);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.status);
            this.groupBox1.Controls.Add(this.percent);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.serial);
            this.groupBox1.Location = new System.Drawing.Point(3, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(208, 105);
            this.groupBox1.TabIndex = 8;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Process #";
            // 
            // progressBar1
            // 
            this.progressBar1.ForeColor = global::System.Drawing.Color.Chartreuse;
            this.progressBar1.Location = new System.Drawing.Point(6, 69);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(150, 21);
            this.progressBar1.Step = 1;
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar1.TabIndex = 8;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.DoWork += new global::System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new global::System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            this.backgroundWorker1.ProgressChanged += new global::System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            // 
            // ThreadBootComponent
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "ThreadBootComponent";
            this.Size = new System.Drawing.Size(214, 116);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }

        public void run_with_parameters(System.IO.StreamReader stream)
        {
            finished = false; waiting = false; running = true; done = false;
            status.Text = "RUNNING";
            // A new reader over the passed reader's base stream, so reading starts at that
            // stream's current position.
            input_stream = new System.IO.StreamReader(stream.BaseStream);
            backgroundWorker1.RunWorkerAsync();
        }

        /// <summary>
        /// Waits 100 ms, then retries after 300 ms and again after 600 ms; only a third failure
        /// shows a message and sets BOOT_STATE to -100.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            System.Threading.Thread.Sleep(100);

            try {
                create_instance_and_run();
            }
            catch (Exception) {
                System.Threading.Thread.Sleep(300);

                try {
                    create_instance_and_run();
                }
                catch (Exception) {
                    System.Threading.Thread.Sleep(600);


                    try {
                        create_instance_and_run();
                    }
                    catch (Exception ex3) {
                        MessageBox.Show("ERROR init btl thread after 3 times...("
                            + serial.Text + "): " + ex3.Message);
                        status.Text = "FAILED init";
                        BOOT_STATE = -100;
                        finished = true; waiting = false; running = false; done = false;
                    }
                }
            }
            done = (BOOT_STATE == 0);   // before finished, as the completed handler sets them
            finished = true;
        }

        private void create_instance_and_run()
        {
            BOOT_STATE = -200;
            BootLoader.BootLoaderClass bootLoader = new BootLoader.BootLoaderClass(backgroundWorker1, input_stream, serial.Text);
            BOOT_STATE = bootLoader.Run();
        }

        /// <summary>
        /// Each ReportProgress call on backgroundWorker1 arrives here on the UI thread; UserState
        /// must be a string or null, or the cast throws.
        /// </summary>
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar1.Value = e.ProgressPercentage;
            percent.Text = Convert.ToString(progressBar1.Value) + "%";
            status.Text = (String)e.UserState;
        }

        /// <summary>
        /// Runs after DoWork returns and settles the final flags; clearing running here is what
        /// Form1's timer reads as the end of this run.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (BOOT_STATE != 0) {
                status.Text = "FAILED: " + Convert.ToString(BOOT_STATE);
            }
            else {
                status.Text = "DONE";
                done = true;
            }
            finished = true; running = false; waiting = false;
        }



        public bool isFinished()
        {
            return finished;
        }

        public bool isWaiting()
        {
            return waiting;
        }

        public bool isRunning()
        {
            return running;
        }

        public bool isDone()
        {
            return done;
        }
    }
}
