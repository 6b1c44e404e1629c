// Stand-in for the Ventuz scene serializer: keeps what a component writes in memory.
using System.Collections.Generic;

namespace Ventuz.Kernel.IO
{
	public interface ISerializer
	{
		void WriteVersion(byte version);
		void Write(object value);
	}

	public interface IDeserializer
	{
		int ReadVersion(int maxVersion);
		object ReadObject();
	}

	public class MemorySerializer : ISerializer, IDeserializer
	{
		readonly List<object> items = new List<object>();
		int position;

		/// <summary>The component being loaded: value holders read back belong to it.</summary>
		public VComponent Owner { get; set; }

		public void WriteVersion(byte version) { items.Add(version); }
		public void Write(object value) { items.Add(value); }

		public int ReadVersion(int maxVersion) { return (byte)items[position++]; }

		public object ReadObject()
		{
			var value = items[position++];
			return value is VValue holder ? holder.CopyFor(Owner) : value;
		}
	}
}
