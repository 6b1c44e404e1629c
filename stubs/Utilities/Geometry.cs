// Stand-in for the maker's Utilities library (not served): geometry data, the query over a scene,
// and the view frustum.
using System;
using System.Collections.Generic;
using SlimDX;
using Ventuz.Kernel;
using Ventuz.Kernel.Engine;

namespace Utilities.Geometry
{
	public struct VertexPNT
	{
		public float X, Y, Z, NX, NY, NZ, U, V;

		public void Set(float x, float y, float z, float nx, float ny, float nz, float u, float v)
		{
			X = x; Y = y; Z = z; NX = nx; NY = ny; NZ = nz; U = u; V = v;
		}
	}

	public class GeoData<T>
	{
		public readonly List<T> Vertices = new List<T>();
		public readonly List<uint> Indices = new List<uint>();

		public int vertexCount { get { return Vertices.Count; } }

		public void AddVertex(T vertex) { Vertices.Add(vertex); }
		public void AddIndex(uint index) { Indices.Add(index); }
	}

	public interface IGeometryApiV1x2
	{
		GeometryHandle BuildGeometry<T>(GeoData<T> data);
	}

	class GeometryApi : IGeometryApiV1x2
	{
		/// <summary>A handle holding the data's vertices and indices; an empty one for null.</summary>
		public GeometryHandle BuildGeometry<T>(GeoData<T> data)
		{
			return data == null ? new GeometryHandle(new T[0], new uint[0]) : new GeometryHandle(data.Vertices.ToArray(), data.Indices.ToArray());
		}
	}
}

namespace Utilities.NQuery
{
	public static class VQuery
	{
		/// <summary>
		/// The components below root that match "Type[#name]": of that type or one derived from it, with that name,
		/// in hierarchy order.
		/// </summary>
		public static List<VComponent> QueryArrayByPath(string path, VComponent root, bool includeRoot)
		{
			var open = path.IndexOf("[#", StringComparison.Ordinal);
			var typeName = path.Substring(0, open);
			var name = path.Substring(open + 2, path.Length - open - 3);
			var found = new List<VComponent>();
			Query(root, typeName, name, found);
			return found;
		}

		static void Query(VComponent parent, string typeName, string name, List<VComponent> found)
		{
			foreach (var child in parent.Children)
			{
				if (child.Name == name && IsOfType(child.GetType(), typeName))
					found.Add(child);
				Query(child, typeName, name, found);
			}
		}

		static bool IsOfType(Type type, string typeName)
		{
			for (; type != null; type = type.BaseType)
				if (type.Name == typeName)
					return true;
			return false;
		}
	}
}

namespace Utilities.Map
{
	/// <summary>
	/// The view frustum of a world-view and a projection matrix (row vectors, Direct3D clip depth 0..w),
	/// as six planes in the space that the world-view matrix maps to view space.
	/// </summary>
	public class Frustum
	{
		readonly double[][] planes = new double[6][];
		Matrix wv;

		public static Frustum FromMatrix(Matrix wv, Matrix p)
		{
			var frustum = new Frustum();
			frustum.Update(wv, p);
			return frustum;
		}

		public void Update(Matrix wv, Matrix p)
		{
			this.wv = wv;
			var m = wv * p;
			double[] x = { m.M11, m.M21, m.M31, m.M41 }, y = { m.M12, m.M22, m.M32, m.M42 },
				z = { m.M13, m.M23, m.M33, m.M43 }, w = { m.M14, m.M24, m.M34, m.M44 };
			planes[0] = Plane(w, x, 1);
			planes[1] = Plane(w, x, -1);
			planes[2] = Plane(w, y, 1);
			planes[3] = Plane(w, y, -1);
			planes[4] = Plane(z, z, 0);
			planes[5] = Plane(w, z, -1);
		}

		static double[] Plane(double[] a, double[] b, double sign)
		{
			var plane = new double[4];
			for (int i = 0; i < 4; i++)
				plane[i] = a[i] + sign * b[i];
			var length = Math.Sqrt(plane[0] * plane[0] + plane[1] * plane[1] + plane[2] * plane[2]);
			if (length > 0)
				for (int i = 0; i < 4; i++)
					plane[i] /= length;
			return plane;
		}

		static double Distance(double[] plane, Vector3 point)
		{
			return plane[0] * point.X + plane[1] * point.Y + plane[2] * point.Z + plane[3];
		}

		public bool IsSphereInFrustum(Vector3 center, float r)
		{
			foreach (var plane in planes)
				if (Distance(plane, center) < -r)
					return false;
			return true;
		}

		/// <summary>False only when all corners lie outside one plane.</summary>
		public bool IsBoxInFrustum(Vector3[] corners)
		{
			foreach (var plane in planes)
			{
				var outside = true;
				foreach (var corner in corners)
					if (Distance(plane, corner) >= 0)
						outside = false;
				if (outside)
					return false;
			}
			return true;
		}

		public float EyeDistanceSquared(Vector3 point)
		{
			var x = point.X * wv.M11 + point.Y * wv.M21 + point.Z * wv.M31 + wv.M41;
			var y = point.X * wv.M12 + point.Y * wv.M22 + point.Z * wv.M32 + wv.M42;
			var z = point.X * wv.M13 + point.Y * wv.M23 + point.Z * wv.M33 + wv.M43;
			return x * x + y * y + z * z;
		}

		public float EyeDistance(Vector3 point) { return (float)Math.Sqrt(EyeDistanceSquared(point)); }
	}
}
