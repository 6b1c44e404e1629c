// Stand-in for the Ventuz engine (assembly Ventuz.Kernel): the component model that the plug-in's
// nodes derive from. Plain: it keeps values and flags so that the nodes run outside the engine.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Ventuz.Kernel.Gfx;
using Ventuz.Kernel.IO;

namespace Ventuz.Kernel
{
	/// <summary>Update groups.</summary>
	[Flags]
	public enum BGroup
	{
		None = 0,
		Geometry = 1,
		Post = 64,
		Prepare = 128,
		Initialize = 256,
		Special0 = 512,
		Upwards = 1024,
		OutputData = 32768,
	}

	/// <summary>Invalid groups of an abs node; they share their bits with BGroup.</summary>
	[Flags]
	public enum AbsGroup
	{
		World = 2,
		View = 4,
		Projection = 8,
		Local0 = 16,
		Connected = 524288,
	}

	public enum VPopup { Once, Modal }

	[AttributeUsage(AttributeTargets.Class)]
	public class MetaDataAttribute : Attribute { }

	public interface IValueGenerator { }

	public interface IFinalDeserializationCallback
	{
		void OnDeserialization(object sender, StreamingContext context);
	}

	public interface ILocalTransformation
	{
		SlimDX.Matrix GetLocalMatrix(out bool isIdentity);
	}

	public class VSite { }

	public static class VLog
	{
		public static void Info(string message) { Write("Info", null, message); }
		public static void Info(object sender, string message) { Write("Info", sender, message); }
		public static void Warning(object sender, string message, VPopup popup) { Write("Warning", sender, message); }
		public static void Error(object sender, string message, VPopup popup) { Write("Error", sender, message); }

		static void Write(string level, object sender, string message)
		{
			Console.WriteLine("[{0}] {1}: {2}", level, (sender as VComponent)?.Name ?? sender, message);
		}
	}

	public class VComponent : IDisposable
	{
		public string Name { get; private set; }
		public Guid ID { get; private set; }
		public VComponent Parent { get; private set; }
		public List<VComponent> Children { get; private set; }
		public VPropertyCollection Properties { get; private set; }
		public bool Blocked { get; set; }
		public event EventHandler Disposing;
		protected bool __inactive;
		internal BGroup changedGroups;

		public VComponent(VSite site, string name)
		{
			Init(name, Guid.NewGuid());
		}

		void Init(string name, Guid id)
		{
			Name = name;
			ID = id;
			Children = new List<VComponent>();
			Properties = new VPropertyCollection();
		}

		/// <summary>Links a component below this one.</summary>
		public T Add<T>(T child) where T : VComponent
		{
			child.Parent = this;
			Children.Add(child);
			return child;
		}

		protected internal virtual BGroup InputGroups { get { return BGroup.None; } }

		protected internal virtual BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) { return groups; }

		protected internal virtual void Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.Write(Name);
			serializer.Write(ID);
		}

		protected internal virtual void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			Init((string)deserializer.ReadObject(), (Guid)deserializer.ReadObject());
		}

		public void Dispose()
		{
			Disposing?.Invoke(this, EventArgs.Empty);
		}
	}

	public class VPropertyCollection
	{
		readonly Dictionary<string, VProperty> properties = new Dictionary<string, VProperty>();

		public VProperty this[string name]
		{
			get
			{
				lock (properties)
				{
					if (!properties.TryGetValue(name, out var property))
						properties[name] = property = new VProperty();
					return property;
				}
			}
		}
	}

	public class VProperty
	{
		volatile object value;

		public object GetValue(object component) { return value; }
		public void SetValue(object component, object value) { this.value = value; }
	}

	public class VLinkable : VComponent
	{
		protected internal AbsNodeList absNodes;

		public VLinkable(VSite site, string name) : base(site, name) { }

		/// <summary>The abs nodes of this linkable, once the host has connected it.</summary>
		public AbsNodeList AbsNodes { get { return absNodes; } }

		protected internal virtual AbsNodeBase CreateAbsNode() { return new AbsNode(this); }
	}

	public class VSingleLinkable : VLinkable
	{
		public VSingleLinkable(VSite site, string name) : base(site, name) { }
	}

	public class VLinkableContainer : VLinkable
	{
		public VLinkableContainer(VSite site, string name) : base(site, name) { }
	}

	/// <summary>The layer level of a scene.</summary>
	public class VModuleMainContainer : VLinkableContainer
	{
		public VModuleMainContainer(VSite site, string name) : base(site, name) { }
	}

	/// <summary>A value holder: SetValue tells whether the value changed, and marks its group as changed on the owner.</summary>
	public abstract class VValue
	{
		protected readonly BGroup group;
		protected VComponent owner;

		protected VValue(BGroup group, VComponent owner)
		{
			this.group = group;
			this.owner = owner;
			owner.changedGroups |= group;
		}

		internal VValue CopyFor(VComponent newOwner)
		{
			var copy = (VValue)MemberwiseClone();
			copy.owner = newOwner;
			newOwner.changedGroups |= group;
			return copy;
		}
	}

	public class VValue<T> : VValue
	{
		T value;

		public VValue(BGroup group, VComponent owner, T value) : base(group, owner) { this.value = value; }

		public T Value { get { return value; } }

		public bool SetValue(T value)
		{
			if (EqualityComparer<T>.Default.Equals(this.value, value))
				return false;
			this.value = value;
			owner.changedGroups |= group;
			return true;
		}
	}

	public class VString : VValue<string> { public VString(BGroup group, VComponent owner, string value) : base(group, owner, value) { } }
	public class VSingle : VValue<float> { public VSingle(BGroup group, VComponent owner, float value) : base(group, owner, value) { } }
	public class VBoolean : VValue<bool> { public VBoolean(BGroup group, VComponent owner, bool value) : base(group, owner, value) { } }
	public class VMatrix : VValue<SlimDX.Matrix> { public VMatrix(BGroup group, VComponent owner, SlimDX.Matrix value) : base(group, owner, value) { } }
}
