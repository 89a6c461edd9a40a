/*
 * A modal WinForms dialog that edits the adapters, modules and applications attached to one
 * network node. SetElement must be called before the dialog is shown: it stores the node's
 * NodeConfig and fills the three list boxes from it, while the Load handler fills the link combo
 * from the project's link objects held by MainForm.Instance. Selecting an item in one tab clears
 * the selection in the other two and enables that tab's buttons. Removal, reordering and link
 * changes write straight into the NodeConfig or project data, New and Rename open other dialogs
 * and then rebuild the lists, and OK only closes the form, so nothing is rolled back.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using NetSim.Core;
namespace NetSim.Gui
{
	public class NodeProperties : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox adaptersListBox;
		private System.Windows.Forms.Button newAdapterButton;
		private System.Windows.Forms.Label adapterConnectedToLabel;
		private System.Windows.Forms.Button removeAdapterButton;
		private System.Windows.Forms.ListBox modulesListBox;
		private System.Windows.Forms.Button newModuleButton;
		private System.Windows.Forms.Button removeModuleButton;
		private System.Windows.Forms.Button moduleMoveUpButton;
		private System.Windows.Forms.Button moduleMoveDownButton;
		private System.Windows.Forms.Button configureAdapterButton;
		private System.Windows.Forms.Button configureModuleButton;
		private System.Windows.Forms.ListBox applicationsListBox;
		private System.Windows.Forms.Button newApplicationButton;
		private System.Windows.Forms.Button removeApplicationButton;
		private System.Windows.Forms.Button OKButton;
		private System.Windows.Forms.Button configureApplicationButton;
		private System.Windows.Forms.ComboBox linksComboBox;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage adaptersTabPage;
		private System.Windows.Forms.TabPage modulesTabPage;
		private System.Windows.Forms.TabPage applicationsTabPage;
		private System.Windows.Forms.Button renameModuleButton;
		private System.Windows.Forms.Button renameAdapterButton;
		private System.Windows.Forms.Button renameApplicationButton;

		/// <summary>
		/// The node being edited, set by SetElement; RefreshLists and the move handlers use it
		/// without a null check, so SetElement must run before any of them.
		/// </summary>
		private NodeConfig nodeConfig;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public NodeProperties()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Prefixes the element's name to the current title, so a node named "R1" gets "R1 -
		/// Properties"; a second call would prefix again. de.Config must be a NodeConfig, or
		/// nodeConfig is null and RefreshLists throws.
		/// </summary>
		public void SetElement(DisplayElement de)
		{
			Text = de.Config.Name + " - " + Text;
			nodeConfig = de.Config as NodeConfig;
			RefreshLists();
		}

		/// <summary>
		/// Rebuilds all three lists from the node, which drops any selection. The list items are
		/// the config objects themselves, so handlers cast SelectedItem back to its type. List
		/// order follows GetItems order, which the move handlers rely on when passing indexes to
		/// SwapItems.
		/// </summary>
		private void RefreshLists()
		{
			adaptersListBox.Items.Clear();
			modulesListBox.Items.Clear();
			applicationsListBox.Items.Clear();
			
			// show adapters
			foreach (AdapterConfig item in nodeConfig.GetItems(NodeItemKind.Adapter))
				adaptersListBox.Items.Add(item);
			
			// show modules
			foreach (ModuleConfig item in nodeConfig.GetItems(NodeItemKind.Module))
				modulesListBox.Items.Add(item);
			
			// show applications
			foreach (ApplicationConfig item in nodeConfig.GetItems(NodeItemKind.Application))
				applicationsListBox.Items.Add(item);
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
			this.configureAdapterButton = new System.Windows.Forms.Button();
			this.removeAdapterButton = new System.Windows.Forms.Button();
			this.adapterConnectedToLabel = new System.Windows.Forms.Label();
			this.linksComboBox = new System.Windows.Forms.ComboBox();
			this.newAdapterButton = new System.Windows.Forms.Button();
			this.adaptersListBox = new System.Windows.Forms.ListBox();
			this.configureModuleButton = new System.Windows.Forms.Button();
			this.moduleMoveDownButton = new System.Windows.Forms.Button();
			this.moduleMoveUpButton = new System.Windows.Forms.Button();
			this.removeModuleButton = new System.Windows.Forms.Button();
			this.newModuleButton = new System.Windows.Forms.Button();
			this.modulesListBox = new System.Windows.Forms.ListBox();
			this.configureApplicationButton = new System.Windows.Forms.Button();
			this.removeApplicationButton = new System.Windows.Forms.Button();
			this.newApplicationButton = new System.Windows.Forms.Button();
			this.applicationsListBox = new System.Windows.Forms.ListBox();
			this.OKButton = new System.Windows.Forms.Button();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.adaptersTabPage = new System.Windows.Forms.TabPage();
			this.renameAdapterButton = new System.Windows.Forms.Button();
			this.modulesTabPage = new System.Windows.Forms.TabPage();
			this.renameModuleButton = new System.Windows.Forms.Button();
			this.applicationsTabPage = new System.Windows.Forms.TabPage();
			this.renameApplicationButton = new System.Windows.Forms.Button();
			this.tabControl1.SuspendLayout();
			this.adaptersTabPage.SuspendLayout();
			this.modulesTabPage.SuspendLayout();
			this.applicationsTabPage.SuspendLayout();
			this.SuspendLayout();
			// 
			// configureAdapterButton
			// 
			this.configureAdapterButton.Location = new System.Drawing.Point(416, 48);
			this.configureAdapterButton.Name = "configureAdapterButton";
			this.configureAdapterButton.TabIndex = 6;
			this.configureAdapterButton.Text = "Configure";
			this.configureAdapterButton.Click += new System.EventHandler(this.configureAdapterButton_Click);
			// 
			// removeAdapterButton
			// 
			this.removeAdapterButton.Enabled = false;
			this.removeAdapterButton.Location = new System.Drawing.Point(88, 168);
			this.removeAdapterButton.Name = "removeAdapterButton";
			this.removeAdapterButton.TabIndex = 2;
			this.removeAdapterButton.Text = "Remove";
			this.removeAdapterButton.Click += new System.EventHandler(this.removeAdapterButton_Click);
			// 
			// adapterConnectedToLabel
			// 
			this.adapterConnectedToLabel.Location = new System.Drawing.Point(248, 152);
			this.adapterConnectedToLabel.Name = "adapterConnectedToLabel";
			this.adapterConnectedToLabel.Size = new System.Drawing.Size(100, 16);
			this.adapterConnectedToLabel.TabIndex = 3;
			this.adapterConnectedToLabel.Text = "Connected To:";
			// 
			// linksComboBox
			// 
			this.linksComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.linksComboBox.Enabled = false;
			this.linksComboBox.Location = new System.Drawing.Point(248, 168);
			this.linksComboBox.Name = "linksComboBox";
			this.linksComboBox.Size = new System.Drawing.Size(248, 21);
			this.linksComboBox.TabIndex = 4;
			this.linksComboBox.SelectedIndexChanged += new System.EventHandler(this.linksComboBox_SelectedIndexChanged);
			// 
			// newAdapterButton
			// 
			this.newAdapterButton.Location = new System.Drawing.Point(8, 168);
			this.newAdapterButton.Name = "newAdapterButton";
			this.newAdapterButton.TabIndex = 1;
			this.newAdapterButton.Text = "New";
			this.newAdapterButton.Click += new System.EventHandler(this.newAdapterButton_Click);
			// 
			// adaptersListBox
			// 
			this.adaptersListBox.Location = new System.Drawing.Point(8, 16);
			this.adaptersListBox.Name = "adaptersListBox";
			this.adaptersListBox.Size = new System.Drawing.Size(400, 134);
			this.adaptersListBox.TabIndex = 0;
			this.adaptersListBox.DoubleClick += new System.EventHandler(this.adaptersListBox_DoubleClick);
			this.adaptersListBox.SelectedIndexChanged += new System.EventHandler(this.adaptersListBox_SelectedIndexChanged);
			// 
			// configureModuleButton
			// 
			this.configureModuleButton.Location = new System.Drawing.Point(416, 48);
			this.configureModuleButton.Name = "configureModuleButton";
			this.configureModuleButton.TabIndex = 4;
			this.configureModuleButton.Text = "Configure";
			this.configureModuleButton.Click += new System.EventHandler(this.configureModuleButton_Click);
			// 
			// moduleMoveDownButton
			// 
			this.moduleMoveDownButton.Location = new System.Drawing.Point(416, 144);
			this.moduleMoveDownButton.Name = "moduleMoveDownButton";
			this.moduleMoveDownButton.Size = new System.Drawing.Size(75, 23);
			this.moduleMoveDownButton.TabIndex = 6;
			this.moduleMoveDownButton.Text = "Move Down";
			this.moduleMoveDownButton.Click += new System.EventHandler(this.moduleMoveDownButton_Click);
			// 
			// moduleMoveUpButton
			// 
			this.moduleMoveUpButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
			this.moduleMoveUpButton.Location = new System.Drawing.Point(416, 120);
			this.moduleMoveUpButton.Name = "moduleMoveUpButton";
			this.moduleMoveUpButton.Size = new System.Drawing.Size(75, 23);
			this.moduleMoveUpButton.TabIndex = 5;
			this.moduleMoveUpButton.Text = "Move Up";
			this.moduleMoveUpButton.Click += new System.EventHandler(this.moduleMoveUpButton_Click);
			// 
			// removeModuleButton
			// 
			this.removeModuleButton.Enabled = false;
			this.removeModuleButton.Location = new System.Drawing.Point(88, 168);
			this.removeModuleButton.Name = "removeModuleButton";
			this.removeModuleButton.TabIndex = 2;
			this.removeModuleButton.Text = "Remove";
			this.removeModuleButton.Click += new System.EventHandler(this.removeModuleButton_Click);
			// 
			// newModuleButton
			// 
			this.newModuleButton.Location = new System.Drawing.Point(8, 168);
			this.newModuleButton.Name = "newModuleButton";
			this.newModuleButton.TabIndex = 1;
			this.newModuleButton.Text = "New";
			this.newModuleButton.Click += new System.EventHandler(this.newModuleButton_Click);
			// 
			// modulesListBox
			// 
			this.modulesListBox.Location = new System.Drawing.Point(8, 16);
			this.modulesListBox.Name = "modulesListBox";
			this.modulesListBox.Size = new System.Drawing.Size(400, 147);
			this.modulesListBox.TabIndex = 0;
			this.modulesListBox.DoubleClick += new System.EventHandler(this.modulesListBox_DoubleClick);
			this.modulesListBox.SelectedIndexChanged += new System.EventHandler(this.modulesListBox_SelectedIndexChanged);
			// 
			// configureApplicationButton
			// 
			this.configureApplicationButton.Location = new System.Drawing.Point(416, 48);
			this.configureApplicationButton.Name = "configureApplicationButton";
			this.configureApplicationButton.TabIndex = 4;
			this.configureApplicationButton.Text = "Configure";
			this.configureApplicationButton.Click += new System.EventHandler(this.configureApplicationButton_Click);
			// 
			// removeApplicationButton
			// 
			this.removeApplicationButton.Enabled = false;
			this.removeApplicationButton.Location = new System.Drawing.Point(88, 168);
			this.removeApplicationButton.Name = "removeApplicationButton";
			this.removeApplicationButton.TabIndex = 2;
			this.removeApplicationButton.Text = "Remove";
			this.removeApplicationButton.Click += new System.EventHandler(this.removeApplicationButton_Click);
			// 
			// newApplicationButton
			// 
			this.newApplicationButton.Location = new System.Drawing.Point(8, 168);
			this.newApplicationButton.Name = "newApplicationButton";
			this.newApplicationButton.TabIndex = 1;
			this.newApplicationButton.Text = "New";
			this.newApplicationButton.Click += new System.EventHandler(this.newApplicationButton_Click);
			// 
			// applicationsListBox
			// 
			this.applicationsListBox.Location = new System.Drawing.Point(8, 16);
			this.applicationsListBox.Name = "applicationsListBox";
			this.applicationsListBox.Size = new System.Drawing.Size(400, 147);
			this.applicationsListBox.TabIndex = 0;
			this.applicationsListBox.DoubleClick += new System.EventHandler(this.applicationsListBox_DoubleClick);
			this.applicationsListBox.SelectedIndexChanged += new System.EventHandler(this.applicationsListBox_SelectedIndexChanged);
			// 
			// OKButton
			// 
			this.OKButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.OKButton.Location = new System.Drawing.Point(216, 240);
			this.OKButton.Name = "OKButton";
			this.OKButton.TabIndex = 1;
			this.OKButton.Text = "OK";
			this.OKButton.Click += new System.EventHandler(this.OKButton_Click);
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.adaptersTabPage);
			this.tabControl1.Controls.Add(this.modulesTabPage);
			this.tabControl1.Controls.Add(this.applicationsTabPage);
			this.tabControl1.Dock = System.Windows.Forms.DockStyle.Top;
			this.tabControl1.Location = new System.Drawing.Point(0, 0);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(506, 224);
			this.tabControl1.TabIndex = 0;
			// 
			// adaptersTabPage
			// 
			this.adaptersTabPage.Controls.Add(this.renameAdapterButton);
			this.adaptersTabPage.Controls.Add(this.adapterConnectedToLabel);
			this.adaptersTabPage.Controls.Add(this.linksComboBox);
			this.adaptersTabPage.Controls.Add(this.configureAdapterButton);
			this.adaptersTabPage.Controls.Add(this.newAdapterButton);
			this.adaptersTabPage.Controls.Add(this.adaptersListBox);
			this.adaptersTabPage.Controls.Add(this.removeAdapterButton);
			this.adaptersTabPage.Location = new System.Drawing.Point(4, 22);
			this.adaptersTabPage.Name = "adaptersTabPage";
			this.adaptersTabPage.Size = new System.Drawing.Size(498, 198);
			this.adaptersTabPage.TabIndex = 0;
			this.adaptersTabPage.Text = "Adapters";
			// 
			// renameAdapterButton
			// 
			this.renameAdapterButton.Location = new System.Drawing.Point(416, 16);
			this.renameAdapterButton.Name = "renameAdapterButton";
			this.renameAdapterButton.TabIndex = 5;
			this.renameAdapterButton.Text = "Rename";
			this.renameAdapterButton.Click += new System.EventHandler(this.renameAdapterButton_Click);
			// 
			// modulesTabPage
			// 
			this.modulesTabPage.Controls.Add(this.renameModuleButton);
			this.modulesTabPage.Controls.Add(this.configureModuleButton);
			this.modulesTabPage.Controls.Add(this.moduleMoveDownButton);
			this.modulesTabPage.Controls.Add(this.moduleMoveUpButton);
			this.modulesTabPage.Controls.Add(this.removeModuleButton);
			this.modulesTabPage.Controls.Add(this.newModuleButton);
			this.modulesTabPage.Controls.Add(this.modulesListBox);
			this.modulesTabPage.Location = new System.Drawing.Point(4, 22);
			this.modulesTabPage.Name = "modulesTabPage";
			this.modulesTabPage.Size = new System.Drawing.Size(498, 198);
			this.modulesTabPage.TabIndex = 1;
			this.modulesTabPage.Text = "Modules";
			// 
			// renameModuleButton
			// 
			this.renameModuleButton.Location = new System.Drawing.Point(416, 16);
			this.renameModuleButton.Name = "renameModuleButton";
			this.renameModuleButton.TabIndex = 3;
			this.renameModuleButton.Text = "Rename";
			this.renameModuleButton.Click += new System.EventHandler(this.renameModuleButton_Click);
			// 
			// applicationsTabPage
			// 
			this.applicationsTabPage.Controls.Add(this.renameApplicationButton);
			this.applicationsTabPage.Controls.Add(this.applicationsListBox);
			this.applicationsTabPage.Controls.Add(this.configureApplicationButton);
			this.applicationsTabPage.Controls.Add(this.removeApplicationButton);
			this.applicationsTabPage.Controls.Add(this.newApplicationButton);
			this.applicationsTabPage.Location = new System.Drawing.Point(4, 22);
			this.applicationsTabPage.Name = "applicationsTabPage";
			this.applicationsTabPage.Size = new System.Drawing.Size(498, 198);
			this.applicationsTabPage.TabIndex = 2;
			this.applicationsTabPage.Text = "Applications";
			// 
			// renameApplicationButton
			// 
			this.renameApplicationButton.Location = new System.Drawing.Point(416, 16);
			this.renameApplicationButton.Name = "renameApplicationButton";
			this.renameApplicationButton.TabIndex = 3;
			this.renameApplicationButton.Text = "Rename";
			this.renameApplicationButton.Click += new System.EventHandler(this.renameApplicationButton_Click);
			// 
			// NodeProperties
			// 
			this.AcceptButton = this.OKButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.OKButton;
			this.ClientSize = new System.Drawing.Size(506, 271);
			this.ControlBox = false;
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.OKButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "NodeProperties";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Properties";
			this.Load += new System.EventHandler(this.NodeProperties_Load);
			this.tabControl1.ResumeLayout(false);
			this.adaptersTabPage.ResumeLayout(false);
			this.modulesTabPage.ResumeLayout(false);
			this.applicationsTabPage.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The designer makes this button both AcceptButton and CancelButton with
		/// DialogResult.Cancel, so Enter, Esc and OK all close the dialog; edits are already
		/// applied by then.
		/// </summary>
		void OKButton_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Double-clicking an adapter behaves exactly like pressing Configure.
		/// </summary>
		void adaptersListBox_DoubleClick(object sender, System.EventArgs e)
		{
			configureAdapterButton_Click(sender, e);
		}

		/// <summary>
		/// Does nothing when no adapter is selected. Any exception from EditConfigFile is reported
		/// in a message box and the dialog stays open.
		/// </summary>
		void configureAdapterButton_Click(object sender, System.EventArgs e)
		{
			AdapterConfig ac = adaptersListBox.SelectedItem as AdapterConfig;
			if (ac == null)
				return;
			try
			{
				ac.EditConfigFile();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message,
					"Cannot edit configuration file",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Double-clicking a module behaves exactly like pressing Configure.
		/// </summary>
		void modulesListBox_DoubleClick(object sender, System.EventArgs e)
		{
			configureModuleButton_Click(sender, e);
		}

		void configureModuleButton_Click(object sender, System.EventArgs e)
		{
			ModuleConfig mc = modulesListBox.SelectedItem as ModuleConfig;
			if (mc == null)
				return;
			try
			{
				mc.EditConfigFile();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message,
					"Cannot edit configuration file",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Double-clicking an application behaves exactly like pressing Configure.
		/// </summary>
		void applicationsListBox_DoubleClick(object sender, System.EventArgs e)
		{
			configureApplicationButton_Click(sender, e);
		}

		void configureApplicationButton_Click(object sender, System.EventArgs e)
		{
			ApplicationConfig ac = applicationsListBox.SelectedItem as ApplicationConfig;
			if (ac == null)	return;
			try
			{
				ac.EditConfigFile();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message,
					"Cannot edit configuration file",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Configure is enabled only if the adapter has a config file. Clearing the other two lists
		/// fires their handlers with no selection, which disables their Remove buttons.
		/// FindStringExact matches the adapter's Link by display text and returns -1 when nothing
		/// matches, leaving the combo blank. A match fires linksComboBox_SelectedIndexChanged,
		/// which sets the same link again.
		/// </summary>
		void adaptersListBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			AdapterConfig ac = adaptersListBox.SelectedItem as AdapterConfig;
			if (ac != null)
			{
				configureAdapterButton.Enabled = ac.HasConfigFile();
				removeAdapterButton.Enabled = true;
				linksComboBox.Enabled = true;
				modulesListBox.SelectedIndex = -1;
				applicationsListBox.SelectedIndex = -1;
				linksComboBox.SelectedIndex = linksComboBox.FindStringExact(ac.Link);
			}
			else
			{
				configureAdapterButton.Enabled = false;
				removeAdapterButton.Enabled = false;
				linksComboBox.SelectedIndex = -1;
				linksComboBox.Enabled = false;
			}
		}

		/// <summary>
		/// With no selection only Remove is disabled; Configure keeps its previous state, and its
		/// handler returns early when nothing is selected.
		/// </summary>
		void modulesListBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			NodeItemConfig mc = modulesListBox.SelectedItem as NodeItemConfig;
			if (mc != null)
			{
				configureModuleButton.Enabled = mc.HasConfigFile();
				removeModuleButton.Enabled = true;
				adaptersListBox.SelectedIndex = -1;
				applicationsListBox.SelectedIndex = -1;
			}
			else
				removeModuleButton.Enabled = false;
			
		}

		/// <summary>
		/// Mirrors the module handler: it clears the adapter and module selections, and with no
		/// selection only Remove is disabled.
		/// </summary>
		void applicationsListBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			NodeItemConfig ac = applicationsListBox.SelectedItem as NodeItemConfig;
			if (ac != null)
			{
				configureApplicationButton.Enabled = ac.HasConfigFile();
				removeApplicationButton.Enabled = true;
				adaptersListBox.SelectedIndex = -1;
				modulesListBox.SelectedIndex = -1;
			}
			else
				removeApplicationButton.Enabled = false;
		}

		/// <summary>
		/// Runs when the form is first shown and offers every project object of kind Link whose
		/// config is a LinkConfig. The combo stays disabled until an adapter is selected.
		/// </summary>
		void NodeProperties_Load(object sender, System.EventArgs e)
		{
			foreach (DisplayElement d in MainForm.Instance.projectData.GetObjectList(BasicObjectKind.Link))
			{
				LinkConfig ld = d.Config as LinkConfig;
				if (ld != null)
					linksComboBox.Items.Add(ld);
			}
		}

		/// <summary>
		/// The change applies only when both a link and an adapter are selected. It is written to
		/// the adapter at once, and the main panel is redrawn so the new connection shows. Clearing
		/// the combo to -1 leaves the adapter's link unchanged.
		/// </summary>
		private void linksComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			LinkConfig selLink = linksComboBox.SelectedItem as LinkConfig;
			AdapterConfig ac = adaptersListBox.SelectedItem as AdapterConfig;
			if (ac != null && selLink != null)
			{
				ac.SetLink(selLink);
				MainForm.Instance.mainPanel.Invalidate();
			}
		}
		/// <summary>
		/// With module 2 selected, the node swaps modules 2 and 1, the list item at 2 is reinserted
		/// at 1, and the selection follows it to 1. An index of 0 or -1 does nothing.
		/// </summary>
		private void moduleMoveUpButton_Click(object sender, System.EventArgs e)
		{
			int indexItem = modulesListBox.SelectedIndex;
			if (indexItem > 0)
			{
				ModuleConfig current = modulesListBox.Items[indexItem] as ModuleConfig;
				ModuleConfig prev = modulesListBox.Items[indexItem - 1] as ModuleConfig;
				if (current != null && prev != null)
				{
					nodeConfig.SwapItems(NodeItemKind.Module, indexItem, indexItem - 1);
					modulesListBox.Items.RemoveAt(indexItem);
					modulesListBox.Items.Insert(indexItem - 1, current);
				}
				modulesListBox.SelectedIndex = indexItem - 1;
			}
		}

		/// <summary>
		/// With module 1 of 4 selected, the node swaps modules 1 and 2. The item below is then
		/// reinserted at 1, which pushes the selected module down to 2 and the selection follows
		/// it. With the last item or no item selected it does nothing.
		/// </summary>
		private void moduleMoveDownButton_Click(object sender, System.EventArgs e)
		{
			int indexItem = modulesListBox.SelectedIndex;
			if (indexItem >= 0 && indexItem < modulesListBox.Items.Count - 1)
			{
				ModuleConfig current = modulesListBox.Items[indexItem + 1] as ModuleConfig;
				ModuleConfig prev = modulesListBox.Items[indexItem] as ModuleConfig;
				if (current != null && prev != null)
				{
					nodeConfig.SwapItems(NodeItemKind.Module, indexItem, indexItem + 1);
					modulesListBox.Items.RemoveAt(indexItem + 1);
					modulesListBox.Items.Insert(indexItem, current);
				}
				modulesListBox.SelectedIndex = indexItem + 1;
			}
		}

		/// <summary>
		/// The item is removed through the project data first, then dropped from the list box; no
		/// full refresh is done.
		/// </summary>
		private void removeAdapterButton_Click(object sender, System.EventArgs e)
		{
			AdapterConfig current = adaptersListBox.SelectedItem as AdapterConfig;
			if (current != null)
			{
				MainForm.Instance.projectData.RemoveNodeItem(nodeConfig, current);
				adaptersListBox.Items.Remove(current);
			}
		}

		private void removeModuleButton_Click(object sender, System.EventArgs e)
		{
			ModuleConfig current = modulesListBox.SelectedItem as ModuleConfig;
			if (current != null)
			{
				MainForm.Instance.projectData.RemoveNodeItem(nodeConfig, current);
				modulesListBox.Items.Remove(current);
			}
		}

		private void removeApplicationButton_Click(object sender, System.EventArgs e)
		{
			ApplicationConfig current = applicationsListBox.SelectedItem as ApplicationConfig;
			if (current != null)
			{
				MainForm.Instance.projectData.RemoveNodeItem(nodeConfig, current);
				applicationsListBox.Items.Remove(current);
			}
		}

		/// <summary>
		/// Points the shared item-picker form from MainForm at this node and the adapter kind, then
		/// shows it modally. The lists are rebuilt whatever the dialog returns, so anything it
		/// added to the node appears.
		/// </summary>
		private void newAdapterButton_Click(object sender, System.EventArgs e)
		{
			MainForm.Instance.nodeItemsListForm.CurrentNodeConfig = nodeConfig;
			MainForm.Instance.nodeItemsListForm.CurrentNodeItem = NodeItemKind.Adapter;
			MainForm.Instance.nodeItemsListForm.ShowDialog(this);
			RefreshLists();
		}

		private void newModuleButton_Click(object sender, System.EventArgs e)
		{
			MainForm.Instance.nodeItemsListForm.CurrentNodeConfig = nodeConfig;
			MainForm.Instance.nodeItemsListForm.CurrentNodeItem = NodeItemKind.Module;
			MainForm.Instance.nodeItemsListForm.ShowDialog(this);
			RefreshLists();
		}

		private void newApplicationButton_Click(object sender, System.EventArgs e)
		{
			MainForm.Instance.nodeItemsListForm.CurrentNodeConfig = nodeConfig;
			MainForm.Instance.nodeItemsListForm.CurrentNodeItem = NodeItemKind.Application;
			MainForm.Instance.nodeItemsListForm.ShowDialog(this);
			RefreshLists();
		}
		/// <summary>
		/// ShowDialog does not dispose the form, so RenameItem is disposed explicitly. The lists
		/// are reloaded afterwards so the new name is displayed.
		/// </summary>
		void renameAdapterButton_Click(object sender, System.EventArgs e)
		{
			AdapterConfig current = adaptersListBox.SelectedItem as AdapterConfig;
			if (current != null)
			{
				RenameItem rn = new RenameItem();
				rn.SetItem(current);
				rn.ShowDialog(this);
				rn.Dispose();
				RefreshLists();
			}
		}

		void renameModuleButton_Click(object sender, System.EventArgs e)
		{
			ModuleConfig current = modulesListBox.SelectedItem as ModuleConfig;
			if (current != null)
			{
				RenameItem rn = new RenameItem();
				rn.SetItem(current);
				rn.ShowDialog(this);
				rn.Dispose();
				RefreshLists();
			}
		}

		void renameApplicationButton_Click(object sender, System.EventArgs e)
		{
			ApplicationConfig current = applicationsListBox.SelectedItem as ApplicationConfig;
			if (current != null)
			{
				RenameItem rn = new RenameItem();
				rn.SetItem(current);
				rn.ShowDialog(this);
				rn.Dispose();
				RefreshLists();
			}
		}
	}
}
