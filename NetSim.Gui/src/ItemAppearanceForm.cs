/*
 * Lets the user pick a new color for a DisplayElement. SetItem loads the element's current color
 * into a swatch panel, Change... edits only the swatch, and OK writes the swatch color back to the
 * element, marks the project modified and repaints the main panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NetSim.Gui
{
	/// <summary>
	/// Changes the color of a node or a link (a link's color is also the color of its lines).
	/// </summary>
	public class ItemAppearanceForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label colorLabel;
		private System.Windows.Forms.Panel colorPanel;
		private System.Windows.Forms.Button colorButton;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.ColorDialog colorDialog;

		private DisplayElement item;

		public ItemAppearanceForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Must be called before the dialog is shown.
		/// </summary>
		public void SetItem(DisplayElement de)
		{
			item = de;
			Text = de.Name + " - Appearance";
			colorPanel.BackColor = de.Color;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.colorLabel = new System.Windows.Forms.Label();
			this.colorPanel = new System.Windows.Forms.Panel();
			this.colorButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.colorDialog = new System.Windows.Forms.ColorDialog();
			this.SuspendLayout();
			// 
			// colorLabel
			// 
			this.colorLabel.Location = new System.Drawing.Point(16, 20);
			this.colorLabel.Name = "colorLabel";
			this.colorLabel.Size = new System.Drawing.Size(48, 16);
			this.colorLabel.TabIndex = 0;
			this.colorLabel.Text = "Color:";
			// 
			// colorPanel
			// 
			this.colorPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.colorPanel.Location = new System.Drawing.Point(64, 16);
			this.colorPanel.Name = "colorPanel";
			this.colorPanel.Size = new System.Drawing.Size(48, 24);
			this.colorPanel.TabIndex = 1;
			// 
			// colorButton
			// 
			this.colorButton.Location = new System.Drawing.Point(128, 16);
			this.colorButton.Name = "colorButton";
			this.colorButton.TabIndex = 2;
			this.colorButton.Text = "Change...";
			this.colorButton.Click += new System.EventHandler(this.colorButton_Click);
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(48, 56);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 3;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(136, 56);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "Cancel";
			// 
			// ItemAppearanceForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(264, 92);
			this.Controls.Add(this.colorLabel);
			this.Controls.Add(this.colorPanel);
			this.Controls.Add(this.colorButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ItemAppearanceForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Appearance";
			this.ResumeLayout(false);
		}
		#endregion

		private void colorButton_Click(object sender, System.EventArgs e)
		{
			// Opens the picker at the swatch's color; cancelling the picker leaves the swatch as
			// it was.
			colorDialog.Color = colorPanel.BackColor;
			if (colorDialog.ShowDialog(this) == DialogResult.OK) colorPanel.BackColor = colorDialog.Color;
		}

		private void okButton_Click(object sender, System.EventArgs e)
		{
			// Nothing reaches the element before OK, so Cancel drops any color picked.
			item.Color = colorPanel.BackColor;
			MainForm.Instance.projectData.Modified = true;
			MainForm.Instance.mainPanel.Invalidate();
			Close();
		}
	}
}
