using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace epubfilereader.Tests
{
	public class JobTests
	{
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
	}
}
