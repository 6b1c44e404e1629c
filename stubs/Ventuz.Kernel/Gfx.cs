// Stand-in for the Ventuz renderer and its resources: plain holders, nothing is drawn.
using System;
using System.Collections;
using System.Diagnostics;
using SlimDX;

namespace Ventuz.Kernel.Engine
{
	public struct Viewport
	{
		public int X, Y, Width, Height;
	}

	public enum GammaEnum { Linear }

	/// <summary>Geometry as handed to the renderer: its vertices and triangle indices.</summary>
	public class GeometryHandle
	{
		public GeometryHandle(IList vertices, uint[] indices)
		{
			Vertices = vertices;
			Indices = indices;
		}

		public IList Vertices { get; private set; }
		public uint[] Indices { get; private set; }
	}
}

namespace Ventuz.Kernel.Gfx
{
	[Flags]
	public enum RenderSetupManipulator
	{
		None = 0,
		Projection = 128,
	}

	public static class MatrixEx
	{
		public static Matrix Identity { get { return Matrix.Identity; } }
	}

	public class VRenderContext { }
	public class VResourceManager { }

	public class VRenderer
	{
		static readonly Stopwatch upTime = Stopwatch.StartNew();

		/// <summary>Seconds since the renderer started.</summary>
		public static double RendererUpTime { get { return upTime.Elapsed.TotalSeconds; } }

		public VResourceManager ResourceManager { get; } = new VResourceManager();
		public VDevice Device { get; } = new VDevice();
	}

	public class VDevice
	{
		public GfxState GfxState { get; } = new GfxState();
		public RenderStates VRS { get; } = new RenderStates();
	}

	public class GfxState
	{
		public void SetMs2Ws(ref Matrix world) { }
	}

	public class RenderStates
	{
		public RenderState World { get; } = new RenderState();
	}

	public class RenderState
	{
		public void Setup(AbsNodeBase node) { }
		public void Restore() { }
	}

	public class VTexture : IDisposable
	{
		public VTexture(IntPtr texture, bool ownsTexture, Engine.GammaEnum gamma) { }

		public void Dispose() { }
	}

	public class VResMesh
	{
		public VResMesh(VResourceManager resourceManager, VDevice device) { }

		public Engine.GeometryHandle Geometry { get; private set; }

		public void SetGeometry(Engine.GeometryHandle geometry) { Geometry = geometry; }
	}

	public class VResTexture
	{
		public VResTexture(VResourceManager resourceManager, VDevice device, VTexture texture, string name)
		{
			SetTexture(texture, name);
		}

		public VTexture Texture { get; private set; }
		public string Name { get; private set; }

		public void SetTexture(VTexture texture, string name)
		{
			Texture = texture;
			Name = name;
		}
	}
}
