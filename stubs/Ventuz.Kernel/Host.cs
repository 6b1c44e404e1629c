// Stand-in for the Ventuz runtime's part: a camera at the root of a scene, frames over the scene,
// saving and loading a component, and event inputs called by name.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SlimDX;
using Ventuz.Kernel.CModel;
using Ventuz.Kernel.Engine;
using Ventuz.Kernel.Gfx;
using Ventuz.Kernel.IO;

namespace Ventuz.Kernel.Sys
{
	/// <summary>The root of a scene: supplies world, view and projection to the abs nodes below.</summary>
	public class VCamera : VLinkableContainer
	{
		Matrix world = Matrix.Identity, view = Matrix.Identity, projection = Matrix.Identity;

		public VCamera(VSite site, string name) : base(site, name) { }

		public Matrix World { get { return world; } set { world = value; Changed(AbsGroup.World); } }
		public Matrix View { get { return view; } set { view = value; Changed(AbsGroup.View); } }
		public Matrix Projection { get { return projection; } set { projection = value; Changed(AbsGroup.Projection); } }

		void Changed(AbsGroup groups)
		{
			absNodes?.Nodes[0].InvalidateBelow((BGroup)groups);
		}

		protected internal override AbsNodeBase CreateAbsNode() { return new Abs(this); }

		class Abs : AbsNode, IAbsWorld, IAbsView, IAbsProjection
		{
			readonly VCamera camera;

			public Abs(VCamera camera) : base(camera) { this.camera = camera; }

			public Matrix WorldMatrix { get { return camera.world; } }
			public Ventuz.Basics.GeoSystem GetGeoSystem { get { return null; } }
			public void ApplyWorld(VDevice device) { device.GfxState.SetMs2Ws(ref camera.world); }

			public Matrix ViewMatrix { get { return camera.view; } }
			public Vector3 ViewDirection { get { return new Vector3(camera.view.M13, camera.view.M23, camera.view.M33); } }
			public Vector3 ViewPosition { get { var m = ViewOrigin; return new Vector3(m.M41, m.M42, m.M43); } }
			public Matrix ViewOrigin { get { var m = camera.view; m.Invert(); return m; } }
			public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup) { }

			public Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport) { return camera.projection; }
			public void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup) { }
		}
	}

	public static class VHost
	{
		static readonly StreamingContext context = new StreamingContext(StreamingContextStates.Persistence);

		/// <summary>
		/// One frame: connects new linkables to the abs tree, validates every abs node with its invalid groups,
		/// then every component with the groups its values changed plus the per-frame groups.
		/// </summary>
		public static void Frame(VComponent root)
		{
			var renderer = VCommonRemoting2.Renderer;
			var components = new List<VComponent>();
			Collect(root, null, components);
			foreach (var component in components)
			{
				var linkable = component as VLinkable;
				if (linkable == null)
					continue;
				var abs = linkable.absNodes.Nodes[0];
				abs.Validate2(renderer, renderer.Device, component.Blocked);
				abs.InvalidGroups = BGroup.None;
			}
			foreach (var component in components)
			{
				var groups = component.changedGroups | BGroup.Post | BGroup.Prepare;
				component.changedGroups = BGroup.None;
				component.ValidateComponent2(renderer, renderer.Device, groups);
			}
		}

		static void Collect(VComponent component, AbsNodeBase above, List<VComponent> components)
		{
			components.Add(component);
			if (component is VLinkable linkable)
			{
				if (linkable.absNodes == null)
				{
					var abs = linkable.CreateAbsNode();
					abs.Parent = above;
					above?.Children.Add(abs);
					abs.connected = true;
					abs.InvalidGroups = (BGroup)AbsGroup.Connected;
					linkable.absNodes = new AbsNodeList(abs);
				}
				above = linkable.absNodes.Nodes[0];
			}
			foreach (var child in component.Children.ToArray())
				Collect(child, above, components);
		}

		/// <summary>Saves the component and loads it into a new one, as the engine does with a scene.</summary>
		public static T SaveAndLoad<T>(T component) where T : VComponent
		{
			var stream = new MemorySerializer();
			component.Serialize(stream, context);
			var loaded = (T)FormatterServices.GetUninitializedObject(component.GetType());
			stream.Owner = loaded;
			loaded.Deserialize(stream, context);
			(loaded as IFinalDeserializationCallback)?.OnDeserialization(null, context);
			return loaded;
		}

		/// <summary>Calls an event input (a method Method_&lt;name&gt;) by its name.</summary>
		public static void Invoke(VComponent component, string name)
		{
			var method = component.GetType().GetMethod("Method_" + name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			method.Invoke(component, new object[] { component, EventArgs.Empty });
		}
	}
}
