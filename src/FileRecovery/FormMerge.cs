/*
 * Shows the recorded copies of one recovered file in a grid and merges them into a single copy.
 * ShowDialog stores the Results, the file name and the folder in fields before it fills the grid,
 * because both fillGrid and the merge handler read them. The merge writes each copy's successful
 * ranges at their own offsets in a new file. It then records every gap left uncovered as an error
 * in Results, saves Results and refills the grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace FileRecovery
{
    public class FormMerge : Form
    {
        private IContainer components;
        private Button button2;
        private Button button1;
        private DataGridView dataGridView1;
        private DataGridViewTextBoxColumn Filename;
        private DataGridViewTextBoxColumn Success;
        private DataGridViewTextBoxColumn Fail;
        private DataGridViewTextBoxColumn Comment;
        /// <summary>
        /// Set by ShowDialog and read by fillGrid and the merge handler; the merge reduces filename
        /// to its file-name part before looking it up.
        /// </summary>
        private Results results;
        private string filename;
        private string folder;

        public FormMerge()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The fields must be set before fillGrid runs, since it reads them; the call then blocks
        /// until the modal dialog closes.
        /// </summary>
        public DialogResult ShowDialog(Results Results, string Filename, string Folder)
        {
            results = Results;
            filename = Filename;
            folder = Folder;
            fillGrid();
            return ShowDialog();
        }

        private void fillGrid()
        {
            XmlNodeList nl = results.GetCopies(filename);
            dataGridView1.Rows.Clear();
            // Rows are added in one call so row i lines up with node i; Rows.Add throws on a
            // count of 0, so an empty node list adds none and leaves the grid empty.
            if (nl.Count > 0) dataGridView1.Rows.Add(nl.Count);

            for (int i = 0; i < nl.Count; i++)
            {
                XmlElement node = (XmlElement)nl[i];
                string name = node.GetAttribute("Name");
                dataGridView1.Rows[i].Cells[0].Value = name;
                dataGridView1.Rows[i].Cells[1].Value = node.GetAttribute("Succeeded");
                dataGridView1.Rows[i].Cells[2].Value = node.GetAttribute("Failed");
                // The comment column is filled only for copies whose file is missing from the
                // folder; rows for files still present leave it empty.
                if (!File.Exists(folder + "\\" + name)) dataGridView1.Rows[i].Cells[3].Value = string.Format("File no longer exists: '{0}\\{1}'", folder, name);
            }
        }

        /// <summary>
        /// Merges the successful ranges of every listed copy into one ".merged" copy, at the same
        /// offsets, and records it in Results with an Error for each range no copy supplied.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            XmlElement fileNode = results.GetFile(Path.GetFileName(filename));
            string mergedName = Path.GetFileName(filename) + ".merged";
            List<Success> ranges = new List<Success>();
            long size = 0;
            // The merged copy is skipped by name, so it is never read while it is written.
            using (FileStream output = new FileStream(folder + "\\" + mergedName, FileMode.Create))
            {
                foreach (XmlElement copy in results.GetCopies(fileNode))
                {
                    string name = copy.GetAttribute("Name");
                    // Skipped copies add neither ranges nor size; both counts must be present
                    // because they are parsed next, and the file must exist because it is opened.
                    if (name == mergedName || !copy.HasAttribute("Succeeded") || !copy.HasAttribute("Failed") || !File.Exists(folder + "\\" + name)) continue;
                    // The merged length is the largest Succeeded plus Failed over the used copies;
                    // copies with 900+100 and 1200+0 give 1200.
                    size = Math.Max(size, long.Parse(copy.GetAttribute("Succeeded")) + long.Parse(copy.GetAttribute("Failed")));
                    using (FileStream input = File.OpenRead(folder + "\\" + name))
                        foreach (Success success in results.FindSuccesses(copy))
                        {
                            // Each range is written at its own offset, so where copies overlap,
                            // the copy read later overwrites the earlier bytes.
                            copyRange(input, output, success);
                            ranges.Add(success);
                        }
                }
                // Sets the output to the largest copy's length even when no copied range reaches
                // that far.
                output.SetLength(size);
            }
            XmlElement merged = results.GetCopy(fileNode, mergedName, true);
            ranges.Sort((a, b) => a.from.CompareTo(b.from));
            // An empty range at the end closes the last gap, up to the size of the largest copy.
            ranges.Add(new Success(size, 0));
            long covered = 0, failed = 0;
            // With the ranges sorted by start, an error is recorded only where a range starts past
            // all coverage so far. Example with size 1000 and ranges 0–100, 50–300 and 500–600:
            // the first gap is 200 bytes at 300, and the end marker adds 400 at 600, so failed is
            // 600 and succeeded 400.
            foreach (Success success in ranges)
            {
                if (success.from > covered)
                {
                    results.RegisterError(merged, covered, success.from - covered);
                    failed += success.from - covered;
                }
                covered = Math.Max(covered, success.to);
            }
            results.SetTotals(merged, size - failed, failed);
            results.Save();
            fillGrid();
        }

        private static void copyRange(FileStream input, FileStream output, Success success)
        {
            // Copies one range between the same offsets of both streams in 64 KiB chunks; Math.Min
            // keeps each read within the buffer, so the int cast cannot overflow. If the input
            // ends early, Read returns 0 and the rest of the range is left unwritten.
            byte[] buffer = new byte[65536];
            input.Seek(success.from, SeekOrigin.Begin);
            output.Seek(success.from, SeekOrigin.Begin);
            for (long left = success.length; left > 0; )
            {
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read == 0) break;
                output.Write(buffer, 0, read);
                left -= read;
            }
        }


        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// button1 runs the merge; button2 carries DialogResult OK, so clicking it closes the modal
        /// dialog with that result.
        /// </summary>
        private void InitializeComponent()
        {
            button2 = new Button();
            button1 = new Button();
            dataGridView1 = new DataGridView();
            Filename = new DataGridViewTextBoxColumn();
            this.Success = new DataGridViewTextBoxColumn();
            Fail = new DataGridViewTextBoxColumn();
            Comment = new DataGridViewTextBoxColumn();
            ((ISupportInitialize)(dataGridView1)).BeginInit();
            this.SuspendLayout();
            button2.Anchor = AnchorStyles.Top;
            button2.DialogResult = DialogResult.OK;
            button2.Location = new Point(303, 437);
            button2.Name = "button2";
            button2.Size = new Size(75, 23);
            button2.TabIndex = 5;
            button2.Text = "&Close";
            button2.UseVisualStyleBackColor = true;
            button1.Anchor = AnchorStyles.Top;
            button1.Location = new Point(178, 437);
            button1.Name = "button1";
            button1.Size = new Size(75, 23);
            button1.TabIndex = 4;
            button1.Text = "&Merge";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new EventHandler(button1_Click);
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.AllowUserToResizeColumns = false;
            dataGridView1.AllowUserToResizeRows = false;
            dataGridView1.BorderStyle = BorderStyle.Fixed3D;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Columns.AddRange(new DataGridViewColumn[] {
            Filename,
            this.Success,
            Fail,
            Comment});
            dataGridView1.Dock = DockStyle.Top;
            dataGridView1.Location = new Point(10, 10);
            dataGridView1.Name = "dataGridView1";
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.Size = new Size(534, 211);
            dataGridView1.TabIndex = 7;
            Filename.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            Filename.HeaderText = "Filename";
            Filename.Name = "Filename";
            Filename.ReadOnly = true;
            Filename.Width = 74;
            this.Success.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            this.Success.HeaderText = "Succeeded";
            this.Success.Name = "Success";
            this.Success.ReadOnly = true;
            this.Success.Width = 87;
            Fail.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            Fail.HeaderText = "Failed";
            Fail.Name = "Fail";
            Fail.ReadOnly = true;
            Fail.Width = 60;
            Comment.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Comment.HeaderText = "Comment";
            Comment.Name = "Comment";
            Comment.ReadOnly = true;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(554, 477);
            Controls.Add(dataGridView1);
            Controls.Add(button2);
            Controls.Add(button1);
            Name = "FormMerge";
            Padding = new Padding(10);
            Text = "Merge";
            ((ISupportInitialize)(dataGridView1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
