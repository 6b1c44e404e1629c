// Stand-in for SlimDX (not served): Matrix and Vector3 with real math (row vectors, as Direct3D);
// the Direct3D11 device and textures are plain holders.
using System;
using System.Runtime.InteropServices;

namespace SlimDX
{
	public struct Vector3
	{
		public float X, Y, Z;

		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
	}

	public struct Matrix
	{
		public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

		public static Matrix Identity { get { return new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1 }; } }

		float[] ToArray() { return new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 }; }

		static Matrix FromArray(float[] m)
		{
			return new Matrix { M11 = m[0], M12 = m[1], M13 = m[2], M14 = m[3], M21 = m[4], M22 = m[5], M23 = m[6], M24 = m[7],
				M31 = m[8], M32 = m[9], M33 = m[10], M34 = m[11], M41 = m[12], M42 = m[13], M43 = m[14], M44 = m[15] };
		}

		public static Matrix operator *(Matrix left, Matrix right)
		{
			float[] a = left.ToArray(), b = right.ToArray(), r = new float[16];
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++)
					for (int k = 0; k < 4; k++)
						r[i * 4 + j] += a[i * 4 + k] * b[k * 4 + j];
			return FromArray(r);
		}

		/// <summary>Inverts this matrix in place (Gauss-Jordan with partial pivoting).</summary>
		public void Invert()
		{
			var m = ToArray();
			var a = new double[4, 8];
			for (int i = 0; i < 4; i++)
			{
				for (int j = 0; j < 4; j++)
					a[i, j] = m[i * 4 + j];
				a[i, i + 4] = 1;
			}
			for (int c = 0; c < 4; c++)
			{
				int p = c;
				for (int r = c + 1; r < 4; r++)
					if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
				if (a[p, c] == 0) return;
				for (int j = 0; j < 8; j++) { var t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
				var d = a[c, c];
				for (int j = 0; j < 8; j++) a[c, j] /= d;
				for (int r = 0; r < 4; r++)
				{
					if (r == c) continue;
					var f = a[r, c];
					for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
				}
			}
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++)
					m[i * 4 + j] = (float)a[i, j + 4];
			this = FromArray(m);
		}
	}
}

namespace SlimDX.Direct3D11
{
	public class Device
	{
	}

	public class Texture2D : IDisposable
	{
		/// <summary>
		/// Here this points to that copied buffer, not to a Direct3D texture interface as in
		/// SlimDX.
		/// </summary>
		public IntPtr ComPointer { get; private set; }

		/// <summary>
		/// The device argument is ignored here, and the bytes are copied unchanged into unmanaged
		/// memory. SlimDX instead decodes the image data and creates a GPU texture on that device.
		/// </summary>
		public static Texture2D FromMemory(Device device, byte[] memory)
		{
			var texture = new Texture2D { ComPointer = Marshal.AllocHGlobal(memory.Length) };
			Marshal.Copy(memory, 0, texture.ComPointer, memory.Length);
			return texture;
		}

		public void Dispose()
		{
			if (ComPointer != IntPtr.Zero) Marshal.FreeHGlobal(ComPointer);
			ComPointer = IntPtr.Zero;
		}
	}
}
