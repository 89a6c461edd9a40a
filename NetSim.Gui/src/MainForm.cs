/*
 * Runs the simulator's main window. Main shows a splash, parses the arguments, builds the single
 * MainForm, loads the GUI configuration through Initialize, and only then starts the message loop.
 * An open project is held in projectData, which the rest of the form checks for null. Opening,
 * creating and closing a project switch the project controls, and SetFocusSimulatorControls
 * switches Start, Stop, Pause and the console according to whether the simulator runs. Display
 * elements on mainPanel share static mouse handlers that drag them and invalidate the connection
 * lines that RepaintElement draws. Console output goes to the Output tab, and
 * WriteToCommandTextBox brings text from other threads to the command tab on the window's thread.
 */
namespace NetSim.Gui {
  using System;
  using System.Drawing;
  using System.Drawing.Drawing2D;
  using System.Collections;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Windows.Forms;
  using System.Threading;
  using System.IO;
  using System.Net;
  using System.Reflection;
  using NetSim.Core;
  using Microsoft.Win32;
  
  /// <summary>
  /// The constructor is private, and Main assigns the static instance, so every static handler and
  /// every other class reaches the form through Instance.
  /// </summary>
  public class MainForm : System.Windows.Forms.Form {
    // application caption
    private const String DefaultCaption = "Network Simulator";
    // default paths
    internal const String NewProjectFile  = @"Templates/Projects/NewProject/NewProject.xml";
    // constants
    private const String ProjectExtension = "xml";
    /// <summary>
    /// The collapsed height of the bottom tab control, in pixels. BottomTabControlHide treats an
    /// exact match with this height as the collapsed state.
    /// </summary>
    private const int hiddenBottomTabHeight = 25;
    // components
    private MainMenu mainMenu;
    private TabPage nodesTabPage;
    private TabPage linksTabPage;
    private TabControl leftTabControl;
    private ListView nodesListView;
    private ListView linksListView;
    /// <summary>
    /// The list views use it as their large image list, and GetImage appends to it every icon file
    /// it loads. Image 0 is the built-in default.
    /// </summary>
    internal ImageList iconsImageList;
    private StatusBar statusBar1;
    private global::System.Windows.Forms.TabControl bottomTabControl;
    private TabPage outputTabPage;
    private global::System.Windows.Forms.Splitter bottomSplitter;
    private TabPage errorsTabPage;
    private TextBox outputTextBox;
    private ToolBar mainToolBar;
    private ToolBarButton startToolBarButton;
    private ToolBarButton stopToolBarButton;
    private ImageList toolBarIconsImageList;
    private ToolBarButton separator1;
    private IContainer components;
    private MenuItem fileOpenMenuItem;
    private MenuItem fileSaveMenuItem;
    private MenuItem filePrintMenuItem;
    private MenuItem fileExitMenuItem;
    private MenuItem fileNewMenuItem;
    private OpenFileDialog openProjectFileDialog;
    private SaveFileDialog newProjectFileDialog;
    private MenuItem fileSeparatorMenuItem1;
    private MenuItem fileSeparatorMenuItem2;
    private MenuItem fileCloseMenuItem;
    private MenuItem propertiesMenuItem;
    private MenuItem renameMenuItem;
    private MenuItem fileMenuItem;
    private MenuItem helpMenuItem;
    private MenuItem helpAboutMenuItem;
    private MenuItem simulationMenuItem;
    private MenuItem simulationStartMenuItem;
    private MenuItem simulationStopMenuItem;
    private MenuItem simulationPauseMenuItem;
    private MenuItem deleteMenuItem;
    private MenuItem editConfigFileMenuItem;
    private MenuItem captionMenuItem;
    private Panel leftPanel;
    private Splitter leftSplitter;
    private Label leftDescriptionLabel;
    private Splitter leftDescriptionSplitter;
    /// <summary>
    /// The drawing canvas. DisplayElement.Create parents each element and its label here, and its
    /// scroll position and size drive zoom, centring and position saving.
    /// </summary>
    internal Panel mainPanel;
    private ListView errorsListView;
    private ColumnHeader iconColumnHeader;
    private ColumnHeader descColumnHeader;
    private MenuItem toolsMenuItem;
    private MenuItem toolsAdaptersMenuItem;
    private MenuItem toolsModulesMenuItem;
    private MenuItem toolsApplicationsMenuItem;
    global::System.Windows.Forms.ComboBox zoomComboBox;
    global::System.Windows.Forms.Label label1;
    /// <summary>
    /// DisplayElement.Create attaches this menu to every element picture. Its handlers act on
    /// DisplayElement.LastSelected, which pictureBox_MouseDown sets before the menu opens.
    /// </summary>
    internal global::System.Windows.Forms.ContextMenu nodeContextMenu;
    global::System.Windows.Forms.PrintDialog printDialog;
    /// <summary>
    /// Initialize creates this once and fills it for adapters, modules and applications. The Tools
    /// menu items reuse it and switch the shown kind through CurrentNodeItem.
    /// </summary>
    internal NodeItemsListForm nodeItemsListForm;
    /// <summary>
    /// Loaded from the GUI configuration file in Initialize. It supplies the root directory, the
    /// simulator path, the external editor and the predefined object lists.
    /// </summary>
    internal GeneralData generalData;
    MenuItem appearanceMenuItem;
    MenuItem menuItem1;
    MenuItem toolsCenterDiagramMenuItem;
    private TabPage commandTabPage;
    internal System.Windows.Forms.TextBox commandTextBox;
    private System.Windows.Forms.Label commandDescriptionLabel;
    private System.Windows.Forms.ToolBarButton pauseToolBarButton;
    private System.Windows.Forms.CheckBox autoHideCheckBox;
    private System.Windows.Forms.ToolBarButton saveToolBarButton;
    private System.Windows.Forms.MenuItem enableDisableMenuItem;
    private System.Windows.Forms.MenuItem helpCheckForUpdatesMenuItem;
    private System.Windows.Forms.OpenFileDialog openMainConfigFileDialog;
    private System.Windows.Forms.MenuItem helpLicenseMenuItem;
    // project
    internal ProjectData projectData = null;
    // connection info
    private float   DefaultConnectionWidth = 3;
    /// <summary>
    /// One pen is reused for every connection line. RepaintElement resets its width and color
    /// before each line, so no earlier setting carries over.
    /// </summary>
    private Pen     connectionDrawPen = new Pen(Color.FromKnownColor(KnownColor.DarkBlue), 3);
    private Pen     connectionDeletePen = new Pen(Color.FromKnownColor(KnownColor.Window), 3);
    
    // images
    /////////////////////////////////////////////////////////////////////        
    private ArrayList iconsImageListPaths = new ArrayList();
    /// <summary>
    /// Runs in parallel with iconsImageListPaths, and the same position holds a path and its
    /// bitmap. Initialize puts an empty path and a null image at position 0 for the default icon.
    /// </summary>
    private ArrayList iconsImageListImages = new ArrayList();

    /// <summary>
    /// Returns the image for an icon file and its index. A path seen before is served from the
    /// cached bitmap without reading the file again. A new path is decoded once and added to the
    /// image list, and the path and bitmap are appended to the two parallel lists.
    /// </summary>
    internal System.Drawing.Image GetImage(String path, out int index) {
      if (!File.Exists(path)) {
        // A missing file falls back to image 0, the built-in default, and never throws.
        index = 0; //default image
        return this.iconsImageList.Images[index];
      }
      //start at 1, because 0 is the default icon image, which has no path
      for(int i = 1; i < this.iconsImageListPaths.Count; i++) 
        if (((String)this.iconsImageListPaths[i]).Equals(path)) {
          index = i;
          return (System.Drawing.Image)this.iconsImageListImages[i];
                     }

      // Throws if the file exists but cannot be decoded as an image. That exception passes to the
      // caller.
      Bitmap newImage = new Bitmap(path);
      //add to the images list
      index = this.iconsImageList.Images.Add(newImage, Color.Empty);
      //now to the arraylists
      this.iconsImageListPaths.Add(path);
      this.iconsImageListImages.Add(newImage);
      
      return newImage;
    }

    /////////////////////////////////////////////////////////////////////        
    
    // singleton
    private static MainForm instance;
    /// <summary>
    /// Asserts in debug builds that Main has already set the instance. Release builds return null
    /// when it has not.
    /// </summary>
    public static MainForm Instance {
      get { 
            Debug.Assert(instance != null); 
            return instance; 
          }
    }
    
    ////////////////////////////////////////////////
    // Constructor
    private MainForm() {
      // Only builds the controls. Console redirection, the configuration and the predefined lists
      // are set up later by Initialize, which Main calls after it sets the instance.
      InitializeComponent();
    }

    /// <summary>
    /// A relative name, resolved against the current directory, unless ParseArgs replaces it with
    /// the full path given after "-c".
    /// </summary>
    private static string ConfigFile = "GuiConfig.xml";    
    /// <summary>
    /// Set by ParseArgs to the last existing project path on the command line. It is read once in
    /// MainForm_Load.
    /// </summary>
    private static string FirstProjectToOpen = null;
    
    /// <summary>
    /// Returns false only when the configuration file is missing and the user declines to locate
    /// it, or cancels the dialog. Exceptions from loading the configuration pass up to Main, which
    /// shows them in the error form.
    /// </summary>
    private bool Initialize(SplashScreen splash) {
      // redirect standard output
      Console.Out = new GuiConsoleWriter(this.outputTextBox);
      // Console.Out was just replaced, so this text appears in the Output tab rather than on a
      // real console.
      Console.WriteLine("Initializing Application...");
      //this must be followed, because index 0 is the default image (no path attached)
      this.iconsImageListPaths.Add(String.Empty);
      this.iconsImageListImages.Add(null);
      //
      mainPanel.Paint += new PaintEventHandler(this.mainPanel_Paint);
      // init general settings
      String configFile = ConfigFile;
      if (!File.Exists(configFile)) {
        // The splash is hidden so the message box and file dialog are not covered by it. Returning
        // false ends startup without running the form.
        splash.Visible = false;
        String msg = String.Format("Cannot find main configuration file '{0}'. Would you like to locate it yourself? If not, application will close.", ConfigFile);
        DialogResult res = MessageBox.Show(this, msg, "NetSim: Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
        if (res == DialogResult.Yes) {
          DialogResult openResult = this.openMainConfigFileDialog.ShowDialog();
          if (openResult == DialogResult.OK && File.Exists(this.openMainConfigFileDialog.FileName)) {
            configFile = this.openMainConfigFileDialog.FileName;
            // as with -c, relative paths in the located file resolve from its folder
            Environment.CurrentDirectory = Path.GetDirectoryName(configFile);
          }
          else res = DialogResult.No;
        }
        splash.Visible = true;
        if (res == DialogResult.No) return false;
      }
      // The predefined lists below read generalData, so it must be initialized first.
      this.generalData = new GeneralData();
      this.generalData.Initialize(configFile);
      
      Console.WriteLine("Initialized.");
      // init predefined lists
      InitPredefinedNodesList(this.nodesListView.Items, this.generalData.PredefinedNodes);
      InitPredefinedLinksList(this.linksListView.Items, this.generalData.PredefinedLinks);
      // init node items
      this.nodeItemsListForm = new NodeItemsListForm();
      // The three node item kinds are loaded into one shared form. Each call fills the list for
      // its kind.
      this.nodeItemsListForm.Initialize(NodeItemKind.Adapter, this.generalData.PredefinedAdapters);
      this.nodeItemsListForm.Initialize(NodeItemKind.Module, this.generalData.PredefinedModules);
      this.nodeItemsListForm.Initialize(NodeItemKind.Application, this.generalData.PredefinedApplications);
      return true;
    }

    /// <summary>
    /// Disposes the designer container, which owns the two image lists, and then the form's own
    /// controls through the base class.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (components != null) 
          components.Dispose();
      }
      base.Dispose(disposing);
    }

