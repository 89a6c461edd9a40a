/*
 * A caller fills this dialog with SetError, shows it, and then reads ShouldContinue to decide
 * whether to go on.
 */
using System;
using System.Windows.Forms;

namespace NetSim.Gui
{
	/// <summary>
	/// Shows an error that reached the application: its message and details. Continue is offered
	/// only when the application can go on; ShouldContinue tells whether the user chose it.
	/// </summary>
	public class ErrorForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label messageLabel;
		private System.Windows.Forms.TextBox detailsTextBox;
		private System.Windows.Forms.Button continueButton;
		private System.Windows.Forms.Button quitButton;

		private bool shouldContinue = false;

		public ErrorForm()
		{
			InitializeComponent();
		}

		public void SetError(Exception exception, bool canContinue)
		{
			messageLabel.Text = exception.Message;
			detailsTextBox.Text = exception.ToString();
			// With Continue disabled, Quit or closing the window is the only way out, so
			// ShouldContinue stays false.
			continueButton.Enabled = canContinue;
		}

		public bool ShouldContinue {get {return shouldContinue;}}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.messageLabel = new System.Windows.Forms.Label();
			this.detailsTextBox = new System.Windows.Forms.TextBox();
			this.continueButton = new System.Windows.Forms.Button();
			this.quitButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// messageLabel
			// 
			this.messageLabel.Location = new System.Drawing.Point(8, 8);
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.Size = new System.Drawing.Size(464, 40);
			this.messageLabel.TabIndex = 0;
			// 
			// detailsTextBox
			// 
			this.detailsTextBox.Location = new System.Drawing.Point(8, 56);
			this.detailsTextBox.Multiline = true;
			this.detailsTextBox.Name = "detailsTextBox";
			this.detailsTextBox.ReadOnly = true;
			this.detailsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.detailsTextBox.Size = new System.Drawing.Size(464, 160);
			this.detailsTextBox.TabIndex = 1;
			this.detailsTextBox.WordWrap = false;
			// 
			// continueButton
			// 
			this.continueButton.Location = new System.Drawing.Point(312, 224);
			this.continueButton.Name = "continueButton";
			this.continueButton.TabIndex = 2;
			this.continueButton.Text = "Continue";
			this.continueButton.Click += new System.EventHandler(this.continueButton_Click);
			// 
			// quitButton
			// 
			this.quitButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.quitButton.Location = new System.Drawing.Point(396, 224);
			this.quitButton.Name = "quitButton";
			this.quitButton.TabIndex = 3;
			this.quitButton.Text = "Quit";
			// 
			// ErrorForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.quitButton;
			this.ClientSize = new System.Drawing.Size(480, 256);
			this.Controls.Add(this.messageLabel);
			this.Controls.Add(this.detailsTextBox);
			this.Controls.Add(this.continueButton);
			this.Controls.Add(this.quitButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ErrorForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "NetSim: Error";
			this.ResumeLayout(false);
		}
		#endregion

		private void continueButton_Click(object sender, System.EventArgs e)
		{
			// Quit sets no flag; only this handler makes ShouldContinue true.
			shouldContinue = true;
			Close();
		}
	}
}
