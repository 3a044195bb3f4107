/*
 * Drives the FormMerge dialog over a Results.xml written into a fresh temp folder. The copies are
 * damaged versions of one fixed 3000-byte source, so merged output can be checked byte for byte.
 * show() opens the dialog modally, as the program does, runs the test's checks on the grid from
 * the Shown event and closes the form so that ShowDialog returns. The Merge button is reached
 * through the grid's form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using FileRecovery;
using Mitano.Controls;
using Xunit;

namespace FileRecovery.Tests
{
    public class FormMergeTests
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly byte[] source = new byte[3000];

        public FormMergeTests()
        {
            // A fixed seed gives the same source bytes in every run.
            new Random(1).NextBytes(source);
        }

        private Results load(string copies)
        {
            // Setting Filename loads the file just written, so each test starts from exactly the
            // copies it passes.
            File.WriteAllText(Path.Combine(folder, "Results.xml"), "<FileRecovery><File Name=\"data.bin\">" + copies + "</File></FileRecovery>");
            Results results = new Results();
            results.Filename = Path.Combine(folder, "Results.xml");
            return results;
        }

        /// <summary>
        /// Writes a copy of the source with each Offset, Length pair of bytes damaged.
        /// </summary>
        private void writeCopy(string name, params int[] damaged)
        {
            byte[] copy = (byte[])source.Clone();
            for (int i = 0; i < damaged.Length; i += 2)
                for (int b = damaged[i]; b < damaged[i] + damaged[i + 1]; b++) copy[b] ^= 0xFF;
            File.WriteAllBytes(Path.Combine(folder, name), copy);
        }

        /// <summary>
        /// Shows the dialog as the program does, hands its grid to shown once it is up, then closes it.
        /// </summary>
        private void show(FormMerge form, Results results, Action<DataGridView> shown)
        {
            // Find searches only the form's direct children by name; closing from Shown ends the
            // modal loop.
            form.Shown += delegate { shown((DataGridView)form.Controls.Find("dataGridView1", false)[0]); form.Close(); };
            // The file path points at another directory; the missing-copy comment in the first
            // test names folder, so copies are looked up in the folder argument.
            form.ShowDialog(results, Path.Combine("elsewhere", "data.bin"), folder);
        }

        private static void clickMerge(DataGridView grid)
        {
            ((Button)grid.FindForm().Controls.Find("button1", false)[0]).PerformClick();
        }

        private static string[] row(DataGridView grid, int index)
        {
            // Cell values are read as strings, with null for an empty comment cell.
            return grid.Rows[index].Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).ToArray();
        }

        [Fact]
        public void ShowDialog_ListsEachCopy_AndCommentsOnlyOnTheMissingOne()
        {
            // Only the first copy exists on disk, so only the second row gets a comment.
            writeCopy("data.bin.1");
            Results results = load("<Copy Name=\"data.bin.1\" Succeeded=\"2900\" Failed=\"100\"/><Copy Name=\"data.bin.2\" Succeeded=\"3000\" Failed=\"0\"/>");
            string[][] rows = null;
            show(new FormMerge(), results, grid => rows = new string[][] { row(grid, 0), row(grid, 1) });
            Assert.Equal(new string[] { "data.bin.1", "2900", "100", null }, rows[0]);
            Assert.Equal(new string[] { "data.bin.2", "3000", "0", string.Format("File no longer exists: '{0}\\data.bin.2'", folder) }, rows[1]);
        }

        [Fact]
        public void ShowDialog_FileWithNoCopies_ShowsAnEmptyGrid()
        {
            // Starting at -1 makes the assert fail if the Shown callback never ran.
            int rows = -1;
            show(new FormMerge(), load(""), grid => rows = grid.Rows.Count);
            Assert.Equal(0, rows);
        }

        [Fact]
        public void WindowState_StoredOnClose_IsWhereTheNextBuildOpensTheForm()
        {
            string settings = Path.Combine(folder, "FileRecovery.xml");
            FormMerge form = new FormMerge();
            AppStore store = new AppStore(form);
            Options options = (Options)store.Build(typeof(Options), settings);
            // The bounds are set while the dialog is up; the assertion below expects them in the
            // options after it closes, before SaveAll writes them.
            show(form, load(""), grid => form.Bounds = new Rectangle(120, 90, 500, 400));
            FormState state = options.State.Forms["FormMerge"];
            Assert.Equal(new Rectangle(120, 90, 500, 400), new Rectangle(state.Left, state.Top, state.Width, state.Height));
            store.SaveAll();

            FormMerge again = new FormMerge();
            // A new form and store built from the saved file should open at the stored bounds.
            new AppStore(again).Build(typeof(Options), settings);
            Rectangle bounds = Rectangle.Empty;
            show(again, load(""), grid => bounds = again.Bounds);
            Assert.Equal(new Rectangle(120, 90, 500, 400), bounds);
        }

        [Fact]
        public void Merge_TakesEachRangeFromACopyThatReadIt_AndRecordsTheRangeAllLost()
        {
            // Copy 1 lost bytes 100 to 199 and 2900 to 2999, and copy 2 lost 500 to 599 and 2900
            // to 2999. Each lost range except the last was read by the other copy, so the merge
            // recovers 2900 bytes and only 2900 to 2999 stays failed.
            writeCopy("data.bin.1", 100, 100, 2900, 100);
            writeCopy("data.bin.2", 500, 100, 2900, 100);
            Results results = load("<Copy Name=\"data.bin.1\" Succeeded=\"2800\" Failed=\"200\"><Error Offset=\"100\" Length=\"100\"/><Error Offset=\"2900\" Length=\"100\"/></Copy>"
                + "<Copy Name=\"data.bin.2\" Succeeded=\"2800\" Failed=\"200\"><Error Offset=\"500\" Length=\"100\"/><Error Offset=\"2900\" Length=\"100\"/></Copy>");
            string[] merged = null;
            // Merge is clicked twice; the saved file still holds three copies, so the second merge
            // adds no further entry.
            show(new FormMerge(), results, grid => { clickMerge(grid); clickMerge(grid); merged = row(grid, grid.Rows.Count - 1); });
            Assert.Equal(new string[] { "data.bin.merged", "2900", "100", null }, merged);

            byte[] bytes = File.ReadAllBytes(Path.Combine(folder, "data.bin.merged"));
            Assert.Equal(source.Length, bytes.Length);
            Assert.Equal(source.Take(2900), bytes.Take(2900));

            // Reading Results.xml afresh shows that the merge saved its copy and its one error to
            // disk.
            Results saved = new Results();
            saved.Filename = Path.Combine(folder, "Results.xml");
            XmlNodeList copies = saved.GetCopies("data.bin");
            Assert.Equal(3, copies.Count);
            XmlNodeList errors = saved.GetErrors((XmlElement)copies[2]);
            Assert.Equal(1, errors.Count);
            Assert.Equal("2900", ((XmlElement)errors[0]).GetAttribute("Offset"));
            Assert.Equal("100", ((XmlElement)errors[0]).GetAttribute("Length"));
        }

        [Fact]
        public void Merge_CopyWithoutErrors_ContributesItsWholeLength()
        {
            // The undamaged copy lists no errors, so it supplies every byte and the merged copy
            // records none.
            writeCopy("data.bin.1", 100, 100);
            writeCopy("data.bin.2");
            Results results = load("<Copy Name=\"data.bin.1\" Succeeded=\"2900\" Failed=\"100\"><Error Offset=\"100\" Length=\"100\"/></Copy>"
                + "<Copy Name=\"data.bin.2\" Succeeded=\"3000\" Failed=\"0\"/>");
            show(new FormMerge(), results, clickMerge);
            Assert.Equal(source, File.ReadAllBytes(Path.Combine(folder, "data.bin.merged")));
            Assert.Equal(0, results.GetErrors((XmlElement)results.GetCopies("data.bin")[2]).Count);
        }
    }
}
