// Stand-in for TD.SandDock (not served): the tab control of the Ventuz Designer's toolbox, plain.
using System.Collections.Generic;
using System.Drawing;

namespace TD.SandDock
{
	public class TabControl
	{
		public List<TabPage> TabPages { get; } = new List<TabPage>();
	}

	public class TabPage
	{
		public string Text { get; set; }
		public Image TabImage { get; set; }
	}
}
