/*
 * Drives the GUI's main form and its dialogs without showing the program. Each test first calls
 * StartMainForm, which builds MainForm through reflection and runs its Initialize. Private
 * handlers are then called by name with the arguments a menu, button or dialog would pass, and
 * private fields are read the same way. Project data goes back and forth through the form's save,
 * close and open handlers and the project folders under run/Projects. ModalDialog reads and closes
 * any message box a handler opens, so the test is not blocked. Dispose, which runs after every
 * test, puts the working folder back and disposes the form.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NetSim.Core;
using NetSim.Gui;
using Xunit;

namespace NetSim.Tests
{
	/// <summary>
	/// Jobs 15 to 17: the GUI starts, makes and keeps projects, edits the network. The forms are
	/// made without being shown (the test command gives them an X display), and their own
	/// handlers are called as the menus and buttons call them.
	/// </summary>
	public class GuiTests : MainFormTests
	{

		/// <summary>
		/// GetMethod matches by name only, so an overloaded name throws AmbiguousMatchException and
		/// a misspelt one gives null. An exception thrown inside the handler comes out wrapped in a
		/// TargetInvocationException.
		/// </summary>
		private static object Call(object target, string method, params object[] args)
		{
			return target.GetType().GetMethod(method, Any).Invoke(target, args);
		}

		/// <summary>
		/// The lookup uses the runtime type, so private fields declared only in a base class are
		/// not found. A wrong T fails the cast with InvalidCastException.
		/// </summary>
		private static T Field<T>(object target, string name)
		{
			return (T)target.GetType().GetField(name, Any).GetValue(target);
		}

		/// <summary>
		/// Read again on every use, so it is null after CloseCurrentProject and is the newly loaded
		/// project after OpenProject.
		/// </summary>
		private ProjectData Project {get {return Field<ProjectData>(main, "projectData");}}
		private GeneralData General {get {return Field<GeneralData>(main, "generalData");}}

		/// <summary>
		/// For "Net" the project file becomes run/Projects/test-Net/test-Net.xml. The folder is
		/// deleted first because the new-project handler refuses a folder that already holds a
		/// project.
		/// </summary>
		private ProjectData NewProject(string name)
		{
			// in run/Projects, where the project's extension paths (../../) reach the run folder
			string dir = Path.Combine(Paths.Run, "Projects", "test-" + name);
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
			// The dialog is never shown; only its FileName is set, to the folder, before it is
			// handed to the FileOk handler.
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.FileName = dir;
			Call(main, "newProjectFileDialog_FileOk", dialog, new CancelEventArgs());
			return Project;
		}

		/// <summary>
		/// Returns the first template whose Directory matches, and throws ArgumentException with
		/// that directory as the message if none does.
		/// </summary>
		private PredefinedObject Template(IList templates, string directory)
		{
			foreach (PredefinedObject template in templates)
				if (template.Directory == directory) return template;
			throw new ArgumentException(directory);
		}

		/// <summary>Chooses a template in the node items list form, as Node Properties' New does.</summary>
		private void AddNodeItem(NodeConfig node, NodeItemKind kind, string directory)
		{
			NodeItemsListForm form = Field<NodeItemsListForm>(main, "nodeItemsListForm");
			form.CurrentNodeConfig = node;
			form.CurrentNodeItem = kind;
			ListView list = Field<ListView>(form, "itemsListView");
			Assert.NotEqual(IntPtr.Zero, list.Handle);	// Mono's list view tells its selection only with a window
			// Every item is set, so only the matching template stays selected even when an earlier
			// call left another one selected.
			foreach (ListViewItem item in list.Items)
				item.Selected = ((PredefinedObject)item.Tag).Directory == directory;
			Call(form, "addButton_Click", null, EventArgs.Empty);
			// The Closed handler is called after Add, in the same order as when the form closes
			// once an item has been chosen.
			Call(form, "NodeItemsListForm_Closed", null, EventArgs.Empty);
		}

		[Fact]
		public void StartListsTemplatesWithIconsAndShowsErrors()
		{
			Assert.True(StartMainForm());
			ListView nodes = Field<ListView>(main, "nodesListView");
			ListView links = Field<ListView>(main, "linksListView");
			Assert.Equal("Node", nodes.Items[0].Text);
			Assert.Equal(3, links.Items.Count);
			// the default icon from the resources is image 0, the template icons follow
			Assert.Equal(1, nodes.Items[0].ImageIndex);
			Assert.Equal(3, Field<ImageList>(main, "iconsImageList").Images.Count);
			Assert.Equal(4, Field<ImageList>(main, "toolBarIconsImageList").Images.Count);
			Assert.Equal(8, General.PredefinedModules.Count);

			// a settings file naming no simulator that exists stops the start with the error form
			string bad = Path.Combine(Paths.Scratch("gui-badconfig"), "GuiConfig.xml");
			File.WriteAllText(bad, "<GuiConfig><Simulator>Missing.exe</Simulator></GuiConfig>");
			// A simulator name that cannot be found makes Initialize throw
			// DataProcessingException, and the test hands that exception to the error form.
			Exception error = Assert.Throws<DataProcessingException>(delegate { new GeneralData().Initialize(bad); });
			using (ErrorForm form = new ErrorForm())
			{
				// With false passed here, the form offers no way to continue: its button is
				// disabled and ShouldContinue stays false.
				form.SetError(error, false);
				Assert.Equal("Cannot find the simulator 'Missing.exe'.", Field<Label>(form, "messageLabel").Text);
				Assert.False(Field<Button>(form, "continueButton").Enabled);
				Assert.False(form.ShouldContinue);
			}
		}

		[Fact]
		public void NewProjectIsSavedClosedAndOpenedAgain()
		{
			Assert.True(StartMainForm());
			ProjectData project = NewProject("Net");
			string file = project.FileName;
			Assert.Equal(Path.Combine(Paths.Run, "Projects", "test-Net", "test-Net.xml"), file);
			project.AddBasicItem((PredefinedNode)General.PredefinedNodes[0], new Point(30, 40));
			// Adding an item marks the project as modified; the save through the toolbar clears
			// the flag again.
			Assert.True(project.Modified);

			// The toolbar handler gets the save button in its event arguments, as a real click
			// would pass it.
			Call(main, "mainToolBar_ButtonClick", null, new ToolBarButtonClickEventArgs(Field<ToolBarButton>(main, "saveToolBarButton")));
			Assert.False(project.Modified);
			// The call returns true because the project was just saved.
			Assert.True((bool)Call(main, "CloseCurrentProject"));
			Assert.Null(Project);
			Assert.Empty(Field<Panel>(main, "mainPanel").Controls);

			Call(main, "OpenProject", file);
			DisplayElement node = (DisplayElement)Project.GetObjectList(BasicObjectKind.Node)[0];
			Assert.Equal("Node", node.Name);
			Assert.Equal(new Point(30, 40), node.Location);
			// The save writes the node's settings into Nodes/<node name>/Config.xml next to the
			// project file.
			Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(file), "Nodes", "Node", "Config.xml")));
			Assert.False(Project.Modified);

			// A fresh ProjectData loading a missing file fails with DataProcessingException, and
			// its message says the file was not found.
			Exception missing = Assert.Throws<DataProcessingException>(delegate { new ProjectData().Load(file + ".missing"); });
			Assert.Contains("was not found", missing.Message);

			// saved at 200% with the panel scrolled, the project opens at 100% with the places halved
			main.Show();
			// A second node placed far out at (900, 600) gives the panel room to scroll.
			Project.AddBasicItem((PredefinedNode)General.PredefinedNodes[0], new Point(900, 600));
			ComboBox zoom = Field<ComboBox>(main, "zoomComboBox");
			zoom.Text = "200%";
			// The zoom only takes effect through the Validating handler; setting the text alone
			// does not apply it.
			Call(main, "zoomComboBox_Validating", zoom, new CancelEventArgs());
			node = (DisplayElement)Project.GetObjectList(BasicObjectKind.Node)[0];
			Point zoomed = node.Location;
			Field<Panel>(main, "mainPanel").AutoScrollPosition = new Point(200, 150);
			// Scrolling moves the node on screen, so its Location now differs from the value read
			// at 200%.
			Assert.NotEqual(zoomed, node.Location);
			Call(main, "fileSaveMenuItem_Click", null, EventArgs.Empty);
			Assert.True((bool)Call(main, "CloseCurrentProject"));
			Call(main, "OpenProject", file);
			// The saved place drops both the scroll offset and the zoom: a node shown at (60, 80)
			// at 200% opens at (30, 40), with integer halving.
			Assert.Equal(new Point(zoomed.X / 2, zoomed.Y / 2), ((DisplayElement)Project.GetObjectList(BasicObjectKind.Node)[0]).Location);
		}

		[Fact]
		public void NewProjectOverAnotherProjectsFolderLeavesIt()
		{
			Assert.True(StartMainForm());
			string dir = Path.Combine(Paths.Run, "Projects", "test-Taken");
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "test-Taken.xml"), "<NetSim><Network/></NetSim>");
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.FileName = dir;
			// The handler reports the failure in a modal message box, which ModalDialog reads and
			// closes.
			string error = ModalDialog(delegate { Call(main, "newProjectFileDialog_FileOk", dialog, new CancelEventArgs()); });
			Assert.StartsWith("Cannot create new project: Error creating the project: ", error);
			Assert.Equal("<NetSim><Network/></NetSim>", File.ReadAllText(Path.Combine(dir, "test-Taken.xml")));
			Assert.Null(Project);
		}

		[Fact]
		public void ProjectInAFolderWithASpaceKeepsNamesAndOpensConfigInTheEditor()
		{
			Assert.True(StartMainForm());
			string dir = Path.Combine(Paths.Scratch("gui-space"), "My network");
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "net.xml");
			File.WriteAllText(Path.Combine(dir, "wire.xml"), "<SimpleLink/>");
			// The node name uses XML entities, which load as R&D "lab" <1>.
			File.WriteAllText(file, "<NetSim><Network><Links><Link name=\"Wire\" class=\"NetSim.Core.SimpleLink\" config=\"wire.xml\"/></Links>" +
				"<Nodes><Node name=\"R&amp;D &quot;lab&quot; &lt;1&gt;\" class=\"NetSim.Core.Node\"/></Nodes></Network></NetSim>");

			// a name the GUI data does not know yet is added to it, and read back after a save
			ProjectData project = new ProjectData();
			// Loaded and saved by its own ProjectData and only then opened by the form, so the
			// name and the place have to survive a write.
			project.Load(file);
			DisplayElement node = (DisplayElement)project.GetObjectList(BasicObjectKind.Node)[0];
			Assert.Equal("R&D \"lab\" <1>", node.Name);
			node.MoveXY(50, 60);
			Point moved = node.Location;
			project.Save();
			Call(main, "OpenProject", file);
			node = (DisplayElement)Project.GetObjectList(BasicObjectKind.Node)[0];
			Assert.Equal("R&D \"lab\" <1>", node.Name);
			Assert.Equal(moved, node.Location);

			// Edit configuration file gives the editor the whole path
			string editor = Path.Combine(Path.GetDirectoryName(dir), "editor.sh");
			// The script copies its first argument to <script path>.opened. A copy holding
			// wire.xml's text shows that the editor got the whole path, space included.
			File.WriteAllText(editor, "#!/bin/sh\ncp \"$1\" \"$0.opened\"\n");
			System.Diagnostics.Process.Start("chmod", "+x \"" + editor + "\"").WaitForExit();
			typeof(GeneralData).GetField("externalEditor", Any).SetValue(General, editor);
			// The menu handler acts on DisplayElement.LastSelected, here the project's only link.
			DisplayElement.LastSelected = (DisplayElement)Project.GetObjectList(BasicObjectKind.Link)[0];
			Call(main, "editConfigFileMenuItem_Click", null, EventArgs.Empty);
			// The editor runs as a separate process, so the test waits for its copy for up to 100
			// × 100 ms.
			for (int i = 0; i < 100 && !File.Exists(editor + ".opened"); i++)
				System.Threading.Thread.Sleep(100);
			Assert.Equal("<SimpleLink/>", File.ReadAllText(editor + ".opened"));
		}

		[Fact]
		public void EditedNetworkIsKeptAndRunsInTheConsole()
		{
			Assert.True(StartMainForm());
			ProjectData project = NewProject("Edit");
			string dir = Path.GetDirectoryName(project.FileName);
			PredefinedNode nodeTemplate = (PredefinedNode)General.PredefinedNodes[0];
			DisplayElement alpha = project.AddBasicItem(nodeTemplate, new Point(10, 10));
			DisplayElement beta = project.AddBasicItem(nodeTemplate, new Point(200, 10));
			PredefinedLink wireTemplate = (PredefinedLink)Template(General.PredefinedLinks, "SimpleLink");
			DisplayElement wire = project.AddBasicItem(wireTemplate, new Point(100, 120));
			DisplayElement spare = project.AddBasicItem(wireTemplate, new Point(300, 120));
			// The second element made from a template gets a number after its name: Node1, and
			// likewise Wire1.
			Assert.Equal("Node1", beta.Name);
			Assert.Equal("Wire1", spare.Name);

			// adapters from the templates, joined to links in Node Properties
			NodeConfig alphaConfig = (NodeConfig)alpha.Config;
			NodeConfig betaConfig = (NodeConfig)beta.Config;
			AddNodeItem(alphaConfig, NodeItemKind.Adapter, "SimpleAdapter");
			AddNodeItem(betaConfig, NodeItemKind.Adapter, "SimpleAdapter");
			// Choosing in the links box joins the selected adapter at once. The form is disposed
			// without OK, and the reopened project still shows both adapters on Wire.
			using (NodeProperties properties = new NodeProperties())
			{
				properties.SetElement(alpha);
				Call(properties, "NodeProperties_Load", null, EventArgs.Empty);
				Field<ListBox>(properties, "adaptersListBox").SelectedIndex = 0;
				ComboBox links = Field<ComboBox>(properties, "linksComboBox");
				links.SelectedIndex = links.FindStringExact("Wire");
			}
			((AdapterConfig)betaConfig.GetItems(NodeItemKind.Adapter)[0]).SetLink((LinkConfig)spare.Config);
			// deleting a link takes its adapters off it
			project.DeleteBasicItem(spare);
			Assert.Equal("", ((AdapterConfig)betaConfig.GetItems(NodeItemKind.Adapter)[0]).Link);
			Assert.False(Directory.Exists(Path.Combine(dir, "Links", "Wire1")));
			((AdapterConfig)betaConfig.GetItems(NodeItemKind.Adapter)[0]).SetLink((LinkConfig)wire.Config);

			// a module's config file follows its node's and its own new names, and goes with it
			AddNodeItem(alphaConfig, NodeItemKind.Module, "IPModule");
			// Names with a directory separator are rejected for nodes and for node items alike.
			Exception bad = Assert.Throws<DataProcessingException>(delegate { alpha.Rename("Al/pha"); });
			Assert.Equal("Name cannot contain directory separator: '/'.", bad.Message);
			alpha.Rename("Alpha");
			NodeItemConfig module = (NodeItemConfig)alphaConfig.GetItems(NodeItemKind.Module)[0];
			Assert.Throws<DataProcessingException>(delegate { module.Rename("I/P"); });
			module.Rename("IPv4");
			// The saved text shows the module's config path built from the node's new name and the
			// module's new name.
			Assert.Contains("config=\"Nodes/Alpha/Modules/IPv4/ip.xml\"", SavedText(project));
			Assert.True(File.Exists(Path.Combine(dir, "Nodes", "Alpha", "Modules", "IPv4", "ip.xml")));
			// Removing the module deletes its folder under the node.
			project.RemoveNodeItem(alphaConfig, module);
			Assert.False(Directory.Exists(Path.Combine(dir, "Nodes", "Alpha", "Modules", "IPv4")));

			Call(main, "fileSaveMenuItem_Click", null, EventArgs.Empty);
			Assert.True((bool)Call(main, "CloseCurrentProject"));
			Call(main, "OpenProject", project.FileName);
			IList nodes = Project.GetObjectList(BasicObjectKind.Node);
			Assert.Equal("Alpha", ((DisplayElement)nodes[0]).Name);
			foreach (DisplayElement node in nodes)
				Assert.Equal("Wire", ((AdapterConfig)((NodeConfig)node.Config).GetItems(NodeItemKind.Adapter)[0]).Link);
			Assert.Empty(((NodeConfig)((DisplayElement)nodes[0]).Config).GetItems(NodeItemKind.Module));

			// the console program runs the project in its folder, as Simulate does
			string output;
			// Started in the project folder with a relative file name, so the paths inside the
			// project resolve from there.
			using (System.Diagnostics.Process console = ConsoleProgram.Start("test-Edit.xml", dir))
			{
				// The output is read asynchronously before any input is written, so the child
				// process cannot block on a full output pipe.
				var stdout = console.StandardOutput.ReadToEndAsync();
				console.StandardInput.Write("list nodes\nexit\n");
				console.StandardInput.Close();
				Assert.True(console.WaitForExit(60000));
				// Standard error is read only after exit, and its text is added after the standard
				// output.
				output = stdout.Result + console.StandardError.ReadToEnd();
			}
			Assert.Contains("Alpha [enabled]", output);
			Assert.Contains("Node1 [enabled]", output);
		}

		/// <summary>The project file's text as Save would write it.</summary>
		private static string SavedText(ProjectData project)
		{
			System.Xml.XmlDocument document;
			project.SaveDocument(out document);
			return document.OuterXml;
		}
	}

	/// <summary>The main form started as Main does, and put away after each test.</summary>
	public abstract class MainFormTests : IDisposable
	{
		/// <summary>
		/// Covers instance members only; the static instance field is looked up with its own flags.
		/// </summary>
		protected const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		/// <summary>
		/// Captured when the test object is built, because StartMainForm changes the working folder
		/// for the whole process.
		/// </summary>
		private readonly string savedDirectory = Environment.CurrentDirectory;
		protected MainForm main;

		/// <summary>
		/// Virtual so that GuiRunTests can stop the simulator before the form is disposed.
		/// </summary>
		public virtual void Dispose()
		{
			Environment.CurrentDirectory = savedDirectory;
			if (main != null) main.Dispose();
		}

		/// <summary>
		/// Runs the call and returns what the modal dialog it opens says (its caption and texts),
		/// closing it; null when it opens none.
		/// </summary>
		protected static string ModalDialog(Action call)
		{
			// Stays null unless a timer tick finds a modal form. If the call opens several dialogs
			// one after another, the last one read is what is returned.
			string seen = null;
			using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
			{
				// A Windows Forms timer ticks on the UI thread while ShowDialog is pumping
				// messages inside call(). The tick can therefore read the dialog, and its Close
				// lets ShowDialog return.
				timer.Interval = 100;
				timer.Tick += delegate
				{
					foreach (Form form in Application.OpenForms)
						if (form.Modal)
						{
							// For a caption "Error" and a text "X" the result is "Error: X".
							seen = form.Text + ":";
							// Mono's message box draws its text itself
							FieldInfo message = form.GetType().GetField("msgbox_text", Any);
							if (message != null) seen += " " + message.GetValue(form);
							foreach (Control control in form.Controls)
								if (control is Label) seen += " " + control.Text;
							form.Close();
							return;
						}
				};
				timer.Start();
				call();
			}
			return seen;
		}

		/// <summary>Starts the main form as Main does, in run/ where GuiConfig.xml is.</summary>
		protected bool StartMainForm()
		{
			Environment.CurrentDirectory = Paths.Run;
			// Uses the parameterless constructor, whether it is public or not.
			main = (MainForm)typeof(MainForm).GetConstructor(Any, null, Type.EmptyTypes, null).Invoke(null);
			// The private static instance field is set before Initialize runs, so anything reached
			// through it during the start sees this form.
			typeof(MainForm).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, main);
			// The splash screen only lives for the length of Initialize. The bool that Initialize
			// returns is what the tests assert is true.
			using (SplashScreen splash = new SplashScreen())
				return (bool)typeof(MainForm).GetMethod("Initialize", Any).Invoke(main, new object[] {splash});
		}
	}
}
