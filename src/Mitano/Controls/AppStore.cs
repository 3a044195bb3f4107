/*
 * Keeps application settings as XML files and restores window layout. AppStore picks a store
 * folder, deserializes objects from the store file with Build, remembers each object with its
 * writer, and writes them all back in SaveAll, also on application exit when SaveOnExit is set.
 * Init hands a State object the component, so State can mirror its recent-file list into the menu
 * under RecentFiles and keep a FormState per form. FormState saves and restores bounds and
 * splitter positions, and SerializableDictionary writes them as Item elements. CheckForNewVersion
 * reads a versions file on a background worker and raises AppNewVersionAvailable only when a newer
 * version is listed.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Collections.Generic;

namespace Mitano.Controls
{
	public class AppStore : Component, ISupportInitialize
	{
		/// <summary>
		/// Maps each object built from a file to the writer that saves it back; SaveAll walks these
		/// pairs, and node-built objects never enter here.
		/// </summary>
		private Dictionary<object, AppStoreWriter> built;
		private RecentFileEventHandler recentFileSelected;
		private AppStoreEvent appStoreEndInit;
		private AppStoreEvent appStoreEndBuild;
		private AppStoreEvent appNewVersionAvailable;
		private AppStoreOptions options;
		private bool isRemovable;

		#region Public properties

		[DefaultValue(StoreLocations.MyDocuments)]
		public StoreLocations StoreLocation { get; set; }


		[DefaultValue(StoreLocationsRemovable.Same)]
		public StoreLocationsRemovable StoreLocationRemovable { get; set; }


		public string StoreName { get; set; }


		public ContainerControl ContainerControl { get; set; }


		[DefaultValue(null)]
		public ToolStripItem RecentFiles { get; set; }


		/// <summary>
		/// Copied into State when Init runs, without State's clamp to 9; later changes do not reach
		/// an initialized State.
		/// </summary>
		[DefaultValue(3), XmlAttribute]
		public int RecentFilesMaximum { get; set; }


		/// <summary>
		/// Address of the versions file that CheckForNewVersion reads
		/// </summary>
		[DefaultValue("http://updates.example/downloads/MitanoVersions.xml?attredirects=0&d=1")]
		public string VersionsUrl { get; set; }

		#endregion
		#region Public events

		/// <summary>
		/// Fires when a recent file is clicked
		/// </summary>
		public event RecentFileEventHandler RecentFileSelected
		{
			// Synchronized locks the instance during each add and remove, so handlers can be
			// attached from several threads.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { recentFileSelected += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { recentFileSelected -= value; }
		}

		/// <summary>
		/// Fires after Init is called
		/// </summary>
		public event AppStoreEvent AppStoreEndInit
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { appStoreEndInit += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { appStoreEndInit -= value; }
		}

		/// <summary>
		/// Fires when Build is at the end.
		/// </summary>
		public event AppStoreEvent AppStoreEndBuild
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { appStoreEndBuild += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { appStoreEndBuild -= value; }
		}

		public event AppStoreEvent AppNewVersionAvailable
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { appNewVersionAvailable += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { appNewVersionAvailable -= value; }
		}
		#endregion
		#region Public IAppStore properties

		/// <summary>
		/// Provides the base AppStore with the Form to use to initialize the window
		/// </summary>
		/// <remarks>
		/// This is the same as the ContainerControl but casted to a Form.
		/// </remarks>
		[Browsable(false), DefaultValue(null), EditorBrowsable(EditorBrowsableState.Always)]
		public Form Form { get; set; }


		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Browsable(true),
		EditorBrowsable(EditorBrowsableState.Always)]
		public AppStoreOptions Options
		{
			// Read-only; the Content serialization attribute makes the designer write the option
			// values instead of replacing the object.
			get { return options; }
		}

		#endregion
		#region Constructors
		/// <summary>
		/// Used by XML Serialization
		/// </summary>
		public AppStore()
		{
			this.StoreName = "";
			this.StoreLocation = StoreLocations.MyDocuments;
			this.StoreLocationRemovable = StoreLocationsRemovable.Same;
			this.RecentFilesMaximum = 3;
			this.VersionsUrl = "http://updates.example/downloads/MitanoVersions.xml?attredirects=0&d=1";
			this.options = new AppStoreOptions();
			this.built = new Dictionary<object, AppStoreWriter>();

			// The drive letter of the executable decides once, at construction, whether the
			// removable-drive store rules in getStore apply; a network share (\\server\share) has
			// no drive letter and is never removable.
			string root = Directory.GetDirectoryRoot(Application.ExecutablePath);
			isRemovable = !root.StartsWith(@"\\") && new DriveInfo(root.Substring(0, 1)).DriveType == DriveType.Removable;
		}

		public AppStore(System.ComponentModel.IContainer Container)
			: this()
		{
			// Registering with the container ties this component's disposal to it.
			Container.Add(this);
			this.built = new Dictionary<object, AppStoreWriter>();
		}

		public AppStore(System.Windows.Forms.ContainerControl Parent)
			: this()
		{
			this.ContainerControl = Parent;
			this.built = new Dictionary<object, AppStoreWriter>();
		}

		#endregion
		#region IAppStore methods

		public void Init(State State)
		{
			// Form stays null when the container isn't a Form, and then InitForm is skipped and no
			// window state is restored.
			Form = ContainerControl as Form;
			// This subscription makes SaveOnExit work; each call to Init adds another one.
			Application.ApplicationExit += new EventHandler(Application_ApplicationExit);
			State.Init(this);
			if (Form != null) State.InitForm(Form);
		}


		void Application_ApplicationExit(object sender, EventArgs e)
		{
			if (Options.SaveOnExit) SaveAll();
		}


		/// <summary>
		/// Checks for a new version
		/// </summary>
		/// <remarks>
		/// Internet access must be available and the versions file must
		/// hold an entry for the project that has this component loaded.
		/// </remarks>
		public void CheckForNewVersion()
		{
			BackgroundWorker worker = new BackgroundWorker();
			worker.WorkerSupportsCancellation = true;
			worker.DoWork += new DoWorkEventHandler(worker_DoWork);
			worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
			worker.RunWorkerAsync();
		}

		void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Null results and caught exceptions both land here and are dropped, so a failed check
			// raises nothing.
			if (!(e.Result is XmlElement)) return;
			if (appNewVersionAvailable != null) appNewVersionAvailable(this, new NewVersionEventArgs((XmlElement)e.Result));
		}

		void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			XmlDocument doc = new XmlDocument();
			Assembly assembly = Assembly.GetExecutingAssembly();

			e.Result = null;
			try
			{
				doc.Load(VersionsUrl);
				// The project is looked up by the file name of the assembly that holds this code.
				string site_name = Path.GetFileNameWithoutExtension(assembly.Location);
				// select the first version node of this project
				XmlNode node = doc.SelectSingleNode(string.Format("/Mitano/{0}/Version[1]", site_name));
				if (node == null) return;
				// Versions are compared as Major plus Minor/100: 2.5 becomes 2.05, and a listed
				// "2.10" becomes 2.10, so 2.10 counts as newer.
				double current = assembly.GetName().Version.Major + assembly.GetName().Version.Minor / 100.0;
				string Latest = ((XmlElement)node).GetAttribute("Value");
				string[] v = Latest.Split('.');
				// A value without a second dotted part throws here, and the catch turns that into
				// an ignored result.
				double latest = int.Parse(v[0]) + (double.Parse(v[1]) / 100.0);
				if (current >= latest) return;

				// The project element returned to handlers carries both the running and the listed
				// version as attributes.
				XmlElement parent = (XmlElement)node.ParentNode;
				parent.SetAttribute("Current", string.Format("{0}.{1}", assembly.GetName().Version.Major, assembly.GetName().Version.Minor));
				parent.SetAttribute("Latest", Latest);
				e.Result = parent;
			}
			catch (Exception ex)
			{
				e.Result = ex;
			}
		}


		/// <summary>
		/// Build a new object using Filename.
		/// </summary>
		/// <returns>Xml Serialized object of Type assigned to Type.</returns>
		public object Build(Type Type)
		{
			return Build(Type, getFilename());
		}

		/// <summary>
		/// Build a new object using Filename.
		/// </summary>
		/// <param name="Filename">Name of xml file to deserialize in to Type object</param>
		/// <returns>Xml Serialized object of Type assigned to Type.</returns>
		public object Build(Type Type, string Filename)
		{
			// The folder is created first so the writer can create the file on a later save.
			CreateFolder(Path.GetDirectoryName(Filename));
			return Build(Type, new XmlTextReader(Filename), new AppStoreTextWriter(Filename));
		}

		/// <summary>
		/// No writer is kept, so an object built from a node is not saved by SaveAll.
		/// </summary>
		public object Build(Type Type, XmlNode Data)
		{
			return Build(Type, new XmlNodeReader(Data), null);
		}

		/// <summary>
		/// Any failure, such as a missing file or bad XML, yields a fresh instance from the
		/// parameterless constructor; BuildCompleted receives true in that case and false after a
		/// real load. The writer, hooks and event then apply to either result.
		/// </summary>
		private object Build(Type Type, XmlReader Reader, AppStoreWriter Writer)
		{
			object ret = null;
			try
			{
				XmlSerializer ser = new XmlSerializer(Type);
				using (Reader)
				{
					ret = ser.Deserialize(Reader);
					Reader.Close();
				}
				if (ret is IAppBuildable) ((IAppBuildable)ret).BuildCompleted(false);
			}
			catch (Exception ex)
			{
				Console.WriteLine("AppStore.Build Exception: {0}", ex.ToString());
				ret = Activator.CreateInstance(Type);
				if (ret is IAppBuildable) ((IAppBuildable)ret).BuildCompleted(true);
			}
			if (Writer != null) built.Add(ret, Writer);
			if (ret is IHasFormState) ((IHasFormState)ret).InitFormState(this);
			if (appStoreEndBuild != null) appStoreEndBuild(this, new BuildEventArgs(ret));
			return ret;
		}


		private string getFilename()
		{
			// ".xml" is added only when StoreName has no dot: "Notes" becomes "<store>\Notes.xml",
			// while "Notes.cfg" is kept as is.
			return string.Format(@"{0}\{1}{2}", getStore(), StoreName, StoreName.IndexOf('.') < 0 ? ".xml" : "");
		}

		private string getStore()
		{
			// The removable settings apply only when running from a removable drive; there,
			// Substring(0, 2) gives the drive such as "E:". Values not handled fall through to
			// StoreLocation.
			if (isRemovable)
			{
				switch (StoreLocationRemovable)
				{
					case StoreLocationsRemovable.ApplicationFolder:
						return Path.GetDirectoryName(Application.ExecutablePath);
					case StoreLocationsRemovable.ApplicationRoot:
						return Directory.GetDirectoryRoot(Application.ExecutablePath).Substring(0, 2);
					case StoreLocationsRemovable.Same: // this is the same as StoreLocationRemovable.RemovableMyDocuments
						return Directory.GetDirectoryRoot(Application.ExecutablePath).Substring(0, 2) + @"\My Documents";
				}
			}
			switch (StoreLocation)
			{
				case StoreLocations.ApplicationFolder:
					return Path.GetDirectoryName(Application.ExecutablePath);
				case StoreLocations.ApplicationRoot:
					// The drive ("C:") or, for a network share, the share itself.
					return Directory.GetDirectoryRoot(Application.ExecutablePath).TrimEnd('\\');
				case StoreLocations.MyDocuments:
					return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
				case StoreLocations.ApplicationData:
					return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				default:
					// Reached for enum values outside the four named cases.
					return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			}
		}


		/// <summary>
		/// Saves all the built items to their associated XML file.
		/// </summary>
		/// <remarks>
		/// Only works on items that had been built with the AppStore.Build
		/// </remarks>
		public void SaveAll()
		{
			foreach (KeyValuePair<object, AppStoreWriter> serialize in built)
			{
				// if writer is null, do not save
				if (serialize.Value != null) Save(serialize.Key, serialize.Value);
			}
		}

		public void Save(object Object, AppStoreWriter Writer)
		{
			Save(Object, Writer.GetXmlWriter());
		}

		public void Save(object Object, XmlWriter Writer)
		{
			if (Object == null) return;
			using (Writer)
			{
				// Serializes by the object's runtime type, matching the type Build deserialized.
				XmlSerializer ser = new XmlSerializer(Object.GetType());
				ser.Serialize(Writer, Object);
				Writer.Close();
			}
		}




		/// <summary>
		/// When sited in a designer, the component binds to the designed form or control so the
		/// property needs no manual setting.
		/// </summary>
		public override ISite Site
		{
			set
			{
				base.Site = value;
				if (value != null)
				{
					IDesignerHost designer = value.GetService(typeof(IDesignerHost)) as IDesignerHost;
					if (designer != null)
					{
						IComponent baseComponent = designer.RootComponent;
						if (baseComponent is ContainerControl)
						{
							ContainerControl = (ContainerControl)baseComponent;
							// At design time the store name defaults to the first part of the designed
							// form's namespace, the application's own name rather than this library's.
							StoreName = designer.RootComponentClassName.Split('.')[0];
						}
					}
				}
			}
		}


		/// <summary>
		/// Create a folder and any missing parent folders
		/// </summary>
		public static string CreateFolder(string Name)
		{
			// Removes the five-character "file:" prefix together with the one character after it.
			if (Name.StartsWith("file:", StringComparison.InvariantCultureIgnoreCase)) Name = Name.Substring(6);
			// Recursion creates missing parents outermost first and stops at the first folder that
			// exists.
			if (Directory.Exists(Name)) return Name;
			CreateFolder(Path.GetDirectoryName(Name));
			Directory.CreateDirectory(Name);
			return Name;
		}

		/// <summary>
		/// Called by State after a recent-file menu item has been moved to the top.
		/// </summary>
		internal void recentFileClicked(string Filename)
		{
			if (recentFileSelected != null) recentFileSelected(this, new RecentFileEventArgs(Filename));
		}

		public void BeginInit()
		{
		}

		/// <summary>
		/// Raised when initialization ends; BeginInit does nothing.
		/// </summary>
		public void EndInit()
		{
			if (appStoreEndInit != null) appStoreEndInit(this, new EventArgs());
		}
		#endregion
	}

	/// <summary>
	/// Build calls InitFormState on any built object that implements this.
	/// </summary>
	public interface IHasFormState
	{
		void InitFormState(AppStore AppStore);
	}

	/// <summary>
	/// The serialized state: a recent-file list kept in the same order as its menu items, and
	/// window states keyed by form name or caption. The AppStore link is set only by Init, so menu
	/// methods need Init first.
	/// </summary>
	public class State
	{
		private int recentFilesMax;
		private AppStore appStore;

		#region Constructor
		public State()
		{
			RecentFiles = new List<string>();
			Forms = new SerializableDictionary<string, FormState>();
		}
		#endregion
		#region Initialization

		/// <summary>
		/// The AppStore must be stored before buildRecentFiles, which reads its menu item and
		/// options.
		/// </summary>
		public void Init(AppStore AppStore)
		{
			this.appStore = AppStore;
			recentFilesMax = appStore.RecentFilesMaximum;
			buildRecentFiles();
		}

		public void InitForm(Form Form)
		{
			Form.FormClosing += new FormClosingEventHandler(Form_FormClosing);
			// get/create form state
			FormState f = getFormState(Form, true);
			f.RestoreWindowState(Form);
			// if splitters allowed, restore
			if (appStore.Options.StoreSplitters) f.RestoreSplitters(Form);
		}

		void Form_FormClosing(object sender, FormClosingEventArgs e)
		{
			Form f = (Form)sender;
			FormState s = getFormState(f, true);
			s.SaveWindowState(f);
			if (appStore.Options.StoreSplitters) s.SaveSplitters(f);
			// The handler detaches after one save, so a form that closes twice is saved once.
			f.FormClosing -= Form_FormClosing;
		}

		/// <summary>
		/// A missing key throws, and the catch turns that into a new entry when create is set;
		/// otherwise the result is null.
		/// </summary>
		private FormState getFormState(Form form, bool create)
		{
			FormState ret = null;
			string name = form.Name;
			if (string.IsNullOrEmpty(name)) name = form.Text;
			try { ret = Forms[name]; }
			catch
			{
				if (create)
				{
					ret = new FormState(form);
					Forms.Add(name, ret);
				}
			}
			return ret;
		}

		#endregion
		#region RecentFiles


		/// <summary>
		/// Inserts one item per name directly below the RecentFiles item, then a separator. With
		/// RecentFiles at index 2 and three names, the names take indexes 3–5 and the separator 6.
		/// An empty list hides the item instead.
		/// </summary>
		private void buildRecentFiles()
		{
			if (appStore.RecentFiles == null) return;
			// build the list
			if (RecentFiles.Count == 0)
			{
				appStore.RecentFiles.Visible = false;
				return;
			}
			if (appStore.RecentFiles.OwnerItem is ToolStripMenuItem)
			{
				ToolStripMenuItem o = (ToolStripMenuItem)appStore.RecentFiles.OwnerItem;

				int offset = o.DropDownItems.IndexOf(appStore.RecentFiles) + 1;
				foreach (string Name in RecentFiles)
					addMenuItem(o, new ToolStripMenuItem(Name, null, new EventHandler(RecentFile_Click)), offset++);
				checkLimit();
				addMenuItem(o, new ToolStripSeparator(), offset);
			}
		}


		/// <summary>
		/// The clicked item's text is the file name passed on with the event.
		/// </summary>
		void RecentFile_Click(object sender, EventArgs e)
		{
			if (appStore == null) return;
			ToolStripMenuItem t = (ToolStripMenuItem)sender;
			moveToTop(t);
			appStore.recentFileClicked(t.Text);
		}

		/// <summary>
		/// Index 0 is already on top; otherwise the list index maps to the menu position that many
		/// items below RecentFiles.
		/// </summary>
		private void moveToTop(int index)
		{
			if (index == 0) return;
			ToolStripMenuItem o = (ToolStripMenuItem)appStore.RecentFiles.OwnerItem;
			int offset1 = o.DropDownItems.IndexOf(appStore.RecentFiles) + 1;
			ToolStripMenuItem move = (ToolStripMenuItem)o.DropDownItems[offset1 + index];
			moveToTop(o, offset1, offset1 + index, move);
		}

		private void moveToTop(ToolStripMenuItem move)
		{
			ToolStripMenuItem o = (ToolStripMenuItem)appStore.RecentFiles.OwnerItem;
			int offset1 = o.DropDownItems.IndexOf(appStore.RecentFiles) + 1;
			int offset2 = o.DropDownItems.IndexOf(move);
			moveToTop(o, offset1, offset2, move);
		}

		/// <summary>
		/// The menu distance equals the list index, which keeps list and menu aligned. With offsets
		/// 3 and 5, list entry 2 moves to 0 and the menu item moves to index 3.
		/// </summary>
		private void moveToTop(ToolStripMenuItem item, int offset1, int offset2, ToolStripMenuItem move)
		{
			if (offset1 == offset2) return;
			int o = offset2 - offset1;
			string name = RecentFiles[o];
			RecentFiles.RemoveAt(o);
			RecentFiles.Insert(0, name);
			item.DropDownItems.Remove(move);
			item.DropDownItems.Insert(offset1, move);
		}

		public void AddRecentFile(string Name)
		{
			// As in buildRecentFiles, without a recent-files item in a menu only the list is kept.
			if (appStore.RecentFiles == null || !(appStore.RecentFiles.OwnerItem is ToolStripMenuItem))
			{
				RecentFiles.Remove(Name);
				RecentFiles.Insert(0, Name);
				return;
			}
			// check to see if in list
			int offset = RecentFiles.IndexOf(Name);
			if (offset >= 0)
			{
				moveToTop(offset);
				return;
			}

			RecentFiles.Insert(0, Name);
			ToolStripMenuItem o = (ToolStripMenuItem)appStore.RecentFiles.OwnerItem;
			offset = o.DropDownItems.IndexOf(appStore.RecentFiles) + 1;
			addMenuItem(o, new ToolStripMenuItem(Name, null, new EventHandler(RecentFile_Click)), offset);
			checkLimit();
			// Only the first entry needs the item shown and a separator, because buildRecentFiles
			// added neither when the list was empty.
			if (RecentFiles.Count > 1) return;
			appStore.RecentFiles.Visible = true;
			addMenuItem(o, new ToolStripSeparator(), offset + 1);

		}

		/// <summary>
		/// Appends when the offset is at or past the end, since Insert accepts only positions up to
		/// the count.
		/// </summary>
		private void addMenuItem(ToolStripMenuItem parent, ToolStripItem item, int offset)
		{
			if (offset >= parent.DropDownItems.Count)
				parent.DropDownItems.Add(item);
			else
				parent.DropDownItems.Insert(offset, item);
		}

		/// <summary>
		/// Trims entries beyond the maximum from list and menu together. With a maximum of 3 and 5
		/// files, the entry at list index 3 is removed twice. Without a menu owner, nothing is
		/// trimmed.
		/// </summary>
		private void checkLimit()
		{
			if (RecentFiles.Count <= recentFilesMax) return;
			int count = RecentFiles.Count - recentFilesMax;

			if (appStore.RecentFiles.OwnerItem is ToolStripMenuItem)
			{
				ToolStripMenuItem o = (ToolStripMenuItem)appStore.RecentFiles.OwnerItem;
				int menuIndex = o.DropDownItems.IndexOf(appStore.RecentFiles) + 1;
				while (count > 0)
				{
					o.DropDownItems.RemoveAt(menuIndex + recentFilesMax);
					RecentFiles.RemoveAt(recentFilesMax);
					count--;
				}
			}
		}
		#endregion
		#region XmlTags
		/// <summary>
		/// Most recent first.
		/// </summary>
		public List<string> RecentFiles { get; set; }


		public SerializableDictionary<string, FormState> Forms { get; set; }


		[XmlAttribute("RecentFilesMax")]
		public int RecentFilesMax
		{
			get { return recentFilesMax; }

			set
			{
				// Clamps to 1–9: 12 becomes 9, 0 or a negative becomes 9, and 5 stays 5.
				recentFilesMax = Math.Min(value, 9);
				if (recentFilesMax <= 0) recentFilesMax = 9;
				checkLimit();
			}
		}
		#endregion		
	}

	public class FormState
	{
		[XmlAttribute("Name")]
		public string Name { get; set; }

		[XmlAttribute("WindowState")]
		public FormWindowState WindowState { get; set; }

		[XmlAttribute]
		public int Top { get; set; }
		[XmlAttribute]
		public int Left { get; set; }
		[XmlAttribute]
		public int Width { get; set; }
		[XmlAttribute]
		public int Height { get; set; }
		[XmlAttribute("Splitters")]
		public string Splitters { get; set; }

		public FormState(Form Form)
		{
			// Stored under the same name that State keys it by, the caption when Name is empty.
			this.Name = string.IsNullOrEmpty(Form.Name) ? Form.Text : Form.Name;
		}

		public FormState(string Name, FormWindowState WindowState, int Top, int Left, int Width, int Height, string Splitters)
		{
			this.Name = Name;
			this.WindowState = WindowState;
			this.Top = Top;
			this.Left = Left;
			this.Width = Width;
			this.Height = Height;
			this.Splitters = Splitters;
		}

		/// <summary>
		/// Bounds are stored only for a normal window, so a maximized or minimized form keeps its
		/// last normal bounds.
		/// </summary>
		public void SaveWindowState(Form Form)
		{
			// save the state
			WindowState = Form.WindowState;
			if (Form.WindowState == FormWindowState.Normal)
			{
				// save this if normal only
				Top = Form.Top;
				Left = Form.Left;
				Width = Form.Width;
				Height = Form.Height;
			}
		}

		public void RestoreWindowState(Form Form)
		{
			// dont put this on the screen
			if (Top < -30000 || Left < -30000 || Width == 0 || Height == 0) return;
			Form.StartPosition = FormStartPosition.Manual;
			Form.WindowState = WindowState;
			// set the form position
			Form.Top = Top;
			Form.Left = Left;
			// Each side is at least 50 pixels.
			Form.Width = Math.Max(50, Width);
			Form.Height = Math.Max(50, Height);
		}

		public void SaveSplitters(Form Form)
		{
			StringBuilder sb = new StringBuilder();
			saveSplitters(sb, Form);
			Splitters = sb.ToString();
		}

		/// <summary>
		/// Appends name=position pairs separated by commas, depth first through all nested
		/// controls, for example "split1=120,split2=80".
		/// </summary>
		private void saveSplitters(StringBuilder sb, Control control)
		{
			foreach (Control c in control.Controls)
			{
				// look for a splitter
				if (c is Splitter)
				{
					if (sb.Length > 0) sb.Append(',');
					sb.AppendFormat("{0}={1}", c.Name, ((Splitter)c).SplitPosition);
				}
				// recursion
				if (c.Controls.Count > 0) saveSplitters(sb, c);
			}
		}

		/// <summary>
		/// restore the position of the splitter
		/// </summary>
		public void RestoreSplitters(Form Form)
		{
			// Each name is looked up through all nested controls; only the first match is used,
			// and only when it is a Splitter with a positive position.
			if (string.IsNullOrEmpty(Splitters)) return;
			string[] sa = Splitters.Split(',');
			foreach (string s in sa)
			{
				string[] sa2 = s.Split('=');
				Control[] c = Form.Controls.Find(sa2[0], true);
				if (c.Length > 0)
				{
					if (c[0] is Splitter)
					{
						int n = int.Parse(sa2[1]);
						if (n > 0) ((Splitter)c[0]).SplitPosition = n;
					}
				}
			}
		}
	}

	public interface IAppBuildable
	{
		void BuildCompleted(bool IsNew);
	}

	/// <summary>
	/// The base is a string-to-FormState dictionary whatever the type arguments are.
	/// </summary>
	public class SerializableDictionary<TKey, TValue> : Dictionary<string, FormState>, IXmlSerializable
	{
		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Each child element must carry Name, WindowState, Top, Left, Width and Height, which are
		/// parsed from attributes; one Read per child steps past it.
		/// </summary>
		public void ReadXml(System.Xml.XmlReader reader)
		{
			// need to see if at start or end element
			bool wasEmptyElement = reader.IsEmptyElement;
			reader.Read();
			if (wasEmptyElement)
				return;

			while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
			{
				string name = reader.GetAttribute("Name");
				FormWindowState fws = (FormWindowState)Enum.Parse(typeof(FormWindowState), reader.GetAttribute("WindowState"), true);
				int top = int.Parse(reader.GetAttribute("Top"));
				int left = int.Parse(reader.GetAttribute("Left"));
				int width = int.Parse(reader.GetAttribute("Width"));
				int height = int.Parse(reader.GetAttribute("Height"));
				string splitters = reader.GetAttribute("Splitters");
				FormState state = new FormState(name, fws, top, left, width, height, splitters);
				this.Add(name, state);
				reader.Read();

			}
			reader.ReadEndElement();
		}

		/// <summary>
		/// Serialize
		/// </summary>
		public void WriteXml(System.Xml.XmlWriter writer)
		{
			foreach (FormState fs in this.Values)
			{
				writer.WriteStartElement("Item");
				writer.WriteAttributeString("Name", fs.Name);
				writer.WriteAttributeString("WindowState", fs.WindowState.ToString());
				writer.WriteAttributeString("Top", fs.Top.ToString());
				writer.WriteAttributeString("Left", fs.Left.ToString());
				writer.WriteAttributeString("Width", fs.Width.ToString());
				writer.WriteAttributeString("Height", fs.Height.ToString());
				writer.WriteAttributeString("Splitters", fs.Splitters);
				writer.WriteEndElement();
			}
		}
	}
}
