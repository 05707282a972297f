//	Stand-in for the browser engine that Mono's WebBrowser control hosts.
//	Mono loads it as the "webkit" engine (MONO_BROWSER_ENGINE=webkit, this assembly on MONO_PATH).
//	It is no browser and paints nothing: it reads a file: page, decodes it, parses it with
//	HtmlAgilityPack and raises the load events, so that the reader's own code runs.
//	As an engine does, it reads the page after Go or Reload has returned, when the load's events run.
//	Each page it loads and each ScrollIntoView is written as one line to standard error.
//	Members that nothing calls throw NotSupportedException.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;
using HtmlAgilityPack;

#pragma warning disable 67

namespace Mono.WebKit
{
	public class WebBrowser : IWebBrowser, INavigation
	{
		private SynchronizationContext context;
		private Document document = new Document();
		private int navigations = 0;

		/// <summary>
		/// Handle, width and height are ignored and nothing is drawn into the given window, where a
		/// real engine embeds its view there; only the calling thread's SynchronizationContext is
		/// kept, for posting the load events.
		/// </summary>
		public bool Load(IntPtr handle, int width, int height)
		{
			context = SynchronizationContext.Current;
			return true;
		}

		/// <summary>
		/// Shutdown, the focus and activation calls and Resize do nothing in this stub, where a
		/// real engine acts on its view for each.
		/// </summary>
		public void Shutdown() {}
		public void FocusIn(FocusOption focus) {}
		public void FocusOut() {}
		public void Activate() {}
		public void Deactivate() {}
		public void Resize(int width, int height) {}

		public IDocument Document { get { return document; } }
		public INavigation Navigation { get { return this; } }

		public void Go(string url)
		{
			Uri uri;
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
				return;

			int navigation = ++navigations;
			context.Post(delegate
			{
				if (navigation == navigations)
					document.Load(url, false);
				if (navigation == navigations && LoadStarted != null)
					LoadStarted(this, new LoadStartedEventArgs(url, ""));
				if (navigation == navigations && LoadCommited != null)
					LoadCommited(this, new LoadCommitedEventArgs(url));
				if (navigation == navigations && LoadFinished != null)
					LoadFinished(this, new LoadFinishedEventArgs(url));
			}, null);
		}

		//	As a refresh does, a reload raises no Navigating/Navigated, only DocumentCompleted,
		//	and keeps a charset set through Document.Charset.
		public void Reload(ReloadOption option)
		{
			if (document.Url == null)
				return;

			int navigation = navigations;
			context.Post(delegate
			{
				if (navigation == navigations)
					document.Load(document.Url, true);
				if (navigation == navigations && LoadFinished != null)
					LoadFinished(this, new LoadFinishedEventArgs(document.Url));
			}, null);
		}

		public void Reload()
		{
			Reload(ReloadOption.None);
		}

		public void Render(byte[] data) { throw new NotSupportedException(); }
		public void Render(string html) { throw new NotSupportedException(); }
		public void Render(string html, string uri, string contentType) { throw new NotSupportedException(); }
		public void ExecuteScript(string script) { throw new NotSupportedException(); }
		public bool Initialized { get { throw new NotSupportedException(); } }
		public IWindow Window { get { throw new NotSupportedException(); } }
		public bool Offline { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

		public bool CanGoBack { get { throw new NotSupportedException(); } }
		public bool CanGoForward { get { throw new NotSupportedException(); } }
		public bool Back() { throw new NotSupportedException(); }
		public bool Forward() { throw new NotSupportedException(); }
		public void Home() { throw new NotSupportedException(); }
		public void Stop() { throw new NotSupportedException(); }
		public void Go(int index) { throw new NotSupportedException(); }
		public void Go(int index, bool relative) { throw new NotSupportedException(); }
		public void Go(string url, LoadFlags flags) { throw new NotSupportedException(); }
		public int HistoryCount { get { throw new NotSupportedException(); } }

		public event NodeEventHandler KeyDown;
		public event NodeEventHandler KeyPress;
		public event NodeEventHandler KeyUp;
		public event NodeEventHandler MouseClick;
		public event NodeEventHandler MouseDoubleClick;
		public event NodeEventHandler MouseDown;
		public event NodeEventHandler MouseEnter;
		public event NodeEventHandler MouseLeave;
		public event NodeEventHandler MouseMove;
		public event NodeEventHandler MouseUp;
		public event EventHandler Focus;
		public event CreateNewWindowEventHandler CreateNewWindow;
		public event AlertEventHandler Alert;
		public event LoadStartedEventHandler LoadStarted;
		public event LoadCommitedEventHandler LoadCommited;
		public event ProgressChangedEventHandler ProgressChanged;
		public event LoadFinishedEventHandler LoadFinished;
		public event StatusChangedEventHandler StatusChanged;
		public event SecurityChangedEventHandler SecurityChanged;
		public event ContextMenuEventHandler ContextMenuShown;
		public event NavigationRequestedEventHandler NavigationRequested;
	}

	class Document : Node, IDocument
	{
		private HtmlDocument html = new HtmlDocument();
		private Encoding charset = Encoding.UTF8;
		private bool charsetset = false;
		private string url = null;

