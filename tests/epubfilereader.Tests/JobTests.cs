/*
 * Drives the reader window end to end: each test body runs through Reader.Run on the shared UI
 * thread, usually opening a fresh EPUB from Book.Make, calls ReadForm's private handlers by name
 * through Reader.Call and then checks the form, the contents tree, the browser URL, the message
 * boxes gathered in Dialogs and the lines the browser engine writes to Log. Counting "loaded"
 * lines in Log is how a test tells how many times a page was really read from disk. Names such as
 * ftempfile, mnuDefaultClick or treeView1 must match ReadForm's private members, since they are
 * looked up by reflection and a renamed member makes the lookup fail.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace epubfilereader.Tests
{
	//	One test a job, through the reader's window.
	public class JobTests
	{
		/// <summary>
		/// With no arguments there is no book: the window keeps its default title, the tree stays
		/// empty and no message box opens.
		/// </summary>
		[Fact]
		public void StartsWithoutBookShowingItsMenus()
		{
			Reader.Run(() =>
			{
				using (Reader reader = new Reader())
				{
					Assert.True(reader.Form.Visible);
					Assert.Equal("EPUB File Reader", reader.Form.Text);
					Assert.Equal(new[] { "File", "View", "Help" }, reader.Form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
					Assert.Empty(reader.Tree.Nodes);
					Assert.Empty(reader.Dialogs);
				}
			});
		}

		/// <summary>
		/// The root and the window title take the NCX docTitle, not the OPF dc:title "OPF Title".
		/// The root's name is the cover's URL and each chapter node's name keeps its NCX src with
		/// any fragment, so Chapter Two's ends in ch2.html#part while the browser shows the cover.
		/// </summary>
		[Fact]
		public void OpensBookGivenAsArgument()
		{
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make()))
				{
					TreeNode root = reader.Tree.Nodes.Cast<TreeNode>().Single();
					Assert.Equal("The Two Chapters", reader.Form.Text);
					Assert.Equal("The Two Chapters", root.Text);
					Assert.Equal(new[] { "Chapter One", "Chapter Two" }, root.Nodes.Cast<TreeNode>().Select(n => n.Text));
					Assert.Equal(new[] { reader.Page("ch1.html"), reader.Page("ch2.html#part") }, root.Nodes.Cast<TreeNode>().Select(n => n.Name));
					Assert.Equal(reader.Page("cover.html"), root.Name);
					Assert.Same(root, reader.Tree.SelectedNode);
					Assert.Equal(reader.Page("cover.html"), reader.Url);
					Assert.Contains("loaded " + reader.Page("cover.html"), reader.Log);
					Assert.Empty(reader.Dialogs);
				}
			});
		}

		[Fact]
		public void FileOpenReplacesTheBook()
		{
			var files = Book.Files();
			// Only the NCX title changes, so seeing "The Second Book" as the window title proves
			// that the second file was read.
			files["OEBPS/toc.ncx"] = files["OEBPS/toc.ncx"].Replace("The Two Chapters", "The Second Book");
			string second = Book.Make(files);
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make()))
				{
					string first = reader.Get<string>("ftempfile");
					OpenFileDialog dialog = reader.Get<OpenFileDialog>("mnuOpenFileDialog");
					BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
					// These private field names are those of Mono's FileDialog; where a field is
					// absent, GetField gives null and GetValue throws before the dialog opens.
					ComboBox name = (ComboBox)typeof(FileDialog).GetField("fileNameComboBox", flags).GetValue(dialog);
					Button open = (Button)typeof(FileDialog).GetField("openSaveButton", flags).GetValue(dialog);
					// The open dialog is modal and LoadOpenNew returns only after it closes, so a
					// timer started beforehand types the path and clicks Open once the name box is
					// visible.
					using (Timer answer = new Timer { Interval = 50 })
					{
						answer.Tick += delegate
						{
							if (name.Visible)
							{
								name.Text = second;
								open.PerformClick();
							}
						};
						answer.Start();
						reader.Call("LoadOpenNew", null, EventArgs.Empty);
					}
					// Opening the second book must delete the first book's extraction folder and
					// create a new one.
					Assert.False(Directory.Exists(first));
					Assert.True(Directory.Exists(reader.Get<string>("ftempfile")));
					Assert.Equal("The Second Book", reader.Form.Text);
					Assert.Equal(reader.Page("cover.html"), reader.Url);
				}
			});
		}

		/// <summary>
		/// Chapter Two's node name carries #part: the page must be read exactly once, and the
		/// fragment then reached through ScrollIntoView on the a element named part. Settle is
		/// needed because the load runs from a posted callback, not inside the SelectedNode setter.
		/// </summary>
		[Fact]
		public void PickingChapterLoadsItOnceAndScrollsToItsAnchor()
		{
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make()))
				{
					reader.Tree.SelectedNode = reader.Tree.Nodes[0].Nodes[1];
					reader.Settle();
					Assert.Equal(reader.Page("ch2.html"), reader.Url);
					Assert.Single(Regex.Matches(reader.Log, "loaded .*/ch2.html"));
					Assert.Contains("scrolled to <a> part", reader.Log);
				}
			});
		}

		/// <summary>
		/// Forward from the cover root goes to Chapter One, and Ctrl+Right and Ctrl+Left sent to
		/// the browser move like Forward and Back. Counting loads: Forward (ch1 1), Right (ch2 1),
		/// Back (ch1 2), Right (ch2 2), Left (ch1 3), giving 3 and 2.
		/// </summary>
		[Fact]
		public void NextAndPreviousChapter()
		{
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make()))
				{
					TreeNode one = reader.Tree.Nodes[0].Nodes[0];
					TreeNode two = reader.Tree.Nodes[0].Nodes[1];
					reader.Call("mnuForward_Click", null, EventArgs.Empty);
					Assert.Same(one, reader.Tree.SelectedNode);
					Assert.Equal(reader.Page("ch1.html"), reader.Url);
					reader.Call("webBrowser1_PreviewKeyDown", reader.Browser, new PreviewKeyDownEventArgs(Keys.Control | Keys.Right));
					Assert.Same(two, reader.Tree.SelectedNode);
					Assert.Equal(reader.Page("ch2.html"), reader.Url);
					reader.Call("mnuBack_Click", null, EventArgs.Empty);
					Assert.Same(one, reader.Tree.SelectedNode);
					reader.Call("webBrowser1_PreviewKeyDown", reader.Browser, new PreviewKeyDownEventArgs(Keys.Control | Keys.Right));
					reader.Call("webBrowser1_PreviewKeyDown", reader.Browser, new PreviewKeyDownEventArgs(Keys.Control | Keys.Left));
					Assert.Same(one, reader.Tree.SelectedNode);
					Assert.Equal(reader.Page("ch1.html"), reader.Url);
					Assert.Equal(3, Regex.Matches(reader.Log, "loaded .*/ch1.html").Count);
					Assert.Equal(2, Regex.Matches(reader.Log, "loaded .*/ch2.html").Count);
				}
			});
		}

		/// <summary>
		/// Without a book the box says so; with one, each field ends in a newline and the title is
		/// again the NCX title. The "Information: " prefix is the box's caption, added when the
		/// closer records it.
		/// </summary>
		[Fact]
		public void InformationShowsTheMetadataOrThatNoBookIsLoaded()
		{
			Reader.Run(() =>
			{
				using (Reader reader = new Reader())
				{
					reader.Call("ReadForm_ShowInfo", null, EventArgs.Empty);
					Assert.Equal(new[] { "Information: No Document Loaded" }, reader.Dialogs);
				}
				using (Reader reader = new Reader(Book.Make()))
				{
					reader.Call("ReadForm_ShowInfo", null, EventArgs.Empty);
					Assert.Equal(new[] { "Information: Title: The Two Chapters\nCreator: Ann Author\nPublisher: Pub House\nLanguage: en\n" }, reader.Dialogs);
				}
			});
		}

		/// <summary>
		/// LoadClose must empty the tree, restore the default title, delete the extracted folder,
		/// show about:blank and forget the book, so Information then reports that nothing is
		/// loaded.
		/// </summary>
		[Fact]
		public void CloseEmptiesTheWindowAndRemovesTheExtractedFolder()
		{
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make()))
				{
					string temp = reader.Get<string>("ftempfile");
					Assert.True(Directory.Exists(temp));
					reader.Call("LoadClose", null, EventArgs.Empty);
					Assert.Empty(reader.Tree.Nodes);
					Assert.Equal("EPUB File Reader", reader.Form.Text);
					Assert.False(Directory.Exists(temp));
					Assert.Equal("about:blank", reader.Url);
					reader.Call("ReadForm_ShowInfo", null, EventArgs.Empty);
					Assert.Equal(new[] { "Information: No Document Loaded" }, reader.Dialogs);
				}
			});
		}

		/// <summary>
		/// LoadExit disposes the form itself; Reader.Dispose then skips Close because IsDisposed is
		/// already true.
		/// </summary>
		[Fact]
		public void ExitRemovesTheExtractedFolder()
		{
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make()))
				{
					string temp = reader.Get<string>("ftempfile");
					reader.Call("LoadExit", null, EventArgs.Empty);
					Assert.True(reader.Form.IsDisposed);
					Assert.False(Directory.Exists(temp));
				}
			});
		}

		/// <summary>
		/// The cover declares iso-8859-1, which the engine detects at first. Each pick must reload
		/// the cover once with the chosen charset on the last log line and check exactly its item:
		/// StartsWith lets mnuEncodingUnicodeCxt match mnuEncodingUnicode, and each Cxt item must
		/// match its main-menu twin. Choosing Default returns to the page's own iso-8859-1.
		/// </summary>
		[Fact]
		public void EncodingMenuSetsTheEncodingAndDefaultFollowsThePage()
		{
			var files = Book.Files();
			files["OEBPS/cover.html"] = files["OEBPS/cover.html"].Replace("<head>", "<head><meta charset=\"iso-8859-1\"/>");
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make(files)))
				{
					Func<string, ToolStripMenuItem> menu = name => reader.Get<ToolStripMenuItem>(name);
					string[] items = { "mnuDefault", "mnuEncodingUTF8", "mnuEncodingUnicode", "mnuEncodingSystem" };
					Assert.Equal("iso-8859-1", reader.Browser.Document.Encoding);
					foreach (var choice in new[] { Tuple.Create("mnuEncodingUTF8", "utf-8"), Tuple.Create("mnuEncodingUnicodeCxt", "utf-16"),
						Tuple.Create("mnuEncodingSystem", System.Text.Encoding.Default.WebName), Tuple.Create("mnuDefaultCxt", "iso-8859-1") })
					{
						int loads = Regex.Matches(reader.Log, "loaded .*/cover.html").Count;
						reader.Call("mnuDefaultClick", menu(choice.Item1), EventArgs.Empty);
						Assert.Equal(choice.Item2, reader.Browser.Document.Encoding);
						Assert.Equal(loads + 1, Regex.Matches(reader.Log, "loaded .*/cover.html").Count);
						Assert.Matches("loaded .*/cover.html \\(" + choice.Item2 + ", .*\\s*$", reader.Log);
						Assert.Equal(items.Select(i => choice.Item1.StartsWith(i)), items.Select(i => menu(i).Checked));
						Assert.Equal(items.Select(i => menu(i).Checked), items.Select(i => menu(i + "Cxt").Checked));
					}
					reader.Call("mnuDefaultClick", menu("mnuEncodingUnicode"), EventArgs.Empty);
					// The engine drops a charset set through Document.Charset on every Go, so
					// finding utf-16 on ch1 shows that the reader applies the chosen encoding
					// again after navigating.
					reader.Call("mnuForward_Click", null, EventArgs.Empty);
					Assert.Equal(reader.Page("ch1.html"), reader.Url);
					Assert.Equal("utf-16", reader.Browser.Document.Encoding);
				}
			});
		}

		//	Save As saves the cover as the book holds it, not as it was sized for the window, which comes back
		//	after. Mono has no save dialog: the page that the hidden browser would save from is checked.
		[Fact]
		public void SaveAsOnTheSizedCoverLoadsTheBooksOwnCover()
		{
			var files = Book.Files();
			// The svg's viewBox of 600 by 800 is what the reader turns into fixed width and height
			// in the extracted copy.
			string cover = "<html><body><svg width=\"100%\" height=\"100%\" viewBox=\"0 0 600 800\"><image/></svg></body></html>";
			files["OEBPS/cover.html"] = cover;
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make(files)))
				{
					string file = reader.Get<string>("ftempfile") + "/OEBPS/cover.html";
					Assert.Contains("width:600px;height:800px;", File.ReadAllText(file));
					reader.Call("menuItemSaveAs_Click", null, EventArgs.Empty);
					// The cover as the book holds it must be loaded: four elements (html, body,
					// svg, image) and cover.Length bytes plus the UTF-8 preamble, which is 3
					// bytes, since the book's ASCII entry has none.
					Assert.Matches("loaded .*/cover.html \\(utf-8, 4 elements, " + (System.Text.Encoding.UTF8.GetPreamble().Length + cover.Length) + " bytes\\)\\s*$", reader.Log);
					Assert.Contains("width:600px;height:800px;", File.ReadAllText(file));
					Assert.Equal(reader.Page("cover.html"), reader.Url);
					Assert.Empty(reader.Dialogs);
				}
			});
		}

		/// <summary>
		/// Dialogs keeps the boxes in the order they were shown, each as caption, colon and text.
		/// </summary>
		[Fact]
		public void FindAndAboutShowTheirMessages()
		{
			Reader.Run(() =>
			{
				using (Reader reader = new Reader(Book.Make()))
				{
					reader.Call("mnuFind_Click", null, EventArgs.Empty);
					reader.Call("ReadForm_About", null, EventArgs.Empty);
					Assert.Equal(new[] { "Information: Press Ctrl+F to find text in the document.", "About: https://www.epubreader.example/app/epubfilereader" }, reader.Dialogs);
				}
			});
		}
	}
}
