/*
 * Each DisplayElement is a WinForms control that holds a node's or link's icon on the main panel.
 * It is backed by two XML nodes: a config node, wrapped in a DisplayElementConfig subclass, and a
 * GUI node that carries x, y, color and icon. Create builds the icon and a label, and Save writes
 * position and color back at zoom 100. Rename checks the new name, moves the item's folder under
 * "Nodes" or "Links", and rewrites every "config" path in the subtree. NodeConfig keeps one list
 * per item kind in the same order as the matching XML child elements, and its edit methods change
 * the list and the XML together.
 */
namespace NetSim.Gui
{
    using System;
    using System.Drawing;
    using System.Collections;
    using System.Drawing.Imaging;
    using System.ComponentModel;
    using System.IO;
    using System.Windows.Forms;
    using System.Diagnostics;
    using System.Reflection;
    using System.Xml;
    using Forms = System.Windows.Forms;
    using NetSim.Core;

    public class DisplayElement: System.Windows.Forms.Control, INamedItem
	{
		#region Visual elements layout

		/// <summary>
		/// At zoom 100 the icon is 40x40; at zoom 150 Create makes it (int)(40*150/100f) = 60
		/// pixels.
		/// </summary>
		public const int	DefaultIconSize = 40;	// in pixels
		/// <summary>
		/// Scaled the same way as the icon, so zoom 150 gives a 15 point label font.
		/// </summary>
		public const float	DefaultFontSize = 10f;	// it's in points, but is relative to zoom coefficient
	
		#endregion	// Visual elements layout


		#region Config
		
		/// <summary>
		/// Wraps the item's config XML node; XmlGuiNode is the separate node that keeps its
		/// on-screen x, y, color, icon and name.
		/// </summary>
		private DisplayElementConfig xmlConfig;
		private XmlNode			XmlGuiNode;

		#endregion	// Config


		#region Constructors
		
		/// <summary>
		/// A "color" attribute that is missing or not valid hex falls back to the kind's default
		/// color. Only links also paint the control background with that color.
		/// </summary>
		protected DisplayElement( BasicObjectKind deKind, XmlNode configNode, XmlNode guiNode, PictureBox picture, Label label, ProjectData owner )
		{
			xmlConfig = DisplayElementConfig.Create( deKind, configNode );
			XmlGuiNode = guiNode;
			Picture = picture;
			Label = label;
			this.owner = owner;
			
			Color parsedColor;
			XmlAttribute colorAttr = guiNode.Attributes["color"];
			if( colorAttr != null && ParseColor( colorAttr.InnerText, out parsedColor ) )
			{
				Color = parsedColor;
				if( deKind == BasicObjectKind.Link ) BackColor = parsedColor;
			}
			else Color = PredefinedObject.GetObjInfo( deKind ).DefaultColor;

			// The Name setter also sets Label.Text, so Label must already be assigned at this
			// point.
			Name = xmlConfig.Name;	// assign text
		}
					
		/// <summary>
		/// Coordinates are stored as if zoom were 100 and nothing were scrolled. With Left = 50,
		/// the panel scrolled right by 100 (AutoScrollPosition.X = -100) and zoom 200, x becomes
		/// (50+100)*100/200 = 75. Color is written as ARGB hex without a prefix, which ParseColor
		/// reads back.
		/// </summary>
		public void Save()
		{
			// x
			// in the panel's scrolled area, so that the place does not depend on the scroll
			XmlData.GetXmlAttribute( XmlGuiNode, "x", true ).InnerText = ( ((Left - MainForm.Instance.mainPanel.AutoScrollPosition.X)*100) / owner.Zoom ).ToString();

			// y
			XmlData.GetXmlAttribute( XmlGuiNode, "y", true ).InnerText = ( ((Top - MainForm.Instance.mainPanel.AutoScrollPosition.Y)*100) / owner.Zoom).ToString();

			// color
			XmlData.GetXmlAttribute( XmlGuiNode, "color", true ).InnerText = Color.ToArgb().ToString( "x" );
		}

