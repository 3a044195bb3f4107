/*
 * Tests AppStore the way a host form uses it. open() builds a fresh form with a File menu, a
 * recent-files placeholder and a splitter, attaches a store, and builds AppBase settings from this
 * instance's settings file inside AppStoreEndInit. Persistence tests call SaveAll and then open()
 * again, so the second build reads what the first one wrote. Other tests use a store with no form,
 * a designer surface, or a versions file that is checked in the background.
 */
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Mitano.Controls;
using Xunit;

namespace FileRecovery.Tests
{
    /// <summary>
    /// AppStore on a host form joined as examples/AppStoreExample joins it: a File menu with a
    /// recent-files placeholder, a named Splitter, settings built in the AppStoreEndInit handler.
    /// </summary>
    public class AppStoreTests
    {
        /// <summary>
        /// Each test gets its own class instance, and so its own fresh temp folder and settings
        /// path.
        /// </summary>
        private readonly string settings = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, "Example.xml");
        private Form form;
        private ToolStripMenuItem file;
        private Splitter splitter;
        private AppStore store;
        private AppBase built;

        /// <summary>
        /// Replaces form, file, splitter, store and built on every call; built is only usable
        /// afterwards because EndInit raises AppStoreEndInit before open returns.
        /// </summary>
        private void open(string name = "FormExample")
        {
            form = new Form();
            form.Name = name;
            form.Text = "AppStore example";
            MenuStrip menu = new MenuStrip();
            file = new ToolStripMenuItem("&File");
            ToolStripMenuItem recentFiles = new ToolStripMenuItem("Recent files");
            file.DropDownItems.Add(recentFiles);
            file.DropDownItems.Add(new ToolStripMenuItem("E&xit"));
            menu.Items.Add(file);
            splitter = new Splitter();
            splitter.Name = "splitter1";
            splitter.Dock = DockStyle.Left;
            Panel left = new Panel();
            left.Dock = DockStyle.Left;
            form.Controls.Add(new Panel { Dock = DockStyle.Fill });
            form.Controls.Add(splitter);
            form.Controls.Add(left);
            form.Controls.Add(menu);

            store = new AppStore(form);
            store.BeginInit();
            store.RecentFiles = recentFiles;
            store.AppStoreEndInit += delegate { built = (AppBase)store.Build(typeof(AppBase), settings); };
            store.EndInit();
        }

