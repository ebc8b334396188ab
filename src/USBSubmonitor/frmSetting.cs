/*
 * Settings dialog for frame rate and JPEG quality. The constructor turns the stored quality, given
 * either as a number or as display text, into the quality combo's display text. Load selects the
 * matching entries, or the first entry when nothing matches. OK turns the selections back into
 * "Auto" or number strings and sets a quality level from 1 to 3. After Cancel the getters return
 * what the constructor stored, and frames passes through unchanged.
 */
namespace USBSubmonitor
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	public class frmSetting : Form
	{
		private Label label1;
		private ComboBox cmbRate;
		private ComboBox cmbJpegQuality;
		private Label label2;
		private Button btnOK;
		private Button btnCancel;
		private Label label3;
		private System.ComponentModel.Container components;
		private string rate;
		private string jpegQuality;
		private string frames;
		/// <summary>
		/// Only OK sets this: 1 for high, 2 for middle, and 3 for low or Auto. Otherwise it stays
		/// 0.
		/// </summary>
		public int jpegQualityLevel;
		public frmSetting(string r, string jpeg, string f)
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSetting));
			InitializeComponent();
			this.rate = r;
			// Accepts either the number or the display text, because Form1 may hand back the
			// display text it read earlier. Anything else selects the Auto entry.
			if(jpeg == "80" || jpeg == resources.GetString("cmbJpegQuality.Items3"))
			{
				this.jpegQuality = resources.GetString("cmbJpegQuality.Items3");
			}
			else if(jpeg == "65" || jpeg == resources.GetString("cmbJpegQuality.Items2"))
			{
				this.jpegQuality = resources.GetString("cmbJpegQuality.Items2");
			}
			else if(jpeg == "50" || jpeg == resources.GetString("cmbJpegQuality.Items1"))
			{
				this.jpegQuality = resources.GetString("cmbJpegQuality.Items1");
			}
			else
			{
				this.jpegQuality = resources.GetString("cmbJpegQuality.Items");
			}
			this.frames = f;
		}
		public frmSetting()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSetting));
			InitializeComponent();
			this.rate = "24";
			this.jpegQuality = resources.GetString("cmbJpegQuality.Items3");
			this.frames = "24";
		}
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSetting));
			this.label1 = new System.Windows.Forms.Label();
			this.cmbRate = new System.Windows.Forms.ComboBox();
			this.cmbJpegQuality = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AccessibleDescription = null;
			this.label1.AccessibleName = null;
			resources.ApplyResources(this.label1, "label1");
			this.label1.Font = null;
			this.label1.Name = "label1";
			// 
			// cmbRate
			// 
			this.cmbRate.AccessibleDescription = null;
			this.cmbRate.AccessibleName = null;
			resources.ApplyResources(this.cmbRate, "cmbRate");
			this.cmbRate.BackgroundImage = null;
			this.cmbRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbRate.Font = null;
			this.cmbRate.Items.AddRange(new object[] {
            resources.GetString("cmbRate.Items"),
            resources.GetString("cmbRate.Items1"),
            resources.GetString("cmbRate.Items2"),
            resources.GetString("cmbRate.Items3"),
            resources.GetString("cmbRate.Items4"),
            resources.GetString("cmbRate.Items5")});
			this.cmbRate.Name = "cmbRate";
			// 
			// cmbJpegQuality
			// 
			this.cmbJpegQuality.AccessibleDescription = null;
			this.cmbJpegQuality.AccessibleName = null;
			this.cmbJpegQuality.AllowDrop = true;
			resources.ApplyResources(this.cmbJpegQuality, "cmbJpegQuality");
			this.cmbJpegQuality.BackgroundImage = null;
			this.cmbJpegQuality.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbJpegQuality.Font = null;
			this.cmbJpegQuality.Items.AddRange(new object[] {
            resources.GetString("cmbJpegQuality.Items"),
            resources.GetString("cmbJpegQuality.Items1"),
            resources.GetString("cmbJpegQuality.Items2"),
            resources.GetString("cmbJpegQuality.Items3")});
			this.cmbJpegQuality.Name = "cmbJpegQuality";
			// 
			// label2
			// 
			this.label2.AccessibleDescription = null;
			this.label2.AccessibleName = null;
			resources.ApplyResources(this.label2, "label2");
			this.label2.Font = null;
			this.label2.Name = "label2";
			// 
			// btnOK
			// 
			this.btnOK.AccessibleDescription = null;
			this.btnOK.AccessibleName = null;
			resources.ApplyResources(this.btnOK, "btnOK");
			this.btnOK.BackgroundImage = null;
			this.btnOK.Font = null;
			this.btnOK.Name = "btnOK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.AccessibleDescription = null;
			this.btnCancel.AccessibleName = null;
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.BackgroundImage = null;
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Font = null;
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// label3
			// 
			this.label3.AccessibleDescription = null;
			this.label3.AccessibleName = null;
			resources.ApplyResources(this.label3, "label3");
			this.label3.Font = null;
			this.label3.Name = "label3";
			// 
			// frmSetting
			// 
			this.AcceptButton = this.btnOK;
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = null;
			this.CancelButton = this.btnCancel;
			this.Controls.Add(this.label3);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.cmbJpegQuality);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.cmbRate);
			this.Controls.Add(this.label1);
			this.Font = null;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmSetting";
			this.ShowInTaskbar = false;
			this.Load += new System.EventHandler(this.frmSetting_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSetting));
			// The first rate entry is the Auto item; any other text is used as the rate in frames
			// per second.
			if(cmbRate.Text == resources.GetString("cmbRate.Items"))
			{
				//Auto
				this.rate = "Auto";
			}
			else
			{
				this.rate = cmbRate.Text;
			}
			if(cmbJpegQuality.Text == resources.GetString("cmbJpegQuality.Items3"))
			{
				//High
				this.jpegQuality = "80";
				this.jpegQualityLevel = 1;
			}
			else if(cmbJpegQuality.Text == resources.GetString("cmbJpegQuality.Items2")) 
			{
				//Middle
				this.jpegQuality = "65";
				this.jpegQualityLevel = 2;
			}
			else if(cmbJpegQuality.Text == resources.GetString("cmbJpegQuality.Items1"))
			{
				//Low
				this.jpegQuality = "50";
				this.jpegQualityLevel = 3;
			}
			else
			{
				//Auto
				this.jpegQuality = "Auto";
				this.jpegQualityLevel = 3;
			}

			this.Close();
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}
		/// <summary>
		/// Returns 0 when no item matches, which selects the first entry; in both combos that entry
		/// is Auto.
		/// </summary>
		private int getComboIndex(ComboBox cmb, string value)
		{
			int i;
			for(i = 0 ; i < cmb.Items.Count ; i++)
			{
				if((string)cmb.Items[i] == value)
				{
					return i;
				}
			}
			return 0;
		}

		private void frmSetting_Load(object sender, EventArgs e)
		{
			cmbRate.SelectedIndex = getComboIndex(cmbRate, rate);
			cmbJpegQuality.SelectedIndex = getComboIndex(cmbJpegQuality, jpegQuality);
		}
		public string getRate()
		{
			return rate;
		}
		public string getJpegQuality()
		{
			return jpegQuality;
		}
		public string getTestFrames()
		{
			return frames;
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