		/// <summary>
		/// Builds the zoom-scaled icon and label first, then the element itself. Both get the
		/// element as their Tag, so the static mouse and resize handlers can find it from the
		/// sender.
		/// </summary>
		public static DisplayElement Create( BasicObjectKind deKind, XmlNode configNode, XmlNode guiNode, ProjectData owner )
		{
			PictureBox picture = new PictureBox();
			picture.Left = 0;
			picture.Top = 0;
			int idx;
			// The "icon" attribute is a file name relative to PredefinedObject.IconsPath. A
			// missing attribute throws NullReferenceException.
			picture.Image = MainForm.Instance.GetImage( Path.Combine( PredefinedObject.IconsPath, guiNode.Attributes["icon"].InnerText ), out idx );
			picture.Width  = (int)(DefaultIconSize * owner.Zoom / 100f);
			picture.Height = (int)(DefaultIconSize * owner.Zoom / 100f);
			picture.SizeMode = PictureBoxSizeMode.StretchImage;
			picture.BorderStyle = BorderStyle.None;
			picture.ContextMenu = MainForm.Instance.nodeContextMenu;
			picture.MouseDown += new MouseEventHandler( MainForm.pictureBox_MouseDown );
			picture.MouseMove += new MouseEventHandler( MainForm.pictureBox_MouseMove );
			picture.MouseUp += new MouseEventHandler( MainForm.pictureBox_MouseUp );
			picture.Resize += new EventHandler( pictureBox_Resize );

			
			Label label = new Label();
			label.Font = new Font( label.Font.FontFamily, DefaultFontSize * owner.Zoom / 100f );
			label.AutoSize = true;
			label.TextAlign = ContentAlignment.TopCenter;
			label.Text = configNode.Attributes["name"].InnerText;

			DisplayElement result = new DisplayElement( deKind, configNode, guiNode, picture, label, owner );
			picture.Tag = result;
			label.Tag = result;

			// The element must have its panel parent before the label takes result.Parent. The
			// label is a child of the panel, not of the element, so its coordinates are panel
			// coordinates.
			result.Parent = MainForm.Instance.mainPanel;
			result.Controls.Add( picture );
			result.Width  = picture.Width;
			result.Height = picture.Height;
			picture.Parent = result;
			label.Parent = result.Parent;

			// A missing or non-integer x or y throws here. The label is then centred under the
			// icon with a zoom/10 gap: for a 40 pixel icon and a 30 pixel label at zoom 100, that
			// is Left + 5 and Top + 50.
			result.Left = Int32.Parse( guiNode.Attributes["x"].InnerText );
			result.Top  = Int32.Parse( guiNode.Attributes["y"].InnerText );
			label.Left = result.Left + picture.Width  / 2 - label.Width  / 2;
			label.Top  = result.Top  + picture.Height + owner.Zoom / 10;

			return result;
		}

		/// <summary>
		/// Detaches the config node and the GUI node from their XML parents, then removes the label
		/// and the element from the panel. Deleting a link also points every adapter that used this
		/// link's name at an empty name.
		/// </summary>
		public void Delete()
		{
			xmlConfig.Delete();
			
			// Delete from GUI
			XmlGuiNode.ParentNode.RemoveChild( XmlGuiNode );

			MainForm.Instance.mainPanel.Controls.Remove( Label );
			MainForm.Instance.mainPanel.Controls.Remove( this );

			if( Config.Kind == BasicObjectKind.Link )
				MainForm.Instance.projectData.ReconnectNodes( this.Name, string.Empty );
		}
		

		#endregion	// Constructors


		#region Control properties

		public DisplayElementConfig Config { get { return xmlConfig; } }

		/// <summary>
		/// Reads and writes the config node's "name" attribute, not Control.Name; each set also
		/// updates the label.
		/// </summary>
		public string Name
		{
			get 
			{
				return xmlConfig.Name;
			}
			set 
			{
				xmlConfig.Name = value;
				Label.Text = value;
			}
		}
		
