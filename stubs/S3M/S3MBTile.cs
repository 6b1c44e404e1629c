// Stand-in for SuperMap's S3M library (the S3MB tile reader, not served). Reading SuperMap's binary
// layout would outgrow its callers, so this reads the same entities from a JSON tile file.
using System.Collections.Generic;
using System.IO;
using S3M.ModelEntities;

namespace S3M
{
	public class S3MBTile
	{
		public Shell shell;
		public Model model;

		public static S3MBTile FromFile(string path)
		{
			return Newtonsoft.Json.JsonConvert.DeserializeObject<S3MBTile>(File.ReadAllText(path));
		}
	}

	public class Shell { public PatchLod patchLod; }
	public class PatchLod { public List<Patch> patches; }

	public class Patch
	{
		public Sphere boundingSphere;
		public float lodFactor;
		public string strChildTile;
		public List<Geode> geodes;
	}

	public class Sphere { public double x, y, z, r; }
	public class Geode { public List<string> skeletonNames; }

	public class Model
	{
		public List<Texture> textures;
		/// <summary>The material group as JSON text, as S3MB keeps it.</summary>
		public string materials;
		public List<Skeleton> skeletons;
	}

	public class S3MMaterialGroup { public List<S3MMaterial> material; }
	public class S3MMaterial { public MaterialInfo material; }

	public class MaterialInfo
	{
		public string id;
		public List<TextureUnitStateItem> textureunitstates;
	}

	public class TextureUnitStateItem { public TextureUnitState textureunitstate; }
	public class TextureUnitState { public string id; }
}

namespace S3M.ModelEntities
{
	public enum VertexIndexType { VIT_16BIT, VIT_32BIT }

	public class Texture
	{
		public string strName;
		public TextureData texData;
	}

	public class TextureData { public byte[] ddsData; }

	public class Skeleton
	{
		public string name;
		public VertexDataPackage dataPack;
		public List<IndexPackage> indexPacks;
	}

	public class VertexDataPackage
	{
		public int vertexCount;
		public int vertexDimension;
		public float[] vertexData;
		public List<TextureCoords> textureCoords;
	}

	public class TextureCoords
	{
		public int dimension;
		public float[] data;
	}

	public class IndexPackage
	{
		public VertexIndexType enIndexType;
		public int indexCount;
		public ushort[] indexData16;
		public uint[] indexData32;
		public List<string> passNames;
	}
}
