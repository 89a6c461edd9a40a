/*
 * Shows the templates of one NodeItemKind as icons in a list view, taken from lists that
 * Initialize stores per kind, with the selected template's description below. Setting
 * CurrentNodeItem or CurrentNodeConfig rebuilds the list and the title. With a node set, Add or a
 * double-click copies the chosen template's folder into the project, registers the template on the
 * node and closes the dialog with OK.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using NetSim.Core;

namespace NetSim.Gui
{
	/// <summary>
	/// Lists the templates of adapters, modules or applications. With CurrentNodeConfig set
	/// (from Node Properties), choosing a template adds it to that node; from the Tools menu,
	/// with none set, it only shows the templates. CurrentNodeConfig is cleared on closing.
	/// </summary>
	public class NodeItemsListForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListView itemsListView;
		private System.Windows.Forms.Label descriptionLabel;
		private System.Windows.Forms.Button addButton;
		private System.Windows.Forms.Button closeButton;

		/// <summary>
		/// Holds one template list per kind, indexed by the enum value; a kind never passed to
		/// Initialize stays null and lists nothing.
		/// </summary>
		IList[] templates = new IList[(int)NodeItemKind._max];
		NodeItemKind currentNodeItem = NodeItemKind.Adapter;
		NodeConfig currentNodeConfig = null;

		public NodeItemsListForm()
		{
			InitializeComponent();
		}

		public void Initialize(NodeItemKind kind, IList predefinedItems)
		{
			templates[(int)kind] = predefinedItems;
		}

		/// <summary>
		/// The kind of items listed.
		/// </summary>
		public NodeItemKind CurrentNodeItem
		{
			get {return currentNodeItem;}
			set
			{
				currentNodeItem = value;
				RefreshList();
			}
		}

		/// <summary>
		/// The node that a chosen template is added to, or null.
		/// </summary>
		public NodeConfig CurrentNodeConfig
		{
			get {return currentNodeConfig;}
			set
			{
				currentNodeConfig = value;
				RefreshList();
			}
		}

		private void RefreshList()
		{
			// Example: a node named R1 with Adapter gives the title "R1 - New Adapters"; with no
			// node set it gives "Predefined Adapters".
			Text = (currentNodeConfig != null ? currentNodeConfig.Name + " - New " : "Predefined ") + currentNodeItem.ToString() + "s";
			addButton.Visible = currentNodeConfig != null;
			descriptionLabel.Text = string.Empty;
			itemsListView.Items.Clear();
			if (templates[(int)currentNodeItem] == null) return;
			// Each entry must be a PredefinedObject; the Tag keeps the template for the selection
			// and add handlers.
			foreach (PredefinedObject template in templates[(int)currentNodeItem])
			{
				ListViewItem lvItem = new ListViewItem(template.Caption, template.IconIndex);
				lvItem.Tag = template;
				itemsListView.Items.Add(lvItem);
			}
		}

		/// <summary>
		/// Adds the template to the current node under a name the node does not use yet, with
		/// the template's folder copied to Nodes/node/Kinds/name.
		/// </summary>
		private void AddSelected()
		{
			// Without a node this does nothing, so a double-click from the Tools menu only
			// browses.
			if (currentNodeConfig == null || itemsListView.SelectedItems.Count == 0) return;
			PredefinedObject template = (PredefinedObject)itemsListView.SelectedItems[0].Tag;
			ProjectData project = MainForm.Instance.projectData;
			string projectDir = Path.GetDirectoryName(project.FileName);
			string kindDir = string.Format(template.TargetProjectDir, currentNodeConfig.Name);
			// The name is checked against the node's existing item names and against folders
			// already in the node's kind directory, so it clashes with neither.
			string name = ProjectData.UniqueName(template.GetConfigNode(), template, currentNodeConfig.GetItemNames(currentNodeItem), Path.Combine(projectDir, kindDir));
			// The folder is copied before the node is changed, so a copy that throws leaves the
			// node's config as it was.
			FileSystem.CopyDirectory(ProjectData.TemplateDirectory(template), Path.Combine(projectDir, project.NodeItemDirectory(currentNodeConfig, currentNodeItem, name)), true);
			currentNodeConfig.AddNodeItem(template, name);
			// Setting DialogResult on a modal dialog closes it.
			DialogResult = DialogResult.OK;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.itemsListView = new System.Windows.Forms.ListView();
			this.descriptionLabel = new System.Windows.Forms.Label();
			this.addButton = new System.Windows.Forms.Button();
			this.closeButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// itemsListView
			// 
			this.itemsListView.HideSelection = false;
			this.itemsListView.Location = new System.Drawing.Point(8, 8);
			this.itemsListView.MultiSelect = false;
			this.itemsListView.Name = "itemsListView";
			this.itemsListView.Size = new System.Drawing.Size(320, 160);
			this.itemsListView.TabIndex = 0;
			this.itemsListView.View = System.Windows.Forms.View.List;
			this.itemsListView.DoubleClick += new System.EventHandler(this.itemsListView_DoubleClick);
			this.itemsListView.SelectedIndexChanged += new System.EventHandler(this.itemsListView_SelectedIndexChanged);
			// 
			// descriptionLabel
			// 
			this.descriptionLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.descriptionLabel.Location = new System.Drawing.Point(8, 176);
			this.descriptionLabel.Name = "descriptionLabel";
			this.descriptionLabel.Size = new System.Drawing.Size(320, 40);
			this.descriptionLabel.TabIndex = 1;
			// 
			// addButton
			// 
			this.addButton.Location = new System.Drawing.Point(168, 224);
			this.addButton.Name = "addButton";
			this.addButton.TabIndex = 2;
			this.addButton.Text = "Add";
			this.addButton.Click += new System.EventHandler(this.addButton_Click);
			// 
			// closeButton
			// 
			this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.closeButton.Location = new System.Drawing.Point(252, 224);
			this.closeButton.Name = "closeButton";
			this.closeButton.TabIndex = 3;
			this.closeButton.Text = "Close";
			// 
			// NodeItemsListForm
			// 
			this.AcceptButton = this.addButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.closeButton;
			this.ClientSize = new System.Drawing.Size(336, 256);
			this.Controls.Add(this.itemsListView);
			this.Controls.Add(this.descriptionLabel);
			this.Controls.Add(this.addButton);
			this.Controls.Add(this.closeButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "NodeItemsListForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Closed += new System.EventHandler(this.NodeItemsListForm_Closed);
			this.ResumeLayout(false);
		}
		#endregion

		private void itemsListView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (itemsListView.SelectedItems.Count == 0) descriptionLabel.Text = string.Empty;
			else descriptionLabel.Text = ((PredefinedObject)itemsListView.SelectedItems[0].Tag).Description;
		}

		private void itemsListView_DoubleClick(object sender, System.EventArgs e)
		{
			AddSelected();
		}

		private void addButton_Click(object sender, System.EventArgs e)
		{
			AddSelected();
		}

		private void NodeItemsListForm_Closed(object sender, System.EventArgs e)
		{
			// Writes the field rather than the property, so the closed form's list is not rebuilt.
			currentNodeConfig = null;
		}
	}
}