		/// <summary>
		/// Shows through the icon as the picture's background color.
		/// </summary>
		public Color Color
		{
			get
			{
				return color;
			}

			set
			{
				color = value;
				Picture.BackColor = value;
			}
		}
		/// <summary>
		/// Setting the same value again does nothing. A disabled element gets a red label
		/// background, and enabling it makes the background transparent again.
		/// </summary>
		public bool Enabled // to switch on/off
		{	get {return enabled;}
			set {
				if( enabled == value ) return;
				enabled = value;
				if( enabled )
				{
					Label.BackColor = Color.FromKnownColor( KnownColor.Transparent );
				}
				else
				{
					Label.BackColor = Color.FromKnownColor( KnownColor.Red );
				}
				Label.Invalidate();
			}
		}

		#region Private fields

		Color		color;
		bool		enabled = true;
		internal PictureBox	Picture;
		Label		Label;

		#endregion	// Private fields

		#endregion	// Control properties


		#region Drag and Drop

		// Drag and Drop
		public bool Dragging;
		public int	LastX = 0;
		public int	LastY = 0;
		ProjectData owner;
		public static DisplayElement LastSelected;

		#endregion	// Drag and Drop


		#region Object's specific features

		// Methods and properties
		public Point Center
		{
			// Panel coordinates of the icon's middle: with Left = 100, the picture at 0,0 and a
			// width of 40, x is 120.
			get
			{
				int x = Left + Picture.Left + Picture.Width  / 2;
				int y = Top  + Picture.Top  + Picture.Height / 2;
				return new Point( x, y );
			}
		}

		#endregion	// Object's specific features


		#region Object renaming and change properties

		/// <summary>
		/// Reads the text as hex and always forces alpha to ff, so "ff0000" and "80ff0000" both
		/// give opaque red. Text that is null, not hex or too large for a uint returns false with
		/// Color.Empty.
		/// </summary>
		public static bool ParseColor( string rgb, out Color color )
		{
			try
			{
				uint rgbValue = uint.Parse( rgb, System.Globalization.NumberStyles.HexNumber );
				color = Color.FromArgb( (int)rgbValue|unchecked((int)0xff000000) );
				return true;
			}
			catch {}

			color = Color.Empty;
			return false;
		}
		
		// Move both icon and label
		public void MoveXY( int moveX, int moveY )
		{
			// The label is not a child of this control, so it has to be shifted by the same
			// amount.
			Left += moveX;
			Top += moveY;
			
			Label.Left += moveX;
			Label.Top += moveY;
		}

		/// <summary>
		/// The font follows the icon width: a 60 pixel icon gives 10*60/40 = 15 points. The floor
		/// of 1 keeps the size above zero, which Font would reject, for example when the width is
		/// 0.
		/// </summary>
		static void pictureBox_Resize( object sender, EventArgs e )
		{
			Forms.PictureBox pictureBox = (Forms.PictureBox)sender;
			DisplayElement de = (DisplayElement)pictureBox.Tag;
			float fontSize = DefaultFontSize * de.Picture.Width / DefaultIconSize;
			if( fontSize < 1 ) fontSize = 1;
			de.Label.Font = new Font( de.Label.Font.FontFamily, fontSize );
		}

