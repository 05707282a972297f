using System;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;

using System.Diagnostics;
using Ionic.Zip;

namespace epubfilereader
{
	/// <summary>
	/// Main reader window; every per-book field below is reset by CleanUp, and fpathtohtmopf being
	/// non-empty is what marks a book as loaded.
	/// </summary>
	public class ReadForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// While true, webBrowser1_Navigated and webBrowser1_DocumentCompleted return at once; set
		/// around encoding changes and Save As rewrites so their refreshes don't trigger tree sync
		/// or file rewriting.
		/// </summary>
		private bool fsyncingnav = false;
		/// <summary>
		/// Set after an encoding was applied and the page refreshed, so DocumentCompleted does not
		/// overwrite fsrcencoding with the forced value; cleared on the next Navigated.
		/// </summary>
		private bool fforceencoding = false;
		/// <summary>
		/// Re-entrancy guard between treeView1_AfterSelect and webBrowser1_Navigated: while true,
		/// selecting a node does not navigate and Navigated does not reselect nodes.
		/// </summary>
		private bool fdisabletimer = false;

		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem mnuOpen;
		private System.Windows.Forms.ToolStripMenuItem mnuClose;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem mnuExit;
		private System.Windows.Forms.OpenFileDialog mnuOpenFileDialog;
		private System.Windows.Forms.ToolStripMenuItem mnuHelp;
		private System.Windows.Forms.ToolStripMenuItem mnuAbout;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
		private System.Windows.Forms.ToolStripMenuItem mnuBookInfo;
		private System.Windows.Forms.ToolStripMenuItem mnuVisit;
		private System.Windows.Forms.ToolStripMenuItem mnuBack;
		private System.Windows.Forms.ToolStripMenuItem mnuForward;
		
		private System.Windows.Forms.TreeView treeView1;
		private System.Windows.Forms.Splitter splitter1;
		private System.Windows.Forms.ImageList imageList1;
		
		private System.Windows.Forms.ToolStripMenuItem mnuView;
		private System.Windows.Forms.WebBrowser webBrowser1;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ToolStripMenuItem mnuCopy;
		private System.Windows.Forms.ToolStripMenuItem mnuFind;
		private System.Windows.Forms.ToolStripMenuItem mnuPrint;
		private System.Windows.Forms.ToolStripMenuItem mnuSaveAs;
		private System.Windows.Forms.ToolStripMenuItem mnuSelectAll;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem4;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem5;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem6;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem8;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem7;
		private System.Windows.Forms.ToolStripMenuItem mnuZoomIn;
		private System.Windows.Forms.ToolStripMenuItem mnuZoomOut;

		/// <summary>
		/// Path of the opened .epub; empty means no book, which openftp and loadEpub check.
		/// </summary>
		private String fpathtohtmopf = "";
		/// <summary>
		/// Window and root-node title: starts as the file name, then is replaced by dc:title and
		/// the NCX docTitle if present.
		/// </summary>
		private String ftitleoriginal = "";
		/// <summary>
		/// Text shown by the Information item; loadOpf appends one "Name: value" line per Dublin
		/// Core element found and prepends the title.
		/// </summary>
		private String fmetadatatext = "";
		private String ftempfile = "";
		/// <summary>
		/// Anchor (fragment without '#') waiting to be scrolled to once the page finishes loading;
		/// empty means none.
		/// </summary>
		private String fsrcdocumentcompleted = "";
		
		/// <summary>
		/// Local paths whose svgLayoutPage markup DocumentCompleted stripped on disk; Save As uses
		/// this to know the file was altered.
		/// </summary>
		private List<string> fsavedocumentcompletedtext = new List<string>();
		/// <summary>
		/// Parallel to fsavedocumentcutbackupfile: index i holds the original .jpg/.svg path whose
		/// .html copy is at the same index there.
		/// </summary>
		private List<string> fsavedocumentcompletedfile = new List<string>();
		/// <summary>
		/// .html copies that Navigated made of images so the browser shows them as pages.
		/// </summary>
		private List<string> fsavedocumentcutbackupfile = new List<string>();
		/// <summary>
		/// Original text of the cover file before sanitiseCover rewrote it, paired with
		/// fsanitisedfile; empty when no rewrite happened.
		/// </summary>
		private String fsanitisedtext = "";
		private String fsanitisedfile = "";
		/// <summary>
		/// Encoding name the browser reported for the current page under the Default choice; reused
		/// when Default is re-selected.
		/// </summary>
		private String fsrcencoding = "";
		/// <summary>
		/// URL the automatic encoding reapply last acted on, so mnuDefaultClick(null,null) does not
		/// refresh the same page in a loop.
		/// </summary>
		private String fencodingurl = "";
		
		private ToolStripMenuItem mnuEncoding;
		private ToolStripMenuItem mnuDefault;
		private ToolStripSeparator toolStripMenuItem9;
		private ToolStripMenuItem mnuEncodingUTF8;
		private ToolStripMenuItem mnuEncodingUnicode;
		private ToolStripMenuItem mnuEncodingSystem;
		private ContextMenuStrip cxtMenu;
		private SaveFileDialog mnuSaveFileDialog;
		private ToolStripMenuItem mnuForwardCxt;
		private ToolStripMenuItem mnuBackCxt;
		private ToolStripSeparator toolStripMenuItem11;
		private ToolStripMenuItem mnuCopyCxt;
		private ToolStripMenuItem mnuSelectAllCxt;
		private ToolStripSeparator toolStripMenuItem10;
		private ToolStripMenuItem mnuFindCxt;
		private ToolStripSeparator toolStripMenuItem12;
		private ToolStripMenuItem mnuPrintCxt;
		private ToolStripSeparator toolStripMenuItem13;
		private ToolStripMenuItem mnuSaveAsCxt;
		private ToolStripSeparator toolStripMenuItem16;
		private ToolStripMenuItem mnuEncodingCxt;
		private ToolStripMenuItem mnuDefaultCxt;
		private ToolStripSeparator toolStripMenuItem15;
		private ToolStripMenuItem mnuEncodingUTF8Cxt;
		private ToolStripMenuItem mnuEncodingUnicodeCxt;
		private ToolStripMenuItem mnuEncodingSystemCxt;
		private ToolStripSeparator toolStripMenuItem14;
		private ToolStripMenuItem mnuZoomInCxt;
		private ToolStripMenuItem mnuZoomOutCxt;

		/// <summary>
		/// Takes the command-line arguments; an existing file in args[0] is parked in the open
		/// dialog's FileName and loaded later in ReadForm_Shown, once the form is visible.
		/// </summary>
		public ReadForm(string[] args)
		{
			InitializeComponent();
		
			try
			{
				// Labels the System item with the machine's default code page name; failures only
				// leave the label as "System".
				mnuEncodingSystem.Text = "System (" + System.Text.Encoding.Default.WebName.ToUpper() + ")";
				mnuEncodingSystemCxt.Text = mnuEncodingSystem.Text;
			}
			catch{}

			// Start on a blank page so webBrowser1.Url is never null when the first node is
			// selected.
			webBrowser1.Url = new Uri("about:" + "blank");
			
			mnuOpenFileDialog.FileName = "";
			if (args.Length>0)
			{
				if (File.Exists(args[0]))
				{
					mnuOpenFileDialog.FileName = args[0];
				}
			}
		}

