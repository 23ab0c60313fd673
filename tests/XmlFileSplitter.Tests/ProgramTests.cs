/*
 * End-to-end tests that start the built splitter with dotnet, each in its own temporary folder,
 * pass it name=value arguments, and then check the parts, renamed sources, logs and console text
 * it leaves behind. NewFolder gives each test a private working directory, Books builds the
 * catalog input, Run launches the process and fails the test on a nonzero exit, and Records parses
 * one written part and counts its records. A test that needs its own config copies the build
 * output into a fresh folder and leaves Built alone, because other tests use it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace JALNOTIA.XmlFileSplitter.Tests
{
	/// <summary>
	/// Runs the built program as a user does, "dotnet XmlFileSplitter.dll name=value ...", in a
	/// temporary folder, and reads the files it wrote.
	/// </summary>
	public class ProgramTests
	{
		/// <summary>
		/// Each call creates a new, uniquely named folder under the system temp path, so tests
		/// never see each other's files; nothing here deletes these folders afterwards.
		/// </summary>
		internal static string NewFolder()
		{
			return Directory.CreateTempSubdirectory("xmlfilesplitter").FullName;
		}

		/// <summary>
		/// The folder of the program as the build wrote it, with its config file.
		/// </summary>
		internal static readonly string Built = AppContext.BaseDirectory;

		/// <summary>
		/// The work folder is the child's current directory, so relative arguments such as
		/// xmlfile=in/books.xml and logfolder=logs resolve inside the test's folder. The method
		/// returns all of standard output, and a nonzero exit code fails the test with standard
		/// error as its message.
		/// </summary>
		internal static string Run(string programFolder, string workFolder, params string[] args)
		{
			var start = new ProcessStartInfo("dotnet")
			{
				WorkingDirectory = workFolder,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false
			};
			// ArgumentList passes each item as one argument, so values need no quoting.
			start.ArgumentList.Add(Path.Combine(programFolder, "XmlFileSplitter.dll"));
			foreach (var arg in args)
			{
				start.ArgumentList.Add(arg);
			}
			using (var process = Process.Start(start))
			{
				// Closing standard input at once gives the child end of input, so it is not left
				// waiting for text that never comes.
				process.StandardInput.Close();
				// Standard error is drained asynchronously while standard output is read to its
				// end, so neither pipe can fill up and stall the child while the other one is
				// being read.
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, error.Result);
				return output;
			}
		}

		/// <summary>
		/// A catalog with a header element before its records, one element a line.
		/// </summary>
		internal static string Books(int count)
		{
			// Each record takes three lines, and ids run from 1 to count. The source header comes
			// before the first record so that Records can check every part repeats it.
			var records = Enumerable.Range(1, count).Select(n => "  <book id=\"" + n + "\">\n    <title>Title " + n + "</title>\n  </book>\n");
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<catalog>\n  <source>Library</source>\n" + string.Concat(records) + "</catalog>\n";
		}

		/// <summary>
		/// The number of records in one part, after checking it holds the header and closes its root.
		/// </summary>
		internal static int Records(string part)
		{
			// Each part must be well-formed XML on its own; Load throws on a broken part, which
			// fails the test.
			var document = XDocument.Load(part);
			Assert.Equal("catalog", document.Root.Name.LocalName);
			Assert.Equal("Library", (string)document.Root.Element("source"));
			return document.Root.Elements("book").Count();
		}

		[Fact]
		public void SplitsAFileIntoPartsInItsOwnFolder()
		{
			var folder = NewFolder();
			Directory.CreateDirectory(Path.Combine(folder, "in"));
			// Extra header elements (an empty meta and a nested head) go between source and the
			// first book, so the header copied into every part spans several elements.
			File.WriteAllText(Path.Combine(folder, "in", "books.xml"), Books(23).Replace("</source>\n", "</source>\n  <meta name=\"m\"/>\n  <head>\n    <name>H</name>\n  </head>\n"));

			Run(Built, folder, "xmlfile=in/books.xml", "splittag=book", "blocksize=10");

			// With 23 records and a block size of 10, the parts hold 10, 10 and 3 records and are
			// named with a three-digit counter: books.001.xml to books.003.xml.
			Assert.Equal(new[] { 10, 10, 3 }, new[] { 1, 2, 3 }.Select(n => Records(Path.Combine(folder, "in", string.Format("books.{0:000}.xml", n)))));
			Assert.False(File.Exists(Path.Combine(folder, "in", "books.004.xml")));
			Assert.False(File.Exists(Path.Combine(folder, "in", "books.xml")));
			// After a split the source is renamed with a .split suffix, and with no logfolder the
			// log goes to the working folder as app_books.log.
			Assert.True(File.Exists(Path.Combine(folder, "in", "books.xml.split")));
			Assert.Contains("End", File.ReadAllText(Path.Combine(folder, "app_books.log")));
		}

		[Fact]
		public void CleansAFileInPlace()
		{
			var folder = NewFolder();
			// Input mixes a prefixed tag holding inline markup, CDATA with markup, CDATA spanning
			// two lines, and mixed elements nested inside elements of the same name.
			var original = "<root xmlns:x=\"http://example.org/x\">\n  <item>\n    <x:title>Hello <b>bold</b> world</x:title>\n"
				+ "    <desc><![CDATA[Some <i>cdata</i> text]]></desc>\n    <note><![CDATA[first\nsecond]]></note>\n    <mixed>\n      <mixed>inner</mixed>\n      plain text\n    </mixed>\n"
				+ "    <mixed>\n      <mixed>child</mixed>\n      text</mixed>\n  </item>\n</root>\n";
			File.WriteAllText(Path.Combine(folder, "data.xml"), original);

			// With no splittag the file is rewritten in place under its own name, and the
			// untouched input is kept as data.xml.split.
			Run(Built, folder, "xmlfile=data.xml", "clean_cdata=true", "cleantags=x:title", "remove_namespaces=true", "ordermixedvalues=mixed", "include_xml_prolog=true");

			var cleaned = File.ReadAllText(Path.Combine(folder, "data.xml"));
			Assert.StartsWith("<?xml", cleaned);
			var item = XDocument.Parse(cleaned).Root.Element("item");
			Assert.Empty(item.Document.Root.Attributes());
			// The root's xmlns declaration is gone, the x: prefix becomes x_, and the inline b
			// tags are stripped while their text stays.
			Assert.Equal("<x_title>Hello bold world</x_title>", item.Element("x_title").ToString());
			Assert.Equal("<desc>Some cdata text</desc>", item.Element("desc").ToString());
			Assert.Equal("first\nsecond", (string)item.Element("note"));
			// ordermixedvalues moves the outer mixed element's text in front of its child element,
			// and the inner mixed value is kept.
			Assert.Equal("plain text", ((XText)item.Element("mixed").FirstNode).Value.Trim());
			Assert.Equal("inner", (string)item.Element("mixed").Element("mixed"));
			Assert.Equal("child", (string)item.Elements("mixed").Last().Element("mixed"));
			Assert.Equal(original, File.ReadAllText(Path.Combine(folder, "data.xml.split")));
		}

		/// <summary>
		/// One case fixes the file in place; the other splits by journal_article and reads the
		/// first part, which holds both articles because the block size is 10.
		/// </summary>
		[Theory]
		[InlineData("deposit.xml")]
		[InlineData("deposit.001.xml", "splittag=journal_article", "blocksize=10")]
		public void FixesCrossrefNamespaces(string result, params string[] split)
		{
			var folder = NewFolder();
			// Each article declares the JATS and fundref namespaces locally with ns0/ns1 prefixes,
			// and once as a default namespace; the root declares jats and fr for the same URIs.
			var article = "<journal_article>\n<ns0:abstract xmlns:ns0=\"http://www.ncbi.nlm.nih.gov/JATS1\">\n<ns0:p>Text</ns0:p>\n</ns0:abstract>\n"
				+ "<ns1:program xmlns:ns1=\"http://www.crossref.org/fundref.xsd\" name=\"fundref\">\n<ns1:assertion name=\"funder_name\">Funder</ns1:assertion>\n</ns1:program>\n"
				+ "<program xmlns=\"http://www.crossref.org/fundref.xsd\" name=\"fundref\">\n<assertion name=\"funder_name\">The assertion fund</assertion>\n</program>\n</journal_article>\n";
			File.WriteAllText(Path.Combine(folder, "deposit.xml"), "<doi_batch xmlns:jats=\"http://www.ncbi.nlm.nih.gov/JATS1\" xmlns:fr=\"http://www.crossref.org/fundref.xsd\">\n<journal>\n"
				+ article + article + "</journal>\n</doi_batch>\n");

			Run(Built, folder, new[] { "xmlfile=deposit.xml", "fix_crossref_namespaces=true" }.Concat(split).ToArray());

			var fixedText = File.ReadAllText(Path.Combine(folder, result));
			// The fix must keep both abstracts in the JATS namespace while rewriting them onto the
			// root's prefixes and dropping the local ns0/ns1 declarations.
			Assert.Equal(2, XDocument.Parse(fixedText).Descendants(XName.Get("abstract", "http://www.ncbi.nlm.nih.gov/JATS1")).Count());
			Assert.Contains("<jats:abstract>", fixedText);
			Assert.Contains("<fr:program name=\"fundref\">", fixedText);
			Assert.DoesNotContain("ns0", fixedText);
			Assert.DoesNotContain("ns1", fixedText);
			Assert.Contains(">The assertion fund</", fixedText);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void SplitsEveryFileOfAFolder(bool recursive)
		{
			var folder = NewFolder();
			Directory.CreateDirectory(Path.Combine(folder, "data", "sub"));
			File.WriteAllText(Path.Combine(folder, "data", "a.xml"), Books(12));
			File.WriteAllText(Path.Combine(folder, "data", "sub", "b.xml"), Books(12));
			// broken.xml and middle.xml both hold an unclosed title, in the only record and in the
			// first of twelve.
			File.WriteAllText(Path.Combine(folder, "data", "broken.xml"), "<catalog>\n<book id=\"1\">\n<title>Title\n</book>\n</catalog>\n");
			File.WriteAllText(Path.Combine(folder, "data", "middle.xml"), Books(12).Replace("<title>Title 1</title>", "<title>Title 1"));

			Run(Built, folder, "xmlfolder=data", "findfilesrecursive=" + recursive, "splittag=book", "blocksize=10", "logfolder=logs");

			// a.xml's 12 records split into 10 and 2; files under sub are split only when
			// recursive is true.
			Assert.Equal(2, Records(Path.Combine(folder, "data", "a.002.xml")));
			Assert.Equal(recursive, File.Exists(Path.Combine(folder, "data", "sub", "b.002.xml")));
			Assert.Equal(recursive, File.Exists(Path.Combine(folder, "data", "sub", "b.xml.split")));
			// Both malformed inputs get a .error suffix, yet the run leaves exactly one .error and
			// one .log file in the logs folder, and the error text names the first part of
			// broken.xml.
			Assert.True(File.Exists(Path.Combine(folder, "data", "broken.xml.error")));
			Assert.True(File.Exists(Path.Combine(folder, "data", "middle.xml.error")));
			var errors = Directory.GetFiles(Path.Combine(folder, "logs"), "*.error");
			Assert.Contains("broken.001.xml is not well structured XML.", File.ReadAllText(Assert.Single(errors)));
			Assert.Single(Directory.GetFiles(Path.Combine(folder, "logs"), "*.log"));
		}

		[Fact]
		public void ShowsTheRunOnTheConsole()
		{
			var folder = NewFolder();
			File.WriteAllText(Path.Combine(folder, "books.xml"), Books(12));

			// showoutput is passed with no =value; it makes the run echo its settings and each
			// saved part to standard output.
			var output = Run(Built, folder, "xmlfile=books.xml", "splittag=book", "blocksize=10", "showoutput");

			Assert.Contains("Split tag: book", output);
			Assert.Contains("Clean tags: ", output);
			Assert.Contains("Saving file: books.001.xml", output);
			Assert.Contains("Press any key to close this window.", output);
			Assert.Equal(2, Records(Path.Combine(folder, "books.002.xml")));
		}

		[Fact]
		public void ArgumentsOverrideTheConfigFile()
		{
			// The copy holds the program's dlls and its XmlFileSplitter.*.json files, so a custom
			// .config can sit beside them.
			var program = NewFolder();
			foreach (var file in Directory.GetFiles(Built, "*.dll").Concat(Directory.GetFiles(Built, "XmlFileSplitter.*.json")))
			{
				File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
			}
			File.WriteAllText(Path.Combine(program, "XmlFileSplitter.dll.config"),
				"<configuration>\n\t<appSettings>\n\t\t<add key=\"SplitTag\" value=\"book\" />\n\t\t<add key=\"BlockSize\" value=\"20\" />\n\t</appSettings>\n</configuration>\n");
			var folder = NewFolder();
			File.WriteAllText(Path.Combine(folder, "books.xml"), Books(23));

			Run(program, folder, "xmlfile=books.xml", "blocksize=10");

			// A third part exists only if the argument blocksize=10 beat the config's 20, while
			// the split tag still came from the config.
			Assert.Equal(3, Records(Path.Combine(folder, "books.003.xml")));
		}

		/// <summary>
		/// The error log is named error_ plus the input's base name; an empty xmlfile gives no
		/// name, so that case matches any .error file.
		/// </summary>
		[Theory]
		[InlineData("xmlfile=books.xml", "blocksize=5", "error_books.error", "The block size (5) can not be less than 10.")]
		[InlineData("xmlfile=books.xml", "blocksize=ten", "error_books.error", "The block size parameter must be an integer value.")]
		[InlineData("xmlfile=missing.xml", "blocksize=10", "error_missing.error", "The XML File does not exist.")]
		[InlineData("xmlfile=", "blocksize=10", "*.error", "The XML file/folder cannot be empty.")]
		public void ReportsWrongParameters(string xmlFile, string blockSize, string errorFile, string message)
		{
			var folder = NewFolder();
			File.WriteAllText(Path.Combine(folder, "books.xml"), Books(23));

			Run(Built, folder, xmlFile, "splittag=book", blockSize, "logfolder=logs");

			Assert.Contains(message, File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(folder, "logs"), errorFile))));
			// No case writes any part.
			Assert.Empty(Directory.GetFiles(folder, "books.0*"));
		}
	}
}