		/// <summary>
		/// Checks run in order: empty name, invalid path characters, directory separators, then a
		/// name already used by another item of the same kind (case-sensitive). Any failure throws
		/// DataProcessingException and leaves the name unchanged.
		/// </summary>
		public void Rename( string newName )
		{
			// verify changes
			string oldName = Name;
			if( newName == string.Empty ) throw new DataProcessingException( "The name cannot be empty." );
			int badChar = newName.IndexOfAny( Path.InvalidPathChars );
			if( badChar >= 0 ) throw new DataProcessingException( string.Format( "Name cannot contain '{0}' character.", newName[badChar] ) );
			badChar = newName.IndexOf( Path.DirectorySeparatorChar );
			// The alternate separator is checked only when the main one is absent; either one
			// fails the name.
			if( badChar < 0 ) badChar = newName.IndexOf( Path.AltDirectorySeparatorChar );
			if( badChar >= 0 ) throw new DataProcessingException( string.Format( "Name cannot contain directory separator: '{0}'.", newName[badChar] ) );
			foreach( DisplayElement de in MainForm.Instance.projectData.GetObjectList(Config.Kind) )
				if( !de.Equals( this ) && de.Name.Equals( newName ) )
					throw new DataProcessingException( string.Format( "The item with name '{0}' already exist.", newName ) );

			// change the name in the config file
			string projectDir = Path.GetDirectoryName( MainForm.Instance.projectData.FileName );
			string deDir = Config.ParentDirectory;
			// The old folder path is relative to the project file's directory, for example
			// "Nodes/A" for node A.
			string oldDir = Path.Combine( deDir, Name );
			// Only when that folder exists are it, the config paths, the GUI name and link
			// references changed. Otherwise only the name changes.
			if( Directory.Exists( Path.Combine( projectDir, oldDir ) ) )
			{
				string newDir = Path.Combine( deDir, newName );
				try
				{
					Directory.Move( Path.Combine( projectDir, oldDir ), Path.Combine( projectDir, newDir ) );
				}
				catch( Exception xc )
				{
					// If the move fails, the exception is wrapped and nothing in the XML has been
					// changed yet.
					throw new DataProcessingException( string.Format( "Cannot rename directory {0} to {1}: {2}", oldDir, newDir, xc.Message ), xc );
				}
				Config.ChangePathInConfig( oldDir, newDir );
				XmlGuiNode.Attributes["name"].InnerText = newName;
				if( Config.Kind == BasicObjectKind.Link )
					MainForm.Instance.projectData.ReconnectNodes( oldName, newName );
			}
			
			// change the name in the NodeControl
			Name = newName;
		}

		/// <summary>
		/// Rewrites the config paths from one name's folder to another's, but moves no files or
		/// folders.
		/// </summary>
		public void RenameConfig( string oldName, string newName )
		{
			Config.ChangePathInConfig( Path.Combine( Config.ParentDirectory, oldName ), Path.Combine( Config.ParentDirectory, newName ) );
		}

		/// <summary>
		/// Only valid for nodes. Each adapter whose link equals linkFrom is switched to linkTo,
		/// which may be empty.
		/// </summary>
		public void Reconnect( string linkFrom, string linkTo )
		{
			Debug.Assert( Config.Kind == BasicObjectKind.Node );
			foreach( AdapterConfig adapter in ((NodeConfig)xmlConfig).GetItems( NodeItemKind.Adapter ) )
			{
				if( adapter.Link == linkFrom ) adapter.Link = linkTo;
			}
		}

		#endregion Object's renaming and change properties
	}

	
	/// <summary>
	/// Base wrapper for a node or link config element. It makes sure a "name" attribute exists and
	/// records the folder ("Nodes" or "Links") that its files live under.
	/// </summary>
	public abstract class DisplayElementConfig
	{
		protected XmlNode xmlConfig;
		private string parentDirectory;
		private BasicObjectKind kind;
		

		#region Properties

		public string Name
		{
			get
			{
				return xmlConfig.Attributes["name"].InnerText;
			}
			set
			{
				xmlConfig.Attributes["name"].InnerText = value;
			}
		}
		
		public string ParentDirectory { get { return parentDirectory; } }

		public BasicObjectKind Kind { get { return kind; } }

		#endregion	// Properties


		public static DisplayElementConfig Create( BasicObjectKind kind, XmlNode config )
		{
			DisplayElementConfig result = null;
			switch( kind )
			{
				case BasicObjectKind.Node:	result = new NodeConfig( config ); result.parentDirectory = @"Nodes"; break;
				case BasicObjectKind.Link:	result = new LinkConfig( config ); result.parentDirectory = @"Links"; break;
				default: Debug.Fail( "Bad BasicObjectKind while creating DisplayElementConfig" ); break;
			}
			result.kind = kind;
			return result;
		}

		/// <summary>
		/// When the element has no "name" attribute, one with the value "unnamed" is built in a
		/// throwaway fragment and added as the first attribute, so Name never reads a null
		/// attribute.
		/// </summary>
		protected DisplayElementConfig( XmlNode config )
		{
			xmlConfig = config;
			XmlAttribute name = xmlConfig.Attributes["name"];
			if( name == null )
			{
				XmlDocumentFragment df = config.OwnerDocument.CreateDocumentFragment();
				df.InnerXml = "<X name=\"unnamed\"/>";
				xmlConfig.Attributes.Prepend( df.FirstChild.Attributes["name"] );
			}
		}

