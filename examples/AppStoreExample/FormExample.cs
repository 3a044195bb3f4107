/*
 * Hosts an AppStore on a form with a File menu, a docked splitter layout and a status label. The
 * constructor builds the controls, then configures the store between BeginInit and EndInit.
 * EndInit raises AppStoreEndInit, whose handler builds the ExampleSettings, so settings is set by
 * the time the constructor returns. Main then reads the command line: "--versions URL" starts a
 * version check, and any other argument is added as a recent file. The store reports a chosen
 * recent file or a newer version through events that write to the label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Mitano.Controls;

namespace AppStoreExample
{
	/// <summary>
	/// The example's settings: only the State that AppBase stores.
	/// </summary>
	public class ExampleSettings : AppBase
	{
	}

	/// <summary>
	/// A host form for AppStore: a File menu with a recent-files placeholder, two panels with a
	/// named Splitter, and a label that shows what the AppStore reports.
	/// </summary>
	public class FormExample : Form
	{
		private AppStore appStore;
		private ToolStripMenuItem recentFiles;
		private Label label;
		private ExampleSettings settings;

		public FormExample()
		{
			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem file = new ToolStripMenuItem("&File");
			recentFiles = new ToolStripMenuItem("Recent files");
			file.DropDownItems.Add(recentFiles);
			file.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, delegate { Close(); }));
			menu.Items.Add(file);

			Panel right = new Panel();
			right.Dock = DockStyle.Fill;
			label = new Label();
			label.Dock = DockStyle.Fill;
			right.Controls.Add(label);
			Splitter splitter = new Splitter();
			splitter.Name = "splitter1";
			splitter.Dock = DockStyle.Left;
			Panel left = new Panel();
			left.Dock = DockStyle.Left;
			left.BackColor = SystemColors.ControlDark;
			// Docking is laid out from the last-added control back, so the menu takes the top, the
			// left panel and then the splitter stack on the left, and the Fill panel, added first,
			// gets the space that is left.
			Controls.Add(right);
			Controls.Add(splitter);
			Controls.Add(left);
			Controls.Add(menu);
			MainMenuStrip = menu;
			Name = "FormExample";
			Text = "AppStore example";

			appStore = new AppStore(this);
			appStore.BeginInit();
			appStore.StoreName = "AppStoreExample";
			appStore.RecentFiles = recentFiles;
			appStore.AppStoreEndInit += new AppStoreEvent(appStore_AppStoreEndInit);
			appStore.RecentFileSelected += new RecentFileEventHandler(appStore_RecentFileSelected);
			appStore.AppNewVersionAvailable += new AppStoreEvent(appStore_AppNewVersionAvailable);
			appStore.EndInit();
		}

		void appStore_AppStoreEndInit(object sender, EventArgs e)
		{
			settings = (ExampleSettings)appStore.Build(typeof(ExampleSettings));
		}

		void appStore_RecentFileSelected(object sender, RecentFileEventArgs e)
		{
			label.Text = "Chosen: " + e.Filename;
		}

		void appStore_AppNewVersionAvailable(object sender, EventArgs e)
		{
			NewVersionEventArgs v = (NewVersionEventArgs)e;
			label.Text = string.Format("Version {0} is running; {1} is available", v.AppXml.GetAttribute("Current"), v.AppXml.GetAttribute("Latest"));
		}

		[STAThread]
		static void Main(string[] args)
		{
			FormExample form = new FormExample();
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--versions" && i + 1 < args.Length)
				{
					// ++i consumes the URL so it is not also taken as a recent file; a trailing
					// "--versions" with nothing after it falls to the else branch and becomes a
					// recent file.
					form.appStore.VersionsUrl = args[++i];
					form.appStore.CheckForNewVersion();
				}
				else form.settings.State.AddRecentFile(args[i]);
			}
			Application.Run(form);
		}
	}
}
