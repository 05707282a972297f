/*
 * Starts the reader window, passing it the command-line arguments.
 */
using System;
using System.Windows.Forms;

namespace epubfilereader
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Application.Run(new ReadForm(args));
		}
	}
}
