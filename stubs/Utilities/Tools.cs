// Stand-in for the maker's Utilities library (not served): the log, the settings file, the service
// registry, the device handle, the licence keys and the Fairy server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Utilities.Tools
{
	public static class Log
	{
		public static void Info(string message) { Write("Info", null, message); }
		public static void Info(object sender, string message) { Write("Info", sender, message); }
		public static void Warning(object sender, string message) { Write("Warning", sender, message); }
		public static void Error(string message) { Write("Error", null, message); }
		public static void Error(object sender, string message) { Write("Error", sender, message); }

		static void Write(string level, object sender, string message)
		{
			Console.WriteLine("[{0}] {1}: {2}", level, (sender as Ventuz.Kernel.VComponent)?.Name ?? sender, message);
		}
	}
}

namespace Utilities
{
	public delegate void ConfigChangedHandler(object sender, string key, string value);

	/// <summary>The settings: key=value lines of config.ini in the current folder, watched for changes.</summary>
	public static class ConfigManager
	{
		static readonly Dictionary<string, List<ConfigChangedHandler>> handlers = new Dictionary<string, List<ConfigChangedHandler>>();
		static Dictionary<string, string> watched;
		static Timer watcher;

		static string FilePath { get { return Path.Combine(Environment.CurrentDirectory, "config.ini"); } }

		static Dictionary<string, string> Read()
		{
			var values = new Dictionary<string, string>();
			if (File.Exists(FilePath))
				foreach (var line in File.ReadAllLines(FilePath))
				{
					var eq = line.IndexOf('=');
					if (eq > 0)
						values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
				}
			return values;
		}

		public static string GetConfig(string key, ConfigChangedHandler handler)
		{
			lock (handlers)
			{
				if (watcher == null)
				{
					watched = Read();
					watcher = new Timer(_ => Watch(), null, 100, 100);
				}
				if (handler != null)
				{
					if (!handlers.ContainsKey(key))
						handlers[key] = new List<ConfigChangedHandler>();
					handlers[key].Add(handler);
				}
			}
			Read().TryGetValue(key, out var value);
			return value;
		}

		public static void RemoveHandle(string key, ConfigChangedHandler handler)
		{
			lock (handlers)
				if (handlers.ContainsKey(key))
					handlers[key].Remove(handler);
		}

		static void Watch()
		{
			var calls = new List<Action>();
			lock (handlers)
			{
				Dictionary<string, string> now;
				try { now = Read(); }
				catch (IOException) { return; }
				foreach (var key in now.Keys.Union(watched.Keys))
				{
					now.TryGetValue(key, out var value);
					watched.TryGetValue(key, out var old);
					if (value != old && handlers.ContainsKey(key))
						foreach (var handler in handlers[key].ToArray())
							calls.Add(() => handler(FilePath, key, value));
				}
				watched = now;
			}
			foreach (var call in calls)
				call();
		}
	}

	/// <summary>The registry of services.</summary>
	public static class Factory
	{
		static readonly Dictionary<Type, object> services = new Dictionary<Type, object>
		{
			{ typeof(Geometry.IGeometryApiV1x2), new Geometry.GeometryApi() },
		};

		public static object GetService(Type type)
		{
			services.TryGetValue(type, out var service);
			return service;
		}
	}

	public static class VentuzDeviceHandle
	{
		static readonly SlimDX.Direct3D11.Device device = new SlimDX.Direct3D11.Device();

		/// <summary>The renderer's SlimDX device.</summary>
		public static SlimDX.Direct3D11.Device GetDevice() { return device; }
	}
}

namespace Utilities.Fairy
{
	/// <summary>Plain stand-in for the Fairy server: records what it is told.</summary>
	public class FairyServer : IDisposable
	{
		public object Owner;
		public long Ticks;
		public bool Disposed;

		public void ServerInit(object owner) { Owner = owner; }
		public void tick(long ticks) { Ticks = ticks; }
		public void Dispose() { Disposed = true; }
	}
}

/// <summary>The keys of the licences in force; License finds this class by reflection.</summary>
public static class Authorization
{
	public static readonly Dictionary<string, string[]> Keys = new Dictionary<string, string[]>();

	public static void AddNewKey(string key, string value, string hash)
	{
		lock (Keys)
			Keys[key] = new[] { value, hash };
	}
}