		/// <summary>
		/// The node leaves the XML tree, but this object still holds it.
		/// </summary>
		public void Delete()
		{
			// remove from XML
			xmlConfig.ParentNode.RemoveChild( xmlConfig );
		}

		public override string ToString() { return Name; }

		// Files associated with item

		public bool HasConfigFile()
		{
			XmlAttribute attr = xmlConfig.Attributes["config"];
			return !( attr == null );
		}

		/// <summary>
		/// The "config" path is taken relative to the project file's directory. The file is opened
		/// in the external editor from the general settings, and a missing attribute or missing
		/// file throws DataProcessingException.
		/// </summary>
		public void EditConfigFile()
		{
			XmlAttribute attr = xmlConfig.Attributes["config"];
			if( attr == null ) throw new DataProcessingException( "No configuration file is associated with this item." );
			string fileName = Path.Combine( Path.GetDirectoryName( MainForm.Instance.projectData.FileName ), attr.InnerText );
			if( !File.Exists( fileName ) ) throw new DataProcessingException( string.Format( "File '{0}' doesn't exist.", fileName ) );
			// quoted, so that a path with spaces reaches the editor as one argument
			Process.Start( MainForm.Instance.generalData.ExternalEditor, string.Format( "\"{0}\"", fileName ) );
		}

		// When Node or Link is renamed or moved we must change paths in all config files
		public void ChangePathInConfig( string oldDir, string newDir )
		{
			oldDir = oldDir.Replace( '\\', '/' );
			newDir = newDir.Replace( '\\', '/' );
			ChangePathInConfigInternal( oldDir, newDir, xmlConfig );
		}

		private void ChangePathInConfigInternal( string oldDir, string newDir, XmlNode xmlNode )
		{
			// Text and comment nodes have no Attributes, so null is checked before the lookup.
			XmlAttribute configAttr = xmlNode.Attributes == null ? null : xmlNode.Attributes["config"];
			if( configAttr != null )
			{
				string configFileName = configAttr.InnerText.Replace( '\\', '/' );
				// The trailing slash and case-insensitive compare make "nodes/a/" match
				// "Nodes/A/x.cfg" but not "Nodes/AB/x.cfg". Remove then drops oldDir.Length+1
				// characters.
				string conFileFrom = (oldDir+"/").ToLower();
				if( configFileName.ToLower().StartsWith( conFileFrom ) )
				{
					configFileName = configFileName.Remove( 0, oldDir.Length+1 );
					configAttr.InnerText = Path.Combine( newDir, configFileName ).Replace( '\\', '/' );
				}
			}

			for( XmlNode child = xmlNode.FirstChild; child != null; child = child.NextSibling )
				ChangePathInConfigInternal( oldDir, newDir, child );
		}
	}

	/// <summary>
	/// Rule: item i in the list for a kind matches the i-th child element with that kind's XML
	/// name. SwapItems, RemoveNodeItem and AddNodeItem all rely on this to find elements by index.
	/// </summary>
	public class NodeConfig: DisplayElementConfig
	{
		private ArrayList[]	nodeItems = new ArrayList[(int)NodeItemKind._max];

		#region Constructor

		public NodeConfig( XmlNode config ) : base( config )
		{
			// The lists must exist before any item is created, because each NodeItemConfig
			// constructor asks for the existing names to avoid duplicates.
			for( int i = 0; i < (int)NodeItemKind._max; i++ )
				nodeItems[i] = new ArrayList();

			for( XmlNode xnchild = config.FirstChild; xnchild != null; xnchild = xnchild.NextSibling )
			{
				// Child elements with any other name get no item object.
				if( xnchild.Name == PredefinedModule.Info.XmlNodeName ) CreateNodeItem( NodeItemKind.Module, xnchild );
				if( xnchild.Name == PredefinedAdapter.Info.XmlNodeName ) CreateNodeItem( NodeItemKind.Adapter, xnchild );
				if( xnchild.Name == PredefinedApplication.Info.XmlNodeName ) CreateNodeItem( NodeItemKind.Application, xnchild );
			}
		}

		#endregion	// Constructor
		