		//	A page's charset comes from its BOM, its XML declaration or a meta charset, else UTF-8;
		//	one set through Charset holds for the page until the next Go.
		public void Load(string pageurl, bool keepcharset)
		{
			byte[] data = new byte[0];
			Uri uri = new Uri(pageurl);
			// Only about:blank and an existing local file give content here; an http: page or a
			// missing file loads as an empty document, where a real engine would fetch the page or
			// show an error page.
			if (pageurl == "about:blank")
				data = Encoding.UTF8.GetBytes("<html><head></head><body></body></html>");
			else if (uri.IsFile && File.Exists(uri.LocalPath))
				data = File.ReadAllBytes(uri.LocalPath);

			charsetset = charsetset && keepcharset;
			if (!charsetset)
				charset = Detect(data);

			using (StreamReader reader = new StreamReader(new MemoryStream(data), charset, !charsetset))
			{
				html = new HtmlDocument();
				html.LoadHtml(reader.ReadToEnd());
			}
			url = pageurl;

			Console.Error.WriteLine("mono-webkit: loaded {0} ({1}, {2} elements, {3} bytes)", url, charset.WebName,
				html.DocumentNode.Descendants().Count(n => n.NodeType == HtmlNodeType.Element), data.Length);
		}

		private static Encoding Detect(byte[] data)
		{
			if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
				return Encoding.UTF8;
			if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
				return Encoding.Unicode;
			if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
				return Encoding.BigEndianUnicode;

			String head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 1024));
			Match m = Regex.Match(head, "<\\?xml[^>]*encoding=[\"']([\\w.:-]+)|<meta[^>]*charset=[\"']?([\\w.:-]+)", RegexOptions.IgnoreCase);
			try
			{
				if (m.Success)
					return Encoding.GetEncoding(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
			}
			catch (ArgumentException) {}
			return Encoding.UTF8;
		}

		public string Url { get { return url; } }

		public string Charset
		{
			get { return charset.WebName; }
			set
			{
				charset = Encoding.GetEncoding(value);
				charsetset = true;
			}
		}

		/// <summary>
		/// DocumentElement and Body give null when the markup lacks that element, because
		/// HtmlAgilityPack inserts no implied tags, whereas a browser's HTML parser always supplies
		/// the html element, and a body for any page not built on frames.
		/// </summary>
		public IElement DocumentElement { get { return Element.Wrap(html.DocumentNode.SelectSingleNode("//html")); } }
		public IElement Body { get { return Element.Wrap(html.DocumentNode.SelectSingleNode("//body")); } }

