using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FileRecovery
	{
	#region App Classes
	public class Results
		{
		/// <summary>
		/// Note: do not forget to check null values when retrieving!
		/// stuff = (string)(myNode.Attributes["stuff"]);
		/// 
		/// Results.xml
		///   FileRecovery
		///		File
		///			Copy
		///				Error
		///			Succeeded
		///			Failed
		/// </summary>
		private string filename;
		private XmlDocument results;

		public Results()
			{
			results = new XmlDocument();
			results.LoadXml("<FileRecovery/>");
			}

		public string Filename
			{
			get { return filename; }
			// A file that cannot be loaded or parsed resets the document to an empty root and
			// clears filename, so Save afterwards does nothing rather than overwrite it. A file
			// that does not exist yet keeps its name, so Save creates it.
			set
				{
				try
					{
					results.Load(value);
					filename = value;
					}
				catch
					{
					results.LoadXml("<FileRecovery/>");
					filename = File.Exists(value) ? "" : value;
					}
				}
			}

		public void Save()
			{
			// Nothing is written until Filename has loaded a file or named a new one.
			if (!string.IsNullOrEmpty(filename))
				results.Save(filename);
			}

		public XmlElement GetFile(string File)
			{
			// File must be the bare name without a path, as GetCopies passes it. A missing File
			// element is created and appended, so this never returns null.
			XmlElement resultsFile = (XmlElement)(results.DocumentElement.SelectSingleNode(string.Format("File[@Name={0}]", XPathLiteral(File))));
			if (resultsFile != null)
				return resultsFile;
			resultsFile = results.CreateElement("File");
			resultsFile.SetAttribute("Name", File);
			results.DocumentElement.AppendChild(resultsFile);
			return resultsFile;
			}

		/// <summary>
		/// Quotes a value for use as a string literal in an XPath expression.
		/// </summary>
		private static string XPathLiteral(string Value)
			{
			if (Value == null)
				return "''";
			if (!Value.Contains("'"))
				return "'" + Value + "'";
			if (!Value.Contains("\""))
				return "\"" + Value + "\"";
			// Neither quote style alone can hold a value with both quotes, so the ' pieces are
			// split out and rejoined with concat. For example, a'b"c becomes concat('a', "'",
			// 'b"c').
			return "concat('" + Value.Replace("'", "', \"'\", '") + "')";
			}

		/// <summary>
		/// Finds the node at XPath, optionally clearing it; creates a new Name child when absent and Create is set.
		/// </summary>
		private XmlElement GetNode(XmlElement Parent, string XPath, string Name, bool Create, bool Clear)
			{
			XmlElement result = (XmlElement)(Parent.SelectSingleNode(XPath));
			if (result != null)
				{
				// When the node is absent and is created, it starts empty, so Clear has no effect
				// on that path.
				if (Clear)
					result.RemoveAll();
				return result;
				}
			if (!Create)
				return null;
			result = results.CreateElement(Name);
			Parent.AppendChild(result);
			return result;
			}

		/// <summary>
		/// If the copy already exists, Error information will be cleared. Sets the Name and created attributes.
		/// </summary>
		public XmlElement GetCopy(XmlElement FileNode, string Filename, bool Clear)
			{
			// we expect to be passed the node of the file, and we add a child, "copy" of its own.
			XmlElement result = GetNode(FileNode, string.Format("Copy[@Name={0}]", XPathLiteral(Filename)), "Copy", true, Clear);
			result.SetAttribute("Name", Filename);
			// Created is refreshed on every call, including when an existing copy is returned.
			result.SetAttribute("Created", DateTime.Now.ToString());
			return result;
			}

		public XmlNodeList GetCopies(XmlElement Node)
			{
			return Node.SelectNodes("Copy");
			}

		public XmlNodeList GetCopies(string Filename)
			{
			// Filename may have a path, but it is ignored as we use only the filename part.
			return GetCopies(this.GetFile(Path.GetFileName(Filename)));
			}

		public XmlNodeList GetErrors(XmlElement Node)
			{
			return Node.SelectNodes("Error");
			}

		/// <summary>
		/// Records a failed range on the copy, extending an existing error that ends where this one starts.
		/// </summary>
		public void RegisterError(XmlElement CopyNode, long Offset, long Length)
			{
			XmlElement error;
			long errorOffset, errorLength;
			foreach (XmlNode errorNode in CopyNode.SelectNodes("Error"))
				{
				error = (XmlElement)errorNode;
				// long.Parse throws if an Error element lacks Offset or Length, so every Error
				// must keep both attributes.
				errorOffset = long.Parse(error.GetAttribute("Offset"));
				errorLength = long.Parse(error.GetAttribute("Length"));
				// Only an error ending exactly at Offset is extended. An overlapping range or one
				// that starts after Offset gets a new Error element, so a copy can hold ranges
				// that overlap.
				if (errorOffset + errorLength == Offset)
					{
					error.SetAttribute("Length", (errorLength+Length).ToString());
					return;
					}
				}
			error = results.CreateElement("Error");
			error.SetAttribute("Offset", Offset.ToString());
			error.SetAttribute("Length", Length.ToString());
			CopyNode.AppendChild(error);
			}

		/// <summary>
		/// When a previous errors record exists with no child data stored for it, 
		/// there are no errors. Otherwise there may be errors, stored in child elements.
		/// </summary>
		/// <returns>True if there are no errors</returns>
		internal bool HasPreviousErrors(XmlElement FileNode)
			{
			// Despite the name, this returns true when there is no ErrorsPrev/Error child.
			return (FileNode.SelectSingleNode("ErrorsPrev/Error") == null);
			}

		/// <returns>True unless there is a Failed attribute of 0</returns>
		internal bool HasErrors(XmlElement Node)
			{
			// The XPath matches only a Failed attribute equal to 0. A node with no Failed
			// attribute at all therefore counts as having errors.
			return (Node.SelectSingleNode("@Failed[.=0]") == null);
			}

		internal bool HasSucceeded(XmlElement Node)
			{
			// A node that has never been given totals is not reported as succeeded, even though
			// HasErrors alone would say nothing is known.
			return AlreadyProcessed(Node) && !HasErrors(Node);
			}

		/// <returns>True if there are attributes to indicate the amount succeeded or failed</returns>
		internal bool AlreadyProcessed(XmlElement Node)
			{
			return Node.HasAttribute("Succeeded") || Node.HasAttribute("Failed");
			}

		internal void SetTotals(XmlElement FileNode, long Succeeded, long Failed)
			{
			FileNode.SetAttribute("Succeeded", Succeeded.ToString());
			FileNode.SetAttribute("Failed", Failed.ToString());
			}

		/// <summary>
		/// Retrieve the number of "Copy" children, representing the number of passes through this file.
		/// </summary>
		internal int Copies(XmlElement FileNode)
			{
			return FileNode.SelectNodes("Copy").Count; 
			}

		/// <summary>
		/// Returns a List of Success for the ranges between the errors of the given node.
		/// </summary>
		internal List<Success> FindSuccesses(XmlElement Node)
			{
			List<Success> result = new List<Success>();
			long expectedNextError = 0;
			long length = 0;
			long errorOffsetThis;
			foreach (XmlNode error in GetErrors(Node))
				{
				errorOffsetThis = getLong(error, "Offset");
				// break out if we are already past something
				if (expectedNextError > errorOffsetThis)
					break;
				// This is the gap length between the end of the previous error and the start of
				// this one. For example, with errors at 100+50 and 200+10, the successes are
				// 0..100 and 150..200.
				length = errorOffsetThis - expectedNextError;
				if (length > 0)
					result.Add(new Success(expectedNextError, length));
				expectedNextError = errorOffsetThis + getLong(error, "Length");
				}
			// if the file is smaller, this won't do anything
			length = getLong(Node, "Succeeded") + getLong(Node, "Failed");
			if (expectedNextError < length)
				result.Add(new Success(expectedNextError, length - expectedNextError));
			return result;
			}

		private long getLong(XmlNode node, string name)
			{
			return long.Parse(((XmlElement)node).GetAttribute(name));
			}
		}

	public class Success
		{
		/// <summary>
		/// Information about a successful read from the source.
		/// </summary>
		public long from, length, to;

		public Success(long From, long Length)
			{
			from = From;
			length = Length;
			// to is exclusive. For example, a Success(100, 50) covers bytes 100 to 149 and has to
			// = 150.
			to = from + length;
			}
		}

	public class Options : Mitano.Controls.AppBase
		{
		// Xml Serializable
		[XmlAttribute]
		public int ReadTimeout { get; set; }
		[XmlAttribute]
		public int MaxSize { get; set; }
		[XmlAttribute]
		public int MinSize { get; set; }
		[XmlAttribute]
		public int ErrorAction { get; set; }
		[XmlAttribute]
		public int ReprocessAction { get; set; }
		[XmlAttribute]
		public LoggingLevel LogLevel { get; set; }
		[XmlAttribute]
		public long SimulateErrorOffset { get; set; }
		[XmlAttribute]
		public long SimulateErrorLength { get; set; }

		[XmlAttribute]
		public bool ShowWelcome { get; set; }
		[XmlAttribute]
		public string OutputTo { get; set; }
		[XmlAttribute]
		public bool WriteRecovery { get; set; }

		private Options copy;

		public Options()
			{
			// being public the serializer needs a default constructor
			// These are the defaults
			ReadTimeout = 1 * 1000;
			MaxSize = 2048; // maximum single block read
			MinSize = 4; // minimum block size
			// These action codes are stored as plain ints, so other values are not rejected here.
			ErrorAction = 1; // 0=stop, 1=split,2=reprocess
			ReprocessAction = 2; // 0=ignore, 1=stop 2=retry
			LogLevel = LoggingLevel.Errors;
			// An offset of -1 means no simulated error range.
			SimulateErrorOffset = -1;
			SimulateErrorLength = 0;
			ShowWelcome = true;
			WriteRecovery = true;
			}

		/// <summary>
		/// This variant is required for cloning (can't just assign Options to another Options)
		/// </summary>
		public Options CopyTo(Options Destination)
			{
			// we don't know which inherited class we might be, so use reflection
			if (Destination == null)
				Destination = (Options)Activator.CreateInstance(this.GetType());
			Destination.ReadTimeout = this.ReadTimeout;
			Destination.MaxSize = this.MaxSize;
			Destination.MinSize = this.MinSize;
			Destination.ErrorAction = this.ErrorAction;
			Destination.ReprocessAction = this.ReprocessAction;
			Destination.LogLevel = this.LogLevel;
			Destination.SimulateErrorOffset = this.SimulateErrorOffset;
			Destination.SimulateErrorLength = this.SimulateErrorLength;
			Destination.ShowWelcome = this.ShowWelcome;
			Destination.WriteRecovery = this.WriteRecovery;
			Destination.OutputTo = this.OutputTo;
			return Destination;
			}
		}


	class progress
		{
		// used to identify an object, usually one passed to a routine by the worker
		public int index;

		public progress(int Index)
			{
			index = Index;
			}

		public override string ToString()
			{
			// A plain progress has no message text of its own.
			return "";
			}

		internal string ToByteMsg(long Number)
			{
			if (Number == 0)
				return "none";
			if (Number < 1024)
				return string.Format("{0}B", Number);
			if (Number < 1024 * 1024)
				return string.Format("{0}KB", Number / 1024);
			// Integer division truncates the value. For example, 1536 becomes 1KB, and 1048575
			// bytes shows as 1023KB.
			return string.Format("{0}MB", Number / 1024 / 1024);
			}
		}

	class progressFile : progress
		{
		public progressFile(int Index)
			: base(Index)
			{ }
		}

	class progressFileMessage : progressFile
		{
		private string msg;
		private long succeeded, failed;

		public progressFileMessage(int Index, string Message, long Succeeded, long Failed)
			: base(Index)
			{
			msg = Message;
			succeeded = Succeeded;
			failed = Failed;
			}

		public override string ToString()
			{
			// msg is stored but not shown in the text; only the running totals are displayed.
			return string.Format("In progress, {0} copied, {1} failed", ToByteMsg(succeeded), ToByteMsg(failed));
			}
		}

	class progressFileCompleted : progressFile
		{
		private long succeeded, failed;

		public progressFileCompleted(int Index, long Succeeded, long Failed)
			: base(Index)
			{
			succeeded = Succeeded;
			failed = Failed;
			}

		public override string ToString()
			{
			return string.Format("Completed, {0} copied, {1} failed", ToByteMsg(succeeded), ToByteMsg(failed));
			}
		}

	class progressError : progressFile
		{
		private string msg;

		public progressError(int Index, string Message)
			: base(Index)
			{
			msg = Message;
			}

		public override string ToString()
			{
			return msg;
			}
		}

	class progressLog : progress
		{
		private string msg;

		public LoggingLevel level { get; set; }

		public progressLog(int Index, LoggingLevel Level, string Message)
			: base(Index)
			{
			msg = Message;
			level = Level;
			}

		public override string ToString()
			{
			return msg;
			}
		}
	#endregion
	}

#region Mitano.Controls

namespace Mitano.Controls
	{
	/// <summary>
	/// RecentFileEventArgs class.
	/// </summary>
	public class RecentFileEventArgs : EventArgs
		{
		public string Filename
			{
			get { return filename; }
			}
		private string filename;

		public RecentFileEventArgs(string Filename)
			{
			filename = Filename;
			}
		}

	public class BuildEventArgs : EventArgs
		{
		/// <summary>
		/// get or set the build object
		/// </summary>
		public object Built { get; set; }

		public BuildEventArgs(object Built)
			{
			this.Built = Built;
			}
		}

	public class NewVersionEventArgs : EventArgs
		{
		public XmlElement AppXml { get; set; }

		public NewVersionEventArgs(XmlElement AppXml)
			{
			this.AppXml = AppXml;
			}
		}
	}
#endregion
