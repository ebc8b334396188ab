/*
 * Runs a hidden tray application that drives Work. On load it attaches the mirror display, maps
 * the memory file and starts capture. startCapture runs DoCapture on its own thread and creates
 * the timer whose ticks call WriteTm, and the stop item clears CapEnd and closes that timer.
 * Closing stops capture, waits for the thread to end, then detaches the display and releases the
 * memory file. The settings item copies the dialog's choices into Work.
 */
namespace USBSubmonitor
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Threading;
	using CaptureWork;

	public unsafe partial class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.NotifyIcon SystemTray;
		private System.Windows.Forms.ContextMenuStrip mnuSystemTray;
		private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem stopToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem settingToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem versionToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.ComponentModel.IContainer components;
		private Thread thread = null;
		private Thread thread_w = null;
		private Thread thread_s = null;

		private IniReader* iniReader;
		private System.Timers.Timer timer;
		
		private Work work;
		private static int dilgSet = 0;
		private static int dilgVer = 0;

		private string strRate;
		private string strJpegQuality;
		private string strFrames;

		[STAThread]
		static void Main()
		{
			Application.Run(new Form1());
		}
		/// <summary>
		/// DoStart runs here, before Load, so the device control exists when capture starts. The
		/// three strings keep the last settings in the form the dialog expects.
		/// </summary>
		public Form1()
		{
			InitializeComponent();
			work = new Work();
			work.DoStart();
			strRate = "24";
			strJpegQuality = "80";
			strFrames = "24";
		}
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.SystemTray = new System.Windows.Forms.NotifyIcon(this.components);
			this.mnuSystemTray = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.stopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.settingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.versionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuSystemTray.SuspendLayout();
			this.SuspendLayout();
			// 
			// SystemTray
			// 
			this.SystemTray.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
			resources.ApplyResources(this.SystemTray, "SystemTray");
			this.SystemTray.ContextMenuStrip = this.mnuSystemTray;
			// 
			// mnuSystemTray
			// 
			this.mnuSystemTray.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startToolStripMenuItem,
            this.stopToolStripMenuItem,
            this.settingToolStripMenuItem,
            this.versionToolStripMenuItem,
            this.exitToolStripMenuItem});
			this.mnuSystemTray.Name = "mnuSystemTray";
			resources.ApplyResources(this.mnuSystemTray, "mnuSystemTray");
			// 
			// startToolStripMenuItem
			// 
			this.startToolStripMenuItem.Name = "startToolStripMenuItem";
			resources.ApplyResources(this.startToolStripMenuItem, "startToolStripMenuItem");
			this.startToolStripMenuItem.Click += new System.EventHandler(this.startToolStripMenuItem_Click);
			// 
			// stopToolStripMenuItem
			// 
			this.stopToolStripMenuItem.Name = "stopToolStripMenuItem";
			resources.ApplyResources(this.stopToolStripMenuItem, "stopToolStripMenuItem");
			this.stopToolStripMenuItem.Click += new System.EventHandler(this.stopToolStripMenuItem_Click);
			// 
			// settingToolStripMenuItem
			// 
			this.settingToolStripMenuItem.Name = "settingToolStripMenuItem";
			resources.ApplyResources(this.settingToolStripMenuItem, "settingToolStripMenuItem");
			this.settingToolStripMenuItem.Click += new System.EventHandler(this.settingToolStripMenuItem_Click);
			// 
			// versionToolStripMenuItem
			// 
			this.versionToolStripMenuItem.Name = "versionToolStripMenuItem";
			resources.ApplyResources(this.versionToolStripMenuItem, "versionToolStripMenuItem");
			this.versionToolStripMenuItem.Click += new System.EventHandler(this.versionToolStripMenuItem_Click);
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			resources.ApplyResources(this.exitToolStripMenuItem, "exitToolStripMenuItem");
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// Form1
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Name = "Form1";
			this.ShowInTaskbar = false;
			this.TopMost = true;
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.Load += new EventHandler(Form1_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
			this.mnuSystemTray.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		private void Form1_Load(object sender, EventArgs e)
		{
			if(work != null) 
			{
				// MirrorDriver sets the frame size that DoCapture uses, so it has to run before
				// startCapture.
				work.MirrorDriver(true);	
				work.InitMemoryFile();
			}

			this.Visible = false;
			this.Hide();
			SystemTray.ShowBalloonTip(5);
			startCapture();
		}

		public void startCapture()
		{
			// Started stays 1 until the capture thread ends, so a call while capture runs does
			// nothing. CapEnd is set to 1 here and cleared by the stop item.
			if(Module1.Started == 0)
			{
				Module1.Started = 1;
				Module1.CapEnd = 1;

				thread = new Thread(new ThreadStart(work.DoCapture));		
				if(thread != null) 
				{
					thread.Start();
				}

				// The timer is created after the thread starts, and DoCapture waits for work.timer
				// before starting it. The interval is set before Elapsed is hooked up.
				timer = new System.Timers.Timer();
				work.timer = timer;
				work.rateIntervalSet(work.rate);
				timer.Elapsed += new System.Timers.ElapsedEventHandler(work.WriteTm);
			}
		}

		private void startToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			Module1.push_start = 1;
			startCapture();
		}

		private void stopToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			Module1.ExitEnd = 1;
			// DoCapture sees CapEnd cleared within its 100 ms wait and exits.
			Module1.CapEnd = 0;
			if(timer != null) 
			{
				timer.Enabled = false;
				timer.Close();
			}
		}

		private void exitToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void Form1_FormClosing(object sender, FormClosingEventArgs e)
		{
			stopToolStripMenuItem_Click(sender, e);
			// Joining waits until the capture thread has stopped using the mapped view and the
			// device, which are released just below.
			if(thread != null)
			{
				thread.Join();
			}
			work.MirrorDriver(false);
			work.CloseMemoryFile();
			SystemTray.Visible = false;
		}

		private void settingToolStripMenuItem_Click(object sender, System.EventArgs e)
		{

			// The static flag stops a second settings dialog from opening while one is already
			// shown.
			if(dilgSet == 0)
			{
				dilgSet = 1;
				frmSetting dlg = new frmSetting(strRate, strJpegQuality, strFrames);
				System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSetting));

				if((dlg != null) && (work != null))
				{
					// The dialog result is not checked, so the values are read back whether OK or
					// Cancel closed it.
					dlg.ShowDialog();
					try
					{
						strRate = dlg.getRate();
						if(strRate.Equals("Auto"))
						{
							work.rate = 24;
							work.rateAuto = 1;
						}
						else
						{
							work.rate = Int32.Parse(strRate);
							work.rateAuto = 0;
						}
						if(timer != null && timer.Enabled == true)
						{
							work.rateIntervalSet(work.rate);
						}

						strJpegQuality = dlg.getJpegQuality();
						// The dialog can return its display text for Auto, so that text is turned
						// into "Auto" here.
						if(strJpegQuality.Equals(resources.GetString("cmbJpegQuality.Items")))
						{
							strJpegQuality = "Auto";
						}
						if(strJpegQuality.Equals("Auto"))
						{
							work.jpegQuality = 80;
							work.jpegQualityAuto =1;
						}
						else
						{
							work.jpegQuality = Int32.Parse(strJpegQuality);
							work.jpegQualityAuto =0;
						}

						// A fixed quality sets the size limit to quality × 1024, so 65 gives
						// 66560. Any other fixed value gets 51200, and Auto uses the 81920 of
						// quality 80.
						if(work.jpegQualityAuto == 0)
						{
							switch(work.jpegQuality)
							{
								case 80:
									work.chkJpegSize = 81920;
									break;
								case 65:
									work.chkJpegSize = 66560;
									break;
								default:
									work.chkJpegSize = 51200;
									break;
							}
						}
						else
						{
							work.chkJpegSize = 81920;
						}

						strFrames = dlg.getTestFrames();
						work.frames = Int32.Parse(strFrames);

						work.jpegQualityLevel = dlg.jpegQualityLevel;
					}
					catch(Exception ex)
					{
						// A failed Int32.Parse ends the copying at that point; fields assigned
						// before it keep their new values.
						System.Console.WriteLine(ex.Message);
					}
					if(dlg != null)
					{
						dlg.Dispose();
					}

				}
				dilgSet = 0;
			}
		}

		private void versionToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			// The static flag keeps only one version dialog open at a time.
			if(dilgVer == 0)
			{
				dilgVer = 1;
				frmVersion dlg = new frmVersion();
				if(dlg != null)
				{
					dlg.ShowDialog();
					dlg.Dispose();
				}
				dilgVer = 0;
			}
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					if (components != null)
					{
						components.Dispose();
					}
				}
				finally
				{
					base.Dispose(true);
				}
			} 
			else 
			{
				base.Dispose(false);
			}
		}
	}
}
