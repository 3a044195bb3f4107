/*
 * Tests the Results document of files, copies and error ranges: how error ranges combine, lookup
 * of names that contain quotes, an unloadable file, and saving and reloading. The assembly
 * attribute stops xUnit from running test classes in parallel, so the form tests across the
 * assembly run one at a time.
 */
using System.IO;
using System.Xml;
using FileRecovery;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileRecovery.Tests
{
    public class ResultsTests
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        [Fact]
        public void RegisterError_ExtendsAnErrorEndingAtOffset_AndAddsOtherRanges()
        {
            Results results = new Results();
            XmlElement copy = results.GetCopy(results.GetFile("a.bin"), "a.bin.1", false);
            // 100 + 50 ends at 150, so the error at 150 extends the first range to length 60; 200
            // is past its end at 160 and starts a second range.
            results.RegisterError(copy, 100, 50);
            results.RegisterError(copy, 150, 10);
            results.RegisterError(copy, 200, 5);
            XmlNodeList errors = results.GetErrors(copy);
            Assert.Equal(2, errors.Count);
            Assert.Equal("100", ((XmlElement)errors[0]).GetAttribute("Offset"));
            Assert.Equal("60", ((XmlElement)errors[0]).GetAttribute("Length"));
            Assert.Equal("200", ((XmlElement)errors[1]).GetAttribute("Offset"));
        }

        [Fact]
        public void GetFile_NameWithBothQuotes_FindsTheSameFile()
        {
            Results results = new Results();
            // A name holding both quote kinds is found again as the same element, and the root
            // still has one child, so no duplicate file is added.
            XmlElement file = results.GetFile("it's \"one\".bin");
            Assert.Same(file, results.GetFile("it's \"one\".bin"));
            Assert.Equal(1, file.OwnerDocument.DocumentElement.ChildNodes.Count);
        }

        [Fact]
        public void Filename_Unloadable_LeavesEmptyRootAndSaveWritesNothing()
        {
            string path = Path.Combine(folder, "Results.xml");
            File.WriteAllText(path, "not xml");
            Results results = new Results();
            // Loading fails, Filename reads back empty and Save leaves the unreadable file
            // untouched.
            results.Filename = path;
            Assert.Equal("", results.Filename);
            results.GetFile("a.bin");
            results.Save();
            Assert.Equal("not xml", File.ReadAllText(path));
        }

        [Fact]
        public void SaveAndReload_FromNoFileYet_KeepsFilesCopiesAndErrors()
        {
            string path = Path.Combine(folder, "Results.xml");
            Results results = new Results();
            // No file exists yet at this path; Save creates it and a new Results reads it back.
            results.Filename = path;
            results.RegisterError(results.GetCopy(results.GetFile("a.bin"), "a.bin.1", false), 10, 20);
            results.Save();

            Results reloaded = new Results();
            reloaded.Filename = path;
            XmlNodeList copies = reloaded.GetCopies("a.bin");
            Assert.Equal("a.bin.1", ((XmlElement)copies[0]).GetAttribute("Name"));
            XmlElement error = (XmlElement)reloaded.GetErrors((XmlElement)copies[0])[0];
            Assert.Equal("10", error.GetAttribute("Offset"));
            Assert.Equal("20", error.GetAttribute("Length"));
        }
    }
}