		public IElement Active { get { throw new NotSupportedException(); } }
		public string ActiveLinkColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public IElementCollection Anchors { get { throw new NotSupportedException(); } }
		public IElementCollection Applets { get { throw new NotSupportedException(); } }
		public string Background { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public string BackColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public string Cookie { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public IDocumentType DocType { get { throw new NotSupportedException(); } }
		public string Domain { get { throw new NotSupportedException(); } }
		public string ForeColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public IElementCollection Forms { get { throw new NotSupportedException(); } }
		public IElementCollection Images { get { throw new NotSupportedException(); } }
		public IDOMImplementation Implementation { get { throw new NotSupportedException(); } }
		public string LinkColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public IElementCollection Links { get { throw new NotSupportedException(); } }
		public IStylesheetList Stylesheets { get { throw new NotSupportedException(); } }
		public string Title { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public string VisitedLinkColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public IWindow Window { get { throw new NotSupportedException(); } }
		public IAttribute CreateAttribute(string name) { throw new NotSupportedException(); }
		public IElement CreateElement(string tagName) { throw new NotSupportedException(); }
		public IElement GetElementById(string id) { throw new NotSupportedException(); }
		public IElement GetElement(int x, int y) { throw new NotSupportedException(); }
		public IElementCollection GetElementsByTagName(string name) { throw new NotSupportedException(); }
		public void Write(string text) { throw new NotSupportedException(); }
		public string InvokeScript(string script) { throw new NotSupportedException(); }

		public event EventHandler LoadStopped;
	}

	//	No layout: every scroll size is 0.
	class Element : Node, IElement
	{
		private HtmlNode node;

		private Element(HtmlNode node)
		{
			this.node = node;
		}

		public static Element Wrap(HtmlNode node)
		{
			return node == null ? null : new Element(node);
		}

		public IElementCollection All
		{
			get { return new ElementCollection(node.Descendants().Where(n => n.NodeType == HtmlNodeType.Element).Select(n => new Element(n))); }
		}

		public string GetAttribute(string name)
		{
			return node.GetAttributeValue(name, "");
		}

		public void ScrollIntoView(bool alignWithTop)
		{
			Console.Error.WriteLine("mono-webkit: scrolled to <{0}> {1}", node.Name, node.GetAttributeValue("name", ""));
		}

		public string InnerHTML { get { return node.InnerHtml; } set { throw new NotSupportedException(); } }
		public string OuterHTML { get { return node.OuterHtml; } set { throw new NotSupportedException(); } }
		public int ScrollHeight { get { return 0; } }
		public int ScrollWidth { get { return 0; } }
		public int ScrollLeft { get { return 0; } set { throw new NotSupportedException(); } }
		public int ScrollTop { get { return 0; } set { throw new NotSupportedException(); } }
		/// <summary>
		/// Focus does nothing in this stub, whereas in a real engine the element takes keyboard
		/// focus.
		/// </summary>
		public void Focus() {}

		public IElementCollection Children { get { throw new NotSupportedException(); } }
		public int ClientWidth { get { throw new NotSupportedException(); } }
		public int ClientHeight { get { throw new NotSupportedException(); } }
		public int OffsetHeight { get { throw new NotSupportedException(); } }
		public int OffsetWidth { get { throw new NotSupportedException(); } }
		public int OffsetLeft { get { throw new NotSupportedException(); } }
		public int OffsetTop { get { throw new NotSupportedException(); } }
		public IElement OffsetParent { get { throw new NotSupportedException(); } }
		public string InnerText { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public string OuterText { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public string Style { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public int TabIndex { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public string TagName { get { throw new NotSupportedException(); } }
		public bool Disabled { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public Stream ContentStream { get { throw new NotSupportedException(); } }
		public IElement AppendChild(IElement child) { throw new NotSupportedException(); }
		public void Blur() { throw new NotSupportedException(); }
		public bool HasAttribute(string name) { throw new NotSupportedException(); }
		public IElementCollection GetElementsByTagName(string name) { throw new NotSupportedException(); }
		public void SetAttribute(string name, string value) { throw new NotSupportedException(); }
	}

	class ElementCollection : IElementCollection
	{
		private List<Element> elements;

		public ElementCollection(IEnumerable<Element> elements)
		{
			this.elements = elements.ToList();
		}

		public IEnumerator GetEnumerator()
		{
			return elements.GetEnumerator();
		}

		public IElement this[int index] { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		INode INodeList.this[int index] { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		object IList.this[int index] { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public int Add(object value) { throw new NotSupportedException(); }
		public void Clear() { throw new NotSupportedException(); }
		public bool Contains(object value) { throw new NotSupportedException(); }
		public int IndexOf(object value) { throw new NotSupportedException(); }
		public void Insert(int index, object value) { throw new NotSupportedException(); }
		public void Remove(object value) { throw new NotSupportedException(); }
		public void RemoveAt(int index) { throw new NotSupportedException(); }
		public bool IsFixedSize { get { throw new NotSupportedException(); } }
		public bool IsReadOnly { get { throw new NotSupportedException(); } }
		public int Count { get { throw new NotSupportedException(); } }
		public bool IsSynchronized { get { throw new NotSupportedException(); } }
		public object SyncRoot { get { throw new NotSupportedException(); } }
		public void CopyTo(Array array, int index) { throw new NotSupportedException(); }
	}

	abstract class Node : INode
	{
		public IAttributeCollection Attributes { get { throw new NotSupportedException(); } }
		public INodeList ChildNodes { get { throw new NotSupportedException(); } }
		public INode FirstChild { get { throw new NotSupportedException(); } }
		public INode LastChild { get { throw new NotSupportedException(); } }
		public string LocalName { get { throw new NotSupportedException(); } }
		public INode Next { get { throw new NotSupportedException(); } }
		public IDocument Owner { get { throw new NotSupportedException(); } }
		public INode Parent { get { throw new NotSupportedException(); } }
		public INode Previous { get { throw new NotSupportedException(); } }
		public NodeType Type { get { throw new NotSupportedException(); } }
		public string Value { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public IntPtr AccessibleObject { get { throw new NotSupportedException(); } }
		public INode InsertBefore(INode newChild, INode refChild) { throw new NotSupportedException(); }
		public INode ReplaceChild(INode newChild, INode oldChild) { throw new NotSupportedException(); }
		public INode RemoveChild(INode child) { throw new NotSupportedException(); }
		public INode AppendChild(INode child) { throw new NotSupportedException(); }
		public void FireEvent(string eventName) { throw new NotSupportedException(); }
		public void AttachEventHandler(string eventName, EventHandler handler) { throw new NotSupportedException(); }
		public void DetachEventHandler(string eventName, EventHandler handler) { throw new NotSupportedException(); }
		public void AttachEventHandler(string eventName, Delegate handler) { throw new NotSupportedException(); }
		public void DetachEventHandler(string eventName, Delegate handler) { throw new NotSupportedException(); }

		public event NodeEventHandler Click;
		public event NodeEventHandler DoubleClick;
		public event NodeEventHandler KeyDown;
		public event NodeEventHandler KeyPress;
		public event NodeEventHandler KeyUp;
		public event NodeEventHandler MouseDown;
		public event NodeEventHandler MouseEnter;
		public event NodeEventHandler MouseLeave;
		public event NodeEventHandler MouseMove;
		public event NodeEventHandler MouseOver;
		public event NodeEventHandler MouseUp;
		public event NodeEventHandler OnFocus;
		public event NodeEventHandler OnBlur;
	}
}
