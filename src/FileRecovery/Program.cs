using System;
using System.IO;
using System.Windows.Forms;
using Mitano.Controls;

namespace FileRecovery
	{
	static class Program
		{
		/// <summary>
		/// Shows the merge dialog for the file named on the command line, over the Results.xml of
		/// the folder that Options.OutputTo names.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
			{
			if (args.Length == 0)
				{
				Console.WriteLine("Usage: FileRecovery <file>");
				return;
				}
			FormMerge form = new FormMerge();
			AppStore store = new AppStore(form);
			store.StoreName = "FileRecovery";
			Options options = (Options)store.Build(typeof(Options));
			string folder = string.IsNullOrEmpty(options.OutputTo) ? Directory.GetCurrentDirectory() : options.OutputTo;
			Results results = new Results();
			results.Filename = Path.Combine(folder, "Results.xml");
			form.ShowDialog(results, args[0], folder);
			// Application.ApplicationExit is not raised after a modal dialog under Mono, so the
			// settings are written back here as AppStore does on exit.
			if (store.Options.SaveOnExit)
				store.SaveAll();
			}
		}
	}
