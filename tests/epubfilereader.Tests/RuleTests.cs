/*
 * Exercises the reader's private rules by calling its members by name through the Reader wrapper,
 * inside Reader.Run, and then checking files, fields, dialogs and the tree. Books are built from
 * the Book.Files map, edited entry by entry and packed with Book.Make, so each test changes only
 * the part it checks. Each Reader is disposed before the test ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace epubfilereader.Tests
{
	//	The rules, branches and error paths that the jobs rest on.
	public class RuleTests
	{
		[Fact]
		public void FileNamesCompareWithoutCaseAnchorOrEscapes()
		{
			Reader.Run(() =>
			{
				using (Reader reader = new Reader())
				{
					// Names match after a leading space is trimmed, case is ignored, the part
					// after '#' is dropped and percent escapes are decoded.
					Func<string, string, bool> same = (a, b) => (bool)reader.Call("cmpfilename", a, b);
					Assert.True(same(" OEBPS/Ch1.html", "oebps/ch1.html"));
					Assert.True(same("ch1.html#top", "ch1.html#end"));
					Assert.True(same("a%20b.html", "a b.html"));
					// Decoding repeats: "a%2570" becomes "a%70", then "ap".
					Assert.True(same("a%2570.html", "ap.html"));
					Assert.False(same("ch1.html", "ch2.html"));
					// Only the last '#' part is cut, so "a.html#x#y" keeps "#x".
					Assert.Equal("a.html#x", reader.Call("cutter", "a.html#x#y"));
					Assert.Equal("a.html", reader.Call("cutter", "a.html"));
					// Each "%25xx" decodes twice, so "%2521" becomes "%21", then "!".
					Assert.Equal("!AP7.html", reader.Call("unquote", "%2521%2541%2550%2537.html"));
					// A '%' with no hex digits after it stays as written.
					Assert.Equal("100%.html", reader.Call("unquote", "100%.html"));
				}
			});
		}

		[Fact]
		public void CoverViewBoxSizesTheSvgAndTheBody()
		{
			Reader.Run(() =>
			{
				using (Reader reader = new Reader())
				{
					string sized = Path.GetTempFileName(), plain = Path.GetTempFileName();
					string cover = "<html><body class=\"c\"><svg width=\"100%\" height=\"100%\" viewBox=\"0 0 600 800\"><image/></svg></body></html>";
					File.WriteAllText(sized, cover);
					File.WriteAllText(plain, cover.Replace(" viewBox=\"0 0 600 800\"", ""));
					// The 600 by 800 viewBox becomes the pixel size of both the body style and the
					// svg, and the body's class is dropped.
					reader.Call("sanitiseCover", reader.Call("cmpallstringto", sized));
					Assert.Equal("<html><body style=\"margin:0;padding:0;width:600px;height:800px;\"><svg width=\"600\" height=\"800\" viewBox=\"0 0 600 800\"><image/></svg></body></html>", File.ReadAllText(sized));
					Assert.Equal(sized, reader.Get<string>("fsanitisedfile"));
					// The field keeps the text from before the rewrite, and the other field keeps
					// the path of the rewritten file.
					Assert.Equal(cover, reader.Get<string>("fsanitisedtext"));
					reader.Call("sanitiseCover", reader.Call("cmpallstringto", plain));
					Assert.Equal(cover.Replace(" viewBox=\"0 0 600 800\"", ""), File.ReadAllText(plain));
					// Without a viewBox the file is left as it was and no path is recorded.
					Assert.Equal("", reader.Get<string>("fsanitisedfile"));
				}
			});
		}

		[Fact]
		public void TableOfContentsTakesGuideThenNcxThenSpineEntries()
		{
			var files = Book.Files();
			// The guide adds a cover entry, which names the root, and a toc entry, which comes
			// first. The spine gains an extra item that the ncx does not list.
			files["OEBPS/content.opf"] = files["OEBPS/content.opf"]
				.Replace("</manifest>", "<item id=\"x\" href=\"extra.html\"/></manifest>")
				.Replace("</spine>", "<itemref idref=\"x\"/></spine><guide><reference type=\"cover\" title=\"Cover\" href=\"cover.html\"/><reference type=\"toc\" title=\"Contents\" href=\"contents.html\"/></guide>");
			// An empty ncx label shows as "(untitled)".
			files["OEBPS/toc.ncx"] = files["OEBPS/toc.ncx"].Replace("Chapter Two", "");
			files["OEBPS/extra.html"] = Book.Page("Extra");
			files["OEBPS/contents.html"] = Book.Page("Contents");
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make(files)))
				{
					TreeNode root = reader.Tree.Nodes.Cast<TreeNode>().Single();
					// A spine item with no ncx entry is titled by its file name without the
					// extension.
					Assert.Equal(new[] { "Contents", "Chapter One", "(untitled)", "extra" }, root.Nodes.Cast<TreeNode>().Select(n => n.Text));
					Assert.Equal(reader.Page("contents.html"), root.Nodes[0].Name);
					Assert.Equal(reader.Page("extra.html"), root.Nodes[3].Name);
					Assert.Equal(reader.Page("cover.html"), root.Name);
				}
			});
		}

		[Fact]
		public void UnzipSkipsAnEntryOutsideTheTempFolder()
		{
			var files = Book.Files();
			string name = Path.GetRandomFileName();
			// This entry's path would land one folder above the temp folder.
			files["../" + name] = "outside";
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make(files)))
				{
					string temp = reader.Get<string>("ftempfile");
					Assert.False(File.Exists(Path.Combine(temp, name)));
					// The outside file is written neither inside the temp folder nor beside it,
					// while ordinary entries still extract.
					Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(temp), name)));
					Assert.True(File.Exists(Path.Combine(temp, "OEBPS/ch1.html")));
				}
			});
		}

		[Fact]
		public void BrokenBooksAreReported()
		{
			string nozip = Path.GetTempFileName();
			File.WriteAllText(nozip, "not a zip");
			var files = Book.Files();
			files.Remove("META-INF/container.xml");
			string nocontainer = Book.Make(files);
			files = Book.Files();
			files["OEBPS/toc.ncx"] = "not <xml";
			string badncx = Book.Make(files);
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(nozip))
				{
					// Each broken book gives exactly one dialog naming its failure.
					Assert.Equal(new[] { "Error: Error extracting " + nozip + "." }, reader.Dialogs);
					Assert.Empty(reader.Tree.Nodes);
				}
				using (Reader reader = new Reader(nocontainer))
				{
					Assert.Equal(new[] { "Error: Error loading " + nocontainer + "." }, reader.Dialogs);
					// With no container the window keeps its default title.
					Assert.Equal("EPUB File Reader", reader.Form.Text);
				}
				using (Reader reader = new Reader(badncx))
				{
					Assert.Equal(new[] { "Error: Unable to read the table of contents of this book." }, reader.Dialogs);
					Assert.Equal("OPF Title", reader.Form.Text);
					// A bad ncx still keeps the OPF title, and the tree falls back to spine names.
					Assert.Equal(new[] { "ch1", "ch2" }, reader.Tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
				}
			});
		}

		[Fact]
		public void TreeFollowsThePageShownAndPagesAreMadeShowable()
		{
			var files = Book.Files();
			files["OEBPS/pic.jpg"] = "jpeg";
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make(files)))
				{
					reader.Show(reader.Page("ch2.html"));
					// Showing a page selects its tree node.
					Assert.Same(reader.Tree.Nodes[0].Nodes[1], reader.Tree.SelectedNode);
					reader.Show(reader.Page("pic.jpg"));
					Assert.Equal(reader.Page("pic.html"), reader.Url);
					// An image is shown through an html file with the same bytes, placed beside
					// it, and the URL moves to that file.
					Assert.Equal("jpeg", File.ReadAllText(reader.Get<string>("ftempfile") + "/OEBPS/pic.html"));
					// The double escape decodes to ch1.html, whose node is then selected.
					reader.Show(reader.Page("ch%2531.html"));
					Assert.Equal(reader.Page("ch1.html"), reader.Url);
					Assert.Same(reader.Tree.Nodes[0].Nodes[0], reader.Tree.SelectedNode);
				}
			});
		}

		[Fact]
		public void SvgLayoutPageIsCutFromAnEmptyPage()
		{
			var files = Book.Files();
			files["OEBPS/layout.html"] = "<html><head><meta name=\"widthLayoutPage\"><style>svgLayoutPage'x' y=\"z\" </style></head><body></body></html>";
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make(files)))
				{
					string layout = reader.Get<string>("ftempfile") + "/OEBPS/layout.html";
					reader.Show(reader.Page("layout.html"));
					// The svgLayoutPage text is removed from the style, and the rest of the page
					// is unchanged.
					Assert.Equal("<html><head><meta name=\"widthLayoutPage\"><style></style></head><body></body></html>", File.ReadAllText(layout));
					Assert.Equal(new[] { layout }, reader.Get<System.Collections.Generic.List<string>>("fsavedocumentcompletedtext"));
					// The log ends with a loaded line for the page.
					Assert.Matches("loaded .*/layout.html .*\\s*$", reader.Log);
				}
			});
		}
	}
}