		#region Item management

		/// <summary>
		/// The item's constructor runs before Add, so duplicate-name checks see only items added
		/// earlier.
		/// </summary>
		private NodeItemConfig CreateNodeItem( NodeItemKind kind, XmlNode xmlNode )
		{
			NodeItemConfig ni = null;
			switch( kind )
			{
				case NodeItemKind.Module:		ni = new ModuleConfig( xmlNode, this );		break;
				case NodeItemKind.Adapter:		ni = new AdapterConfig( xmlNode, this );	break;
				case NodeItemKind.Application:	ni = new ApplicationConfig( xmlNode, this );	break;
			}
			Debug.Assert( ni != null );
			nodeItems[(int)kind].Add( ni );
			return ni;
		}

		/// <summary>
		/// Written for modules: both entries are cast to ModuleConfig and only module elements are
		/// counted. Swapping 0 and 2 in [a,b,c] removes index 2 and then 0, so the lower index
		/// stays valid, and gives [c,b,a].
		/// </summary>
		public void SwapItems( NodeItemKind kind, int index1, int index2 )
		{
			Debug.Assert( index1 >= 0 && index2 >= 0 && index1 != index2 );
			if( index1 > index2 ) { int itmp = index1; index1 = index2; index2 = itmp; }
			ModuleConfig mInFront = (ModuleConfig)nodeItems[(int)kind][index1];
			ModuleConfig mBehind = (ModuleConfig)nodeItems[(int)kind][index2];
			nodeItems[(int)kind].RemoveAt( index2 );
			nodeItems[(int)kind].RemoveAt( index1 );
			nodeItems[(int)kind].Insert( index1, mBehind );
			nodeItems[(int)kind].Insert( index2, mInFront );

			int moduleIndex = 0;
			XmlNode node = xmlConfig.FirstChild;
			XmlNode moduleBeforeFront = null, moduleFront = null, moduleBack = null, moduleBehind = null;
			for(; node != null; node = node.NextSibling )
				if( node.Name == PredefinedModule.Info.XmlNodeName )
				{
					// Keeps the nodes around the pair, which may be non-module elements, so each
					// module can be put back in the other's place.
					if( moduleIndex == index1 ) { moduleFront = node; moduleBeforeFront = node.PreviousSibling; }
					else if( moduleIndex == index2 ) { moduleBack = node; moduleBehind = node.NextSibling; break; }
					moduleIndex++;
				}
			xmlConfig.RemoveChild( moduleFront );
			xmlConfig.RemoveChild( moduleBack );
			// A null moduleBeforeFront makes InsertAfter put the node first, and a null
			// moduleBehind makes InsertBefore put it last. Adjacent indexes also work: a,b become
			// b,a.
			xmlConfig.InsertAfter( moduleBack, moduleBeforeFront );
			xmlConfig.InsertBefore( moduleFront, moduleBehind );
		}

		/// <summary>
		/// Removes the index-th child element with this name; nothing happens if there are fewer.
		/// </summary>
		private void RemoveFromXmlAt( int index, string nodeName )
		{
			int moduleNumber = 0;
			for( XmlNode node = xmlConfig.FirstChild; node != null; node = node.NextSibling )
				if( node.Name == nodeName )
				{
					if( moduleNumber == index )
					{
						xmlConfig.RemoveChild( node );
						break;
					}
					moduleNumber++;
				}
		}

		/// <summary>
		/// An item not in the list is ignored. Its list index is the same as its element position
		/// among elements of its kind.
		/// </summary>
		public void RemoveNodeItem( NodeItemConfig item )
		{
			int index = nodeItems[(int)item.Kind].IndexOf( item );
			if( index < 0 ) return;
			nodeItems[(int)item.Kind].RemoveAt( index );
			RemoveFromXmlAt( index, item.Info.XmlNodeName );
		}

