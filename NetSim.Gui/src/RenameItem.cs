/*
 * Provides a fixed rename dialog for any INamedItem. SetItem stores the item and fills the text
 * box with its current name. OK, or Enter in the box, trims the text and passes it to Rename. The
 * dialog closes only if the rename succeeds. A DataProcessingException is shown in a message box,
 * and the dialog stays open for another attempt. Cancel closes the dialog through its
 * DialogResult.
 */
using NetSim.Core;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace NetSim.Gui
{
	public class RenameItem : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox nameTextBox;
		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		INamedItem item;

		/// <summary>
		/// Must run before OK is pressed, since okButton_Click renames through item.
		/// </summary>
		public void SetItem(INamedItem ni)
		{
			item = ni;
			nameTextBox.Text = ni.Name;
		}

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public RenameItem()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.nameTextBox = new System.Windows.Forms.TextBox();
			this.nameLabel = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// nameTextBox
			// 
			this.nameTextBox.Location = new System.Drawing.Point(80, 16);
			this.nameTextBox.Name = "nameTextBox";
			this.nameTextBox.Size = new System.Drawing.Size(160, 20);
			this.nameTextBox.TabIndex = 1;
			this.nameTextBox.Text = "";
			this.nameTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.nameTextBox_KeyPress);
			// 
			// nameLabel
			// 
			this.nameLabel.Location = new System.Drawing.Point(16, 20);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Size = new System.Drawing.Size(64, 23);
			this.nameLabel.TabIndex = 0;
			this.nameLabel.Text = "New name:";
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(48, 56);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(136, 56);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "Cancel";
			// 
			// RenameItem
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(274, 95);
			this.ControlBox = false;
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.nameLabel);
			this.Controls.Add(this.nameTextBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "RenameItem";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Rename";
			this.ResumeLayout(false);

		}
		#endregion

		private void nameTextBox_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if (e.KeyChar == (char)13)
			{
				// Marking the key handled keeps the text box from processing the Enter character
				// itself.
				e.Handled = true;
				okButton_Click(sender, e);
			}
		}

		private void okButton_Click(object sender, System.EventArgs e)
		{
			// The trimmed text is written back into the box, so "  r1 " is submitted and shown as
			// "r1".
			nameTextBox.Text = nameTextBox.Text.Trim();
			try {
				item.Rename(nameTextBox.Text);
				Close();
			} catch (DataProcessingException ex) {
				// Only DataProcessingException is caught here, and the dialog stays open with the
				// rejected text.
				MessageBox.Show(this, ex.Message, "Cannot change name");
			}
		}
	}
}