    ////////////////////////////////////////////////
    #region Windows Form Designer generated code
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
      this.mainMenu = new System.Windows.Forms.MainMenu();
      this.fileMenuItem = new System.Windows.Forms.MenuItem();
      this.fileNewMenuItem = new System.Windows.Forms.MenuItem();
      this.fileOpenMenuItem = new System.Windows.Forms.MenuItem();
      this.fileSaveMenuItem = new System.Windows.Forms.MenuItem();
      this.fileCloseMenuItem = new System.Windows.Forms.MenuItem();
      this.fileSeparatorMenuItem1 = new System.Windows.Forms.MenuItem();
      this.filePrintMenuItem = new System.Windows.Forms.MenuItem();
      this.fileSeparatorMenuItem2 = new System.Windows.Forms.MenuItem();
      this.fileExitMenuItem = new System.Windows.Forms.MenuItem();
      this.simulationMenuItem = new System.Windows.Forms.MenuItem();
      this.simulationStartMenuItem = new System.Windows.Forms.MenuItem();
      this.simulationStopMenuItem = new System.Windows.Forms.MenuItem();
      this.simulationPauseMenuItem = new System.Windows.Forms.MenuItem();
      this.toolsMenuItem = new System.Windows.Forms.MenuItem();
      this.toolsAdaptersMenuItem = new System.Windows.Forms.MenuItem();
      this.toolsModulesMenuItem = new System.Windows.Forms.MenuItem();
      this.toolsApplicationsMenuItem = new System.Windows.Forms.MenuItem();
      this.menuItem1 = new System.Windows.Forms.MenuItem();
      this.toolsCenterDiagramMenuItem = new System.Windows.Forms.MenuItem();
      this.helpMenuItem = new System.Windows.Forms.MenuItem();
      this.helpCheckForUpdatesMenuItem = new System.Windows.Forms.MenuItem();
      this.helpAboutMenuItem = new System.Windows.Forms.MenuItem();
      this.helpLicenseMenuItem = new System.Windows.Forms.MenuItem();
      this.leftTabControl = new System.Windows.Forms.TabControl();
      this.nodesTabPage = new System.Windows.Forms.TabPage();
      this.nodesListView = new System.Windows.Forms.ListView();
      this.iconsImageList = new System.Windows.Forms.ImageList(this.components);
      this.linksTabPage = new System.Windows.Forms.TabPage();
      this.linksListView = new System.Windows.Forms.ListView();
      this.bottomTabControl = new global::System.Windows.Forms.TabControl();
      this.outputTabPage = new System.Windows.Forms.TabPage();
      this.outputTextBox = new System.Windows.Forms.TextBox();
      this.commandTabPage = new System.Windows.Forms.TabPage();
      this.commandTextBox = new System.Windows.Forms.TextBox();
      this.commandDescriptionLabel = new System.Windows.Forms.Label();
      this.errorsTabPage = new System.Windows.Forms.TabPage();
      this.errorsListView = new System.Windows.Forms.ListView();
      this.iconColumnHeader = new System.Windows.Forms.ColumnHeader();
      this.descColumnHeader = new System.Windows.Forms.ColumnHeader();
      this.bottomSplitter = new global::System.Windows.Forms.Splitter();
      this.statusBar1 = new System.Windows.Forms.StatusBar();
      this.mainToolBar = new System.Windows.Forms.ToolBar();
      this.saveToolBarButton = new System.Windows.Forms.ToolBarButton();
      this.separator1 = new System.Windows.Forms.ToolBarButton();
      this.startToolBarButton = new System.Windows.Forms.ToolBarButton();
      this.stopToolBarButton = new System.Windows.Forms.ToolBarButton();
      this.pauseToolBarButton = new System.Windows.Forms.ToolBarButton();
      this.toolBarIconsImageList = new System.Windows.Forms.ImageList(this.components);
      this.openProjectFileDialog = new System.Windows.Forms.OpenFileDialog();
      this.newProjectFileDialog = new System.Windows.Forms.SaveFileDialog();
      this.zoomComboBox = new global::System.Windows.Forms.ComboBox();
      this.label1 = new global::System.Windows.Forms.Label();
      this.printDialog = new global::System.Windows.Forms.PrintDialog();
      this.nodeContextMenu = new global::System.Windows.Forms.ContextMenu();
      this.captionMenuItem = new System.Windows.Forms.MenuItem();
      this.enableDisableMenuItem = new System.Windows.Forms.MenuItem();
      this.propertiesMenuItem = new System.Windows.Forms.MenuItem();
      this.renameMenuItem = new System.Windows.Forms.MenuItem();
      this.deleteMenuItem = new System.Windows.Forms.MenuItem();
      this.editConfigFileMenuItem = new System.Windows.Forms.MenuItem();
      this.appearanceMenuItem = new System.Windows.Forms.MenuItem();
      this.leftPanel = new System.Windows.Forms.Panel();
      this.leftDescriptionSplitter = new System.Windows.Forms.Splitter();
      this.leftDescriptionLabel = new System.Windows.Forms.Label();
      this.leftSplitter = new System.Windows.Forms.Splitter();
      this.mainPanel = new System.Windows.Forms.Panel();
      this.autoHideCheckBox = new System.Windows.Forms.CheckBox();
      this.openMainConfigFileDialog = new System.Windows.Forms.OpenFileDialog();
      this.leftTabControl.SuspendLayout();
      this.nodesTabPage.SuspendLayout();
      this.linksTabPage.SuspendLayout();
      this.bottomTabControl.SuspendLayout();
      this.outputTabPage.SuspendLayout();
      this.commandTabPage.SuspendLayout();
      this.errorsTabPage.SuspendLayout();
      this.leftPanel.SuspendLayout();
      this.SuspendLayout();
      // 
      // mainMenu
      // 
      this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                              this.fileMenuItem,
                                                                              this.simulationMenuItem,
                                                                              this.toolsMenuItem,
                                                                              this.helpMenuItem});
      // 
      // fileMenuItem
      // 
      this.fileMenuItem.Index = 0;
      this.fileMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                  this.fileNewMenuItem,
                                                                                  this.fileOpenMenuItem,
                                                                                  this.fileSaveMenuItem,
                                                                                  this.fileCloseMenuItem,
                                                                                  this.fileSeparatorMenuItem1,
                                                                                  this.filePrintMenuItem,
                                                                                  this.fileSeparatorMenuItem2,
                                                                                  this.fileExitMenuItem});
      this.fileMenuItem.Text = "&File";
      // 
      // fileNewMenuItem
      // 
      this.fileNewMenuItem.Index = 0;
      this.fileNewMenuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlN;
      this.fileNewMenuItem.Text = "&New Project ...";
      this.fileNewMenuItem.Click += new System.EventHandler(this.fileNewMenuItem_Click);
      // 
      // fileOpenMenuItem
      // 
      this.fileOpenMenuItem.Index = 1;
      this.fileOpenMenuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlO;
      this.fileOpenMenuItem.Text = "&Open ...";
      this.fileOpenMenuItem.Click += new System.EventHandler(this.fileOpenMenuItem_Click);
      // 
      // fileSaveMenuItem
      // 
      this.fileSaveMenuItem.Index = 2;
      this.fileSaveMenuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
      this.fileSaveMenuItem.Text = "&Save";
      this.fileSaveMenuItem.Click += new System.EventHandler(this.fileSaveMenuItem_Click);
      // 
      // fileCloseMenuItem
      // 
      this.fileCloseMenuItem.Index = 3;
      this.fileCloseMenuItem.Text = "Close";
      this.fileCloseMenuItem.Click += new System.EventHandler(this.fileCloseMenuItem_Click);
      // 
      // fileSeparatorMenuItem1
      // 
      this.fileSeparatorMenuItem1.Index = 4;
      this.fileSeparatorMenuItem1.Text = "-";
      this.fileSeparatorMenuItem1.Visible = false;
      // 
      // filePrintMenuItem
      // 
      this.filePrintMenuItem.Index = 5;
      this.filePrintMenuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlP;
      this.filePrintMenuItem.Text = "&Print ...";
      this.filePrintMenuItem.Visible = false;
      this.filePrintMenuItem.Click += new System.EventHandler(this.filePrintMenuItem_Click);
      // 
      // fileSeparatorMenuItem2
      // 
      this.fileSeparatorMenuItem2.Index = 6;
      this.fileSeparatorMenuItem2.Text = "-";
      // 
      // fileExitMenuItem
      // 
      this.fileExitMenuItem.Index = 7;
      this.fileExitMenuItem.Shortcut = System.Windows.Forms.Shortcut.AltF4;
      this.fileExitMenuItem.Text = "E&xit";
      this.fileExitMenuItem.Click += new System.EventHandler(this.fileExitMenuItem_Click);
      // 
      // simulationMenuItem
      // 
      this.simulationMenuItem.Enabled = false;
      this.simulationMenuItem.Index = 1;
      this.simulationMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                        this.simulationStartMenuItem,
                                                                                        this.simulationStopMenuItem,
                                                                                        this.simulationPauseMenuItem});
      this.simulationMenuItem.Text = "&Simulation";
      // 
      // simulationStartMenuItem
      // 
      this.simulationStartMenuItem.Index = 0;
      this.simulationStartMenuItem.Text = "Start";
      this.simulationStartMenuItem.Click += new System.EventHandler(this.simulationStartMenuItem_Click);
      // 
      // simulationStopMenuItem
      // 
      this.simulationStopMenuItem.Enabled = false;
      this.simulationStopMenuItem.Index = 1;
      this.simulationStopMenuItem.Text = "Stop";
      this.simulationStopMenuItem.Click += new System.EventHandler(this.simulationStopMenuItem_Click);
      // 
      // simulationPauseMenuItem
      // 
      this.simulationPauseMenuItem.Enabled = false;
      this.simulationPauseMenuItem.Index = 2;
      this.simulationPauseMenuItem.Text = "Pause";
      this.simulationPauseMenuItem.Click += new System.EventHandler(this.simulationPauseMenuItem_Click);
      // 
      // toolsMenuItem
      // 
      this.toolsMenuItem.Index = 2;
      this.toolsMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                   this.toolsAdaptersMenuItem,
                                                                                   this.toolsModulesMenuItem,
                                                                                   this.toolsApplicationsMenuItem,
                                                                                   this.menuItem1,
                                                                                   this.toolsCenterDiagramMenuItem});
      this.toolsMenuItem.Text = "&Tools";
      // 
      // toolsAdaptersMenuItem
      // 
      this.toolsAdaptersMenuItem.Index = 0;
      this.toolsAdaptersMenuItem.Text = "&Adapters ...";
      this.toolsAdaptersMenuItem.Click += new System.EventHandler(this.toolsAdaptersMenuItem_Click);
      // 
      // toolsModulesMenuItem
      // 
      this.toolsModulesMenuItem.Index = 1;
      this.toolsModulesMenuItem.Text = "&Modules ...";
      this.toolsModulesMenuItem.Click += new System.EventHandler(this.toolsModulesMenuItem_Click);
      // 
      // toolsApplicationsMenuItem
      // 
      this.toolsApplicationsMenuItem.Index = 2;
      this.toolsApplicationsMenuItem.Text = "A&pplications ...";
      this.toolsApplicationsMenuItem.Click += new System.EventHandler(this.toolsApplicationsMenuItem_Click);
      // 
      // menuItem1
      // 
      this.menuItem1.Index = 3;
      this.menuItem1.Text = "-";
      // 
      // toolsCenterDiagramMenuItem
      // 
      this.toolsCenterDiagramMenuItem.Index = 4;
      this.toolsCenterDiagramMenuItem.Text = "Center diagram";
      this.toolsCenterDiagramMenuItem.Click += new System.EventHandler(this.toolsCenterDiagramMenuItem_Click);
      // 
      // helpMenuItem
      // 
      this.helpMenuItem.Index = 3;
      this.helpMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                  this.helpCheckForUpdatesMenuItem,
                                                                                  this.helpAboutMenuItem,
                                                                                  this.helpLicenseMenuItem});
      this.helpMenuItem.Text = "&Help";
      // 
      // helpCheckForUpdatesMenuItem
      // 
      this.helpCheckForUpdatesMenuItem.Index = 0;
      this.helpCheckForUpdatesMenuItem.Text = "Check for updates";
      this.helpCheckForUpdatesMenuItem.Click += new System.EventHandler(this.helpCheckForUpdatesMenuItem_Click);
      // 
      // helpAboutMenuItem
      // 
      this.helpAboutMenuItem.Index = 1;
      this.helpAboutMenuItem.Text = "About ...";
      this.helpAboutMenuItem.Click += new System.EventHandler(this.helpAboutMenuItem_Click);
      // 
      // helpLicenseMenuItem
      // 
      this.helpLicenseMenuItem.Index = 2;
      this.helpLicenseMenuItem.Text = "License";
      this.helpLicenseMenuItem.Click += new System.EventHandler(this.helpLicenseMenuItem_Click);
      // 
      // leftTabControl
      // 
      this.leftTabControl.Controls.Add(this.nodesTabPage);
      this.leftTabControl.Controls.Add(this.linksTabPage);
      this.leftTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
      this.leftTabControl.Location = new System.Drawing.Point(0, 0);
      this.leftTabControl.Name = "leftTabControl";
      this.leftTabControl.SelectedIndex = 0;
      this.leftTabControl.Size = new System.Drawing.Size(192, 382);
      this.leftTabControl.TabIndex = 1;
      this.leftTabControl.SelectedIndexChanged += new System.EventHandler(this.leftTabControl_SelectedIndexChanged);
      // 
      // nodesTabPage
      // 
      this.nodesTabPage.Controls.Add(this.nodesListView);
      this.nodesTabPage.Location = new System.Drawing.Point(4, 22);
      this.nodesTabPage.Name = "nodesTabPage";
      this.nodesTabPage.Size = new System.Drawing.Size(184, 356);
      this.nodesTabPage.TabIndex = 0;
      this.nodesTabPage.Text = "Nodes";
      // 
      // nodesListView
      // 
      this.nodesListView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.nodesListView.HideSelection = false;
      this.nodesListView.LargeImageList = this.iconsImageList;
      this.nodesListView.Location = new System.Drawing.Point(0, 0);
      this.nodesListView.MultiSelect = false;
      this.nodesListView.Name = "nodesListView";
      this.nodesListView.Size = new System.Drawing.Size(184, 356);
      this.nodesListView.TabIndex = 0;
      this.nodesListView.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.nodesListView_ItemDrag);
      this.nodesListView.SelectedIndexChanged += new System.EventHandler(this.leftListView_SelectedIndexChanged);
      // 
      // iconsImageList
      // 
      this.iconsImageList.ImageSize = new System.Drawing.Size(16, 16);
      this.iconsImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("iconsImageList.ImageStream")));
      this.iconsImageList.TransparentColor = System.Drawing.Color.Transparent;
      // 
      // linksTabPage
      // 
      this.linksTabPage.Controls.Add(this.linksListView);
      this.linksTabPage.Location = new System.Drawing.Point(4, 22);
      this.linksTabPage.Name = "linksTabPage";
      this.linksTabPage.Size = new System.Drawing.Size(184, 356);
      this.linksTabPage.TabIndex = 1;
      this.linksTabPage.Text = "Links";
      // 
      // linksListView
      // 
      this.linksListView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.linksListView.HideSelection = false;
      this.linksListView.LargeImageList = this.iconsImageList;
      this.linksListView.Location = new System.Drawing.Point(0, 0);
      this.linksListView.MultiSelect = false;
      this.linksListView.Name = "linksListView";
      this.linksListView.Size = new System.Drawing.Size(184, 356);
      this.linksListView.TabIndex = 0;
      this.linksListView.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.linksListView_ItemDrag);
      this.linksListView.SelectedIndexChanged += new System.EventHandler(this.leftListView_SelectedIndexChanged);
      // 
      // bottomTabControl
      // 
      this.bottomTabControl.Alignment = System.Windows.Forms.TabAlignment.Bottom;
      this.bottomTabControl.Controls.Add(this.outputTabPage);
      this.bottomTabControl.Controls.Add(this.commandTabPage);
      this.bottomTabControl.Controls.Add(this.errorsTabPage);
      this.bottomTabControl.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.bottomTabControl.Location = new System.Drawing.Point(0, 485);
      this.bottomTabControl.Name = "bottomTabControl";
      this.bottomTabControl.SelectedIndex = 0;
      this.bottomTabControl.Size = new System.Drawing.Size(896, 104);
      this.bottomTabControl.TabIndex = 2;
      this.bottomTabControl.Click += new System.EventHandler(this.bottomTabControl_Click);
      this.bottomTabControl.MouseHover += new System.EventHandler(this.bottomTabControl_MouseHover);
      this.bottomTabControl.MouseLeave += new System.EventHandler(this.bottomTabControl_MouseLeave);
      // 
      // outputTabPage
      // 
      this.outputTabPage.Controls.Add(this.outputTextBox);
      this.outputTabPage.Location = new System.Drawing.Point(4, 4);
      this.outputTabPage.Name = "outputTabPage";
      this.outputTabPage.Size = new System.Drawing.Size(888, 78);
      this.outputTabPage.TabIndex = 0;
      this.outputTabPage.Text = "Output";
      // 
      // outputTextBox
      // 
      this.outputTextBox.BackColor = System.Drawing.SystemColors.Window;
      this.outputTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
      this.outputTextBox.Location = new System.Drawing.Point(0, 0);
      this.outputTextBox.Multiline = true;
      this.outputTextBox.Name = "outputTextBox";
      this.outputTextBox.ReadOnly = true;
      this.outputTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.outputTextBox.Size = new System.Drawing.Size(888, 78);
      this.outputTextBox.TabIndex = 0;
      this.outputTextBox.Text = "";
      this.outputTextBox.MouseLeave += new System.EventHandler(this.outputTextBox_MouseLeave);
      // 
      // commandTabPage
      // 
      this.commandTabPage.Controls.Add(this.commandTextBox);
      this.commandTabPage.Controls.Add(this.commandDescriptionLabel);
      this.commandTabPage.Location = new System.Drawing.Point(4, 4);
      this.commandTabPage.Name = "commandTabPage";
      this.commandTabPage.Size = new System.Drawing.Size(888, 78);
      this.commandTabPage.TabIndex = 2;
      this.commandTabPage.Text = "Command Window";
      // 
      // commandTextBox
      // 
      this.commandTextBox.AcceptsReturn = true;
      this.commandTextBox.AcceptsTab = true;
      this.commandTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
      this.commandTextBox.Location = new System.Drawing.Point(0, 14);
      this.commandTextBox.Multiline = true;
      this.commandTextBox.Name = "commandTextBox";
      this.commandTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.commandTextBox.Size = new System.Drawing.Size(888, 64);
      this.commandTextBox.TabIndex = 0;
      this.commandTextBox.Text = "";
      this.commandTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.commandTextBox_KeyPress);
      this.commandTextBox.MouseLeave += new System.EventHandler(this.commandTextBox_MouseLeave);
      // 
      // commandDescriptionLabel
      // 
      this.commandDescriptionLabel.BackColor = System.Drawing.SystemColors.Control;
      this.commandDescriptionLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.commandDescriptionLabel.Dock = System.Windows.Forms.DockStyle.Top;
      this.commandDescriptionLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0xee)));
      this.commandDescriptionLabel.ForeColor = System.Drawing.SystemColors.InfoText;
      this.commandDescriptionLabel.Location = new System.Drawing.Point(0, 0);
      this.commandDescriptionLabel.Name = "commandDescriptionLabel";
      this.commandDescriptionLabel.Size = new System.Drawing.Size(888, 14);
      this.commandDescriptionLabel.TabIndex = 1;
      this.commandDescriptionLabel.Text = "Simulator Console - available only if the simulator is running.";
      this.commandDescriptionLabel.MouseLeave += new System.EventHandler(this.commandDescriptionLabel_MouseLeave);
      // 
      // errorsTabPage
      // 
      this.errorsTabPage.Controls.Add(this.errorsListView);
      this.errorsTabPage.Location = new System.Drawing.Point(4, 4);
      this.errorsTabPage.Name = "errorsTabPage";
      this.errorsTabPage.Size = new System.Drawing.Size(888, 78);
      this.errorsTabPage.TabIndex = 1;
      this.errorsTabPage.Text = "Simulator Event Log";
      // 
      // errorsListView
      // 
      this.errorsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                      this.iconColumnHeader,
                                                                                      this.descColumnHeader});
      this.errorsListView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.errorsListView.FullRowSelect = true;
      this.errorsListView.GridLines = true;
      this.errorsListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
      this.errorsListView.Location = new System.Drawing.Point(0, 0);
      this.errorsListView.MultiSelect = false;
      this.errorsListView.Name = "errorsListView";
      this.errorsListView.Size = new System.Drawing.Size(888, 78);
      this.errorsListView.TabIndex = 0;
      this.errorsListView.View = System.Windows.Forms.View.Details;
      this.errorsListView.DoubleClick += new System.EventHandler(this.errorsListView_DoubleClick);
      this.errorsListView.MouseLeave += new System.EventHandler(this.errorsListView_MouseLeave);
      // 
      // iconColumnHeader
      // 
      this.iconColumnHeader.Text = "";
      this.iconColumnHeader.Width = 50;
      // 
      // descColumnHeader
      // 
      this.descColumnHeader.Text = "Description";
      this.descColumnHeader.Width = 500;
      // 
      // bottomSplitter
      // 
      this.bottomSplitter.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.bottomSplitter.Location = new System.Drawing.Point(0, 481);
      this.bottomSplitter.Name = "bottomSplitter";
      this.bottomSplitter.Size = new System.Drawing.Size(896, 4);
      this.bottomSplitter.TabIndex = 6;
      this.bottomSplitter.TabStop = false;
      this.bottomSplitter.MouseLeave += new System.EventHandler(this.bottomSplitter_MouseLeave);
      // 
      // statusBar1
      // 
      this.statusBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
      this.statusBar1.Dock = System.Windows.Forms.DockStyle.None;
      this.statusBar1.Location = new System.Drawing.Point(0, 590);
      this.statusBar1.Name = "statusBar1";
      this.statusBar1.ShowPanels = true;
      this.statusBar1.Size = new System.Drawing.Size(896, 18);
      this.statusBar1.TabIndex = 8;
      this.statusBar1.Text = "statusBar1";
      // 
      // mainToolBar
      // 
      this.mainToolBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
      this.mainToolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
                                                                                    this.saveToolBarButton,
                                                                                    this.separator1,
                                                                                    this.startToolBarButton,
                                                                                    this.stopToolBarButton,
                                                                                    this.pauseToolBarButton});
      this.mainToolBar.Dock = System.Windows.Forms.DockStyle.None;
      this.mainToolBar.DropDownArrows = true;
      this.mainToolBar.Enabled = false;
      this.mainToolBar.ImageList = this.toolBarIconsImageList;
      this.mainToolBar.Location = new System.Drawing.Point(0, 0);
      this.mainToolBar.Name = "mainToolBar";
      this.mainToolBar.ShowToolTips = true;
      this.mainToolBar.Size = new System.Drawing.Size(896, 28);
      this.mainToolBar.TabIndex = 0;
      this.mainToolBar.Wrappable = false;
      this.mainToolBar.EnabledChanged += new System.EventHandler(this.mainToolBar_EnabledChanged);
      this.mainToolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.mainToolBar_ButtonClick);
      // 
      // saveToolBarButton
      // 
      this.saveToolBarButton.Enabled = false;
      this.saveToolBarButton.ImageIndex = 3;
      this.saveToolBarButton.Tag = "save";
      // 
      // separator1
      // 
      this.separator1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
      // 
      // startToolBarButton
      // 
      this.startToolBarButton.Enabled = false;
      this.startToolBarButton.ImageIndex = 0;
      this.startToolBarButton.Tag = "start";
      this.startToolBarButton.ToolTipText = "Start simulation";
      // 
      // stopToolBarButton
      // 
      this.stopToolBarButton.Enabled = false;
      this.stopToolBarButton.ImageIndex = 1;
      this.stopToolBarButton.Tag = "stop";
      this.stopToolBarButton.ToolTipText = "Stop the simulator";
      // 
      // pauseToolBarButton
      // 
      this.pauseToolBarButton.Enabled = false;
      this.pauseToolBarButton.ImageIndex = 2;
      this.pauseToolBarButton.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
      this.pauseToolBarButton.Tag = "pause";
      this.pauseToolBarButton.ToolTipText = "Pause/Resume Simulation";
      // 
      // toolBarIconsImageList
      // 
      this.toolBarIconsImageList.ImageSize = new System.Drawing.Size(16, 16);
      this.toolBarIconsImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("toolBarIconsImageList.ImageStream")));
      this.toolBarIconsImageList.TransparentColor = System.Drawing.Color.Transparent;
      // 
      // openProjectFileDialog
      // 
      this.openProjectFileDialog.Filter = "XML files|*.xml|All files|*.*";
      this.openProjectFileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.openProjectFileDialog_FileOk);
      // 
      // newProjectFileDialog
      // 
      this.newProjectFileDialog.AddExtension = false;
      this.newProjectFileDialog.FileName = "MyNetwork";
      this.newProjectFileDialog.InitialDirectory = "Projects";
      this.newProjectFileDialog.RestoreDirectory = true;
      this.newProjectFileDialog.Title = "New Project ...";
      this.newProjectFileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.newProjectFileDialog_FileOk);
      // 
      // zoomComboBox
      // 
      this.zoomComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.zoomComboBox.Enabled = false;
      this.zoomComboBox.Items.AddRange(new object[] {
                                                      "25%",
                                                      "50%",
                                                      "75%",
                                                      "100%",
                                                      "125%",
                                                      "150%",
                                                      "200%",
                                                      "300%"});
      this.zoomComboBox.Location = new System.Drawing.Point(840, 8);
      this.zoomComboBox.Name = "zoomComboBox";
      this.zoomComboBox.Size = new System.Drawing.Size(48, 21);
      this.zoomComboBox.TabIndex = 10;
      this.zoomComboBox.Tag = "";
      this.zoomComboBox.Text = "100%";
      this.zoomComboBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.zoomComboBox_KeyPress);
      this.zoomComboBox.Validating += new System.ComponentModel.CancelEventHandler(this.zoomComboBox_Validating);
      this.zoomComboBox.SelectedIndexChanged += new System.EventHandler(this.zoomComboBox_SelectedIndexChanged);
      // 
      // label1
      // 
      this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.label1.Location = new System.Drawing.Point(800, 12);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(40, 16);
      this.label1.TabIndex = 11;
      this.label1.Text = "Zoom:";
      // 
      // nodeContextMenu
      // 
      this.nodeContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                     this.captionMenuItem,
                                                                                     this.enableDisableMenuItem,
                                                                                     this.propertiesMenuItem,
                                                                                     this.renameMenuItem,
                                                                                     this.deleteMenuItem,
                                                                                     this.editConfigFileMenuItem,
                                                                                     this.appearanceMenuItem});
      this.nodeContextMenu.Popup += new System.EventHandler(this.nodeContextMenu_Popup);
      // 
      // captionMenuItem
      // 
      this.captionMenuItem.Index = 0;
      this.captionMenuItem.OwnerDraw = true;
      this.captionMenuItem.Text = "Caption";
      this.captionMenuItem.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.captionMenuItem_DrawItem);
      this.captionMenuItem.MeasureItem += new System.Windows.Forms.MeasureItemEventHandler(this.captionMenuItem_MeasureItem);
      // 
      // enableDisableMenuItem
      // 
      this.enableDisableMenuItem.Index = 1;
      this.enableDisableMenuItem.Text = "Enable/Disable";
      this.enableDisableMenuItem.Visible = false;
      this.enableDisableMenuItem.Click += new System.EventHandler(this.enableDisableMenuItem_Click);
      // 
      // propertiesMenuItem
      // 
      this.propertiesMenuItem.DefaultItem = true;
      this.propertiesMenuItem.Index = 2;
      this.propertiesMenuItem.Text = "Properties";
      this.propertiesMenuItem.Click += new System.EventHandler(this.propertiesMenuItem_Click);
      // 
      // renameMenuItem
      // 
      this.renameMenuItem.Index = 3;
      this.renameMenuItem.Text = "Rename";
      this.renameMenuItem.Click += new System.EventHandler(this.renameMenuItem_Click);
      // 
      // deleteMenuItem
      // 
      this.deleteMenuItem.Index = 4;
      this.deleteMenuItem.Text = "Delete";
      this.deleteMenuItem.Click += new System.EventHandler(this.deleteMenuItem_Click);
      // 
      // editConfigFileMenuItem
      // 
      this.editConfigFileMenuItem.Index = 5;
      this.editConfigFileMenuItem.Text = "Edit configuration file";
      this.editConfigFileMenuItem.Click += new System.EventHandler(this.editConfigFileMenuItem_Click);
      // 
      // appearanceMenuItem
      // 
      this.appearanceMenuItem.Index = 6;
      this.appearanceMenuItem.Text = "Appearance";
      this.appearanceMenuItem.Click += new System.EventHandler(this.appearanceMenuItem_Click);
      // 
      // leftPanel
      // 
      this.leftPanel.Controls.Add(this.leftTabControl);
      this.leftPanel.Controls.Add(this.leftDescriptionSplitter);
      this.leftPanel.Controls.Add(this.leftDescriptionLabel);
      this.leftPanel.Dock = System.Windows.Forms.DockStyle.Left;
      this.leftPanel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
      this.leftPanel.Location = new System.Drawing.Point(0, 45);
      this.leftPanel.Name = "leftPanel";
      this.leftPanel.Size = new System.Drawing.Size(192, 436);
      this.leftPanel.TabIndex = 12;
      // 
      // leftDescriptionSplitter
      // 
      this.leftDescriptionSplitter.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.leftDescriptionSplitter.Location = new System.Drawing.Point(0, 382);
      this.leftDescriptionSplitter.MinSize = 5;
      this.leftDescriptionSplitter.Name = "leftDescriptionSplitter";
      this.leftDescriptionSplitter.Size = new System.Drawing.Size(192, 4);
      this.leftDescriptionSplitter.TabIndex = 2;
      this.leftDescriptionSplitter.TabStop = false;
      // 
      // leftDescriptionLabel
      // 
      this.leftDescriptionLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.leftDescriptionLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.leftDescriptionLabel.Location = new System.Drawing.Point(0, 386);
      this.leftDescriptionLabel.Name = "leftDescriptionLabel";
      this.leftDescriptionLabel.Size = new System.Drawing.Size(192, 50);
      this.leftDescriptionLabel.TabIndex = 2;
      // 
      // leftSplitter
      // 
      this.leftSplitter.Location = new System.Drawing.Point(192, 45);
      this.leftSplitter.Name = "leftSplitter";
      this.leftSplitter.Size = new System.Drawing.Size(4, 436);
      this.leftSplitter.TabIndex = 13;
      this.leftSplitter.TabStop = false;
      // 
      // mainPanel
      // 
      this.mainPanel.AllowDrop = true;
      this.mainPanel.AutoScroll = true;
      this.mainPanel.AutoScrollMargin = new System.Drawing.Size(10, 10);
      this.mainPanel.BackColor = System.Drawing.SystemColors.ControlLight;
      this.mainPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mainPanel.Enabled = false;
      this.mainPanel.Location = new System.Drawing.Point(196, 45);
      this.mainPanel.Name = "mainPanel";
      this.mainPanel.Size = new System.Drawing.Size(700, 436);
      this.mainPanel.TabIndex = 1;
      this.mainPanel.DragEnter += new System.Windows.Forms.DragEventHandler(this.mainPanel_DragEnter);
      this.mainPanel.DragDrop += new System.Windows.Forms.DragEventHandler(this.mainPanel_DragDrop);
      // 
      // autoHideCheckBox
      // 
      this.autoHideCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.autoHideCheckBox.Location = new System.Drawing.Point(810, 570);
      this.autoHideCheckBox.Name = "autoHideCheckBox";
      this.autoHideCheckBox.Size = new System.Drawing.Size(80, 20);
      this.autoHideCheckBox.TabIndex = 3;
      this.autoHideCheckBox.Text = "Auto Hide";
      // 
      // openMainConfigFileDialog
      // 
      this.openMainConfigFileDialog.FileName = "GuiConfig.xml";
      this.openMainConfigFileDialog.Filter = "XML files|*.xml|All files|*.*";
      this.openMainConfigFileDialog.Title = "Main configuration file";
      // 
      // MainForm
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(896, 609);
      this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                  this.autoHideCheckBox,
                                                                  this.mainPanel,
                                                                  this.leftSplitter,
                                                                  this.leftPanel,
                                                                  this.label1,
                                                                  this.zoomComboBox,
                                                                  this.mainToolBar,
                                                                  this.statusBar1,
                                                                  this.bottomSplitter,
                                                                  this.bottomTabControl});
      this.DockPadding.Bottom = 20;
      this.DockPadding.Top = 45;
      this.Menu = this.mainMenu;
      this.MinimumSize = new System.Drawing.Size(300, 150);
      this.Name = "MainForm";
      this.Text = "Network Simulator";
      this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
      this.Load += new System.EventHandler(this.MainForm_Load);
      this.leftTabControl.ResumeLayout(false);
      this.nodesTabPage.ResumeLayout(false);
      this.linksTabPage.ResumeLayout(false);
      this.bottomTabControl.ResumeLayout(false);
      this.outputTabPage.ResumeLayout(false);
      this.commandTabPage.ResumeLayout(false);
      this.errorsTabPage.ResumeLayout(false);
      this.leftPanel.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion
    
    /// <summary>
    /// Runs before the form exists, so message boxes have no owner. Missing files only produce a
    /// warning, and startup continues with the defaults.
    /// </summary>
    private static void ParseArgs(string[] args, SplashScreen splash) {
      if (args.Length == 0) return;
      
      String dir = null;
      bool next = false;
      for (int i = 0; i < args.Length; ++i) {
        // "-c" takes the following argument as the configuration file. Any other argument is
        // treated as a project to open, and the last existing one wins.
        if (args[i] == "-c") next = true;
        else if (next) {
          next = false;
          // The path is made absolute against the current directory at startup, before any
          // directory change below.
          String config = Path.GetFullPath(args[i]);
          if (File.Exists(config)) {
            dir = Path.GetDirectoryName(config);            
            ConfigFile = config;
          } else {
            splash.Visible = false;
            // ConfigFile still holds the default or the last valid "-c" value here, and that is
            // the name the message names as the next one searched.
            MessageBox.Show(null, String.Format("Cannot find GUI configuration file '{0}'. Default value of '{1}' will be searched next.", config, ConfigFile), "Unable to find configuration file");
            splash.Visible = true;
          }
        } else {
          String filename = Path.GetFullPath(args[i]);
          if (File.Exists(filename)) FirstProjectToOpen = filename;
          else {
            splash.Visible = false;
            MessageBox.Show(null, String.Format("Cannot find project file '{0}'.", filename), "Unable to open project");
            splash.Visible = true;
          }
        }
      }
      // The working directory becomes the configuration file's folder, so relative paths in that
      // file resolve from there.
      if (dir != null) Environment.CurrentDirectory = dir;
    }

    /// <summary>
    /// Windows Forms, including drag and drop and the common file dialogs, needs a single-threaded
    /// apartment on the main thread.
    /// </summary>
    [STAThread]
    static void Main(String[] args) {
      // The handler is installed before any form is created so UI-thread exceptions show the error
      // form.
      Application.ThreadException += new ThreadExceptionEventHandler(AppThreadException);      
      SplashScreen splash = null;
      try {
        splash = new SplashScreen();
        splash.Show();
        // the splash is painted only when its window's events are handled; the loop starts later
        Application.DoEvents();
        ParseArgs(args, splash);
        MainForm main = new MainForm();
        // The static instance is set before Initialize, because static handlers and other code
        // reach the form through Instance.
        instance = main;
        bool initialized = main.Initialize(splash);
        splash.Close();
        // Mono leaves a splash that was hidden and shown again on the screen until it is disposed
        splash.Dispose();
        splash = null;
        // The message loop starts only if initialization succeeded. Otherwise the program ends
        // here.
        if (initialized) Application.Run(main);
      } catch (Exception exc) {
        // Exceptions thrown before the message loop, or out of it, end here. The false argument is
        // passed because the application cannot continue after this point.
        ErrorForm errorForm = new ErrorForm();
        errorForm.SetError(exc, false);
        errorForm.ShowDialog();
      }
      finally {
        // The splash is still open only when an exception came before it was closed normally.
        if (splash != null) splash.Close();
      }
    }
    
    /// <summary>
    /// Shows an exception raised on the window's thread and lets the user choose to keep the
    /// application running.
    /// </summary>
    static void AppThreadException(Object sender, ThreadExceptionEventArgs e)
    {
      ErrorForm errorForm = new ErrorForm();
      errorForm.SetError(e.Exception, true);
      errorForm.ShowDialog();
      // The user may choose to keep running after an error, and the application exits only if they
      // do not.
      if (!errorForm.ShouldContinue) 
        Application.Exit();
    }

    //////////////////////////////////////////////////////////////////
    // Display element mouse handling
    //////////////////////////////////////////////////////////////////
    public static void pictureBox_MouseDown(Object sender, MouseEventArgs e) {
      // Every element picture is linked to its DisplayElement through Tag in
      // DisplayElement.Create. All three mouse handlers rely on that link.
      PictureBox pb = (PictureBox)sender;
      DisplayElement de = (DisplayElement)pb.Tag;
      // The element is recorded on any button, so a right-click selects it before the context
      // menu's Popup and Click handlers read LastSelected.
      DisplayElement.LastSelected = de;
      // Brings the element over any overlapping ones, so the element being dragged is drawn on
      // top.
      de.BringToFront();
      if (e.Button == MouseButtons.Left) {
        // The single border is the visible drag indicator and is removed again on MouseUp.
        de.Picture.BorderStyle = BorderStyle.FixedSingle; // started dragging
        de.Dragging = true;
        de.LastX = Control.MousePosition.X;
        de.LastY = Control.MousePosition.Y;
        // Capture keeps MouseMove and MouseUp coming to this picture box when the pointer leaves
        // it during a fast drag.
        pb.Capture = true;     
      }
    }
    public static void pictureBox_MouseUp(Object sender, MouseEventArgs e) {
      PictureBox pb = (PictureBox)sender;
      DisplayElement de = (DisplayElement)pb.Tag;
      de.Picture.BorderStyle = BorderStyle.None;//ended dragging
      de.Dragging = false;
      pb.Capture = false;
      // After a drop, positions of all elements are checked and the project is marked modified,
      // even if the element did not actually move.
      Instance.projectData.CheckPositionAllElements(false);
      Instance.mainPanel.Invalidate();
      Instance.projectData.Modified = true;
      // The panel scrolls so a node dropped near or beyond the edge stays visible.
      Instance.mainPanel.ScrollControlIntoView(de.Picture);
    }
    public static void pictureBox_MouseMove(Object sender, MouseEventArgs e) {
      PictureBox pb = (PictureBox)sender;
      DisplayElement de = (DisplayElement)pb.Tag;
      // draggin done here
      if (de.Dragging) {
        // The center is read before the move, so the rectangles invalidated below span the lines
        // where they were drawn before this step.
        Point center = de.Center;
        int mouseX = Control.MousePosition.X;
        int mouseY = Control.MousePosition.Y;
        // The element moves by the pointer's screen-coordinate change since the last event. Using
        // screen coordinates stays correct even as the picture box moves under the mouse.
        de.MoveXY(mouseX - de.LastX, mouseY - de.LastY);
        de.LastX = mouseX;
        de.LastY = mouseY;
        // Only nodes have adapters with lines, so moving a link repaints the whole panel instead.
        if (de.Config.Kind == BasicObjectKind.Node) {
          GraphicsPath gPath = new GraphicsPath();
          gPath.FillMode = FillMode.Winding;
          NodeConfig nc = (NodeConfig)de.Config;
          foreach (AdapterConfig ac in nc.GetItems(NodeItemKind.Adapter)) {
            DisplayElement linkElement = ac.GetLinkElement();
            if (linkElement == null) continue;
            Point destCenter = linkElement.Center;
            // Each link line is covered by the bounding box of its two end centers, padded 5 px on
            // every side. For example, centers (10,20) and (110,60) give the rectangle (5,15) with
            // size 110×50.
            int w = Math.Abs(center.X - destCenter.X) + 10;
            int h = Math.Abs(center.Y - destCenter.Y) + 10;
            gPath.AddRectangle(new Rectangle(Math.Min(center.X, destCenter.X) - 5, Math.Min(center.Y, destCenter.Y) - 5, w, h));
            gPath.CloseFigure();
          }
          // Only the areas under this node's link lines are repainted while dragging, instead of
          // the whole panel. Winding fill joins overlapping rectangles into one region.
          Region region = new Region(gPath);
          // The false argument leaves child controls out of the repaint. Only the panel background
          // and the lines in the region are redrawn.
          Instance.mainPanel.Invalidate(region, false);
          region.Dispose();
          gPath.Dispose();
        }
        else Instance.mainPanel.Invalidate(false);
      }
    }

    /// <summary>
    /// A click anywhere on the bottom tabs expands them if they are collapsed.
    /// </summary>
    private void bottomTabControl_Click(object sender, System.EventArgs e) {
      BottomTabControlHide(false);
    }

    //////////////////////////////////////////////////////////////////
    
    private void SetFocusProjectControls(bool enable) {
      // Called with true after a project loads and with false on close or at startup. The canvas,
      // zoom box, save, close, print, the simulation menu and the toolbar all follow it.
      mainPanel.Enabled = enable;
      mainPanel.AllowDrop = enable;
      zoomComboBox.Enabled = enable;
      this.fileSaveMenuItem.Enabled = enable;
      this.fileCloseMenuItem.Enabled = enable;
      this.filePrintMenuItem.Enabled = enable;
      simulationMenuItem.Enabled = enable;
      this.toolsCenterDiagramMenuItem.Enabled = enable;
      mainToolBar.Enabled = enable;
      if (enable) {
        mainPanel.BackColor = Color.FromKnownColor(KnownColor.Window);
        mainPanel.Focus();
      } else mainPanel.BackColor = Color.FromKnownColor(KnownColor.ControlLight);
      // Opening or closing a project always leaves the simulator controls in the stopped state.
      SetFocusSimulatorControls(false, enable);
    }

    /// <summary>
    /// The first argument says whether the simulator runs, and the second whether a project is
    /// open. For example, (true, true) gives a writable console with Stop and Pause enabled, and
    /// (false, false) disables all three.
    /// </summary>
    public void SetFocusSimulatorControls(bool enable, bool projectLoaded) {
      // The console accepts input only while the simulator is running and a project is loaded.
      this.commandTextBox.ReadOnly = enable ? !projectLoaded : true;
      this.commandTextBox.BackColor = this.commandTextBox.ReadOnly ? Color.FromKnownColor(KnownColor.ControlLight) : Color.FromKnownColor(KnownColor.Window);
      // Start is available only when the simulator is stopped. Stop and Pause are available only
      // while it runs, and all of them require a loaded project.
      simulationStartMenuItem.Enabled = enable ? false : projectLoaded;
      startToolBarButton.Enabled = enable ? false : projectLoaded;
      simulationStopMenuItem.Enabled = !enable ? false : projectLoaded;
      stopToolBarButton.Enabled = !enable ? false : projectLoaded;
      simulationPauseMenuItem.Enabled = !enable ? false : projectLoaded;
      pauseToolBarButton.Enabled = !enable ? false : projectLoaded;
      // a stopped simulator is not paused
      if (!enable) simulationPauseMenuItem.Checked = pauseToolBarButton.Pushed = false;
      this.enableDisableMenuItem.Visible = enable;
      // Renaming or deleting elements is blocked while the simulator runs. Only enable/disable is
      // offered then.
      renameMenuItem.Enabled = !enable;
      deleteMenuItem.Enabled = !enable;
    }

    /// <summary>
    /// Raised through projectData.RepaintEvent for each element. It draws straight onto the panel
    /// from every node's center to the center of each link its adapters name. Link elements draw
    /// nothing themselves.
    /// </summary>
    private void RepaintElement(DisplayElement de) {
      if (de.Config.Kind == BasicObjectKind.Node) {
        Graphics g = mainPanel.CreateGraphics();
        NodeConfig nc = (NodeConfig)de.Config;
        Point center = de.Center;
        foreach (AdapterConfig ac in nc.GetItems(NodeItemKind.Adapter)) {
          DisplayElement linkElement = ac.GetLinkElement();
          if (linkElement == null) continue;
          Point destCenter = linkElement.Center;
          // The line width follows the zoom. The default 3 at 150% zoom gives 4.5.
          connectionDrawPen.Width = DefaultConnectionWidth * projectData.Zoom / 100;
          // Each link line takes the color of the link element it connects to.
          connectionDrawPen.Color = linkElement.Color;
          g.DrawLine(connectionDrawPen, center, destCenter);
        }
        g.Dispose();
      }
    }

    //////////////////////////////////////////////////////////////////////
    // Predefined node and links init
    //////////////////////////////////////////////////////////////////////

    private void InitPredefinedNodesList(ListView.ListViewItemCollection lvCollection, IList nodes) {
      ListViewItem lvItem;
      // Every entry must be a PredefinedNode, or the foreach cast throws. The links list relies on
      // the same rule for PredefinedLink.
      foreach (PredefinedNode pn in nodes) {
        // IconIndex indexes iconsImageList, which is the large image list of both views.
        lvItem = new ListViewItem(pn.Caption, pn.IconIndex);
        lvItem.Tag = pn;
        lvCollection.Add(lvItem);
      }
    }

    private void InitPredefinedLinksList(ListView.ListViewItemCollection lvCollection, IList links) {
      ListViewItem lvItem;
      foreach (PredefinedLink pl in links) {
        lvItem = new ListViewItem(pl.Caption, pl.IconIndex);
        lvItem.Tag = pl;
        lvCollection.Add(lvItem);
      }
    }

    //////////////////////////////////////////////////////////////////////
    // File Menu handling
    //////////////////////////////////////////////////////////////////////
    
    private void fileExitMenuItem_Click(object sender, System.EventArgs e) {
      // Close raises Closing, so the save-and-stop questions in CloseCurrentProject run here too.
      Close();
    }

    /// <summary>
    /// The current project is closed first. The new project is created in
    /// newProjectFileDialog_FileOk, and cancelling the dialog just leaves the form with no project.
    /// </summary>
    private void fileNewMenuItem_Click(object sender, System.EventArgs e) {
      if (!CloseCurrentProject()) return; 
      newProjectFileDialog.ShowDialog();
    }

    private void fileSaveMenuItem_Click(object sender, System.EventArgs e) {
      SaveCurrentProject();
    }

    /// <summary>
    /// Returns false when the user keeps the simulator running, cancels the save question, or
    /// saving fails. Callers then abandon the new, open or exit action.
    /// </summary>
    private bool CloseCurrentProject() {
      if (projectData != null) {
        // A running simulator must be stopped before the project can be closed. Answering No keeps
        // the project open.
        if (SimulatorControl.Instance.Running) {
          DialogResult res = MessageBox.Show(this, "The simulator is running. Stop the simulation?", "End the simulation?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
          if (res == DialogResult.No) return false;
          // The simulator is stopped after a Yes before the project is touched, so nothing keeps
          // using a closed project.
          SimulatorControl.Instance.Stop();
          // This gives the simulator time to shut down before the project state is cleared.
          System.Threading.Thread.Sleep(1000);
        }
        if (projectData.Modified) {
          DialogResult res = MessageBox.Show(this, "Project was modified. Save changes?", "Save changes?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
          if (res == DialogResult.Cancel) return false;
          // Choosing Yes still cancels the close if saving fails, so unsaved changes are not
          // discarded.
          if (res == DialogResult.Yes && !SaveCurrentProject()) return false;
          projectData.RepaintEvent -= new ProjectData.RepaintDelegate(RepaintElement);
        }
      }
      // Everything project-related is reset whether or not a project was open. This also serves as
      // the initial state.
      SetFocusProjectControls(false);
      // Removes every element and its label from the canvas. Each label is a separate panel child,
      // so clearing the panel is what removes the labels.
      mainPanel.Controls.Clear();
      outputTextBox.Clear();
      commandTextBox.Clear();
      errorsListView.Items.Clear();
      // The rest of the form checks projectData for null to know whether a project is open.
      projectData = null;
      return true;
    }

    /// <summary>
    /// Any failure in constructing, loading or enabling shows a message box and leaves the form in
    /// the no-project state. It never throws to the caller.
    /// </summary>
    private void OpenProject(String configFile) {
      try {
        projectData = new ProjectData();
        // The repaint handler is attached before Load so elements created while loading can
        // already repaint.
        projectData.RepaintEvent += new ProjectData.RepaintDelegate(RepaintElement);
        projectData.Load(configFile);
        // Controls are enabled only after a successful load. On an exception they stay disabled,
        // and the half-loaded project is dropped.
        SetFocusProjectControls(true);
        zoomComboBox.Text = projectData.Zoom.ToString() + "%";
      } catch (Exception exc) {
        projectData = null;
        mainPanel.Controls.Clear();
        MessageBox.Show(this, "Error loading project: " + exc.Message, "Cannot load project", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    /// <summary>
    /// Returns false only when projectData.Save throws. The error is reported here, so callers just
    /// stop.
    /// </summary>
    private bool SaveCurrentProject() {
      // Saving is skipped when nothing changed, and that counts as success.
      if (projectData != null && projectData.Modified) {
        try {
          projectData.Save();
        } catch (Exception exc) {
          MessageBox.Show(this, String.Format("Unable to save the project: {0}", exc.Message), "Error saving project", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return false;
        }
      }
      return true;
    }
    
    /// <summary>
    /// The open itself happens in openProjectFileDialog_FileOk, after the user confirms a file.
    /// </summary>
    private void fileOpenMenuItem_Click(object sender, System.EventArgs e) {
      if (!CloseCurrentProject()) return; 
      this.openProjectFileDialog.ShowDialog();
    }
    
    /// <summary>
    /// Runs while the save dialog is still open. Setting e.Cancel keeps the dialog up so the user
    /// can correct the name.
    /// </summary>
    private void newProjectFileDialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e) {
      // Relative paths, including the template path and a project name typed without a directory,
      // resolve against the application root.
      System.IO.Directory.SetCurrentDirectory(generalData.RootDirectory);
      SaveFileDialog dialog = (SaveFileDialog)sender;
      // The name is used as a directory, and the project file inside it gets the .xml extension
      // automatically, so a typed extension is rejected and the dialog stays open.
      if (System.IO.Path.GetExtension(dialog.FileName) != String.Empty) { //extension should not be in the name
        MessageBox.Show(this, "Specify the name of your project, the directory of the same name will be created in current directory.", "Don't add extension", MessageBoxButtons.OK, MessageBoxIcon.Information);
        e.Cancel = true;
        return;
      }
      // a folder that is there already, maybe with another project, is not removed on a failure
      bool existed = System.IO.Directory.Exists(dialog.FileName);
      // The template folder is taken from the directory part of NewProjectFile under the
      // application root, and the file then has the last part of the chosen name.
      try {
        /////////////////////////////////////////////////////////////////
        // create the directory
        String dirSourceName = System.IO.Path.Combine(generalData.RootDirectory,System.IO.Path.GetDirectoryName(NewProjectFile));
        // The whole template directory is copied to a new directory named after the project.
        FileSystem.CopyDirectory(dirSourceName, dialog.FileName, true);
        
        // now rename
        // build full path
        String fileName = System.IO.Path.GetFileName(dialog.FileName);
        // For example, "Projects\MyNetwork" becomes "Projects\MyNetwork\MyNetwork.xml", after the
        // template's NewProject.xml is renamed to it.
        String completePath = Path.Combine(dialog.FileName, fileName); 
        // The .xml extension is added here, because the dialog's AddExtension is off and a typed
        // extension is rejected above.
        completePath = Path.ChangeExtension(completePath, ProjectExtension);
        // get the path to the NewProject.xml
        String oldFile = System.IO.Path.Combine(dialog.FileName, System.IO.Path.GetFileName(NewProjectFile));
        // The template file is renamed inside the copy. A name already used by a file in that
        // folder makes the move throw, and the catch then runs.
        System.IO.File.Move(oldFile, completePath);

        // OpenProject reports its own load errors and does not throw. A created project that fails
        // to load therefore keeps its new directory.
        OpenProject(completePath);
      } catch (Exception exc) {
        MessageBox.Show(this, String.Format("Error creating the project: {0}", exc.Message), "Cannot create new project", MessageBoxButtons.OK, MessageBoxIcon.Error);
        // cleanup
        try { if (!existed) System.IO.Directory.Delete(dialog.FileName, true); }
        catch {}
      }
    }

    /// <summary>
    /// The current directory is reset to the application root before loading, as when a new project
    /// is created.
    /// </summary>
    private void openProjectFileDialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e) {
      System.IO.Directory.SetCurrentDirectory(generalData.RootDirectory);
      OpenFileDialog dialog = (OpenFileDialog)sender;
      OpenProject(dialog.FileName);
    }
    
    private void fileCloseMenuItem_Click(object sender, System.EventArgs e) {
      CloseCurrentProject();
    }
    
    //////////////////////////////////////////////////////////////////////
    // DragDrop
    //////////////////////////////////////////////////////////////////////
    
    private void mainPanel_DragDrop(object sender, System.Windows.Forms.DragEventArgs e) {
      // DragEnter sets Move only for a predefined node or link, so any other data never reaches
      // this point with that effect.
      if ((e.Effect & DragDropEffects.Move) == DragDropEffects.Move) {
        // The drop coordinates arrive in screen space. Subtracting the panel's screen origin gives
        // the point in panel client coordinates, where the item is placed.
        Point location = mainPanel.PointToScreen(new Point(0,0));
        location.X = e.X - location.X;
        location.Y = e.Y - location.Y;
        // The cast chooses which AddBasicItem overload runs, a node or a link, at the dropped
        // panel position.
        if (e.Data.GetDataPresent(typeof(PredefinedNode))) projectData.AddBasicItem((PredefinedNode)e.Data.GetData(typeof(PredefinedNode)), location);
        else if(e.Data.GetDataPresent(typeof(PredefinedLink))) projectData.AddBasicItem((PredefinedLink)e.Data.GetData(typeof(PredefinedLink)), location);
      }
    }
    
    /// <summary>
    /// Tag holds the PredefinedNode set in InitPredefinedNodesList. That object is the drag data
    /// DragEnter and DragDrop test for by type.
    /// </summary>
    private void nodesListView_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e) {
      if (e.Button == MouseButtons.Left) {
        ListViewItem lvi = (ListViewItem)e.Item;
        base.DoDragDrop(lvi.Tag, DragDropEffects.Move);
      }
    }
    
    //////////////////////////////////////////////////////////////////////
    // public Left..ListView handlers

    private void leftListView_SelectedIndexChanged(object sender, System.EventArgs e) {
      // Also called directly when the left tab changes, so the description always matches the
      // visible list's selection. With nothing selected the description is cleared.
      ListView lv = (ListView)sender;
      if(lv.SelectedItems.Count == 0) {
        leftDescriptionLabel.Text = String.Empty;
        return;
      }
      ListViewItem lvi = lv.SelectedItems[0];
      PredefinedObject po = lvi.Tag as PredefinedObject;
      if (po != null) leftDescriptionLabel.Text = po.Description;
    }

    /// <summary>
    /// Without setting Effect the drop is refused, and the cursor shows that nothing can be
    /// dropped.
    /// </summary>
    private void mainPanel_DragEnter(object sender, System.Windows.Forms.DragEventArgs e) {
      if ((e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move) {
        if(e.Data.GetDataPresent(typeof(PredefinedNode)) || e.Data.GetDataPresent(typeof(PredefinedLink)))
          e.Effect = DragDropEffects.Move;
      }
    }

    private void linksListView_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e) {
      if (e.Button == MouseButtons.Left) {
        ListViewItem lvi = (ListViewItem)e.Item;
        base.DoDragDrop(lvi.Tag, DragDropEffects.Move);
      }
    }

    /// <summary>
    /// Runs when focus leaves the zoom box. Enter and picking a list entry both move focus to the
    /// panel, so this is the single place where zoom changes are applied.
    /// </summary>
    private void zoomComboBox_Validating(object sender, System.ComponentModel.CancelEventArgs e) {
      // Under Mono the box is validated when the form closes, also with no project open.
      if (projectData == null) return;
      ComboBox cBox = (ComboBox)sender;
      String text = cBox.Text;
      // Accepts "150", "150%" or " 150 % ". Anything unparsable leaves zoom at -1, so nothing
      // changes and the box just shows the current zoom again.
      int index = text.IndexOf('%');
      if (index >= 0) text = text.Substring(0, index);
      text = text.Trim();
      int zoom = -1;
      try {
        zoom = Int32.Parse(text);
      } catch {}
      if (zoom >= 0) {
        // Values are clamped to the listed range. For example, 10 becomes 25, 500 becomes 300, and
        // 0 passes the parse check and becomes 25.
        if (zoom < 25) zoom = 25;
        if (zoom > 300) zoom = 300;
        // The panel scales by the ratio of new to old zoom. For example, going from 100 to 150
        // scales children by 1.5. This must happen before projectData.Zoom is overwritten.
        mainPanel.Scale((float)zoom / projectData.Zoom);
        mainPanel.Invalidate();
        projectData.Zoom = zoom;
        // After rescaling, element positions are checked again, as the Center diagram command also
        // does.
        projectData.CheckPositionAllElements(true);
      }
      // The box always ends up showing the zoom actually in effect, with a '%' suffix.
      cBox.Text = projectData.Zoom.ToString() + "%";
    }

    private void zoomComboBox_SelectedIndexChanged(object sender, System.EventArgs e) {
      // Moving focus away makes a picked list value go through Validating as well.
      mainPanel.Focus();
    }

    private void zoomComboBox_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e) {
      // Enter is consumed and focus moves to the panel, which raises Validating and applies the
      // typed zoom.
      if (e.KeyChar == '\r') {
        e.Handled = true;
        mainPanel.Focus();
      }
    }

    /// <summary>
    /// The form stays open when CloseCurrentProject declines, for example when the user cancels
    /// saving changes.
    /// </summary>
    private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
      if (!CloseCurrentProject()) e.Cancel = true;
    }

    /// <summary>
    /// The project controls start disabled, because the designer leaves some of them enabled.
    /// </summary>
    private void MainForm_Load(object sender, System.EventArgs e) {
      SetFocusProjectControls(false);
      
      // A project given on the command line opens only after the form has loaded.
      if(FirstProjectToOpen != null) OpenProject(FirstProjectToOpen);
    }

    //////////////////////////////////////////////////////////////////////
    // Property dialogbox related functions
    //////////////////////////////////////////////////////////////////////

    private void filePrintMenuItem_Click(object sender, System.EventArgs e) {
    }

    /// <summary>
    /// Only nodes have a properties dialog. The panel is repainted afterwards because the dialog
    /// can change adapter links and so the drawn lines.
    /// </summary>
    private void propertiesMenuItem_Click(object sender, System.EventArgs e) {
      DisplayElement de = DisplayElement.LastSelected;
      if (de == null) return;
      if (de.Config.Kind == BasicObjectKind.Node) {
        NodeProperties properties = new NodeProperties();
        properties.SetElement(de);
        properties.ShowDialog(this);
        properties.Dispose();
        mainPanel.Invalidate(false);
      }
    }

    private void simulationStartMenuItem_Click(object sender, System.EventArgs e) {
      StartSimulator();
    }

    /// <summary>
    /// Clears the command and event log views, then starts the simulator executable from
    /// generalData with the project file. Errors are written to the Output tab rather than shown in
    /// a dialog.
    /// </summary>
    private void StartSimulator() {
      // Answering No starts the simulator with the file as last saved.
      if (projectData.Modified) {
        DialogResult res = MessageBox.Show(this, "Project is modified. Would you like to save changes before starting the simulator?", "Save?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        if (res == DialogResult.Yes) SaveCurrentProject();
      }
      commandTextBox.Clear();
      // The command box was just cleared, so the protected region has to restart at 0.
      commandTextBoxEditFrom = 0;
      this.errorsListView.Items.Clear();
      try {
        Console.Write("Starting up simulator... ");
        SimulatorControl.Instance.Start(generalData.SimulatorPath, projectData.FileName);        
        Console.WriteLine("Done.");
      } catch (Exception exc) {
        Console.WriteLine(exc.Message);
        Console.WriteLine(exc.ToString());
      }
    }

    private void simulationStopMenuItem_Click(object sender, System.EventArgs e) {
      StopSimulator();
    }
    
    /// <summary>
    /// Like StartSimulator, any failure is written to the Output tab with its full exception text.
    /// </summary>
    private void StopSimulator() {
      try {
        Console.Write("Shutting down simulator... ");
        SimulatorControl.Instance.Stop();
        Console.WriteLine("Done.");
      } catch (Exception exc) {
        Console.WriteLine(exc.Message);
        Console.WriteLine(exc.ToString());
      }
    }

    /// <summary>
    /// Connection lines are not kept anywhere, so every paint of the panel redraws them through the
    /// project. Nothing is drawn while no project is open.
    /// </summary>
    private void mainPanel_Paint(object sender, PaintEventArgs e) {
      if (projectData != null) projectData.RepaintAll();
    }

    /// <summary>
    /// The confirmation's default button is No, so pressing Enter does not delete the element.
    /// </summary>
    private void deleteMenuItem_Click(object sender, System.EventArgs e) {
      DisplayElement de = DisplayElement.LastSelected;
      if (de == null) return;

      DialogResult res = MessageBox.Show(this, String.Format("Delete '{0}'?", de.Name), "Confirmation", 
        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
      if (res == DialogResult.Yes) {
        // The whole panel is repainted, so lines to or from the deleted element disappear.
        projectData.DeleteBasicItem(de);
        mainPanel.Invalidate();
      }
    }

    /// <summary>
    /// The rename dialog works on the element directly. Rename validation and the directory move
    /// happen in DisplayElement.Rename.
    /// </summary>
    private void renameMenuItem_Click(object sender, System.EventArgs e) {
      DisplayElement de = DisplayElement.LastSelected;
      if (de == null) return;

      RenameItem rename = new RenameItem();
      rename.SetItem(de);
      rename.ShowDialog(this);
      rename.Dispose();
    }

    /// <summary>
    /// Draws the menu's first entry as a caption: the selected element's name in bold white on dark
    /// blue, inset 5 px from the left.
    /// </summary>
    private void captionMenuItem_DrawItem(object sender, DrawItemEventArgs e) {
      DisplayElement de = DisplayElement.LastSelected;
      Font font =new Font("Arial", 8F, FontStyle.Bold, GraphicsUnit.Point);
      SizeF sf = e.Graphics.MeasureString(de.Name, font);
      e.Graphics.FillRectangle(Brushes.DarkBlue, e.Bounds);
      if (de != null) e.Graphics.DrawString(de.Name, font, Brushes.White, e.Bounds.X + 5, e.Bounds.Y);
      font.Dispose();
    }

    /// <summary>
    /// A fixed height that fits the 8-point caption font.
    /// </summary>
    private void captionMenuItem_MeasureItem(object sender, MeasureItemEventArgs e) {
      e.ItemHeight = 14;
    }

    /// <summary>
    /// Editing is enabled only when the element's config has a "config" attribute. Properties is
    /// shown only for nodes.
    /// </summary>
    private void nodeContextMenu_Popup(object sender, EventArgs e) {
      DisplayElement de = DisplayElement.LastSelected;
      if (de == null) return;
      
      this.editConfigFileMenuItem.Enabled = de.Config.HasConfigFile();
      this.propertiesMenuItem.Visible = (de.Config.Kind == BasicObjectKind.Node);
    }

    /// <summary>
    /// A missing attribute or file throws a DataProcessingException on the window's thread, which
    /// AppThreadException shows.
    /// </summary>
    private void editConfigFileMenuItem_Click(object sender, EventArgs e) {
      DisplayElement de = DisplayElement.LastSelected;
      if (de == null) return;
      de.Config.EditConfigFile();
    }

    /// <summary>
    /// Switching tabs refreshes the description label for the list that just became visible.
    /// </summary>
    private void leftTabControl_SelectedIndexChanged(object sender, EventArgs e) {
      TabControl tc = (TabControl)sender;
      if (tc.SelectedTab == null) return;
      if (tc.SelectedTab.Name == nodesTabPage.Name) leftListView_SelectedIndexChanged(nodesListView, e);
      else if (tc.SelectedTab.Name == linksTabPage.Name) leftListView_SelectedIndexChanged(linksListView, e);
    }

    /// <summary>
    /// All three Tools commands show the same modal form, set first to the matching item kind.
    /// </summary>
    private void toolsAdaptersMenuItem_Click(object sender, EventArgs e) {
      this.nodeItemsListForm.CurrentNodeItem = NodeItemKind.Adapter;
      this.nodeItemsListForm.ShowDialog(this);
    }

    private void toolsModulesMenuItem_Click(object sender, EventArgs e) {
      this.nodeItemsListForm.CurrentNodeItem = NodeItemKind.Module;
      this.nodeItemsListForm.ShowDialog(this);
    }

    private void toolsApplicationsMenuItem_Click(object sender, EventArgs e) {
      this.nodeItemsListForm.CurrentNodeItem = NodeItemKind.Application;
      this.nodeItemsListForm.ShowDialog(this);
    }

    /// <summary>
    /// The appearance dialog edits the selected element, for example its color.
    /// </summary>
    private void appearanceMenuItem_Click(object sender, EventArgs e) {
      DisplayElement de = DisplayElement.LastSelected;
      if (de == null) return;
      ItemAppearanceForm appearance = new ItemAppearanceForm();
      appearance.SetItem(de);
      appearance.ShowDialog(this);
      appearance.Dispose();
    }

    /// <summary>
    /// Positions are checked before centring, so the display rectangle used below reflects the
    /// current layout.
    /// </summary>
    private void toolsCenterDiagramMenuItem_Click(object sender, EventArgs e) {
      projectData.CheckPositionAllElements(true);
      // The scroll position is set halfway through the extra scrollable area. For example, a
      // display area 1000 wide in a 700-wide panel scrolls to 150.
      this.mainPanel.AutoScrollPosition = new Point((this.mainPanel.DisplayRectangle.Width - this.mainPanel.Width)/2, (this.mainPanel.DisplayRectangle.Height - this.mainPanel.Height)/2);
      mainPanel.Invalidate();
    }

    /// <summary>
    /// Character offset in commandTextBox where the editable command tail begins. Everything before
    /// it is simulator output. It is reset to 0 when the simulator starts and only grows
    /// afterwards.
    /// </summary>
    private int commandTextBoxEditFrom = 0;
    private void commandTextBox_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e) {
      // Key presses can still arrive while the box is being disposed, and nothing is edited then.
      if (commandTextBox.Disposing) return;
      // The command box is also written from WriteToCommandTextBox under the same lock, so the
      // edit boundary and the text change together.
      lock (commandTextBox) {
        // Text before commandTextBoxEditFrom is simulator output and must not be edited. If the
        // caret is inside that region, or Backspace is pressed right at its edge, the key is
        // swallowed and the caret jumps to the end of the text so typing continues in the editable
        // tail.
        if (commandTextBox.SelectionStart < commandTextBoxEditFrom || (commandTextBox.SelectionStart == commandTextBoxEditFrom && e.KeyChar == (int)Keys.Back)) {
          commandTextBox.SelectionLength = 0;
          commandTextBox.SelectionStart = commandTextBox.Text.Length;
          commandTextBox.ScrollToCaret();
          e.Handled = true;
        }
        else if (e.KeyChar == '\r') {
          // The command is the text between the protected output and the caret. For example, with
          // EditFrom = 40 and the caret at 47, the 7 characters typed after the output are sent.
          String cmd = commandTextBox.Text.Substring(commandTextBoxEditFrom, commandTextBox.SelectionStart - commandTextBoxEditFrom);
          // The Return key is not marked handled, so the text box still inserts a newline at the
          // caret. EditFrom is moved past that newline so the next command starts on the fresh
          // line.
          commandTextBoxEditFrom = commandTextBox.SelectionStart + Environment.NewLine.Length;
          // The simulator receives one line per command, terminated with Environment.NewLine.
          SimulatorControl.Instance.Write(cmd + Environment.NewLine);
        }
      }
    }

    /// <summary>
    /// Adds simulator text to the command window and may be called from any thread. Calls from
    /// other threads are posted and return at once.
    /// </summary>
    internal void WriteToCommandTextBox(String str) {
      // The reader threads hand their text to the window's thread: under Mono a box scrolled from
      // another thread blocks the X connection and the window stops answering.
      if (commandTextBox.InvokeRequired) {
        // BeginInvoke posts the call back to this method on the window's thread, where
        // InvokeRequired is false and the text is inserted.
        commandTextBox.BeginInvoke(new Action<String>(WriteToCommandTextBox), new object[] {str});
        return;
      }
      lock (commandTextBox) {
        if (commandTextBox.Disposing) return;
        // Output is inserted at the edit boundary, not appended. Any command the user is still
        // typing stays after the new output. EditFrom then grows by the inserted length, so the
        // typed tail remains editable.
        commandTextBox.Text = commandTextBox.Text.Insert(commandTextBoxEditFrom, str);
        commandTextBoxEditFrom += str.Length;
        if (commandTextBox.Visible) {
          commandTextBox.SelectionLength = 0;
          commandTextBox.SelectionStart = commandTextBox.Text.Length;
        }
      }
      // Scrolling happens outside the lock; only the text and boundary updates need to be kept
      // together.
      if (commandTextBox.Visible) commandTextBox.ScrollToCaret();
    }

    /// <summary>
    /// The toolbar's Enabled state is copied to every button, because the buttons keep their own
    /// Enabled flags.
    /// </summary>
    private void mainToolBar_EnabledChanged(object sender, System.EventArgs e) {
      bool enabled = mainToolBar.Enabled;
      foreach(ToolBarButton tbb in mainToolBar.Buttons)
        tbb.Enabled = enabled;
      // Mono also disables and enables the window around each modal dialog: Start, Stop and Pause
      // follow the simulator again
      if (enabled && projectData != null) SetFocusSimulatorControls(SimulatorControl.Instance.Running, true);
    }

    /// <summary>
    /// The menu item's check mark and the toolbar button's pushed state are kept equal, so either
    /// control toggles pause.
    /// </summary>
    private void simulationPauseMenuItem_Click(object sender, System.EventArgs e) {
      MenuItem mi = simulationPauseMenuItem;
      mi.Checked = !mi.Checked;
      pauseToolBarButton.Pushed = mi.Checked;      
      // checked pauses the running simulator, unchecked resumes it
      SimulatorControl.Instance.Pause(mi.Checked);
    }

    /// <summary>
    /// Collapses the bottom tabs to the fixed height, or restores the height saved before the last
    /// collapse.
    /// </summary>
    private void BottomTabControlHide(bool hide) {
      // The current height is remembered only when the panel is taller than the collapsed height.
      // Collapsing twice therefore never overwrites the saved height with 25.
      if (hide && bottomTabControl.Height > MainForm.hiddenBottomTabHeight) {
        this.hiddenBottomTabHeightRestore = this.bottomTabControl.Height;
        this.bottomTabControl.Height = MainForm.hiddenBottomTabHeight;
      }
      else if (!hide && bottomTabControl.Height == MainForm.hiddenBottomTabHeight) {
        // If the saved height is under 40 px, for example never set (0), restoring uses 80 px so
        // the tabs are usable again.
        if (this.hiddenBottomTabHeightRestore < 40) this.hiddenBottomTabHeightRestore = 80;
        this.bottomTabControl.Height = this.hiddenBottomTabHeightRestore;
      }
    }

    /// <summary>
    /// The height restored when the bottom tabs expand again. Zero means no height has been saved
    /// yet.
    /// </summary>
    private int hiddenBottomTabHeightRestore;

    /// <summary>
    /// Runs twice per check: first on a pool thread, which sleeps and then posts itself to the
    /// window's thread, and then on the window's thread, where the pointer test below runs.
    /// </summary>
    private void bottomTabControlHideCheck(object state) {
      // This runs on a thread-pool thread, queued on MouseLeave. The delay gives the pointer time
      // to move onto a child control of the bottom panel before deciding to collapse it; the
      // check then runs on the window's thread, which owns the controls it reads and resizes.
      if (InvokeRequired) {
        Thread.Sleep(500); //wait
        BeginInvoke(new WaitCallback(this.bottomTabControlHideCheck), new object[] {state});
        return;
      }
      // The margin, in pixels, inside the panel edges that still counts as outside for collapsing.
      int frame = 7;
      Point pos = Control.MousePosition;
      Point pointScreen = this.bottomTabControl.Parent.PointToScreen(this.bottomTabControl.Location);
      Point pointMax = new Point(pointScreen.X + this.bottomTabControl.Width, pointScreen.Y + this.bottomTabControl.Height);
      // The panel collapses when the pointer lies outside the panel rectangle shrunk by 7 px on
      // the left, right and bottom. The top edge allows 4 px above, which covers the splitter.
      if (pos.X < pointScreen.X + frame || pos.X > pointMax.X - frame || pos.Y < pointScreen.Y - 4 || pos.Y > pointMax.Y - frame)
        BottomTabControlHide(true);
    }

    /// <summary>
    /// Each MouseLeave queues one delayed check. The pointer position is read only when the check
    /// runs, so several queued checks all judge the current position.
    /// </summary>
    private void bottomTabControl_MouseLeave(object sender, System.EventArgs e) {
      // This check happens only when Auto Hide is ticked. Every child control's MouseLeave
      // forwards here, so leaving any part of the bottom area can start the check.
      if (autoHideCheckBox.Checked)
        ThreadPool.QueueUserWorkItem(new WaitCallback(this.bottomTabControlHideCheck));
    }

    /// <summary>
    /// The child controls forward their MouseLeave events here, so leaving any part of the bottom
    /// area is treated like leaving the tab control.
    /// </summary>
    private void outputTextBox_MouseLeave(object sender, System.EventArgs e) {
      this.bottomTabControl_MouseLeave(sender, e);
    }

    /// <summary>
    /// Hovering over the tabs expands them again. Together with the delayed check this gives the
    /// auto-hide behaviour.
    /// </summary>
    private void bottomTabControl_MouseHover(object sender, System.EventArgs e) {
      this.BottomTabControlHide(false);
    }

    private void bottomSplitter_MouseLeave(object sender, System.EventArgs e) {
      this.bottomTabControl_MouseLeave(sender, e);
    }

    private void commandDescriptionLabel_MouseLeave(object sender, System.EventArgs e) {
      this.bottomTabControl_MouseLeave(sender, e);
    }

    private void commandTextBox_MouseLeave(object sender, System.EventArgs e) {
      this.bottomTabControl_MouseLeave(sender, e);
    }

    private void errorsListView_MouseLeave(object sender, System.EventArgs e) {
      this.bottomTabControl_MouseLeave(sender, e);
    }

    /// <summary>
    /// The pause case passes the event arguments on. The other handlers ignore their arguments, so
    /// they receive null.
    /// </summary>
    private void mainToolBar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e) {
      // The switch values must match the Tag strings set on the toolbar buttons.
      switch (e.Button.Tag.ToString()) {
        case "save": fileSaveMenuItem_Click(sender, null); break;
        case "start": simulationStartMenuItem_Click(sender, null); break;
        case "stop": simulationStopMenuItem_Click(sender, null); break;
        case "pause": simulationPauseMenuItem_Click(sender, e); break;
      }
    }

    /// <summary>
    /// Adds one row to the event log. The row has two sub-items, the type and the message.
    /// UseItemStyleForSubItems is false so that the type cell's background color shows.
    /// </summary>
    public void NewLogEntry(NetSim.Core.Event evt) {
      ListViewItem.ListViewSubItem[] sub = new ListViewItem.ListViewSubItem[2];
      for(int i = 0; i < sub.Length; i++) {
        sub[i] = new ListViewItem.ListViewSubItem();
      }

      ListViewItem item = new ListViewItem(sub, 0);
      item.UseItemStyleForSubItems = false;
      // Notices keep the default background, while errors and warnings are colored.
      switch (evt.Type) {
        case NetSim.Core.Event.EventType.Error: 
          sub[0].Text = "Error";
          sub[0].BackColor = Color.FromKnownColor(KnownColor.Red); break;
        case NetSim.Core.Event.EventType.Warning:
          sub[0].Text = "Warning";
          sub[0].BackColor = Color.FromKnownColor(KnownColor.Coral); break;
        case NetSim.Core.Event.EventType.Notice:
          sub[0].Text = "Notice";
          break;
      }      
      sub[1].Text = evt.Message;
      // The event's exception is kept on the row. Double-clicking the row writes its text to the
      // Output tab.
      item.Tag = evt.Exception;
      this.errorsListView.Items.Add(item);
    }

    /// <summary>
    /// Writes the Tag of the selected row, which is the exception stored by NewLogEntry, to the
    /// Output tab.
    /// </summary>
    private void errorsListView_DoubleClick(object sender, System.EventArgs e) {
      ListView lv = (ListView)sender;
      if (lv.SelectedItems.Count > 0) Console.WriteLine(lv.SelectedItems[0].Tag.ToString());
    }

    /// <summary>
    /// Runs synchronously on the window's thread, so the form does not respond until the request
    /// completes or fails. Every error, including a malformed version, is reported in one message
    /// box.
    /// </summary>
    private void helpCheckForUpdatesMenuItem_Click(object sender, System.EventArgs e) {
      String url = "http://updates.example/netsim/version.txt";
      HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
      request.Accept = "text/plain";
      try {
        StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream());
        String str = reader.ReadToEnd();
        // closing the response frees its connection: with two left open the third check waits for one
        reader.Close();
        // The version is the last token after any whitespace or line break, so trailing text in
        // the response must be the version number.
        String newVersionString = str.Substring(str.LastIndexOfAny(new Char[]{'\r', '\n', '\t', ' '}) + 1);
        // The running version comes from the NetSim.Core assembly, not from this GUI assembly.
        Version cVersion = Assembly.GetAssembly(typeof(NetSim.Core.Simulator)).GetName().Version;
        Version nVersion = new Version(newVersionString);
        if (cVersion < nVersion) {
          NewVersionForm nv = new NewVersionForm();
          nv.CurrentVersion = cVersion;
          nv.NewVersion = nVersion;
          nv.ShowDialog(this);
        } else MessageBox.Show(this, "No new version available.", "No new version", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
      catch (Exception exc) {
        MessageBox.Show(this, String.Format("Error while accessing {0}: {1}.", url, exc.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    private void helpAboutMenuItem_Click(object sender, System.EventArgs e) {
      AboutForm about = new AboutForm();
      about.ShowDialog(this);
    }

    private void helpLicenseMenuItem_Click(object sender, System.EventArgs e) {
      bool found = true;
      try {
        Assembly assembly = Assembly.GetAssembly(typeof(NetSim.Core.Simulator));
        Object[] company = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
        Object[] product = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
        if (company.Length == 0 || product.Length == 0) found = false;
        else {
          // The registry path is built from the core assembly's company and product attributes,
          // under SOFTWARE in the local machine hive.
          RegistryKey key = Registry.LocalMachine.OpenSubKey(String.Format(@"SOFTWARE\{0}\{1}", ((AssemblyCompanyAttribute)company[0]).Company, ((AssemblyProductAttribute)product[0]).Product));
          if (key == null) found = false;
          else {
            // InstallDir is concatenated directly with the file name, so the registry value must
            // end with a path separator.
            String file = key.GetValue("InstallDir").ToString() + "License.txt";
            if (!File.Exists(file)) found = false;
            else Process.Start(Instance.generalData.ExternalEditor, String.Format("\"{0}\"", file));
          }
        }
      }
      catch (Exception) {
        found = false;
      }
      if (!found) MessageBox.Show(this, "Unable to locate license file or external editor.", "Error");
    }

    /// <summary>
    /// The element's Enabled flag is not changed here. It shows the simulator's answer, and the red
    /// label background follows when that is applied.
    /// </summary>
    private void enableDisableMenuItem_Click(object sender, System.EventArgs e) {
      DisplayElement de = DisplayElement.LastSelected;
      if (de == null) return;
      // This asks the simulator to flip the element's current enabled state.
      SimulatorControl.Instance.EnableDisable(de.Config.Kind, de.Config.Name, !de.Enabled);
    }
  }
}