		/// <summary>
		/// Walks back from the last child to the last element whose kind value lies between 0 and
		/// the new item's kind, and puts the new element after it, or first if there is none. It
		/// therefore follows any items of its own kind, so adding it at the end of the list keeps
		/// list and XML in step.
		/// </summary>
		public void AddNodeItem( PredefinedObject obj, string name )
		{
			Debug.Assert( obj.NodeItemKind != NodeItemKind.None );

			// find an instance where to insert the new one after.
			XmlNode insertAfter = xmlConfig.LastChild;
			for(; insertAfter != null; insertAfter = insertAfter.PreviousSibling )
			{
				bool found = false;
				for( int kind = (int)obj.NodeItemKind; kind >= 0 && !found; kind-- )
					if( PredefinedObject.GetObjInfo( (NodeItemKind)kind ).XmlNodeName == insertAfter.Name ) found = true;
				if( found ) break;
			}
			
			// create the instance
			XmlDocumentFragment df = xmlConfig.OwnerDocument.CreateDocumentFragment();
			// The template element is copied through a fragment so it belongs to this document
			// before it is inserted.
			df.InnerXml = obj.GetConfigNode().OuterXml;
			XmlNode newNode;
			if( insertAfter != null ) newNode = xmlConfig.InsertAfter( df.FirstChild, insertAfter );
			else newNode = xmlConfig.PrependChild( df.FirstChild );
			XmlAttribute newNodeName = XmlData.GetXmlAttribute( newNode, "name", true );
			newNodeName.InnerText = name;
			XmlAttribute configAttr = newNode.Attributes["config"];
			if( configAttr != null )
			{
				// The template's "config" file name gets the kind's TargetProjectDir, formatted
				// with this node's name, followed by the item name, all with forward slashes.
				string newConfigDir = string.Format( PredefinedObject.GetObjInfo( obj.NodeItemKind ).TargetProjectDir, Name );
				newConfigDir = Path.Combine( newConfigDir, name );
				configAttr.InnerText = Path.Combine( newConfigDir, configAttr.InnerText ).Replace( '\\', '/' );
			}

			// The item constructor may still change the name just set if it is already in use.
			CreateNodeItem( obj.NodeItemKind, newNode );
		}

		/// <summary>
		/// A read-only view of the live list: adding or removing through it throws
		/// NotSupportedException, and later changes to the list show through.
		/// </summary>
		public IList GetItems( NodeItemKind kind ) { return ArrayList.ReadOnly(nodeItems[(int)kind]); }

		/// <summary>
		/// Returns a copy, so the names do not change after the call.
		/// </summary>
		public IList GetItemNames( NodeItemKind kind )
		{
			string[] result = new string[nodeItems[(int)kind].Count];
			for( int i = 0; i < nodeItems[(int)kind].Count; i++ )
				result[i] = ((NodeItemConfig)nodeItems[(int)kind][i]).Name;
			return result;
		}

		#endregion	// Item management
	}

	public class LinkConfig: DisplayElementConfig
	{
		public LinkConfig( XmlNode config ): base(config) {}
	}

	public abstract class NodeItemConfig: INamedItem
	{
		#region Properties

		public string Name
		{
			get
			{
				return xmlConfig.Attributes["name"].InnerText;
			}
			set
			{
				xmlConfig.Attributes["name"].InnerText = value;
			}
		}

		public void Rename( string newName )
		{
			MainForm.Instance.projectData.RenameNodeItem( ownerNode, this, newName );
		}

		public string Class
		{
			get
			{
				return xmlConfig.Attributes["class"].InnerText;
			}
		}
		public abstract NodeItemKind Kind { get; }
		public abstract PredefinedObject.ObjInfo Info { get; }

		#endregion	// Properties

		protected XmlNode xmlConfig;
		protected NodeConfig ownerNode;

