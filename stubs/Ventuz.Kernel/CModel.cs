// Stand-in for the Ventuz engine's component model attributes and remoting state.
using System;
using Ventuz.Kernel.Gfx;

namespace Ventuz.Kernel.CModel
{
	[Flags]
	public enum VBindableSupport { In = 1, Out = 2, Set = 4 }

	public class VCategoryAttribute : Attribute { public VCategoryAttribute(string category) { } }
	public class VBindableAttribute : Attribute { public VBindableAttribute(VBindableSupport support) { } }
	public class SortAttribute : Attribute { public SortAttribute(int order, int group) { } }
	public class MinMaxAttribute : Attribute { public MinMaxAttribute(float min, float max, float step) { } }
	public class PercentageAttribute : Attribute { }

	public static class VCommonRemoting2
	{
		/// <summary>The running renderer, ready without setup.</summary>
		public static VRenderer Renderer { get; } = new VRenderer();

		/// <summary>True when the Designer hosts the nodes; the host sets it.</summary>
		public static bool DesignMode { get; set; }
	}
}
