// Stand-in for the Ventuz Designer, its toolbox and icons, and the dongle: plain.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TD.SandDock;

namespace Ventuz.Kernel.MetaData
{
	public static class MetaDataManager
	{
		static readonly List<XElement> roots = new List<XElement>();

		static void Add(XElement root) { roots.Add(root); }

		/// <summary>The Class elements registered so far.</summary>
		public static IEnumerable<XElement> Classes { get { return roots.SelectMany(r => r.Elements("Class")); } }
	}
}

namespace Ventuz.Designer.Shared
{
	public static class UIStyle
	{
		public static IconManager IconManager { get; } = new IconManager();
	}

	public class IconManager
	{
		readonly Dictionary<string, Image> bitmaps = new Dictionary<string, Image>();

		void AddBitmap(string group, string name, Image image) { bitmaps[group + "." + name] = image; }

		public Image GetBitmap(string group, string name)
		{
			bitmaps.TryGetValue(group + "." + name, out var image);
			return image;
		}
	}
}

namespace Ventuz.Designer
{
	public class MainForm
	{
		public static MainForm Instance { get; } = new MainForm();

		VToolBox toolBox = new VToolBox();
	}

	public class VToolBox
	{
		TabControl tabControl = new TabControl();

		/// <summary>Adds a tab page for each toolbox category of the classes registered from the assembly.</summary>
		public void AddAssembly(Assembly assembly)
		{
			foreach (var cls in Kernel.MetaData.MetaDataManager.Classes)
			{
				var category = (string)cls.Attribute("Category");
				if (assembly.GetType((string)cls.Attribute("Key")) != null && !tabControl.TabPages.Any(p => p.Text == category))
					tabControl.TabPages.Add(new TabPage { Text = category });
			}
		}
	}
}

namespace Ventuz.Basics
{
	public enum Axis { X, Y, Z }

	public class GeoSystem { }
}

namespace Ventuz.License
{
	public static class LicInfo
	{
		/// <summary>The dongle: one attached, with a fixed serial and no drive letter.</summary>
		public static long[] GetSerials(bool all, out long? minSerial, out char? driveLetter)
		{
			minSerial = 3100117;
			driveLetter = null;
			return new[] { minSerial.Value };
		}
	}
}

// Namespaces that the plug-in imports and uses nothing from.
namespace Ventuz.Kernel.Util { public static class UtilPlaceholder { } }
namespace Ventuz.Kernel.Shapes { public static class ShapesPlaceholder { } }
namespace Ventuz.Kernel.Packaging { public static class PackagingPlaceholder { } }