        private string[] menuTexts()
        {
            // Separators come back as "-" so the menu layout, including where the separator sits,
            // can be compared as plain strings.
            return file.DropDownItems.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "-" : i.Text).ToArray();
        }

        [Fact]
        public void RecentFiles_ComeFirstUnderThePlaceholder_MoveToTheTop_AndStopAtTheMaximum()
        {
            open();
            // After a, b, c the newest is first (c, b, a); adding a again moves it to the top
            // without a second entry, giving a, c, b.
            foreach (string name in new string[] { "a", "b", "c", "a" })
                built.State.AddRecentFile(name);
            Assert.Equal(new string[] { "Recent files", "a", "c", "b", "-", "E&xit" }, menuTexts());
            // With three entries already listed, d pushes out the oldest, b, which shows the list
            // stops at three.
            built.State.AddRecentFile("d");
            Assert.Equal(new string[] { "Recent files", "d", "a", "c", "-", "E&xit" }, menuTexts());
            Assert.Equal(new string[] { "d", "a", "c" }, built.State.RecentFiles);
        }

        [Fact]
        public void RecentFile_Clicked_IsSelectedAndMovedToTheTop_AndTheListSurvivesTheNextBuild()
        {
            open();
            foreach (string name in new string[] { "a", "b", "c" })
                built.State.AddRecentFile(name);
            string selected = null;
            store.RecentFileSelected += delegate (object sender, RecentFileEventArgs e) { selected = e.Filename; };
            // Index 0 is the placeholder, so the list c, b, a puts a at index 3.
            file.DropDownItems[3].PerformClick();
            Assert.Equal("a", selected);
            store.SaveAll();

            // Reopening builds from the same settings file, so a being first shows that the move
            // to the top was saved.
            open();
            Assert.Equal(new string[] { "a", "c", "b" }, built.State.RecentFiles);
            Assert.Equal(new string[] { "Recent files", "a", "c", "b", "-", "E&xit" }, menuTexts());
        }

        [Fact]
        public void Splitter_PositionSavedOnClose_IsRestoredByTheNextBuild()
        {
            open();
            // The form is shown before the splitter moves and closed before SaveAll, so the
            // position has to be picked up when the form closes.
            form.Show();
            splitter.SplitPosition = 70;
            form.Close();
            store.SaveAll();

            open();
            form.Show();
            Assert.Equal(70, splitter.SplitPosition);
            form.Close();
        }

        [Fact]
        public void UnnamedForm_KeptUnderItsCaption_IsRestoredRunAfterRun()
        {
            // An empty Name leaves the caption as the only thing that identifies the form.
            open("");
            form.Show();
            splitter.SplitPosition = 70;
            // A second close, save and reopen checks that the restored position is kept again, not
            // only after the first run.
            for (int run = 1; run <= 2; run++)
            {
                form.Close();
                store.SaveAll();
                open("");
                form.Show();
                Assert.Equal(70, splitter.SplitPosition);
            }
            form.Close();
        }

        [Fact]
        public void RecentFiles_WithoutAMenu_AreKeptInTheList()
        {
            // A store with no form and no menu still builds settings; the repeated a is moved
            // rather than added, leaving a, b.
            AppBase plain = (AppBase)new AppStore().Build(typeof(AppBase), settings);
            foreach (string name in new string[] { "a", "b", "a" })
                plain.State.AddRecentFile(name);
            Assert.Equal(new string[] { "a", "b" }, plain.State.RecentFiles);
        }

        [Fact]
        public void DroppedOnAFormInTheDesigner_TakesTheApplicationsStoreName()
        {
            DesignSurface surface = new DesignSurface();
            // The designed form's type is in the DesignedApp namespace, and the assertion checks
            // that the store added to the host's container takes that StoreName.
            surface.BeginLoad(typeof(DesignedApp.DesignedForm));
            AppStore dropped = new AppStore();
            ((IDesignerHost)surface.GetService(typeof(IDesignerHost))).Container.Add(dropped);
            Assert.Equal("DesignedApp", dropped.StoreName);
        }

        /// <summary>
        /// Runs the version check against a versions file holding Value, and returns the
        /// AppNewVersionAvailable arguments, or null when none came within the wait.
        /// </summary>
        private NewVersionEventArgs check(string value)
        {
            // The versions file sits beside the settings file; with a null value nothing is
            // written, so the check runs against whatever file is there, or none.
            string versions = Path.Combine(Path.GetDirectoryName(settings), "versions.xml");
            if (value != null)
                File.WriteAllText(versions, "<Mitano><FileRecovery><Version Value=\"" + value + "\"/></FileRecovery></Mitano>");
            AppStore checker = new AppStore();
            checker.VersionsUrl = versions;
            NewVersionEventArgs raised = null;
            checker.AppNewVersionAvailable += delegate (object sender, EventArgs e) { raised = (NewVersionEventArgs)e; };
            checker.CheckForNewVersion();
            // The check may report after CheckForNewVersion returns, so messages are pumped every
            // 20 ms for up to three seconds; null means the event was not raised in that time.
            for (DateTime end = DateTime.Now.AddSeconds(3); raised == null && DateTime.Now < end; Thread.Sleep(20))
                Application.DoEvents();
            return raised;
        }

        [Fact]
        public void CheckForNewVersion_RaisesOnlyForANewerValue()
        {
            // The running version reads as 1.0, so 1.1 is raised with both values, an equal 1.0 is
            // not raised, and a missing versions file raises nothing.
            NewVersionEventArgs newer = check("1.1");
            Assert.Equal("1.0", newer.AppXml.GetAttribute("Current"));
            Assert.Equal("1.1", newer.AppXml.GetAttribute("Latest"));
            Assert.Null(check("1.0"));
            File.Delete(Path.Combine(Path.GetDirectoryName(settings), "versions.xml"));
            Assert.Null(check(null));
        }
    }
}

namespace DesignedApp
{
    /// <summary>A form of another application, for the designer to load.</summary>
    public class DesignedForm : Form { }
}
