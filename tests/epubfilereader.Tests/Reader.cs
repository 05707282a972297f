/*
 * Runs every test body on one STA background thread, started by the static constructor, that takes
 * actions from a blocking queue, so all WinForms work happens on a single thread; parallel test
 * runs are turned off so bodies never interleave. Each Reader sends standard error to a buffer,
 * starts a timer that records and closes message boxes, creates and shows ReadForm with the given
 * arguments, and reaches its private fields and handlers through reflection. Settle pumps the
 * message loop so posted engine callbacks and timer ticks run before a test asserts. Book builds
 * the EPUB zip files the tests open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace epubfilereader.Tests
{
	//	The reader's window as the program creates it, on the one UI thread that all tests share.
	//	Message boxes are closed as they open and kept in Dialogs as "title: text";
	//	what the browser engine stand-in writes to standard error is kept in Log.
	class Reader : IDisposable
	{
		/// <summary>
		/// Filled by Run and read forever by the UI thread.
		/// </summary>
		private static BlockingCollection<Action> work = new BlockingCollection<Action>();
		private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

		public ReadForm Form;
		public List<string> Dialogs = new List<string>();
		private StringWriter log = new StringWriter();
		private TextWriter error = Console.Error;
		private System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();

		static Reader()
		{
			Thread thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); });
			// WinForms needs an STA thread for dialogs; a background thread lets the test process
			// end while it still waits on the queue.
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
		}

		//	Runs a test's body on the UI thread.
		public static void Run(Action body)
		{
			// Blocks the calling thread until the body has run; an exception thrown on the UI
			// thread is rethrown here with its original stack trace, so the failing assertion is
			// the one reported.
			Exception failure = null;
			using (ManualResetEvent done = new ManualResetEvent(false))
			{
				work.Add(() =>
				{
					try { body(); }
					catch (Exception e) { failure = e; }
					finally { done.Set(); }
				});
				done.WaitOne();
			}
			if (failure != null)
				ExceptionDispatchInfo.Capture(failure).Throw();
		}

		public Reader(params string[] args)
		{
			// Redirected before the form exists, so the first page's load line reaches Log;
			// Dispose restores the previous writer.
			Console.SetError(log);
			closer.Interval = 20;
			closer.Tick += delegate
			{
				// Boxes are found by the type name MessageBoxForm and their text is read from the
				// private field msgbox_text, both as Mono's message box has them. A box opened
				// inside a handler is still caught, because a modal loop keeps dispatching this
				// timer's ticks.
				foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
				{
					Dialogs.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", Private).GetValue(box));
					box.Close();
				}
			};
			closer.Start();
			Form = new ReadForm(args);
			Form.Show();
			// The first page loads from a posted callback, so the constructor settles before
			// returning.
			Settle();
		}

		public string Log { get { return log.ToString(); } }

		public T Get<T>(string name)
		{
			return (T)typeof(ReadForm).GetField(name, Private).GetValue(Form);
		}

		public object Call(string name, params object[] args)
		{
			// Single throws when no private instance method, or more than one, has this name and
			// argument count. Settle runs in finally so posted loads finish even when the handler
			// throws.
			MethodInfo method = typeof(ReadForm).GetMethods(Private).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
			try
			{
				return method.Invoke(Form, args);
			}
			finally
			{
				Settle();
			}
		}

		public TreeView Tree { get { return Get<TreeView>("treeView1"); } }
		public WebBrowser Browser { get { return Get<WebBrowser>("webBrowser1"); } }
		public string Url { get { return Browser.Url.ToString(); } }

		//	The URL of a file of the open book's OEBPS folder.
		public string Page(string file)
		{
			return "file://" + Get<string>("ftempfile") + "/OEBPS/" + file;
		}

		public void Show(string url)
		{
			Browser.Url = new Uri(url);
			Settle();
		}

		//	Lets the posted browser events and the message boxes run.
		public void Settle()
		{
			// Twenty rounds of DoEvents with 5 ms sleeps take at least 100 ms, so the 20 ms closer
			// fires several times and callbacks posted by earlier callbacks get later rounds in
			// which to run.
			for (int i = 0; i < 20; i++)
			{
				Application.DoEvents();
				Thread.Sleep(5);
			}
		}

		public void Dispose()
		{
			// Closing first lets the form's closing handlers run while the closer still catches
			// any box they show.
			if (!Form.IsDisposed)
				Form.Close();
			Settle();
			closer.Dispose();
			Form.Dispose();
			Console.SetError(error);
		}
	}

	//	EPUB files made for a test: a two-chapter book with an NCX, whose files a test may change or drop.
	static class Book
	{
		/// <summary>
		/// Returns a new dictionary on each call, so a test can change or drop entries without
		/// affecting others. The NCX title differs from the OPF title so tests can tell which one
		/// the reader uses, and every page carries the part anchor that ch2.html#part points to.
		/// </summary>
		public static Dictionary<string, string> Files()
		{
			return new Dictionary<string, string>
			{
				{ "mimetype", "application/epub+zip" },
				{ "META-INF/container.xml", "<?xml version=\"1.0\"?><container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OEBPS/content.opf\"/></rootfiles></container>" },
				{ "OEBPS/content.opf", "<?xml version=\"1.0\"?><package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>OPF Title</dc:title><dc:creator>Ann Author</dc:creator><dc:publisher>Pub House</dc:publisher><dc:language>en</dc:language></metadata>"
					+ "<manifest><item id=\"ncx\" href=\"toc.ncx\"/><item id=\"cover\" href=\"cover.html\"/><item id=\"c1\" href=\"ch1.html\"/><item id=\"c2\" href=\"ch2.html\"/></manifest><spine toc=\"ncx\"><itemref idref=\"cover\"/><itemref idref=\"c1\"/><itemref idref=\"c2\"/></spine></package>" },
				{ "OEBPS/toc.ncx", "<?xml version=\"1.0\"?><ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\"><docTitle><text>The Two Chapters</text></docTitle><navMap>"
					+ "<navPoint><navLabel><text>Chapter One</text></navLabel><content src=\"ch1.html\"/></navPoint>"
					+ "<navPoint><navLabel><text>Chapter Two</text></navLabel><content src=\"ch2.html#part\"/></navPoint></navMap></ncx>" },
				{ "OEBPS/cover.html", Page("Cover") },
				{ "OEBPS/ch1.html", Page("One") },
				{ "OEBPS/ch2.html", Page("Two") },
			};
		}

		public static string Page(string text)
		{
			return "<html><head><title>" + text + "</title></head><body><h1>" + text + "</h1><p>text</p><a name=\"part\">Part</a></body></html>";
		}

		/// <summary>
		/// Each call writes a new randomly named .epub to the temp folder and does not delete it.
		/// Texts are encoded as ASCII, so any non-ASCII character in an entry becomes '?'.
		/// </summary>
		public static string Make(Dictionary<string, string> files)
		{
			string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".epub");
			using (ZipFile zip = new ZipFile())
			{
				foreach (KeyValuePair<string, string> file in files)
					zip.AddEntry(file.Key, System.Text.Encoding.ASCII.GetBytes(file.Value));
				zip.Save(path);
			}
			return path;
		}

		public static string Make()
		{
			return Make(Files());
		}
	}
}
