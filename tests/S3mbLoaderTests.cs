/*
 * Checks the tile streaming node end to end. Each test writes a tile set as JSON under its own
 * temp folder. It points config.ini at that set, adds a loader with empty container slots under a
 * camera, and runs frames until the expected slots show. Other tests drive the mesh and material
 * conversion and the node pool directly, and cover bad setups, reloading, disposal and save and
 * load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using SlimDX;
using Sollemex.Map;
using Ventuz.Kernel;
using Ventuz.Kernel.Engine;
using Ventuz.Kernel.Gfx;
using Ventuz.Kernel.Sys;
using Utilities.Geometry;
using Xunit;

namespace Sollemex.Tests
{
	/// <summary>
	/// xUnit makes a new instance per test, so each test gets its own licence, temp folder, camera
	/// and loader list; Dispose disposes the loaders, then the licence, the folder and the
	/// config.ini that Scene writes in the working directory.
	/// </summary>
	public class S3mbLoaderTests : IDisposable
	{
		static readonly VSite site = new VSite();
		/// <summary>
		/// ViewFrom moves the origin to z 5; mirroring x and z puts it at z −5, behind the eye, so
		/// the set's tiles leave the view.
		/// </summary>
		static readonly Matrix TurnedAway = Util.ViewFrom(0, 0, -5) * new Matrix { M11 = -1, M22 = 1, M33 = -1, M44 = 1 };
		readonly TestLicence licence = new TestLicence();
		readonly string root = Path.Combine(Path.GetTempPath(), "s3mb-" + Guid.NewGuid());
		readonly VCamera camera = new VCamera(site, "Camera") { Projection = Util.Perspective, View = Util.ViewFrom(0, 0, -5) };
		readonly List<S3mbLoader> loaders = new List<S3mbLoader>();

		public void Dispose()
		{
			foreach (var loader in loaders)
				loader.Dispose();
			licence.Dispose();
			if (Directory.Exists(root))
				Directory.Delete(root, true);
			File.Delete("config.ini");
		}

		// A skeleton: a unit quad at height z (tile space), 16- or 32-bit indices, drawn with the named material.
		static object Quad(string name, float z, bool wide, string material)
		{
			// Indices are written once, then either narrowed into the 16-bit array or kept as the
			// 32-bit one, the other left null; enIndexType names which one holds them.
			var indices = new uint[] { 0, 1, 2, 0, 2, 3 };
			return new
			{
				name,
				dataPack = new
				{
					vertexCount = 4, vertexDimension = 3,
					vertexData = new float[] { 0, 0, z, 1, 0, z, 1, 1, z, 0, 1, z },
					textureCoords = new[] { new { dimension = 2, data = new float[] { 0, 0, 1, 0, 1, 1, 0, 1 } } },
				},
				indexPacks = new[] { new
				{
					enIndexType = wide ? "VIT_32BIT" : "VIT_16BIT", indexCount = 6,
					indexData16 = wide ? null : indices.Select(i => (ushort)i).ToArray(), indexData32 = wide ? indices : null,
					passNames = new[] { material },
				} },
			};
		}

		static object Patch(float lodFactor, string childTile, params string[] skeletons)
		{
			// A one-unit sphere at the origin. Leaves use lodFactor 0 and no child tile; the
			// refinement test uses 1 with a child file.
			return new { boundingSphere = new { x = 0, y = 0, z = 0, r = 1 }, lodFactor, strChildTile = childTile, geodes = new[] { new { skeletonNames = skeletons } } };
		}

		// Materials "mat-<texture>", one per texture, each drawing its texture.
		static object Model(object[] skeletons, params string[] textures)
		{
			// The materials field is itself a JSON string, serialized apart, as
			// TileVMaterial.FromEntity reads it below.
			return new
			{
				textures = textures.Select(t => new { strName = t, texData = new { ddsData = new byte[] { 1, 2, 3 } } }),
				materials = JsonConvert.SerializeObject(new { material = textures.Select(t => new { material = new { id = "mat-" + t, textureunitstates = new[] { new { textureunitstate = new { id = t } } } } }) }),
				skeletons,
			};
		}

		string Write(string path, object content)
		{
			path = Path.Combine(root, path);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// Strings are written verbatim, which yields an unreadable tile; anything else becomes
			// JSON.
			File.WriteAllText(path, content as string ?? JsonConvert.SerializeObject(content));
			return path;
		}

		// A tile set with the root tiles named: each a box around the origin.
		string TileSet(string folder, params string[] tiles)
		{
			var box = new { min = new { x = -1, y = -1, z = -1 }, max = new { x = 1, y = 1, z = 1 } };
			// Each root tile is listed by a relative URL with a box from −1 to 1; the folder
			// returned is what s3mb.path names.
			return Path.GetDirectoryName(Write(folder + "/Config.scp", new { tiles = tiles.Select(t => new { url = "./" + t, boundingBox = box }) }));
		}

		// A tile with one patch of one quad, drawing the named texture.
		void SimpleTile(string path, string texture, float z = 0)
		{
			Write(path, new { shell = new { patchLod = new { patches = new[] { Patch(0, null, "q") } } }, model = Model(new[] { Quad("q", z, false, "mat-" + texture) }, texture) });
		}

		S3mbLoader Scene(int tileNodes, string path, string settings = "")
		{
			File.WriteAllText("config.ini", "s3mb.path=" + path + "\n" + settings);
			Thread.Sleep(300); // lets the settings watcher see the new file before the loader follows it
			var loader = camera.Add(new S3mbLoader(site, "S3mbLoader"));
			loaders.Add(loader);
			// These empty containers are the slots the loader fills; the refinement test needs
			// three for the two child patches.
			for (int i = 0; i < tileNodes; i++)
				loader.Add(new VLinkableContainer(site, "nTileLoader"));
			return loader;
		}

		void FramesUntil(Func<bool> condition) { Util.FramesUntil(condition, () => VHost.Frame(camera)); }

		static GeometryHandle Geometry(VComponent node) { return (node.Properties["Geometry"].GetValue(node) as VResMesh)?.Geometry; }
		static string Texture(VComponent node) { return (node.Properties["Texture"].GetValue(node) as VResTexture)?.Name; }
		/// <summary>
		/// Slots holding nothing are left Blocked, so unblocked children are the ones on screen.
		/// </summary>
		static IEnumerable<VComponent> Shown(S3mbLoader loader) { return loader.Children.Where(n => !n.Blocked); }

		[Fact]
		public void StreamsTheVisibleTileOntoATileNode()
		{
			SimpleTile("set/A/A.s3mb", "t");
			var loader = Scene(2, TileSet("set", "A/A.s3mb"));
			FramesUntil(() => Shown(loader).Any());

			var node = Shown(loader).Single();
			Assert.Equal(4, Geometry(node).Vertices.Count);
			Assert.Equal("t", Texture(node));
			// One patch and two slots: the unused slot stays blocked with no geometry.
			var free = loader.Children.Single(n => n != node);
			Assert.True(free.Blocked);
			Assert.Null(Geometry(free));
		}

		[Fact]
		public void StreamsARootTileAFewHundredUnitsAway()
		{
			SimpleTile("set/A/A.s3mb", "t");
			camera.View = Util.ViewFrom(0, 0, -300);
			var loader = Scene(1, TileSet("set", "A/A.s3mb"));
			FramesUntil(() => Shown(loader).Any(n => Texture(n) == "t"));
		}

		[Fact]
		public void MeshesSwapYAndZAndFlipTheWindingAndTakeTheirPassMaterialsTexture()
		{
			var device = Utilities.VentuzDeviceHandle.GetDevice();
			var textures = new Dictionary<string, S3mbLoader.TileVTexture>();
			foreach (var name in new[] { "t1", "t2" })
			{
				textures[name] = new S3mbLoader.TileVTexture(device);
				textures[name].UpdateData(new S3M.ModelEntities.Texture { strName = name, texData = new S3M.ModelEntities.TextureData { ddsData = new byte[] { 1 } } });
			}
			var model = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.Linq.JToken.FromObject(Model(new object[0], "t1", "t2"));
			var materials = S3mbLoader.TileVMaterial.FromEntity((string)model["materials"], textures);

			foreach (var wide in new[] { false, true })
			{
				var skeleton = JsonConvert.DeserializeObject<S3M.ModelEntities.Skeleton>(JsonConvert.SerializeObject(Quad("q", 5, wide, "mat-t2")));
				var mesh = new S3mbLoader.TileVMesh(device, (IGeometryApiV1x2)Utilities.Factory.GetService(typeof(IGeometryApiV1x2)));
				// The quad at height 5 turns vertex 2 from (1, 1, 5) into (1, 5, 1). Triangles 0,
				// 1, 2 and 0, 2, 3 become 0, 2, 1 and 0, 3, 2, for both index widths. Pass name
				// mat-t2 leads through the material to texture t2.
				mesh.UpdateData(skeleton, materials);

				var vertex = (VertexPNT)mesh.Mesh.Geometry.Vertices[2];
				Assert.Equal(new[] { 1f, 5f, 1f }, new[] { vertex.X, vertex.Y, vertex.Z });
				Assert.Equal(new uint[] { 0, 2, 1, 0, 3, 2 }, mesh.Mesh.Geometry.Indices);
				Assert.Equal("t2", mesh.Material.Texture.Texture.Name);
			}
		}

		[Fact]
		public void RefinesToTheChildTileWhenEnoughNodesAreFree()
		{
			Write("set/A/A.s3mb", new { shell = new { patchLod = new { patches = new[] { Patch(1, "A1.s3mb", "q") } } }, model = Model(new[] { Quad("q", 0, false, "mat-parent") }, "parent") });
			Write("set/A/A1.s3mb", new
			{
				shell = new { patchLod = new { patches = new[] { Patch(0, null, "c1"), Patch(0, null, "c2") } } },
				model = Model(new[] { Quad("c1", 1, true, "mat-child"), Quad("c2", 2, true, "mat-child") }, "child"),
			});
			var loader = Scene(3, TileSet("set", "A/A.s3mb"));
			// The parent patch refines into A1's two patches; their heights 1 and 2 come out as Y,
			// and the parent's slot ends blocked and cleared.
			FramesUntil(() => Shown(loader).Count(n => Texture(n) == "child") == 2);

			Assert.Equal(new[] { 1f, 2f }, Shown(loader).Select(n => ((VertexPNT)Geometry(n).Vertices[0]).Y).OrderBy(y => y));
			Assert.Single(loader.Children, n => n.Blocked && Geometry(n) == null);
		}

		[Fact]
		public void TurningAwayClearsTheNodesAndFreesThem()
		{
			SimpleTile("set/A/A.s3mb", "t");
			var loader = Scene(2, TileSet("set", "A/A.s3mb"));
			FramesUntil(() => Shown(loader).Any());

			var controler = (S3mbLoader.TileControler)Util.Field(loader, "tileControler");
			camera.View = TurnedAway;
			// Facing away, both slots return to the pool, blocked and emptied of geometry and
			// texture.
			FramesUntil(() => controler.nodeControler.GetIdleCount() == 2);
			Assert.All(loader.Children, n => Assert.True(n.Blocked && Geometry(n) == null && Texture(n) == null));
		}

		[Fact]
		public void NodeControlerHandsOutFreeNodesAndIdlesFreedOnesAfterOneTick()
		{
			var nodes = new List<VComponent> { new VLinkableContainer(site, "a"), new VLinkableContainer(site, "b") };
			var controler = new S3mbLoader.TileNodeControler(nodes);
			// Requests are all or nothing: three from two nodes give null.
			Assert.Null(controler.MallocIdleNodes(3));

			var taken = controler.MallocIdleNodes(2);
			Assert.Equal(0, controler.GetIdleCount());
			foreach (var node in taken)
				node.state = S3mbLoader.NodeState.Displaying;
			// Freed displaying nodes do not count as idle until tick runs, though a request for
			// two still succeeds right after.
			controler.FreeNodes(taken);
			Assert.Equal(0, controler.GetIdleCount());
			Assert.NotNull(controler.MallocIdleNodes(2));
			controler.FreeNodes(taken);
			controler.tick();
			Assert.Equal(2, controler.GetIdleCount());
		}

		[Fact]
		public void ReportsMissingSetupAndFaultyTilesAndShowsTheRest()
		{
			Directory.CreateDirectory(Path.Combine(root, "empty"));
			// A folder without Config.scp, an empty path and a missing folder each log an error,
			// and no slot is shown.
			Assert.Contains("S3MB Cannot find the '.scp' file", Util.Console(() => { Scene(1, Path.Combine(root, "empty")); VHost.Frame(camera); }));
			Assert.Contains("S3MB Cannot get config: s3mb.path", Util.Console(() => { Scene(1, ""); VHost.Frame(camera); }));
			Assert.Contains("[Error]", Util.Console(() => { Scene(1, Path.Combine(root, "missing")); VHost.Frame(camera); }));
			Assert.DoesNotContain(loaders.SelectMany(l => l.Children), n => !n.Blocked);

			SimpleTile("set/A/A.s3mb", "t");
			var faulty = Write("set/B/B.s3mb", "not a tile");
			var loader = Scene(2, TileSet("set", "B/B.s3mb", "A/A.s3mb"), "s3mb.threadCount=auto\n");
			// B comes first and cannot be read; the log names its path with forward slashes and A
			// is still shown.
			Assert.Contains(faulty.Replace('\\', '/'), Util.Console(() => FramesUntil(() => Shown(loader).Any())));
			Assert.Equal("t", Texture(Shown(loader).Single()));
		}

		[Fact]
		public void ReloadsWhenThePathChangesAndOnReset()
		{
			SimpleTile("one/A/A.s3mb", "one");
			SimpleTile("two/A/A.s3mb", "two");
			var loader = Scene(1, TileSet("one", "A/A.s3mb"));
			FramesUntil(() => Shown(loader).Any(n => Texture(n) == "one"));

			// Rewriting config.ini switches the running loader to set two; Reset then re-reads the
			// overwritten tile.
			File.WriteAllText("config.ini", "s3mb.path=" + TileSet("two", "A/A.s3mb") + "\n");
			FramesUntil(() => Shown(loader).Any(n => Texture(n) == "two"));

			SimpleTile("two/A/A.s3mb", "three");
			VHost.Invoke(loader, "Reset");
			FramesUntil(() => Shown(loader).Any(n => Texture(n) == "three"));
		}

		[Fact]
		public void DisposingTheNodeStopsItsLoader()
		{
			SimpleTile("set/A/A.s3mb", "t");
			var loader = Scene(1, TileSet("set", "A/A.s3mb"));
			FramesUntil(() => Shown(loader).Any());
			((VComponent)loader).Dispose();
			// Disposing releases the tile controller.
			Assert.Null(Util.Field(loader, "tileControler"));
		}

		[Fact]
		public void SaveAndLoadKeepTheMatricesAndReadThePathAgain()
		{
			var path = TileSet("set");
			var loader = Scene(1, path);
			VHost.Frame(camera);
			var loaded = VHost.SaveAndLoad(loader);
			loaders.Add(loaded);

			// The copy keeps an identity world and the camera's view and projection; ScpPath
			// matches the folder config.ini names.
			Assert.Equal(new[] { Matrix.Identity, Util.ViewFrom(0, 0, -5), Util.Perspective }, new[] { loaded.World, loaded.View, loaded.Projection });
			Assert.Equal(path, loaded.ScpPath);
		}
	}
}
