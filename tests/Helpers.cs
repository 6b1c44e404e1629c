using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using SlimDX;
using Sollemex.Kernel;
using Ventuz.Kernel.CModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sollemex.Tests
{
	/// <summary>A test's own licence: added to the licence list for the test, removed afterwards.</summary>
	sealed class TestLicence : IDisposable
	{
		public readonly License.LicenseInfo Info;

		/// <summary>
		/// With no labels the licence carries the single label "All". Its limit is a year ahead and
		/// its create date a day back, so now lies between them.
		/// </summary>
		public TestLicence(string company = "Sollemex Test", params string[] labels)
		{
			Info = New(company, DateTime.Now.AddYears(1), labels.Length > 0 ? labels : new[] { "All" });
			// LicenseInfos is a static list shared by all tests. The assembly turns off parallel
			// test runs so that no test sees another's licences.
			License.LicenseBase.LicenseInfos.Add(Info);
			// Resets after the add, so the one-time init and the one-time warning run again under
			// this licence.
			ResetStatics();
		}

		public static License.LicenseInfo New(string company, DateTime limit, params string[] labels)
		{
			var info = new License.LicenseInfo { Id = "test", Company = company, CreateDate = DateTime.Now.AddDays(-1), LimiteDate = limit };
			info.Labels.AddRange(labels);
			// A fresh GUID per licence keeps keys from different licences apart in any dictionary
			// keyed by them.
			info.Keys["key-" + Guid.NewGuid()] = company;
			return info;
		}

		public void Dispose()
		{
			License.LicenseBase.LicenseInfos.Remove(Info);
			// Resets again so the next test does not inherit state built under this licence.
			ResetStatics();
		}

		/// <summary>MetaDataHelper's one-time init, License's one-time warning and the Designer mode.</summary>
		public static void ResetStatics()
		{
			SetStatic(typeof(MetaDataHelper), "inited", false);
			SetStatic(typeof(License), "alerted", false);
			VCommonRemoting2.DesignMode = false;
		}

		static void SetStatic(Type type, string field, object value)
		{
			// A private static renamed in the plug-in makes GetField return null, and SetValue
			// then throws, so the test fails at once.
			type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
		}
	}

	static class Util
	{
		public static object Field(object target, string name)
		{
			// Finds only fields declared on the runtime type itself: private fields of a base
			// class are not returned with these flags.
			return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
		}

		/// <summary>What the action writes to the console, the engine's and the plug-in's log.</summary>
		public static string Console(Action action)
		{
			var old = System.Console.Out;
			var text = new StringWriter();
			// Synchronized so that writes from other threads do not race on the StringWriter.
			System.Console.SetOut(TextWriter.Synchronized(text));
			try { action(); }
			finally { System.Console.SetOut(old); }
			return text.ToString();
		}

		/// <summary>Runs frames until the condition holds, for 15 s at most.</summary>
		public static void FramesUntil(Func<bool> condition, Action frame)
		{
			// The first frame always runs before the condition is checked. Frames are 10 ms apart,
			// and the assert fails once 15 s have passed.
			var watch = Stopwatch.StartNew();
			while (true)
			{
				frame();
				if (condition()) return;
				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "condition not reached");
				Thread.Sleep(10);
			}
		}

		/// <summary>A left-handed perspective with a 90° field of view, near 0.1 and far 1000.</summary>
		public static readonly Matrix Perspective = new Matrix { M11 = 1, M22 = 1, M33 = 1000f / 999.9f, M34 = 1, M43 = -100f / 999.9f };

		/// <summary>A view from the eye, looking along +z.</summary>
		public static Matrix ViewFrom(float x, float y, float z)
		{
			// Only a translation by minus the eye, with no rotation. ViewFrom(0, 0, -5) puts the
			// world origin at view depth 5.
			return new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1, M41 = -x, M42 = -y, M43 = -z };
		}
	}
}
