/*
 * Checks that an auto-shear node under a camera leaves the camera's world matrix untouched at
 * Amount 100. At Amount 0 it shears so that points along the object's depth axis project onto the
 * origin's screen spot. The shear follows a change of view, and Amount survives a save and load.
 */
using SlimDX;
using Sollemex.Basics;
using Ventuz.Kernel;
using Ventuz.Kernel.Sys;
using Xunit;

namespace Sollemex.Tests
{
	public class AutoShearTests
	{
		static Matrix World(AutoShear autoShear) { return ((IAbsWorld)autoShear.AbsNodes.Nodes[0]).WorldMatrix; }

		// Where the point of the object's space lands on the screen (x / w, y / w).
		static float[] Screen(float x, float y, float z, Matrix world, VCamera camera)
		{
			// Row vectors: the point multiplies from the left, so world comes first and w is the
			// fourth column. With the camera at translation (2, 1, 0), the eye at z -5 and
			// Util.Perspective, the origin maps to (2, 1, 5), w 5, screen (0.4, 0.2).
			var m = world * camera.View * camera.Projection;
			var w = x * m.M14 + y * m.M24 + z * m.M34 + m.M44;
			return new[] { (x * m.M11 + y * m.M21 + z * m.M31 + m.M41) / w, (x * m.M12 + y * m.M22 + z * m.M32 + m.M42) / w };
		}

		[Fact]
		public void AutoShearKeepsTheScreenPointAndDrawsTheObjectHeadOn()
		{
			using (new TestLicence())
			{
				var site = new VSite();
				var camera = new VCamera(site, "Camera") { Projection = Util.Perspective, View = Util.ViewFrom(0, 0, -5), World = new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1, M41 = 2, M42 = 1 } };
				var autoShear = camera.Add(new AutoShear(site, "AutoShear"));
				autoShear.Amount = 100;
				VHost.Frame(camera);
				VHost.Frame(camera);
				Assert.Equal(camera.World, World(autoShear));

				autoShear.Amount = 0;
				VHost.Frame(camera);
				VHost.Frame(camera);
				var origin = Screen(0, 0, 0, camera.World, camera);
				// Unsheared, the point one unit deeper maps to (2, 1, 6), screen x 2/6 ≈ 0.333
				// rather than 0.4.
				Assert.NotEqual(origin[0], Screen(0, 0, 1, camera.World, camera)[0], 3);
				Assert.Equal(origin, Screen(0, 0, 0, World(autoShear), camera), new Close());
				Assert.Equal(origin, Screen(0, 0, 1, World(autoShear), camera), new Close());

				var sheared = World(autoShear);
				camera.View = Util.ViewFrom(1, 0, -5);
				VHost.Frame(camera);
				Assert.NotEqual(sheared, World(autoShear));

				autoShear.Amount = 40;
				Assert.Equal(40, VHost.SaveAndLoad(autoShear).Amount);
			}
		}

		/// <summary>
		/// Elementwise tolerance of 1e-4; GetHashCode is constant so hashing never separates values
		/// the tolerance calls equal.
		/// </summary>
		class Close : System.Collections.Generic.IEqualityComparer<float>
		{
			public bool Equals(float a, float b) { return System.Math.Abs(a - b) < 1e-4; }
			public int GetHashCode(float a) { return 0; }
		}
	}
}
