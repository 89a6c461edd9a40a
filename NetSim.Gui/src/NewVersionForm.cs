/*
 * An informational dialog whose two version labels are filled by setting CurrentVersion and
 * NewVersion before it is shown. OK serves as both accept and cancel.
 */
using System;
using System.Windows.Forms;

namespace NetSim.Gui
{
	/// <summary>
	/// Tells that a newer version than the running one is available.
	/// </summary>
	public class NewVersionForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label messageLabel;
		private System.Windows.Forms.Label currentVersionLabel;
		private System.Windows.Forms.Label newVersionLabel;
		private System.Windows.Forms.Button okButton;

		private Version currentVersion;
		private Version newVersion;

		public NewVersionForm()
		{
			InitializeComponent();
		}

		public Version CurrentVersion
		{
			get {return currentVersion;}
			set
			{
				currentVersion = value;
				// Setting either property to null throws here, because ToString is called on the
				// value.
				currentVersionLabel.Text = "Your version: " + value.ToString();
			}
		}

		public Version NewVersion
		{
			get {return newVersion;}
			set
			{
				newVersion = value;
				newVersionLabel.Text = "New version: " + value.ToString();
			}
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.messageLabel = new System.Windows.Forms.Label();
			this.currentVersionLabel = new System.Windows.Forms.Label();
			this.newVersionLabel = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// messageLabel
			// 
			this.messageLabel.Location = new System.Drawing.Point(16, 16);
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.Size = new System.Drawing.Size(256, 16);
			this.messageLabel.TabIndex = 0;
			this.messageLabel.Text = "A new version of NetSim is available.";
			// 
			// currentVersionLabel
			// 
			this.currentVersionLabel.Location = new System.Drawing.Point(16, 40);
			this.currentVersionLabel.Name = "currentVersionLabel";
			this.currentVersionLabel.Size = new System.Drawing.Size(256, 16);
			this.currentVersionLabel.TabIndex = 1;
			// 
			// newVersionLabel
			// 
			this.newVersionLabel.Location = new System.Drawing.Point(16, 60);
			this.newVersionLabel.Name = "newVersionLabel";
			this.newVersionLabel.Size = new System.Drawing.Size(256, 16);
			this.newVersionLabel.TabIndex = 2;
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(104, 88);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 3;
			this.okButton.Text = "OK";
			// 
			// NewVersionForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.okButton;
			this.ClientSize = new System.Drawing.Size(288, 120);
			this.Controls.Add(this.messageLabel);
			this.Controls.Add(this.currentVersionLabel);
			this.Controls.Add(this.newVersionLabel);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "NewVersionForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "New version";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