		/// <summary>
		/// Disposes designer components such as the context menu and image list, then the form.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout: tree docked left, splitter, browser filling the rest, and a hidden
		/// centred panel used by loadingtext. The context menu mirrors the View menu and shares its
		/// handlers. All eight encoding items route to mnuDefaultClick. Next/Previous, Find and
		/// Zoom only display shortcut text; their keys are handled in webBrowser1_PreviewKeyDown
		/// and treeView1_KeyDown.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReadForm));
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuOpen = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuClose = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuBookInfo = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuExit = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuView = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuForward = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuBack = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuCopy = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuSelectAll = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem5 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuFind = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuPrint = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem6 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuSaveAs = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem8 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuEncoding = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuDefault = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem9 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuEncodingUTF8 = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuEncodingUnicode = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuEncodingSystem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem7 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuZoomIn = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuZoomOut = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuHelp = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuVisit = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuAbout = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.treeView1 = new System.Windows.Forms.TreeView();
			this.cxtMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.mnuForwardCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuBackCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem11 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuCopyCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuSelectAllCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem10 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuFindCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem12 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuPrintCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem13 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuSaveAsCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem16 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuEncodingCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuDefaultCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem15 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuEncodingUTF8Cxt = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuEncodingUnicodeCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuEncodingSystemCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem14 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuZoomInCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuZoomOutCxt = new System.Windows.Forms.ToolStripMenuItem();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.webBrowser1 = new System.Windows.Forms.WebBrowser();
			this.panel1 = new System.Windows.Forms.Panel();
			this.label1 = new System.Windows.Forms.Label();
			this.mnuSaveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.menuStrip1.SuspendLayout();
			this.cxtMenu.SuspendLayout();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStrip1
			// 
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.fileToolStripMenuItem,
				this.mnuView,
				this.mnuHelp});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(884, 25);
			this.menuStrip1.TabIndex = 0;
			this.menuStrip1.Text = "menuStrip1";
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.mnuOpen,
				this.mnuClose,
				this.toolStripMenuItem1,
				this.mnuBookInfo,
				this.toolStripMenuItem3,
				this.mnuExit});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.Size = new System.Drawing.Size(39, 21);
			this.fileToolStripMenuItem.Text = "File";
			// 
			// mnuOpen
			// 
			this.mnuOpen.Name = "mnuOpen";
			this.mnuOpen.ShortcutKeyDisplayString = "Ctrl+O";
			this.mnuOpen.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O)));
			this.mnuOpen.Size = new System.Drawing.Size(165, 22);
			this.mnuOpen.Text = "Open...";
			this.mnuOpen.Click += new System.EventHandler(this.LoadOpenNew);
			// 
			// mnuClose
			// 
			this.mnuClose.Name = "mnuClose";
			this.mnuClose.ShortcutKeyDisplayString = "Ctrl+W";
			this.mnuClose.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.W)));
			this.mnuClose.Size = new System.Drawing.Size(165, 22);
			this.mnuClose.Text = "Close";
			this.mnuClose.Click += new System.EventHandler(this.LoadClose);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			this.toolStripMenuItem1.Size = new System.Drawing.Size(162, 6);
			// 
			// mnuBookInfo
			// 
			this.mnuBookInfo.Name = "mnuBookInfo";
			this.mnuBookInfo.ShortcutKeyDisplayString = "F1";
			this.mnuBookInfo.ShortcutKeys = System.Windows.Forms.Keys.F1;
			this.mnuBookInfo.Size = new System.Drawing.Size(165, 22);
			this.mnuBookInfo.Text = "Information";
			this.mnuBookInfo.Click += new System.EventHandler(this.ReadForm_ShowInfo);
			// 
			// toolStripMenuItem3
			// 
			this.toolStripMenuItem3.Name = "toolStripMenuItem3";
			this.toolStripMenuItem3.Size = new System.Drawing.Size(162, 6);
			// 
			// mnuExit
			// 
			this.mnuExit.Name = "mnuExit";
			this.mnuExit.ShortcutKeyDisplayString = "Alt+F4";
			this.mnuExit.Size = new System.Drawing.Size(165, 22);
			this.mnuExit.Text = "Exit";
			this.mnuExit.Click += new System.EventHandler(this.LoadExit);
			// 
			// mnuView
			// 
			this.mnuView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.mnuForward,
				this.mnuBack,
				this.toolStripMenuItem4,
				this.mnuCopy,
				this.mnuSelectAll,
				this.toolStripMenuItem5,
				this.mnuFind,
				this.toolStripMenuItem2,
				this.mnuPrint,
				this.toolStripMenuItem6,
				this.mnuSaveAs,
				this.toolStripMenuItem8,
				this.mnuEncoding,
				this.toolStripMenuItem7,
				this.mnuZoomIn,
				this.mnuZoomOut});
			this.mnuView.Name = "mnuView";
			this.mnuView.Size = new System.Drawing.Size(47, 21);
			this.mnuView.Text = "View";
			// 
			// mnuForward
			// 
			this.mnuForward.Name = "mnuForward";
			this.mnuForward.ShortcutKeyDisplayString = "Ctrl+Right";
			this.mnuForward.Size = new System.Drawing.Size(254, 22);
			this.mnuForward.Text = "Next Chapter";
			this.mnuForward.Click += new System.EventHandler(this.mnuForward_Click);
			// 
			// mnuBack
			// 
			this.mnuBack.Name = "mnuBack";
			this.mnuBack.ShortcutKeyDisplayString = "Ctrl+Left";
			this.mnuBack.Size = new System.Drawing.Size(254, 22);
			this.mnuBack.Text = "Previous Chapter";
			this.mnuBack.Click += new System.EventHandler(this.mnuBack_Click);
			// 
			// toolStripMenuItem4
			// 
			this.toolStripMenuItem4.Name = "toolStripMenuItem4";
			this.toolStripMenuItem4.Size = new System.Drawing.Size(251, 6);
			// 
			// mnuCopy
			// 
			this.mnuCopy.Name = "mnuCopy";
			this.mnuCopy.ShortcutKeyDisplayString = "Ctrl+C";
			this.mnuCopy.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C)));
			this.mnuCopy.Size = new System.Drawing.Size(254, 22);
			this.mnuCopy.Text = "Copy";
			this.mnuCopy.Click += new System.EventHandler(this.menuItemCopy_Click);
			// 
			// mnuSelectAll
			// 
			this.mnuSelectAll.Name = "mnuSelectAll";
			this.mnuSelectAll.ShortcutKeyDisplayString = "Ctrl+A";
			this.mnuSelectAll.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.A)));
			this.mnuSelectAll.Size = new System.Drawing.Size(254, 22);
			this.mnuSelectAll.Text = "Select All";
			this.mnuSelectAll.Click += new System.EventHandler(this.menuItemSelectAll_Click);
			// 
			// toolStripMenuItem5
			// 
			this.toolStripMenuItem5.Name = "toolStripMenuItem5";
			this.toolStripMenuItem5.Size = new System.Drawing.Size(251, 6);
			// 
			// mnuFind
			// 
			this.mnuFind.Name = "mnuFind";
			this.mnuFind.ShortcutKeyDisplayString = "Ctrl+F";
			this.mnuFind.Size = new System.Drawing.Size(254, 22);
			this.mnuFind.Text = "Find";
			this.mnuFind.Click += new System.EventHandler(this.mnuFind_Click);
			// 
			// toolStripMenuItem2
			// 
			this.toolStripMenuItem2.Name = "toolStripMenuItem2";
			this.toolStripMenuItem2.Size = new System.Drawing.Size(251, 6);
			// 
			// mnuPrint
			// 
			this.mnuPrint.Name = "mnuPrint";
			this.mnuPrint.ShortcutKeyDisplayString = "Ctrl+P";
			this.mnuPrint.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.P)));
			this.mnuPrint.Size = new System.Drawing.Size(254, 22);
			this.mnuPrint.Text = "Print";
			this.mnuPrint.Click += new System.EventHandler(this.menuItemPrint_Click);
			// 
			// toolStripMenuItem6
			// 
			this.toolStripMenuItem6.Name = "toolStripMenuItem6";
			this.toolStripMenuItem6.Size = new System.Drawing.Size(251, 6);
			// 
			// mnuSaveAs
			// 
			this.mnuSaveAs.Name = "mnuSaveAs";
			this.mnuSaveAs.ShortcutKeyDisplayString = "Ctrl+S";
			this.mnuSaveAs.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
			this.mnuSaveAs.Size = new System.Drawing.Size(254, 22);
			this.mnuSaveAs.Text = "Save As...";
			this.mnuSaveAs.Click += new System.EventHandler(this.menuItemSaveAs_Click);
			// 
			// toolStripMenuItem8
			// 
			this.toolStripMenuItem8.Name = "toolStripMenuItem8";
			this.toolStripMenuItem8.Size = new System.Drawing.Size(251, 6);
			// 
			// mnuEncoding
			// 
			this.mnuEncoding.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.mnuDefault,
				this.toolStripMenuItem9,
				this.mnuEncodingUTF8,
				this.mnuEncodingUnicode,
				this.mnuEncodingSystem});
			this.mnuEncoding.Name = "mnuEncoding";
			this.mnuEncoding.Size = new System.Drawing.Size(254, 22);
			this.mnuEncoding.Text = "Encoding";
			// 
			// mnuDefault
			// 
			this.mnuDefault.Checked = true;
			this.mnuDefault.CheckState = System.Windows.Forms.CheckState.Checked;
			this.mnuDefault.Name = "mnuDefault";
			this.mnuDefault.Size = new System.Drawing.Size(162, 22);
			this.mnuDefault.Text = "Default";
			this.mnuDefault.Click += new System.EventHandler(this.mnuDefaultClick);
			// 
			// toolStripMenuItem9
			// 
			this.toolStripMenuItem9.Name = "toolStripMenuItem9";
			this.toolStripMenuItem9.Size = new System.Drawing.Size(159, 6);
			// 
			// mnuEncodingUTF8
			// 
			this.mnuEncodingUTF8.Name = "mnuEncodingUTF8";
			this.mnuEncodingUTF8.Size = new System.Drawing.Size(162, 22);
			this.mnuEncodingUTF8.Text = "UTF-8";
			this.mnuEncodingUTF8.Click += new System.EventHandler(this.mnuDefaultClick);
			// 
			// mnuEncodingUnicode
			// 
			this.mnuEncodingUnicode.Name = "mnuEncodingUnicode";
			this.mnuEncodingUnicode.Size = new System.Drawing.Size(162, 22);
			this.mnuEncodingUnicode.Text = "Unicode";
			this.mnuEncodingUnicode.Click += new System.EventHandler(this.mnuDefaultClick);
			// 
			// mnuEncodingSystem
			// 
			this.mnuEncodingSystem.Name = "mnuEncodingSystem";
			this.mnuEncodingSystem.Size = new System.Drawing.Size(162, 22);
			this.mnuEncodingSystem.Text = "System";
			this.mnuEncodingSystem.Click += new System.EventHandler(this.mnuDefaultClick);
			// 
			// toolStripMenuItem7
			// 
			this.toolStripMenuItem7.Name = "toolStripMenuItem7";
			this.toolStripMenuItem7.Size = new System.Drawing.Size(251, 6);
			// 
			// mnuZoomIn
			// 
			this.mnuZoomIn.Name = "mnuZoomIn";
			this.mnuZoomIn.ShortcutKeyDisplayString = "Ctrl++";
			this.mnuZoomIn.Size = new System.Drawing.Size(254, 22);
			this.mnuZoomIn.Text = "Zoom In";
			this.mnuZoomIn.Click += new System.EventHandler(this.mnuZoomIn_Click);
			// 
			// mnuZoomOut
			// 
			this.mnuZoomOut.Name = "mnuZoomOut";
			this.mnuZoomOut.ShortcutKeyDisplayString = "Ctrl+-";
			this.mnuZoomOut.Size = new System.Drawing.Size(254, 22);
			this.mnuZoomOut.Text = "Zoom Out";
			this.mnuZoomOut.Click += new System.EventHandler(this.mnuZoomOut_Click);
			// 
			// mnuHelp
			// 
			this.mnuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.mnuVisit,
				this.mnuAbout});
			this.mnuHelp.Name = "mnuHelp";
			this.mnuHelp.Size = new System.Drawing.Size(47, 21);
			this.mnuHelp.Text = "Help";
			// 
			// mnuAbout
			// 
			this.mnuAbout.Name = "mnuAbout";
			this.mnuAbout.Size = new System.Drawing.Size(301, 22);
			this.mnuAbout.Text = "About...";
			this.mnuAbout.Click += new System.EventHandler(this.ReadForm_About);
			// 
			// mnuVisit
			// 
			this.mnuVisit.Name = "mnuVisit";
			this.mnuVisit.Size = new System.Drawing.Size(301, 22);
			this.mnuVisit.Text = "Visit Product Website";
			this.mnuVisit.Click += new System.EventHandler(this.mnuVisit_Click);
			// 
			// mnuOpenFileDialog
			// 
			this.mnuOpenFileDialog.DefaultExt = "epub";
			this.mnuOpenFileDialog.Filter = "EPUB Files (*.epub)|*.epub";
			// 
			// treeView1
			// 
			this.treeView1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.treeView1.ContextMenuStrip = this.cxtMenu;
			this.treeView1.Dock = System.Windows.Forms.DockStyle.Left;
			this.treeView1.HideSelection = false;
			this.treeView1.ImageIndex = 0;
			this.treeView1.ImageList = this.imageList1;
			this.treeView1.Location = new System.Drawing.Point(0, 25);
			this.treeView1.Name = "treeView1";
			this.treeView1.SelectedImageIndex = 0;
			this.treeView1.Size = new System.Drawing.Size(196, 536);
			this.treeView1.TabIndex = 7;
			this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);
			this.treeView1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.treeView1_KeyDown);
			// 
			// cxtMenu
			// 
			this.cxtMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.mnuForwardCxt,
				this.mnuBackCxt,
				this.toolStripMenuItem11,
				this.mnuCopyCxt,
				this.mnuSelectAllCxt,
				this.toolStripMenuItem10,
				this.mnuFindCxt,
				this.toolStripMenuItem12,
				this.mnuPrintCxt,
				this.toolStripMenuItem13,
				this.mnuSaveAsCxt,
				this.toolStripMenuItem16,
				this.mnuEncodingCxt,
				this.toolStripMenuItem14,
				this.mnuZoomInCxt,
				this.mnuZoomOutCxt});
			this.cxtMenu.Name = "cxtMenu";
			this.cxtMenu.Size = new System.Drawing.Size(255, 260);
			// 
			// mnuForwardCxt
			// 
			this.mnuForwardCxt.Name = "mnuForwardCxt";
			this.mnuForwardCxt.ShortcutKeyDisplayString = "Ctrl+Right";
			this.mnuForwardCxt.Size = new System.Drawing.Size(254, 22);
			this.mnuForwardCxt.Text = "Next Chapter";
			this.mnuForwardCxt.Click += new System.EventHandler(this.mnuForward_Click);
			// 
			// mnuBackCxt
			// 
			this.mnuBackCxt.Name = "mnuBackCxt";
			this.mnuBackCxt.ShortcutKeyDisplayString = "Ctrl+Left";
			this.mnuBackCxt.Size = new System.Drawing.Size(254, 22);
			this.mnuBackCxt.Text = "Previous Chapter";
			this.mnuBackCxt.Click += new System.EventHandler(this.mnuBack_Click);
			// 
			// toolStripMenuItem11
			// 
			this.toolStripMenuItem11.Name = "toolStripMenuItem11";
			this.toolStripMenuItem11.Size = new System.Drawing.Size(251, 6);
			// 
			// mnuCopyCxt
			// 
			this.mnuCopyCxt.Name = "mnuCopyCxt";
			this.mnuCopyCxt.ShortcutKeyDisplayString = "Ctrl+C";
			this.mnuCopyCxt.Size = new System.Drawing.Size(254, 22);
			this.mnuCopyCxt.Text = "Copy";
			this.mnuCopyCxt.Click += new System.EventHandler(this.menuItemCopy_Click);
			// 
			// mnuSelectAllCxt
			// 
			this.mnuSelectAllCxt.Name = "mnuSelectAllCxt";
			this.mnuSelectAllCxt.ShortcutKeyDisplayString = "Ctrl+A";
			this.mnuSelectAllCxt.Size = new System.Drawing.Size(254, 22);
			this.mnuSelectAllCxt.Text = "Select All";
			this.mnuSelectAllCxt.Click += new System.EventHandler(this.menuItemSelectAll_Click);
			// 
			// toolStripMenuItem10
			// 
			this.toolStripMenuItem10.Name = "toolStripMenuItem10";
			this.toolStripMenuItem10.Size = new System.Drawing.Size(251, 6);
			// 
			// mnuFindCxt
			// 
			this.mnuFindCxt.Name = "mnuFindCxt";
			this.mnuFindCxt.ShortcutKeyDisplayString = "Ctrl+F";
			this.mnuFindCxt.Size = new System.Drawing.Size(254, 22);
			this.mnuFindCxt.Text = "Find";
			this.mnuFindCxt.Click += new System.EventHandler(this.mnuFind_Click);
			// 
			// toolStripMenuItem12
			// 
			this.toolStripMenuItem12.Name = "toolStripMenuItem12";
			this.toolStripMenuItem12.Size = new System.Drawing.Size(251, 6);
			// 
			// mnuPrintCxt
			// 
			this.mnuPrintCxt.Name = "mnuPrintCxt";
			this.mnuPrintCxt.ShortcutKeyDisplayString = "Ctrl+P";
			this.mnuPrintCxt.Size = new System.Drawing.Size(254, 22);
			this.mnuPrintCxt.Text = "Print";
			this.mnuPrintCxt.Click += new System.EventHandler(this.menuItemPrint_Click);
			// 
			// toolStripMenuItem13
			// 
			this.toolStripMenuItem13.Name = "toolStripMenuItem13";
			this.toolStripMenuItem13.Size = new System.Drawing.Size(251, 6);
			// 
			// mnuSaveAsCxt
			// 
			this.mnuSaveAsCxt.Name = "mnuSaveAsCxt";
			this.mnuSaveAsCxt.ShortcutKeyDisplayString = "Ctrl+S";
			this.mnuSaveAsCxt.Size = new System.Drawing.Size(254, 22);
			this.mnuSaveAsCxt.Text = "Save As...";
			this.mnuSaveAsCxt.Click += new System.EventHandler(this.menuItemSaveAs_Click);
			// 
			// toolStripMenuItem16
			// 
			this.toolStripMenuItem16.Name = "toolStripMenuItem16";
			this.toolStripMenuItem16.Size = new System.Drawing.Size(251, 6);
			// 
			// mnuEncodingCxt
			// 
			this.mnuEncodingCxt.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.mnuDefaultCxt,
				this.toolStripMenuItem15,
				this.mnuEncodingUTF8Cxt,
				this.mnuEncodingUnicodeCxt,
				this.mnuEncodingSystemCxt});
			this.mnuEncodingCxt.Name = "mnuEncodingCxt";
			this.mnuEncodingCxt.Size = new System.Drawing.Size(254, 22);
			this.mnuEncodingCxt.Text = "Encoding";
			// 
			// mnuDefaultCxt
			// 
			this.mnuDefaultCxt.Checked = true;
			this.mnuDefaultCxt.CheckState = System.Windows.Forms.CheckState.Checked;
			this.mnuDefaultCxt.Name = "mnuDefaultCxt";
			this.mnuDefaultCxt.Size = new System.Drawing.Size(162, 22);
			this.mnuDefaultCxt.Text = "Default";
			this.mnuDefaultCxt.Click += new System.EventHandler(this.mnuDefaultClick);
			// 
			// toolStripMenuItem15
			// 
			this.toolStripMenuItem15.Name = "toolStripMenuItem15";
			this.toolStripMenuItem15.Size = new System.Drawing.Size(159, 6);
			// 
			// mnuEncodingUTF8Cxt
			// 
			this.mnuEncodingUTF8Cxt.Name = "mnuEncodingUTF8Cxt";
			this.mnuEncodingUTF8Cxt.Size = new System.Drawing.Size(162, 22);
			this.mnuEncodingUTF8Cxt.Text = "UTF-8";
			this.mnuEncodingUTF8Cxt.Click += new System.EventHandler(this.mnuDefaultClick);
			// 
			// mnuEncodingUnicodeCxt
			// 
			this.mnuEncodingUnicodeCxt.Name = "mnuEncodingUnicodeCxt";
			this.mnuEncodingUnicodeCxt.Size = new System.Drawing.Size(162, 22);
			this.mnuEncodingUnicodeCxt.Text = "Unicode";
			this.mnuEncodingUnicodeCxt.Click += new System.EventHandler(this.mnuDefaultClick);
			// 
			// mnuEncodingSystemCxt
			// 
			this.mnuEncodingSystemCxt.Name = "mnuEncodingSystemCxt";
			this.mnuEncodingSystemCxt.Size = new System.Drawing.Size(162, 22);
			this.mnuEncodingSystemCxt.Text = "System";
			this.mnuEncodingSystemCxt.Click += new System.EventHandler(this.mnuDefaultClick);
			// 
			// toolStripMenuItem14
			// 
			this.toolStripMenuItem14.Name = "toolStripMenuItem14";
			this.toolStripMenuItem14.Size = new System.Drawing.Size(251, 6);
			// 
			// mnuZoomInCxt
			// 
			this.mnuZoomInCxt.Name = "mnuZoomInCxt";
			this.mnuZoomInCxt.ShortcutKeyDisplayString = "Ctrl++";
			this.mnuZoomInCxt.Size = new System.Drawing.Size(254, 22);
			this.mnuZoomInCxt.Text = "Zoom In";
			this.mnuZoomInCxt.Click += new System.EventHandler(this.mnuZoomIn_Click);
			// 
			// mnuZoomOutCxt
			// 
			this.mnuZoomOutCxt.Name = "mnuZoomOutCxt";
			this.mnuZoomOutCxt.ShortcutKeyDisplayString = "Ctrl+-";
			this.mnuZoomOutCxt.Size = new System.Drawing.Size(254, 22);
			this.mnuZoomOutCxt.Text = "Zoom Out";
			this.mnuZoomOutCxt.Click += new System.EventHandler(this.mnuZoomOut_Click);
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// splitter1
			// 
			this.splitter1.Location = new System.Drawing.Point(196, 25);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(3, 536);
			this.splitter1.TabIndex = 8;
			this.splitter1.TabStop = false;
			// 
			// webBrowser1
			// 
			this.webBrowser1.ContextMenuStrip = this.cxtMenu;
			this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBrowser1.IsWebBrowserContextMenuEnabled = false;
			this.webBrowser1.Location = new System.Drawing.Point(199, 25);
			this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.ScriptErrorsSuppressed = true;
			this.webBrowser1.Size = new System.Drawing.Size(685, 536);
			this.webBrowser1.TabIndex = 10;
			this.webBrowser1.TabStop = false;
			this.webBrowser1.Url = new System.Uri("", System.UriKind.Relative);
			this.webBrowser1.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser1_DocumentCompleted);
			this.webBrowser1.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.webBrowser1_Navigated);
			this.webBrowser1.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.webBrowser1_PreviewKeyDown);
			// 
			// panel1
			// 
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel1.Controls.Add(this.label1);
			this.panel1.Location = new System.Drawing.Point(312, 256);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(260, 48);
			this.panel1.TabIndex = 11;
			this.panel1.Visible = false;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(3, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(251, 46);
			this.label1.TabIndex = 1;
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// mnuSaveFileDialog
			// 
			this.mnuSaveFileDialog.DefaultExt = "html";
			this.mnuSaveFileDialog.Filter = "HTML Files (*.html)|*.html|All Files (*.*)|*.*";
			// 
			// ReadForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(884, 561);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.webBrowser1);
			this.Controls.Add(this.splitter1);
			this.Controls.Add(this.treeView1);
			this.Controls.Add(this.menuStrip1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.menuStrip1;
			this.Name = "ReadForm";
			this.Text = "EPUB File Reader";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ReadForm_FormClosing);
			this.Shown += new System.EventHandler(this.ReadForm_Shown);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.cxtMenu.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Shows a message box with fixed product text; the result is not used.
		/// </summary>
		private void ReadForm_About(Object sendor, EventArgs e)
		{
			System.Windows.Forms.DialogResult h;

			h = System.Windows.Forms.MessageBox.Show("https://www.epubreader.example" + "/" + "app" + "/" + "epubfilereader",
				"About",
				System.Windows.Forms.MessageBoxButtons.OK,
				System.Windows.Forms.MessageBoxIcon.Asterisk);
		}

		/// <summary>
		/// Opens the product web page with the shell's default handler.
		/// </summary>
		private void mnuVisit_Click(object sender, EventArgs e)
		{
			Process.Start("https://www.epubreader.example/");
		}

		/// <summary>
		/// Runs a Save As dialog for fullpath in a separate hidden browser. Its DocumentCompleted
		/// handler shows the dialog and queues Dispose through BeginInvoke, and the DoEvents loop
		/// pumps messages until that happens. This makes the call block, so menuItemSaveAs_Click
		/// can restore the file right after the user saves.
		/// </summary>
		private void execWeb(String fullpath)
		{
			try
			{
				WebBrowser mywebBrowser1 = new WebBrowser();
				
				mywebBrowser1.Visible = false;
				mywebBrowser1.IsWebBrowserContextMenuEnabled = false;
				mywebBrowser1.ScriptErrorsSuppressed = true;
				mywebBrowser1.WebBrowserShortcutsEnabled = false;
				mywebBrowser1.Url = new Uri(fullpath);
				mywebBrowser1.TabStop = false;

				mywebBrowser1.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(execWeb_DocumentCompleted);

				while (!mywebBrowser1.IsDisposed)
					Application.DoEvents();
			}
			catch{}
		}
		
		/// <summary>
		/// Returns the form to its no-book state: clears all per-book fields and flags, resets the
		/// encoding menus to Default, blanks the browser, empties the tree, restores the title and
		/// deletes the temp folder.
		/// </summary>
		private void CleanUp()
		{
			fpathtohtmopf="";
			ftitleoriginal="";
			fmetadatatext="";
			fsrcdocumentcompleted="";
			fsavedocumentcompletedtext.Clear();
			fsavedocumentcompletedfile.Clear();
			fsavedocumentcutbackupfile.Clear();
			fdisabletimer=false;
			fsyncingnav=false;
			fsanitisedtext="";
			fsanitisedfile="";
			fsrcencoding="";
			fencodingurl="";
			fforceencoding=false;

			// Passing mnuDefault as sender makes mnuDefaultClick recheck Default in both menus;
			// skipped when Default is already checked.
			if (!mnuDefault.Checked)
			{
				mnuDefaultClick(mnuDefault,null);
			}

			try
			{
				if (webBrowser1!=null)
				{
				// The browser is moved to a blank page before the extracted folder is deleted.
				webBrowser1.Url = new Uri("about:" + "blank");
					
				treeView1.Nodes.Clear();
				
				this.Text = "EPUB File Reader";
				
				if (ftempfile!="")
				{
					loadingtext("Cleaning up...");

					try
					{
						try
						{
							if (Directory.Exists(ftempfile))
								Directory.Delete(ftempfile,true);
						}
						catch{}
					}
					finally
					{
						loadingtext("");
					}

					// A second delete attempt, after the loading panel is hidden; failures are
					// ignored, and ftempfile is cleared either way so the next open gets a new
					// folder.
					try
					{
						if (Directory.Exists(ftempfile))
							Directory.Delete(ftempfile,true);
					}
					catch{}
					
					ftempfile="";
				}
				}
			}
			catch{}
		}
		
		/// <summary>
		/// Open handler: cancelling the dialog leaves the current book open; otherwise the old book
		/// is cleaned up before the new one loads.
		/// </summary>
		private void LoadOpenNew(object sender, EventArgs e)
		{
			if (mnuOpenFileDialog.ShowDialog()!=DialogResult.OK)
			{
				return;
			}

			CleanUp();
				
			LoadOpenFile(mnuOpenFileDialog.FileName);
		}

		private void LoadClose(object sender, EventArgs e)
		{
			CleanUp();
		}

		/// <summary>
		/// Extracts the book, records its path and file-name title, and builds the tree. An empty
		/// tree afterwards (no container.xml, no OPF, unreadable XML) only reports an error, and
		/// the extracted folder stays until the next CleanUp.
		/// </summary>
		private void LoadOpenFile(String fullpath)
		{
			if (!Unzip(fullpath))
			{
				System.Windows.Forms.MessageBox.Show("Error extracting " + fullpath + ".",
					"Error",
					System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
				return;
			}

			fpathtohtmopf = fullpath;
			ftitleoriginal = Path.GetFileNameWithoutExtension(fullpath);
			loadEpub();
			if (treeView1.Nodes.Count==0)
			{
				DialogResult d = System.Windows.Forms.MessageBox.Show("Error loading " + fullpath + ".",
					"Error",
					System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
			}
		}

		private void LoadExit(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Closing the form always deletes the temp folder through CleanUp.
		/// </summary>
		private void ReadForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			CleanUp();
		}

		/// <summary>
		/// Opens a file passed on the command line; the constructor stored it in the dialog's
		/// FileName.
		/// </summary>
		private void ReadForm_Shown(object sender, EventArgs e)
		{
			if (mnuOpenFileDialog.FileName!="")
			{
				LoadOpenFile(mnuOpenFileDialog.FileName);
			}
		}

		/// <summary>
		/// Tests whether two hrefs/URLs name the same file, trying looser forms only when stricter
		/// ones differ: trimmed lowercase, then anchor dropped, then URL-unescaped, then unquote.
		/// Example: "Ch1.html#p2" vs " ch1.html" differ after lowercasing but match once cutter
		/// drops "#p2", so it returns true.
		/// </summary>
		private Boolean cmpfilename(String epubfilename1, String epubfilename2)
		{
			//	Make lowercase and trim
			//	Drop the anchor
			//	Decode from Escape HRef
			
			try
			{
				epubfilename1 = epubfilename1.Trim().ToLower();
				epubfilename2 = epubfilename2.Trim().ToLower();
				
				if (epubfilename1!=epubfilename2)
				{
					epubfilename1 = cutter(epubfilename1);
					epubfilename2 = cutter(epubfilename2);
					
					if (epubfilename1!=epubfilename2)
					{
						epubfilename1 = Uri.UnescapeDataString(epubfilename1);
						epubfilename2 = Uri.UnescapeDataString(epubfilename2);
					
						if (epubfilename1!=epubfilename2)
						{
							epubfilename1 = unquote(epubfilename1);
							epubfilename2 = unquote(epubfilename2);
							
							if (epubfilename1!=epubfilename2)
								return false;
							else
								return true;
						}
						else
							return true;
					}
					else
						return true;
				}
				return true;
			}
			catch
			{
				return false;	//	Assume no match if Decode fails.
			}
		}

		/// <summary>
		/// Extracts every zip entry into a new temp folder and reports success; any exception
		/// (missing file, bad archive) returns false. The loading panel is shown throughout and
		/// hidden in finally.
		/// </summary>
		private Boolean Unzip(String fullpath)
		{
			loadingtext("Loading...");

			try
			{
				ftempfile = maketemppath();
				
				using (ZipFile z = ZipFile.Read(fullpath))
				{
					// Base path with exactly one trailing separator, so the prefix test below
					// cannot match a sibling folder that merely starts with the same name.
					String basefull = Path.GetFullPath(ftempfile).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
					foreach (ZipEntry entry in z)
					{
						// Entries whose name resolves outside the temp folder (for example through
						// "..") fail the prefix test and are not extracted.
						String target = Path.GetFullPath(Path.Combine(ftempfile, entry.FileName));
						if (!target.StartsWith(basefull, StringComparison.OrdinalIgnoreCase))
							continue;
						entry.Extract(ftempfile);
					}
				}

				return true;
			}
			catch{return false;}
			finally
			{
				loadingtext("");
			}
		}

		private string cutter(String exeFilePath)
		{
			try
			{
				int n = exeFilePath.LastIndexOf('#');
				if (n!=-1)
					exeFilePath = exeFilePath.Substring(0,n);
			}
			catch{}
			return exeFilePath;
		}

		/// <summary>
		/// Rewrites the cover page so its first &lt;svg&gt; gets width/height equal to the viewBox
		/// size and &lt;body&gt; gets zero margins at that exact pixel size. The original text is
		/// kept in fsanitisedtext so Save As and Navigated can still use it. Nothing is recorded
		/// unless the text actually changed.
		/// </summary>
		private void sanitiseCover(String coverfile)
		{
			fsanitisedtext = "";
			fsanitisedfile = "";

			if (String.IsNullOrEmpty(coverfile))
				return;

			coverfile = cmpallstringfrom(coverfile);

			if (!File.Exists(coverfile))
				return;

			try
			{
				String doctext = File.ReadAllText(coverfile);
				if (!String.IsNullOrEmpty(doctext))
				{
					// Only the first "<svg " occurrence is examined, and the search is
					// case-sensitive.
					int svgstart = doctext.IndexOf("<svg ");
					if (svgstart >= 0)
					{
						int svgend = doctext.IndexOf(">", svgstart);
						if (svgend >= 0)
						{
							String svgtag = doctext.Substring(svgstart, svgend - svgstart);
							String svgtaglower = svgtag.Trim().ToLower();
							if (!String.IsNullOrEmpty(svgtaglower))
							{
								int viewboxstart = svgtaglower.IndexOf("viewbox=\"");
								if (viewboxstart >= 0)
								{
									// 9 is the length of viewbox=", so the value starts just after
									// the opening quote.
									int viewboxend = svgtaglower.IndexOf("\"", viewboxstart + 9);
									if (viewboxend >= 0)
									{
										String viewbox = svgtaglower.Substring(viewboxstart + 9, viewboxend - viewboxstart - 9).Trim();
										if (!String.IsNullOrEmpty(viewbox))
										{
											String[] viewboxparts = viewbox.TrimStart('"').TrimEnd('"').Split(' ');
											// The viewBox needs exactly four space-separated
											// numbers. Example: "0 0 600 800" gives width 600 and
											// height 800. Extra spaces or commas change the part
											// count and skip the rewrite.
											if (viewboxparts.Length == 4)
											{
												int width = 0;
												if (int.TryParse(viewboxparts[2], out width) && (width > 0))
												{
													int height = 0;
													if (int.TryParse(viewboxparts[3], out height) && (height > 0))
													{
														String newsvgtag = svgtag;
														// Replaces the attributes inside the original tag
														// text, which is then substituted back into the
														// whole document below.
														newsvgtag = Regex.Replace(newsvgtag, "height=\"[^\"]*\"", "height=\"" + height.ToString() + "\"", RegexOptions.IgnoreCase);
														newsvgtag = Regex.Replace(newsvgtag, "width=\"[^\"]*\"", "width=\"" + width.ToString() + "\"", RegexOptions.IgnoreCase);

														String newtext = doctext;
														newtext = newtext.Replace(svgtag, newsvgtag);

														String[] bodyparts = new String[] { "<body style=\"margin:0;padding:0;width:", width.ToString(), "px;height:", height.ToString(), "px;\">" };
														// Every <body ...> tag in the document is replaced
														// with one whose style pins margin and padding to 0
														// and size to the viewBox, e.g.
														// width:600px;height:800px.
														newtext = Regex.Replace(newtext, "<body[^>]*>", String.Concat(bodyparts), RegexOptions.IgnoreCase);

														if (newtext != doctext)
														{
															// Written back in the file's own detected encoding;
															// only after a successful write are the original
															// text and path remembered.
															SaveToFileWithEncoding(coverfile, newtext);
															fsanitisedtext = doctext;
															fsanitisedfile = coverfile;
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			catch
			{
				fsanitisedtext = "";
				fsanitisedfile = "";
			}
		}

		/// <summary>
		/// Runs after each page load in the main browser, and directly from treeView1_AfterSelect
		/// with null arguments to scroll within the current page. Its steps run in order: scroll to
		/// the pending anchor, strip svgLayoutPage markup from blank-bodied pages, move focus, then
		/// record or reapply the encoding.
		/// </summary>
		private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			if (fsyncingnav)
				return;
			
			HtmlElement it;
			String ittxt;
			try
			{
				if (fsrcdocumentcompleted!="")
				{
					// Anchors are matched through the name attribute only; the first element whose
					// name equals fsrcdocumentcompleted is scrolled to the top.
					foreach (object o in webBrowser1.Document.Body.All)
					{
						if (o is HtmlElement)
						{
							it = (HtmlElement) o;
							ittxt = it.GetAttribute("name");
							if (!String.IsNullOrEmpty(ittxt))
							{
								if (ittxt==fsrcdocumentcompleted)
								{
									it.ScrollIntoView(true);
									break;
								}
							}
						}
					}
				}
			}
			catch(Exception me)
			{
				DialogResult d = System.Windows.Forms.MessageBox.Show(me.Message,
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
			}

			try
			{
				if (!String.IsNullOrEmpty(webBrowser1.DocumentText))
				{
					if ((webBrowser1.Document!=null) && (webBrowser1.Document.Body!=null))
					{
						// This branch runs only for pages the browser rendered with an empty body
						// whose source contains widthLayoutPage (not at position 0).
						if (String.IsNullOrEmpty(webBrowser1.Document.Body.InnerHtml))
						{
							if (webBrowser1.DocumentText.IndexOf("widthLayoutPage")>0)
							{
								if (System.Text.RegularExpressions.Regex.Match(webBrowser1.DocumentText,"([^\\</>\\'=\"]*svgLayoutPage[^\\</>\\'=\"]*)(\"|\\')([^\\</>\\'=\"]*)(\"|\\')([^\\<>\\\"]*)(=)(\"|\\')([^\\/><\"\']+?)\\s*(\"|\\')([\\s\\w/>]+)").Success)
								{
									// Deletes the svgLayoutPage attribute text the pattern
									// captures. The stripped text is written over the local file,
									// which is recorded in fsavedocumentcompletedtext and then
									// reloaded. On the reload the pattern no longer matches, so
									// the rewrite happens once.
									String html = System.Text.RegularExpressions.Regex.Replace(webBrowser1.DocumentText, "([^\\</>\\'=\"]*svgLayoutPage[^\\</>\\'=\"]*)(\"|\\')([^\\</>\\'=\"]*)(\"|\\')([^\\<>\\\"]*)(=)(\"|\\')([^\\/><\"\']+?)\\s*(\"|\\')([\\s\\w/>]+)", "");
									if (webBrowser1.DocumentText != html)
									{
										String localfilename = cmpallstringfrom(webBrowser1.Url.ToString());

										if (File.Exists(localfilename))
										{
											SaveToFileWithEncoding(localfilename, html);

											if (fsavedocumentcompletedtext.IndexOf(localfilename) < 0)
												fsavedocumentcompletedtext.Add(localfilename);

											webBrowser1.Refresh();
										}
									}
								}
							}
						}
					}
				}
			}
			catch {}

			webBrowser1_Focus();

			try
			{
				if (webBrowser1.Document!=null)
				{
					if (webBrowser1.Document.Body!=null)
					{
						Rectangle rect = webBrowser1.Document.Body.ScrollRectangle;

						// When the page fits without scrolling, focus goes to the tree so arrow
						// keys move between chapters instead of scrolling the page.
						if (rect.Height <= webBrowser1.ClientRectangle.Height)
						{
							bool sresult;
							sresult = treeView1.Focus();
						}
					}
				}
			}
			catch{}

			try
			{
				// Under a forced encoding the browser's value is the forced one, so fsrcencoding
				// is left holding the page's own encoding.
				if ((webBrowser1.Document!=null) && (!fforceencoding))
				{
					fsrcencoding = webBrowser1.Document.Encoding;
					
					// With UTF-8, Unicode or System chosen, the choice is reapplied to each newly
					// loaded page; a null sender marks the call as automatic.
					if (!mnuDefault.Checked)
					{
						mnuDefaultClick(null,null);
					}
				}
			}
			catch{}
		}

		/// <summary>
		/// Runs after each navigation. It redirects images to HTML copies and retries
		/// percent-encoded file names that are missing on disk. It then selects the tree node
		/// matching the new URL.
		/// </summary>
		private void webBrowser1_Navigated(object sender, WebBrowserNavigatedEventArgs e)
		{
			if (fsyncingnav)
				return;
			
			if (fforceencoding)
				fforceencoding=false;
				
			try
			{
				String localfilename = cutter(e.Url.ToString());

				// The blank page needs no redirect or tree sync.
				if (localfilename!="about:" + "blank")
				{
					String localfile = cmpallstringfrom(localfilename);
						
					if (File.Exists(localfile))
					{
						String extension = Path.GetExtension(localfilename).ToLower();

						// .jpg pages, and the sanitised cover when it is an .svg, are shown
						// through an .html copy beside the original. Example: cover.svg is copied
						// to cover.html and the browser is sent there. The copy/original pair is
						// recorded so Save As can save the original.
						if ((extension==".jpg") || ((localfile==fsanitisedfile) && (!String.IsNullOrEmpty(fsanitisedtext)) && (extension==".svg")))
						{
							String localfilename2 = Path.ChangeExtension(localfile,".html");
							if (!File.Exists(localfilename2))
							{
								try
								{
									File.Copy(localfile, localfilename2, true);
									if (File.Exists(localfilename2))
									{
										fsavedocumentcutbackupfile.Add(localfilename2);
										fsavedocumentcompletedfile.Add(localfile);
									}
								}
								catch{}
							}
							if (File.Exists(localfilename2))
							{
								localfilename = cmpallstringto(localfilename2);
								webBrowser1.Url = new Uri(localfilename);
							}
						}
					}
					else
					{
						// A missing file whose path still holds '%' is retried under its unquoted
						// name. Example: a%2541.html unquotes to aA.html. The redirect happens
						// only if that file exists and the new URL has no '%' left, which keeps it
						// from repeating.
						if ((localfile.StartsWith(ftempfile)) && (localfile.IndexOf("%")>0))
						{
							String localfileb = unquote(localfile);

							String curfilename1 = Path.GetFileName(localfile);
							String curfilename2 = Path.GetFileName(localfileb);

							if ((localfileb.ToLower()!=localfile.ToLower()) && (curfilename1.ToLower()!=curfilename2.ToLower()))
							{
								if (File.Exists(localfileb))
								{
									String trynextcurpath = localfilename.Replace(curfilename1, curfilename2);
							
									if ((trynextcurpath!=localfilename) && (trynextcurpath.Trim().ToLower() != localfilename.Trim().ToLower()) && (trynextcurpath.IndexOf("%")<0))
									{
										webBrowser1.Url = new Uri(trynextcurpath);
										return;
									}
								}
							}
						}
					}
				}
				else
				{
					return;
				}
			}
			catch{}

			try
			{
				String currentpathfilename = e.Url.ToString();

				if ((treeView1.SelectedNode!=null) && (!String.IsNullOrEmpty(currentpathfilename)))
				{
					if ((treeView1.Nodes.Count > 0) && (!fdisabletimer))
					{
						currentpathfilename=cutter(currentpathfilename);
						// Only top-level chapters under the root are searched; the fragment is
						// ignored on both sides.
						if (cutter(treeView1.SelectedNode.Name)!=currentpathfilename)
						{
							for(int i=0;i<treeView1.Nodes[0].Nodes.Count;i++)
							{
								if (treeView1.Nodes[0].Nodes[i]!=treeView1.SelectedNode)
								{
									if (cutter(treeView1.Nodes[0].Nodes[i].Name)==currentpathfilename)
									{
										// Setting SelectedNode raises AfterSelect; the flag makes
										// that handler return so it doesn't navigate again.
										fdisabletimer=true;
										try
										{
											treeView1.SelectedNode = treeView1.Nodes[0].Nodes[i];
										}
										finally
										{
											fdisabletimer=false;
										}
									}
								}
							}
						}
					}
				}
			}
			catch{}
		}

		/// <summary>
		/// Key routing while the browser has focus. Ctrl+O, Ctrl+W and Ctrl+Left/Right run menu
		/// actions. Plain arrows and most other Ctrl keys are marked as input keys for the browser.
		/// Ctrl+F, P, S, C, A, plus and minus are left unmarked and keep their normal processing.
		/// </summary>
		private void webBrowser1_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
		{
			if (e.Control)
			{
				if (e.KeyCode == Keys.O)
				{
					e.IsInputKey = (true);
					LoadOpenNew(null,null);
					return;
				}
			}
			if (e.Control)
			{
				if (e.KeyCode == Keys.W)
				{
					e.IsInputKey = (true);
					LoadClose(null,null);
					return;
				}
			}
			if (e.Control)
			{
				if (e.KeyCode == Keys.Right)	//	Forward
				{
					e.IsInputKey = (true);
					mnuForward_Click(null,null);
					return;
				}
			}
			if (e.Control)
			{
				if (e.KeyCode == Keys.Left)		//	Back
				{
					e.IsInputKey = (true);
					mnuBack_Click(null,null);
					return;
				}
			}
			if ((e.KeyCode == Keys.Down) || (e.KeyCode == Keys.Up) || (e.KeyCode == Keys.Left) || (e.KeyCode == Keys.Right))
			{
				e.IsInputKey = (true);
				return;
			}
			if (e.Control)
			{
				if (!((e.KeyCode == Keys.F) || (e.KeyCode == Keys.P) || (e.KeyCode == Keys.S) || (e.KeyCode == Keys.C) || (e.KeyCode == Keys.A) || (e.KeyCode == Keys.Oemplus) || (e.KeyCode == Keys.OemMinus)))
					e.IsInputKey = (true);
			}
		}

		/// <summary>
		/// In the tree, Ctrl+plus/minus zoom the page, and Ctrl+Right/Left change chapter; those
		/// two are marked handled so the tree doesn't also move its selection.
		/// </summary>
		private void treeView1_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Control)
			{
				if (e.KeyValue==187)	//OemPlus
				{
					mnuZoomIn_Click(null,null);
				}

				if (e.KeyValue==189)	//OemMinus
				{
					mnuZoomOut_Click(null,null);
				}
			}

			if (e.Control)
			{
				if (e.KeyValue==39)	//right
				{
					e.Handled = true;
					mnuForward_Click(null,null);
				}

				if (e.KeyValue==37)	//left
				{
					e.Handled = true;
					mnuBack_Click(null,null);
				}
			}
		}

		/// <summary>
		/// Moves to the next sibling, or into the first child when at the last sibling; at a final
		/// leaf the selection stays. The explicit AfterSelect call with null args reloads or
		/// rescrolls the current selection, because assigning an unchanged SelectedNode raises no
		/// event.
		/// </summary>
		private void mnuForward_Click(object sender, EventArgs e)
		{
			if (!openftp())
				return;

			if (treeView1.SelectedNode == null)
				return;

			if (treeView1.SelectedNode.NextNode != null)
				treeView1.SelectedNode = treeView1.SelectedNode.NextNode;
			else if (treeView1.SelectedNode.Nodes.Count > 0)
				treeView1.SelectedNode = treeView1.SelectedNode.Nodes[0];

			treeView1_AfterSelect(null,null);
		}

		/// <summary>
		/// Moves to the previous sibling, or up to the parent when at the first sibling, but not to
		/// a parent with an empty Name. The root has no Name when it carries no cover, so it is
		/// skipped.
		/// </summary>
		private void mnuBack_Click(object sender, EventArgs e)
		{
			if (!openftp())
				return;

			if (treeView1.SelectedNode == null)
				return;

			if (treeView1.SelectedNode.PrevNode != null)
				treeView1.SelectedNode = treeView1.SelectedNode.PrevNode;
			else if ((treeView1.SelectedNode.Parent != null) && (treeView1.SelectedNode.Parent.Name != ""))
				treeView1.SelectedNode = treeView1.SelectedNode.Parent;

			treeView1_AfterSelect(null,null);
		}

		private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
		{
			if (fdisabletimer)
				return;
			
			fdisabletimer=true;

			try
			{
				String filename = "";
				if (e != null)
					filename = e.Node.Name;
				else if (treeView1.SelectedNode != null)
					filename = treeView1.SelectedNode.Name;

				String anchor = "";
				if (filename != "")
				{
					
					int n = filename.LastIndexOf('#');
					if (n!=-1)
					{
						anchor = filename.Substring(n+1);
						filename = filename.Substring(0,n);
					}
					
					if (filename!="")
					{
						filename = filename.Replace(@"\","/");
						
						if (webBrowser1.Url==null)
							webBrowser1.Url = new Uri("about:" + "blank");
							
						// Different page: the anchor is stored before navigating so
						// DocumentCompleted scrolls to it once the load finishes.
						if (webBrowser1.Url.ToString()!=filename)
						{
							try
							{
								fsrcdocumentcompleted=anchor;
								webBrowser1.Url = new Uri(filename);
							}
							catch (Exception de)
							{
								DialogResult d = System.Windows.Forms.MessageBox.Show(de.Message,
									"Error",
									MessageBoxButtons.OK,
									MessageBoxIcon.Error);
							}
						}
						else if (anchor=="" && fsrcdocumentcompleted != anchor)
						{
							fsrcdocumentcompleted="";
							try
							{
								HtmlElementCollection all = webBrowser1.Document.Body.All;

								if (all.Count > 0)
									all[0].ScrollIntoView(true);
								else
									webBrowser1.Url = new Uri(filename);
							}
							catch (Exception me)
							{
								DialogResult d = System.Windows.Forms.MessageBox.Show(me.Message,
									"Error",
									MessageBoxButtons.OK,
									MessageBoxIcon.Error);
							}
							
						}
						if (anchor!="")
						{
							// Same page with a new anchor: no load happens, so DocumentCompleted
							// is called directly to scroll.
							if (fsrcdocumentcompleted != anchor)
							{
								fsrcdocumentcompleted = anchor;
								webBrowser1_DocumentCompleted(null,null);
							}
						}
					}
				}
			}
			finally
			{
				fdisabletimer=false;
			}
		}

		/// <summary>
		/// Focuses the control, its document and its body in turn, so keys and SendKeys reach the
		/// page; errors are ignored.
		/// </summary>
		private void webBrowser1_Focus()
		{
			try
			{
				bool sresult = webBrowser1.Focus();
				
				if (webBrowser1.Document!=null)
				{
					webBrowser1.Document.Focus();
					
					if (webBrowser1.Document.Body!=null)
					{
						webBrowser1.Document.Body.Focus();
					}
				}
			}
			catch{}
		}

		/// <summary>
		/// Overwrites a file while keeping its encoding. StreamReader.Peek makes the reader detect
		/// a byte-order mark, and CurrentEncoding is reused for the write; with no BOM this is the
		/// reader's UTF-8 default. A missing or unreadable file is written with WriteAllText's
		/// default encoding.
		/// </summary>
		private void SaveToFileWithEncoding(String exeFilePath, String curText)
		{
			Encoding encoding = null;
			try
			{
				if (File.Exists(exeFilePath))
				{
					System.IO.StreamReader myFile = new System.IO.StreamReader(exeFilePath);
					myFile.Peek();
					encoding = myFile.CurrentEncoding;
					myFile.Close();
				}
			}
			catch
			{}
			
			if (encoding==null)
			{
				File.WriteAllText(exeFilePath, curText);
				return;
			}

			File.WriteAllText(exeFilePath, curText, encoding);
		}

		/// <summary>
		/// Copy, Print and Select All run the browser's own commands on the loaded page.
		/// </summary>
		private void menuItemCopy_Click(Object sender, EventArgs e)
		{
			if (!openftp())
				return;

			webBrowser1.Document.ExecCommand("Copy", false, null);
		}

		private void menuItemPrint_Click(Object sender, EventArgs e)
		{
			if (!openftp())
				return;
						
			webBrowser1.Document.ExecCommand("Print", false, null);
		}

		private void menuItemSelectAll_Click(Object sender, EventArgs e)
		{
			if (!openftp())
				return;
						
			webBrowser1.Document.ExecCommand("SelectAll", false, null);
		}

		/// <summary>
		/// Find only focuses the page and tells the user to press Ctrl+F, which
		/// webBrowser1_PreviewKeyDown leaves to the browser.
		/// </summary>
		private void mnuFind_Click(object sender, EventArgs e)
		{
			if (!openftp())
				return;

			webBrowser1_Focus();

			DialogResult g = System.Windows.Forms.MessageBox.Show("Press Ctrl+F to find text in the document.",
				"Information",
				MessageBoxButtons.OK,
				MessageBoxIcon.Asterisk);
		}

		/// <summary>
		/// Zooming sends Ctrl+= or Ctrl+- to the focused browser and waits until the keys are
		/// processed.
		/// </summary>
		private void mnuZoomIn_Click(object sender, EventArgs e)
		{
			if (!openftp())
				return;

			webBrowser1_Focus();
			System.Windows.Forms.SendKeys.SendWait("^=");
		}

		private void mnuZoomOut_Click(object sender, EventArgs e)
		{
			if (!openftp())
				return;

			webBrowser1_Focus();
			System.Windows.Forms.SendKeys.SendWait("^-");
		}

		/// <summary>
		/// Shows the metadata text built by loadOpf.
		/// </summary>
		private void ReadForm_ShowInfo(Object sendor, EventArgs e)
		{
			if (!openftp())
				return;

			System.Windows.Forms.DialogResult h = MessageBox.Show(fmetadatatext,
				"Information",
				MessageBoxButtons.OK,
				MessageBoxIcon.Asterisk);
		}

		/// <summary>
		/// Applies the encoding choice. A non-null sender comes from a menu click: that item is
		/// checked and the other menu is mirrored. A null sender is the automatic reapply from
		/// DocumentCompleted. Default uses the browser-reported fsrcencoding; the others use fixed
		/// names. A change refreshes the page with fforceencoding set. fsyncingnav stays true
		/// throughout so the refresh doesn't re-run navigation logic.
		/// </summary>
		private void mnuDefaultClick(object sender, EventArgs e)
		{
			fsyncingnav=true;
			try
			{
				String currentpath = "";

				if (sender!=null)
				{
					// A sender that is neither menu's item (CleanUp passes mnuDefault) still sets
					// the flags by identity, so exactly one choice ends up checked.
					mnuDefault.Checked=(sender==mnuDefault || sender==mnuDefaultCxt);
					mnuEncodingUTF8.Checked=(sender==mnuEncodingUTF8 || sender==mnuEncodingUTF8Cxt);
					mnuEncodingUnicode.Checked=(sender==mnuEncodingUnicode || sender==mnuEncodingUnicodeCxt);
					mnuEncodingSystem.Checked=(sender==mnuEncodingSystem || sender==mnuEncodingSystemCxt);

					mnuDefaultCxt.Checked=mnuDefault.Checked;
					mnuEncodingUTF8Cxt.Checked=mnuEncodingUTF8.Checked;
					mnuEncodingUnicodeCxt.Checked=mnuEncodingUnicode.Checked;
					mnuEncodingSystemCxt.Checked=mnuEncodingSystem.Checked;
				}
			
				if (mnuDefault.Checked)
				{
					currentpath = fsrcencoding;
				}
			
				if (mnuEncodingUTF8.Checked)
				{
					currentpath = "utf-8";
				}
			
				if (mnuEncodingUnicode.Checked)
				{
					currentpath = "UTF-16";
				}
			
				if (mnuEncodingSystem.Checked)
				{
					currentpath = Encoding.Default.WebName;
				}

				if (!String.IsNullOrEmpty(currentpath))
				{
					// Nothing happens when the document already uses the chosen encoding, compared
					// case-insensitively.
					if (webBrowser1.Document.Encoding.ToLower()!=currentpath.ToLower())
					{
						try
						{
							if (!String.IsNullOrEmpty(currentpath))
								webBrowser1.Document.Encoding = currentpath;
						}
						catch{}
						
						// Automatic calls act once per URL: the first records the URL, and a
						// repeat for the same URL returns before refreshing. A user click clears
						// the record so the next page is handled again.
						if (sender!=null)
						{
							fencodingurl = "";
						}
						else if (fencodingurl!=webBrowser1.Url.ToString())
						{
							fencodingurl = webBrowser1.Url.ToString();
						}
						else
						{
							return;
						}
						// Refreshes only when the browser accepted the new encoding;
						// fforceencoding keeps DocumentCompleted from recording the forced value.
						if (webBrowser1.Document.Encoding.ToLower()==currentpath.ToLower())
						{
							fforceencoding=true;
							webBrowser1.Refresh();
						}
					}
				}
			}
			catch {}
			finally
			{
				fsyncingnav=false;
			}
		}

		/// <summary>
		/// Save As for the current page. An .html copy of an image saves the original image
		/// instead. Pages this reader rewrote on disk (the sanitised cover, or svgLayoutPage pages
		/// still matching the pattern) are saved from the unmodified or stripped text. That text is
		/// written to the file temporarily, saved through the hidden browser, and the displayed
		/// text is written back. Any other page uses the browser's own Save As dialog.
		/// </summary>
		private void menuItemSaveAs_Click(Object sender, EventArgs e)
		{
			if (!openftp())
				return;
				
			String currentpathfile = webBrowser1.Url.ToString();
			String currentpath = cmpallstringfrom(currentpathfile);

			Boolean iscuttable = false;
			String savclearcut="";
			String cutcleared="";
			
			if (fsavedocumentcutbackupfile.IndexOf(currentpath)>=0)
			{
				// Index into the parallel lists: the backup .html at g corresponds to the original
				// file at g in fsavedocumentcompletedfile.
				int g = fsavedocumentcutbackupfile.IndexOf(currentpath);
				execWeb(cmpallstringto(fsavedocumentcompletedfile[g]));
				return;
			}
			else if (currentpath == fsanitisedfile)
			{
				if (!String.IsNullOrEmpty(fsanitisedtext))
				{
					iscuttable = true;
					savclearcut = webBrowser1.DocumentText;
					cutcleared = fsanitisedtext;
				}
			}
			
			if (fsavedocumentcompletedtext.IndexOf(currentpath)>=0)
			{
				if (Regex.Match(webBrowser1.DocumentText,"([^\\</>\\'=\"]*svgLayoutPage[^\\</>\\'=\"]*)(\"|\\')([^\\</>\\'=\"]*)(\"|\\')([^\\<>\\\"]*)(=)(\"|\\')([^\\/><\"\']+?)\\s*(\"|\\')([\\s\\w/>]+)").Success)
				{
					iscuttable=true;
					savclearcut=webBrowser1.DocumentText;
					cutcleared=Regex.Replace(webBrowser1.DocumentText, "([^\\</>\\'=\"]*svgLayoutPage[^\\</>\\'=\"]*)(\"|\\')([^\\</>\\'=\"]*)(\"|\\')([^\\<>\\\"]*)(=)(\"|\\')([^\\/><\"\']+?)\\s*(\"|\\')([\\s\\w/>]+)", "");
				}
			}
			if (!iscuttable)
			{
				webBrowser1.ShowSaveAsDialog();
				return;
			}

			fsyncingnav=true;
			try
			{
				try
				{
					SaveToFileWithEncoding(currentpath, cutcleared);
					// Blocks until the hidden browser's Save As dialog closes, so the restore in
					// finally happens only afterwards.
					execWeb(cmpallstringto(currentpath));
				}
				catch (Exception se)
				{
					DialogResult d = System.Windows.Forms.MessageBox.Show(se.Message,
						"Error",
						MessageBoxButtons.OK,
						MessageBoxIcon.Error);
					return;
				}
				finally
				{
					try
					{
						// Always puts the displayed text back, even after a failed write, so the
						// browser and the file on disk stay in step.
						SaveToFileWithEncoding(currentpath, savclearcut);
					}
					catch{}
				}
			}
			finally
			{
				fsyncingnav=false;
			}
		}

		/// <summary>
		/// Handler for execWeb's hidden browser. Dispose is queued with BeginInvoke rather than
		/// called here, so the browser is not disposed inside its own event; the disposal ends
		/// execWeb's message loop.
		/// </summary>
		private void execWeb_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			if (!(sender is WebBrowser))
				return;
			
			try
			{
				((WebBrowser)sender).ShowSaveAsDialog();
			}
			finally
			{
				BeginInvoke(new MethodInvoker(((WebBrowser)sender).Dispose));
			}
		}

		/// <summary>
		/// Finds every rootfile full-path in container.xml that exists on disk, falling back to
		/// content.opf at the archive root. Each is passed to loadOpf, which clears the tree first,
		/// so the last package wins. The root is then expanded and an initial node selected.
		/// </summary>
		private void loadEpub()
		{
			if (fpathtohtmopf=="")
				return;

			String containerfile = ftempfile + "\\META-INF\\container.xml";
			if (!File.Exists(containerfile))
				return;

			XmlDocument containerdoc = new XmlDocument();
			// A null resolver stops the parser from fetching external DTDs or entities.
			containerdoc.XmlResolver = null;
			try
			{
				containerdoc.Load(containerfile);
			}
			catch{return;}

			List<string> listopffile = new List<string>();
			XmlNodeList rootfileNodes = containerdoc.GetElementsByTagName("rootfile");
			for (int i = 0; i < rootfileNodes.Count; i++)
			{
				XmlNode fullpathAtt = rootfileNodes[i].Attributes["full-path"];
				if (fullpathAtt != null)
				{
					if (fullpathAtt.Value != "")
					{
						String opffilename = ftempfile + "\\" + fullpathAtt.Value.Replace("/", "\\");
						if (File.Exists(opffilename))
							listopffile.Add(opffilename);
					}
				}
			}
			if (listopffile.Count == 0)
			{
				if (File.Exists(ftempfile + "\\content.opf"))
					listopffile.Add(ftempfile + "\\content.opf");
			}

			treeView1.BeginUpdate();
			try
			{
				foreach (String opffilename in listopffile)
				{
					loadOpf(opffilename);
				}

				if (treeView1.Nodes.Count > 0)
				{
					TreeNode oRootNode = treeView1.Nodes[0];
					oRootNode.Expand();
					if (oRootNode.Nodes.Count>0)
					{
						// When the first chapter is the cover file itself, the root's Name is
						// blanked so the same page isn't listed twice.
						if (oRootNode.Nodes[0].Name==oRootNode.Name)
							oRootNode.Name="";
					}
					// The root is selected when it carries a cover URL, otherwise the first
					// chapter if it has one. Setting SelectedNode raises AfterSelect, which loads
					// that page.
					if (oRootNode.Name!="")
						treeView1.SelectedNode = oRootNode;
					else if (oRootNode.Nodes.Count>0)
					{
						if (oRootNode.Nodes[0].Name!="")
							treeView1.SelectedNode = oRootNode.Nodes[0];
					}
				}
			}
			finally
			{
				treeView1.EndUpdate();
			}

			if (ftitleoriginal!="")
			{
				this.Text = ftitleoriginal;
			}
		}

		/// <summary>
		/// Reads one OPF package into the tree. Its metadata, guide references, manifest id/href
		/// pairs and spine order feed a root node with empty Name. NCX entries are added first,
		/// then chosen guide pages are inserted at the top, the cover is attached to the root, and
		/// spine files not yet listed are appended. Each step has its own try, so a failing step
		/// doesn't stop the later ones.
		/// </summary>
		private void loadOpf(String opffilename)
		{
			if (!File.Exists(opffilename))
				return;

			XmlNodeList metadataNodes;
			String opfdir = Path.GetDirectoryName(opffilename);
			XmlDocument targetdoc = new XmlDocument();
			try
			{
				targetdoc.XmlResolver = null;
				targetdoc.Load(opffilename);
				// Tag lookups use the literal prefixed names (dc:title and so on), so packages
				// using another prefix yield no metadata.
				metadataNodes = targetdoc.GetElementsByTagName("dc:title");
				if (metadataNodes.Count>0)
				{
					if (metadataNodes[0].InnerText!="")
					{
						ftitleoriginal=metadataNodes[0].InnerText;
					}
				}
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message,
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
			}
			
			try
			{
				metadataNodes = targetdoc.GetElementsByTagName("dc:creator");
				if (metadataNodes.Count>0)
				{
					// Only the first element of each kind is used, and lines accumulate across
					// calls until CleanUp resets the text.
					fmetadatatext = fmetadatatext + "Creator: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:subject");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Subject: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:description");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Description: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:publisher");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Publisher: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:contributor");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Contributor: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:date");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Date: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:type");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Type: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:format");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Format: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:identifier");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Identifier: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:source");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Source: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:language");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Language: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:relation");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Relation: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:coverage");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Coverage: " + metadataNodes[0].InnerText + "\n";
				}
				metadataNodes = targetdoc.GetElementsByTagName("dc:rights");
				if (metadataNodes.Count>0)
				{
					fmetadatatext = fmetadatatext + "Rights: " + metadataNodes[0].InnerText + "\n";
				}
			}
			catch (Exception e)
			{
				DialogResult d = System.Windows.Forms.MessageBox.Show(e.Message,
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
			}
			
			String coverfilename = "";
			
			List<string> listfilenameguide = new List<string>();
			List<string> listtitleguide = new List<string>();
			List<string> listtypeguide = new List<string>();
			try
			{
				String ideasample = "";
				String namel = "";
				String mediatype = "";

				metadataNodes = targetdoc.GetElementsByTagName("reference");
				for (int i = 0; i < metadataNodes.Count; i++)
				{
					ideasample = "";
					namel = "";
					mediatype = "";

					if (metadataNodes[i].Attributes["href"]!=null)
					{
						if (metadataNodes[i].Attributes["href"].Value!="")
							ideasample=metadataNodes[i].Attributes["href"].Value;
					}
					if (metadataNodes[i].Attributes["title"]!=null)
					{
						if (metadataNodes[i].Attributes["title"].Value!="")
							namel=metadataNodes[i].Attributes["title"].Value;
					}
					if (metadataNodes[i].Attributes["type"]!=null)
					{
						if (metadataNodes[i].Attributes["type"].Value!="")
							mediatype=metadataNodes[i].Attributes["type"].Value.ToLower();
					}

					if (!String.IsNullOrEmpty(ideasample))
					{
						if (!String.IsNullOrEmpty(namel))
						{
							if (!String.IsNullOrEmpty(mediatype))
							{
								// Only guide entries that have href, title and one of these types,
								// and whose file exists (with any anchor dropped), are kept for
								// the tree.
								if ((mediatype=="cover") || (mediatype=="title-page") || (mediatype=="toc") || (mediatype=="index") || (mediatype=="foreword") || (mediatype=="copyright-page") || (mediatype=="text"))
								{
									if (File.Exists(opfdir + "\\" + cutter(ideasample)))
									{
										listfilenameguide.Add(ideasample);
										listtitleguide.Add(namel);
										listtypeguide.Add(mediatype);
									}
								}
							}
						}
					}
					if (mediatype=="cover")
					{
						if (!String.IsNullOrEmpty(ideasample))
						{
							// The guide's cover reference sets coverfilename; a later cover
							// reference overwrites an earlier one.
							if (File.Exists(opfdir + "\\" + cutter(ideasample)))
								coverfilename = cmpallstringto(opfdir, ideasample);
						}
					}
				}
			}
			catch{}

			List<string> listid = new List<string>();
			List<string> listfilename = new List<string>();
			try
			{
				metadataNodes = targetdoc.GetElementsByTagName("item");
				for (int i = 0; i < metadataNodes.Count; i++)
				{
					if (metadataNodes[i].Attributes["id"]!=null)
					{
						if (metadataNodes[i].Attributes["href"]!=null)
						{
							// listid and listfilename stay index-aligned, one pair per manifest
							// item that has both id and href.
							listid.Add(metadataNodes[i].Attributes["id"].Value);
							listfilename.Add(metadataNodes[i].Attributes["href"].Value);

							try
							{
								if (String.IsNullOrEmpty(coverfilename))
								{
									// The manifest item with id "cover" is used only when the
									// guide named no cover.
									if (metadataNodes[i].Attributes["id"].Value.ToLower()=="cover")
									{
										if (File.Exists(opfdir + "\\" + metadataNodes[i].Attributes["href"].Value))
											coverfilename = cmpallstringto(opfdir, metadataNodes[i].Attributes["href"].Value);
									}
								}
							}
							catch{}
						}
					}
				}
			}
			catch (Exception e)
			{
				DialogResult d = System.Windows.Forms.MessageBox.Show(e.Message,
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
			}

			// Runs before the tree is built so the cover file on disk is already resized when
			// first shown.
			sanitiseCover(coverfilename);

			treeView1.Nodes.Clear();
			// Root node: text is the title; Name stays empty unless a cover URL is attached below.
			TreeNode oRootNode = treeView1.Nodes.Add("", ftitleoriginal, 0, 0);

			List<String> filenametocheck = new List<String>();
			try
			{
				XmlNodeList manifestNodes = targetdoc.GetElementsByTagName("itemref");
				for (int manifestCx = 0; manifestCx < manifestNodes.Count; manifestCx++)
				{
					if (manifestNodes[manifestCx].Attributes["idref"] != null)
					{
						if (manifestNodes[manifestCx].Attributes["idref"].Value != "")
						{
							for (int x = 0; x < listid.Count; x++)
							{
								// Each spine idref is resolved to the first manifest item with
								// that id; unknown idrefs are dropped.
								if (listid[x] == manifestNodes[manifestCx].Attributes["idref"].Value)
								{
									filenametocheck.Add(listfilename[x]);
									break;
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				DialogResult d = System.Windows.Forms.MessageBox.Show(e.Message,
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
			}

			String ncxfilename = opfdir + "\\toc.ncx";
			// The NCX is the manifest item with id exactly "ncx" if its file exists, else toc.ncx
			// beside the OPF.
			int tocindex = listid.FindIndex(s => s.Equals("ncx", StringComparison.Ordinal));
			if (tocindex >= 0)
			{
				if (File.Exists(opfdir + "\\" + listfilename[tocindex]))
					ncxfilename = opfdir + "\\" + listfilename[tocindex];
			}

			loadTreeNode(oRootNode, opfdir, ncxfilename);

			try
			{
				if (listfilenameguide.Count>0)
				{
					for (int extracxtinner=0;extracxtinner<listfilenameguide.Count;extracxtinner++)
					{
						Boolean exurfilename = false;
						String extractxmlfilename = cmpallstringto(opfdir, listfilenameguide[extracxtinner]);
						for (int extracxtt = 0; extracxtt<oRootNode.Nodes.Count;extracxtt++)
						{
							// Guide pages already present in the tree, compared loosely through
							// cmpfilename, are not added again.
							if (cmpfilename(oRootNode.Nodes[extracxtt].Name,extractxmlfilename))
							{
								exurfilename=true;
								break;
							}
						}
						
						if (exurfilename)
							continue;

						if (!String.IsNullOrEmpty(extractxmlfilename))
						{
							if (!cmpfilename(extractxmlfilename,coverfilename))
							{
								String extractxmlidref = listtitleguide[extracxtinner];

								if (String.IsNullOrEmpty(extractxmlidref))
								{
									extractxmlidref="(untitled)";
								}
							
								// Each kept guide page is inserted at index 0, so several end up
								// above the NCX entries in reverse guide order.
								oRootNode.Nodes.Insert(0,
									extractxmlfilename,
									extractxmlidref,
									1,
									1);
							}
						}
					}
				}
			}
			catch {}

			try
			{
				if (!String.IsNullOrEmpty(coverfilename))
				if (!cmpfilename(oRootNode.Name,coverfilename))
				{
				Boolean crexurfilename = false;
						
				for (int extracxtt = 0; extracxtt<oRootNode.Nodes.Count;extracxtt++)
				{
					if (cmpfilename(oRootNode.Nodes[extracxtt].Name,coverfilename))
					{
						crexurfilename=true;
						break;
					}
				}

				if (!crexurfilename)
					oRootNode.Name=coverfilename;
				}
			}
			catch {}

			// Spine files missing from the NCX are appended in spine order, labelled with the file
			// name without extension. Example: Text/ch07.xhtml becomes "ch07". The cover is
			// excluded.
			for(int extracxttx=0;extracxttx<filenametocheck.Count; extracxttx++)
			{
				bool ex = false;
				String asyncfilename = cmpallstringto(opfdir, filenametocheck[extracxttx]);
				for (int extracxtt = 0; extracxtt<oRootNode.Nodes.Count;extracxtt++)
				{
					if (cmpfilename(oRootNode.Nodes[extracxtt].Name,asyncfilename))
					{
						ex=true;
						break;
					}
				}
			
				if (ex)
					continue;
				
				if (!String.IsNullOrEmpty(asyncfilename))
				{
					if (!cmpfilename(coverfilename,asyncfilename))
					{
						String asyncfiletext = Path.GetFileNameWithoutExtension(filenametocheck[extracxttx]);
						if (String.IsNullOrEmpty(asyncfiletext))
						{
							asyncfiletext="(untitled)";
						}

						TreeNode y = oRootNode.Nodes.Add(asyncfilename,
							asyncfiletext,
							1,
							1);
					}
				}
			}

			// The title line is prepended last, after dc:title and the NCX title may both have
			// replaced it.
			fmetadatatext = "Title: " + ftitleoriginal + "\n" + fmetadatatext;
		}

		/// <summary>
		/// Reads an NCX file. A non-empty docTitle/text replaces the title and the node's text.
		/// Every navPoint with navLabel/text and content becomes a child of the given node.
		/// GetElementsByTagName returns nested navPoints too, so the outline is flattened into one
		/// level in document order.
		/// </summary>
		private void loadTreeNode(TreeNode treenode, String cutwithfrom, String epubfilename)
		{
			if (!File.Exists(epubfilename))
				return;

			XmlNodeList metaNodes;
			XmlDocument html3 = new XmlDocument();
			try
			{
				html3.XmlResolver = null;
				html3.Load(epubfilename);

				metaNodes = html3.GetElementsByTagName("docTitle");
				if (metaNodes.Count>0)
				{
					XmlNode titleNode = metaNodes[0]["text"];
					if (titleNode!=null)
					{
						if (titleNode.InnerText!="")
						{
							if (ftitleoriginal!=titleNode.InnerText)
							{
								ftitleoriginal=titleNode.InnerText;
								if (treeView1.Nodes.Count>0)
									treenode.Text = ftitleoriginal;
							}
						}
					}
				}
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Unable to read the table of contents of this book.",
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				return;
			}

			metaNodes = html3.GetElementsByTagName("navPoint");
			for (int metaCx = 0; metaCx < metaNodes.Count; metaCx++)
			{
				XmlNode labelNode = metaNodes[metaCx]["navLabel"]["text"];
				XmlNode contentNode = metaNodes[metaCx]["content"];
				if ((labelNode != null) && (contentNode != null))
				{
					String navfilename = cmpallstringto(cutwithfrom, contentNode.Attributes["src"].Value);
					String navtitle = labelNode.InnerText;
					if (!String.IsNullOrEmpty(navfilename))
					{
						if (String.IsNullOrEmpty(navtitle))
						{
							navtitle="(untitled)";
						}
						TreeNode subchildNode = treenode.Nodes.Add(navfilename, navtitle, 1, 1);
					}
				}
			}
		}

		/// <summary>
		/// Shows the centred status panel with a wait cursor for non-empty text, or hides it for
		/// empty text. DoEvents lets it paint before the blocking work that follows.
		/// </summary>
		private void loadingtext(String ecttext)
		{
			label1.Text = ecttext;
			if (ecttext!="")
			{
				panel1.Left = (this.ClientSize.Width - panel1.Width) / 2;
				panel1.Top = (this.ClientSize.Height - panel1.Height) / 2;
				panel1.Visible = true;
				Cursor = System.Windows.Forms.Cursors.WaitCursor;
			}
			else
			{
				panel1.Visible = false;
				Cursor = System.Windows.Forms.Cursors.Default;
			}
			System.Windows.Forms.Application.DoEvents();
		}

		/// <summary>
		/// Guard for menu actions: true when a book is loaded, otherwise shows a notice and returns
		/// false.
		/// </summary>
		private Boolean openftp()
		{
			if (fpathtohtmopf != "")
				return true;

			DialogResult g = System.Windows.Forms.MessageBox.Show("No Document Loaded",
				"Information",
				MessageBoxButtons.OK,
				MessageBoxIcon.Asterisk);
			return false;
		}

		private string cmpallstringfrom(String exeFilePath)
		{
			if (Path.DirectorySeparatorChar == '/')
				return cutter(exeFilePath).Replace("file://","");
			return cutter(exeFilePath).Replace("file:///","").Replace("/",@"\");
		}
		
		private string cmpallstringto(String dirpath, String exeFilePath)
		{
			return String.Format("file:///{0}\\{1}", dirpath.TrimStart('/'), exeFilePath).Replace(@"\","/");
		}
		
		private string cmpallstringto(String exeFilePath)
		{
			return ("file:///" + exeFilePath.TrimStart('/')).Replace(@"\","/");
		}

		/// <summary>
		/// Creates a new randomly named folder under the user's temp path and returns its path.
		/// </summary>
		private string maketemppath()
		{
			String tempdirname = Path.GetRandomFileName();
			tempdirname = Path.Combine(Path.GetTempPath(), tempdirname);

			DirectoryInfo di = Directory.CreateDirectory(tempdirname);
			
			return tempdirname;
		}

		/// <summary>
		/// Decodes percent escapes more than once. After a normal unescape, some leftover escapes
		/// for punctuation are replaced, then the escapes for A–Z, a–z and 0–9. Each stage runs
		/// only while a '%' remains. Example: "a%2541.html" unescapes to "a%41.html", and %41 then
		/// becomes "A", giving "aA.html". A failing unescape returns the input as it was.
		/// </summary>
		private String unquote(String exeFilePath)
		{
			String result = "";
			try
			{
				exeFilePath = Uri.UnescapeDataString(exeFilePath);

				if (exeFilePath.IndexOf("%") >= 0)
				{
					String[] ssourcetxt = new String[] { "%21", "%23", "%24", "%25", "%26", "%2C", "%3A", "%3B", "%40" };
					String[] sparsetxt = new String[] { "!", "#", "$", "%", "&", ",", ":", ";", "@" };

					for (int z=0;z<ssourcetxt.Length;z++)
					{
						exeFilePath = exeFilePath.Replace(ssourcetxt[z],sparsetxt[z]);
					}

					if (exeFilePath.IndexOf("%") >= 0)
					{
						for (Char p='A'; p<='Z';p++)
						{
							// Two-digit uppercase hex of the character code forms the escape
							// searched for, so only uppercase escapes such as %41 match.
							String q = ((int)p).ToString("X2");
							exeFilePath = ( exeFilePath.Replace("%"+Convert.ToString(q),Convert.ToString(p)) );
						}

						if (exeFilePath.IndexOf("%") >= 0)
						{
							for (char p='a';p<='z';p++)
							{
								String q = ((int)p).ToString("X2");
								exeFilePath = ( exeFilePath.Replace("%"+Convert.ToString(q),Convert.ToString(p)) );
							}

							if (exeFilePath.IndexOf("%") >= 0)
							{
								for (char p='0';p<='9';p++)
								{
									String q = ((int)p).ToString("X2");
									exeFilePath = ( exeFilePath.Replace("%"+Convert.ToString(q),Convert.ToString(p)) );
								}
								return exeFilePath;
							}
							result = exeFilePath;
						}
						else
							result = exeFilePath;
					}
					else
						result = exeFilePath;
				}
				else
					result = exeFilePath;
			}
			catch{return exeFilePath;}
			return result;
		}
	}
}
