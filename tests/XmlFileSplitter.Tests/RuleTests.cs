/*
 * Unit tests that call Configuration and DataCleansing directly, with no process, to pin down the
 * settings checks and the line-based tag cleaning.
 */
using System.Collections.Generic;
using Xunit;

namespace JALNOTIA.XmlFileSplitter.Tests
{
	/// <summary>
	/// The rules the jobs rest on: the settings' checks and the line-based cleaning.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void CleanTagsCollapsesOnlyTheNamedTag()
		{
			var configuration = new Configuration(new[] { "xmlfile=any.xml", "cleantags=title" });
			var lines = new List<string> { "<titles>x <b>y</b></titles>", "<title/>", "<title lang=\"en\">A <b>B</b>", "  C</title>", "<title", " lang=\"en\">D</title>", "<title lang=\"en\"", " id=\"e\">E</title>" };

			var cleaned = DataCleansing.Clean(lines, configuration);

			// titles and the empty title stay as they are, and titles whose start tag is split
			// over two lines stay unchanged; the two-line title collapses into one line, with its
			// inner tags removed and the line break turned into a single space.
			Assert.Equal(new[] { "<titles>x <b>y</b></titles>", "<title/>", "<title lang=\"en\">A B C</title>", "<title", " lang=\"en\">D</title>", "<title lang=\"en\"", " id=\"e\">E</title>" }, cleaned);
		}

		[Fact]
		public void SettingsAreChecked()
		{
			var folder = ProgramTests.NewFolder();

			Assert.Contains("cannot be used together", new Configuration(new[] { "xmlfile=a.xml", "xmlfolder=" + folder }).Errors.ToString());
			Assert.Contains("FindFilesRecursive parameter", new Configuration(new[] { "xmlfolder=" + folder }).Errors.ToString());
			Assert.Contains("The XML Folder does not exist.", new Configuration(new[] { "xmlfolder=" + folder + "/none", "findfilesrecursive=false" }).Errors.ToString());
			// blocksize=5 passes here, where no split tag is given, unlike the process test that
			// also passes splittag=book.
			Assert.True(new Configuration(new[] { "xmlfolder=" + folder, "findfilesrecursive=false", "blocksize=5" }).Valid);
		}
	}
}
