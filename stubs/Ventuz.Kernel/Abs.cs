// Stand-in for the Ventuz engine: the tree of abs nodes that carries world, view and projection
// from a camera down to the components below it.
using System.Collections.Generic;
using SlimDX;
using Ventuz.Kernel.Engine;
using Ventuz.Kernel.Gfx;

namespace Ventuz.Kernel
{
	public interface IAbsWorld
	{
		Matrix WorldMatrix { get; }
		Ventuz.Basics.GeoSystem GetGeoSystem { get; }
		void ApplyWorld(VDevice device);
	}

	public interface IAbsView
	{
		Matrix ViewMatrix { get; }
		Vector3 ViewDirection { get; }
		Vector3 ViewPosition { get; }
		Matrix ViewOrigin { get; }
		void ApplyView(VDevice device, RenderSetupManipulator allowedSetup);
	}

	public interface IAbsProjection
	{
		Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport);
		void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup);
	}

	public abstract class AbsNodeBase
	{
		internal readonly List<AbsNodeBase> Children = new List<AbsNodeBase>();
		internal bool connected;

		protected AbsNodeBase(VComponent component) { }

		public AbsNodeBase Parent { get; internal set; }
		public BGroup InvalidGroups { get; internal set; }
		public int BlockFlags { get; set; }

		public bool IsConnected() { return connected; }

		/// <summary>The nearest abs node above that supplies the world matrix.</summary>
		public IAbsWorld World { get { return Above<IAbsWorld>(); } }
		public IAbsView View { get { return Above<IAbsView>(); } }
		public IAbsProjection Projection { get { return Above<IAbsProjection>(); } }

		T Above<T>() where T : class
		{
			for (var node = Parent; node != null; node = node.Parent)
				if (node is T found)
					return found;
			return null;
		}

		public void InvalidateWorld() { InvalidateBelow((BGroup)AbsGroup.World); }
		public void InvalidateView() { InvalidateBelow((BGroup)AbsGroup.View); }
		public void InvalidateProjection() { InvalidateBelow((BGroup)AbsGroup.Projection); }

		internal void InvalidateBelow(BGroup groups)
		{
			foreach (var child in Children)
			{
				child.InvalidGroups |= groups;
				child.InvalidateBelow(groups);
			}
		}

		protected internal virtual void Validate2(VRenderer renderer, VDevice device, bool manualBlocked) { }
		protected internal virtual bool Setup(VRenderer renderer, VDevice device, VRenderContext context) { return true; }
		protected internal virtual void Restore(VRenderer renderer, VDevice device, VRenderContext context) { }
	}

	public class AbsNode : AbsNodeBase
	{
		public AbsNode(VComponent component) : base(component) { }
	}

	public class AbsNodeList
	{
		public AbsNodeList(params AbsNodeBase[] nodes) { Nodes = nodes; }

		public AbsNodeBase[] Nodes { get; private set; }
		public int Count { get { return Nodes.Length; } }

		/// <summary>Marks the nodes for the next frame.</summary>
		public void Invalidate(AbsGroup groups)
		{
			foreach (var node in Nodes)
				node.InvalidGroups |= (BGroup)groups;
		}

		/// <summary>Nodes that depend on these in reverse: none in this stand-in.</summary>
		public void InvalidateRevNodes() { }
	}
}
