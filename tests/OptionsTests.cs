/*
 * Tests how AppStore.Build turns an Options settings file into an object and how SaveAll writes it
 * back, plus Options.CopyTo. Each class instance works on its own settings path in a fresh temp
 * folder, so every test starts with no settings file.
 */
using System.IO;
using System.Windows.Forms;
using FileRecovery;
using Mitano.Controls;
using Xunit;

namespace FileRecovery.Tests
{
    public class OptionsTests
    {
        private readonly string settings = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, "FileRecovery.xml");

        [Fact]
        public void Build_ReadsStoredValuesAndWindowState()
        {
            // Stored attributes map onto the Options properties and the State element onto the
            // window states; MaxSize is left out, so 2048 is its default.
            File.WriteAllText(settings, "<?xml version=\"1.0\"?><Options ReadTimeout=\"5000\" LogLevel=\"All\" OutputTo=\"/data/out\" ShowWelcome=\"false\">"
                + "<State RecentFilesMax=\"3\"><RecentFiles/><Forms><Item Name=\"FormMerge\" WindowState=\"Normal\" Top=\"40\" Left=\"30\" Width=\"600\" Height=\"500\" Splitters=\"\"/></Forms></State></Options>");
            Options options = (Options)new AppStore().Build(typeof(Options), settings);
            Assert.Equal(5000, options.ReadTimeout);
            Assert.Equal(LoggingLevel.All, options.LogLevel);
            Assert.Equal("/data/out", options.OutputTo);
            Assert.False(options.ShowWelcome);
            Assert.Equal(2048, options.MaxSize);
            FormState state = options.State.Forms["FormMerge"];
            Assert.Equal(30, state.Left);
            Assert.Equal(40, state.Top);
            Assert.Equal(600, state.Width);
            Assert.Equal(500, state.Height);
        }

        [Fact]
        public void Build_MissingOrUnreadableFile_GivesDefaults()
        {
            // Built before anything is written, so this covers a missing file; the next build
            // reads a truncated document.
            Options missing = (Options)new AppStore().Build(typeof(Options), settings);
            File.WriteAllText(settings, "<Options ReadTimeout=");
            Options unreadable = (Options)new AppStore().Build(typeof(Options), settings);
            foreach (Options options in new Options[] { missing, unreadable })
            {
                // Both give the same defaults: 1000, Errors, the welcome shown, no output folder
                // and no stored forms.
                Assert.Equal(1000, options.ReadTimeout);
                Assert.Equal(LoggingLevel.Errors, options.LogLevel);
                Assert.True(options.ShowWelcome);
                Assert.Null(options.OutputTo);
                Assert.Empty(options.State.Forms);
            }
        }

        [Fact]
        public void SaveAll_WritesValuesThatTheNextBuildReads()
        {
            AppStore store = new AppStore();
            Options options = (Options)store.Build(typeof(Options), settings);
            options.MaxSize = 4096;
            options.OutputTo = "/data/out";
            // A window state added by hand has to be written by SaveAll along with the plain
            // values.
            options.State.Forms.Add("FormMerge", new FormState("FormMerge", FormWindowState.Normal, 40, 30, 600, 500, ""));
            store.SaveAll();

            // A separate store reads the file, so the values come from disk, not from the first
            // object.
            Options again = (Options)new AppStore().Build(typeof(Options), settings);
            Assert.Equal(4096, again.MaxSize);
            Assert.Equal("/data/out", again.OutputTo);
            Assert.Equal(600, again.State.Forms["FormMerge"].Width);
        }

        [Fact]
        public void CopyTo_CarriesEverySetting()
        {
            Options options = new Options();
            // The numbers all differ, so a value copied into the wrong property would show.
            options.ReadTimeout = 7;
            options.MaxSize = 8;
            options.MinSize = 9;
            options.ErrorAction = 0;
            options.ReprocessAction = 1;
            options.LogLevel = LoggingLevel.All;
            options.SimulateErrorOffset = 10;
            options.SimulateErrorLength = 11;
            options.ShowWelcome = false;
            options.WriteRecovery = false;
            options.OutputTo = "/data/out";
            Options clone = options.CopyTo(null);
            Assert.NotSame(options, clone);
            // 10L and 11L match long-typed properties; a boxed int would not equal a boxed long.
            Assert.Equal(new object[] { 7, 8, 9, 0, 1, LoggingLevel.All, 10L, 11L, false, false, "/data/out" },
                new object[] { clone.ReadTimeout, clone.MaxSize, clone.MinSize, clone.ErrorAction, clone.ReprocessAction, clone.LogLevel,
                    clone.SimulateErrorOffset, clone.SimulateErrorLength, clone.ShowWelcome, clone.WriteRecovery, clone.OutputTo });
        }
    }
}