		/// <summary>
		/// Missing "name" and "class" attributes are filled with defaults. A duplicate name gets an
		/// extra digit each round: with "unnamed" and "unnamed1" already present, the loop tries
		/// "unnamed1", then "unnamed12", and keeps that.
		/// </summary>
		protected NodeItemConfig( XmlNode config, NodeConfig owner )
		{
			xmlConfig = config;
			ownerNode = owner;
			XmlAttribute name = xmlConfig.Attributes["name"];
			if( name == null )
			{
				XmlDocumentFragment df = config.OwnerDocument.CreateDocumentFragment();
				df.InnerXml = "<X name=\"unnamed\"/>";
				name = xmlConfig.Attributes.Prepend( df.FirstChild.Attributes["name"] );
			}
			// Kind is called from the base constructor; the subclasses return constants, so this
			// works before their own constructors run.
			IList names = owner.GetItemNames( this.Kind );
			{ for( int i = 1; names.Contains( name.InnerText ); i++ ) name.InnerText = name.InnerText + i.ToString(); }
			XmlAttribute classAttr = xmlConfig.Attributes["class"];
			if( classAttr == null )
			{
				XmlDocumentFragment df = config.OwnerDocument.CreateDocumentFragment();
				df.InnerXml = "<X class=\"error: no class\"/>";
				xmlConfig.Attributes.Prepend( df.FirstChild.Attributes["class"] );
			}
		}

		#region Associated file management

		public bool HasConfigFile()
		{
			XmlAttribute attr = xmlConfig.Attributes["config"];
			return !( attr == null );
		}

		public void EditConfigFile()
		{
			XmlAttribute attr = xmlConfig.Attributes["config"];
			if( attr == null ) throw new DataProcessingException( "No configuration file is associated with this item." );
			string fileName = Path.Combine( Path.GetDirectoryName( MainForm.Instance.projectData.FileName ), attr.InnerText );
			if( !File.Exists( fileName ) ) throw new DataProcessingException( string.Format( "File '{0}' doesn't exist.", fileName ) );
			// quoted, so that a path with spaces reaches the editor as one argument
			Process.Start( MainForm.Instance.generalData.ExternalEditor, string.Format( "\"{0}\"", fileName ) );
		}

		#endregion	// Associated file management

		public override string ToString()
		{
			return string.Format( "{0} ({1})", Name, Class );
		}
	}

	public class ModuleConfig: NodeItemConfig
	{
		#region Properties

		public override NodeItemKind Kind { get { return NodeItemKind.Module; } }
		public override PredefinedObject.ObjInfo Info { get { return PredefinedModule.Info; } }

		#endregion	// Properties

		public ModuleConfig( XmlNode config, NodeConfig owner ): base( config, owner ) {}
	}

	public class AdapterConfig: NodeItemConfig
	{
		#region Properties

		public override NodeItemKind Kind { get { return NodeItemKind.Adapter; } }
		public override PredefinedObject.ObjInfo Info { get { return PredefinedAdapter.Info; } }
		/// <summary>
		/// A missing "link" attribute reads as an empty string. The first set creates it.
		/// </summary>
		public string Link
		{
			get
			{
				XmlAttribute attr = xmlConfig.Attributes["link"];
				if( attr == null ) return string.Empty;
				return attr.InnerText;
			}
			set
			{
				XmlAttribute l = xmlConfig.Attributes["link"];
				if( l == null )
				{
					XmlAttribute newLink = xmlConfig.OwnerDocument.CreateAttribute( "link" );
					newLink.InnerText = value;
					xmlConfig.Attributes.Append( newLink );
				}
				else
				{
					l.InnerText = value;
				}
			}
		}
		#endregion	// Properties


		#region Constructors

		public AdapterConfig( XmlNode config, NodeConfig owner ): base( config, owner ) {}

		#endregion	// Constructors

		public void SetLink( LinkConfig link )
		{
			Link = link.Name;
		}

		/// <summary>
		/// Finds the project link whose name equals this adapter's link, case-sensitively, and
		/// returns null if there is none.
		/// </summary>
		public DisplayElement GetLinkElement()
		{
			// retrieve the name
			string name = this.Link;
			// find the link object in the project
			foreach( DisplayElement de in MainForm.Instance.projectData.GetObjectList(BasicObjectKind.Link) )
			{
				LinkConfig link = de.Config as LinkConfig;
				if( link.Name == name ) return de;
			}
			return null;
		}
	}

	public class ApplicationConfig: NodeItemConfig
	{
		#region Properties

		public override NodeItemKind Kind { get { return NodeItemKind.Application; } }
		public override PredefinedObject.ObjInfo Info { get { return PredefinedApplication.Info; } }
		#endregion	// Properties

		public ApplicationConfig( XmlNode config, NodeConfig owner ) : base( config, owner ) {}
	}
}
