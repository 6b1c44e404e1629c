// Stand-in for fastJSON (not served): hands on to Newtonsoft.Json.
namespace fastJSON
{
	public class JSON
	{
		public static readonly JSON Instance = new JSON();

		public T ToObject<T>(string json)
		{
			return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
		}
	}
}
