// The start: does the Ventuz host's part for one scene. A camera holds a layer with a License node,
// an S3mbLoader with tile nodes below it and an AutoShear; frames run while the camera moves, and
// what each tile node shows and AutoShear's world matrix are printed. The tile set comes from
// config.ini (s3mb.path=<folder>). Without an installed licence the first node is refused.
using System;
using System.Threading;
using SlimDX;
using Ventuz.Kernel;
using Ventuz.Kernel.Engine;
using Ventuz.Kernel.Gfx;
using Ventuz.Kernel.Sys;
using Sollemex.Basics;
using Sollemex.Map;

namespace Sollemex.Example
{
	static class Program
	{
		static int Main()
		{
			var site = new VSite();
			var camera = new VCamera(site, "Camera");
			var layer = camera.Add(new VModuleMainContainer(site, "Layer"));
			S3mbLoader loader;
			AutoShear autoShear;
			try
			{
				layer.Add(new License(site, "License"));
				loader = layer.Add(new S3mbLoader(site, "S3mbLoader"));
				autoShear = layer.Add(new AutoShear(site, "AutoShear"));
			}
			catch (Exception e)
			{
				Console.WriteLine("Refused: " + e.Message);
				return 1;
			}
			for (int i = 0; i < 4; i++)
				loader.Add(new VLinkableContainer(site, "nTileLoader"));
			camera.Projection = new Matrix { M11 = 1, M22 = 1, M33 = 1.0001f, M34 = 1, M43 = -0.10001f };
			for (int frame = 0; frame < 40; frame++)
			{
				camera.View = new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1, M41 = -frame * 0.1f, M43 = 5 };
				VHost.Frame(camera);
				Thread.Sleep(50);
				Console.WriteLine("frame " + frame);
				foreach (VLinkable node in loader.Children)
				{
					var mesh = node.Properties["Geometry"].GetValue(node) as VResMesh;
					var texture = node.Properties["Texture"].GetValue(node) as VResTexture;
					Console.WriteLine("  {0}: {1}", node.Name, node.Blocked ? "blocked" : mesh.Geometry.Vertices.Count + " vertices, texture " + texture.Name);
				}
				var world = ((IAbsWorld)autoShear.AbsNodes.Nodes[0]).WorldMatrix;
				Console.WriteLine("  AutoShear world: {0} {1} {2} {3}", world.M41, world.M42, world.M43, world.M44);
			}
			loader.Dispose();
			return 0;
		}
	}
}
