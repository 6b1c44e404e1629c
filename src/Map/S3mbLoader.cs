/*
 * Streams tiled 3D models into a scene by binding pooled scene nodes to meshes and textures read
 * from tile files. S3mbLoader takes world, view and projection from its absolute node on each
 * prepare pass and passes world·view and projection to a TileControler. The TileControler reads
 * the folder's .scp JSON and starts several loading threads plus one frustum thread. The frustum
 * thread picks the visible patches by eye distance, frustum test and a node budget, and queues
 * child tiles for finer detail. It then moves pooled TileNodes between the patches that stop
 * showing and those that start. Loaded tiles fill pooled TileVMesh and TileVTexture objects, and
 * tiles not reached for about ten seconds are disposed.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Utilities;
using Utilities.NQuery;
using Utilities.Map;

using Ventuz.Kernel;
using Ventuz.Kernel.Engine;
using Ventuz.Kernel.Gfx;
using Ventuz.Kernel.Sys;
using Ventuz.Kernel.Util;
using Ventuz.Kernel.IO;
using Ventuz.Kernel.CModel;
using Utilities.Tools;

using Sollemex.Kernel;

using SlimDX;
using SlimDX.Direct3D11;
using System.Runtime.Serialization;
using System.Threading;
using System.Security.Policy;



namespace Sollemex.Map {
	/// <summary>
	/// Scene node that owns at most one TileControler at a time. The controller is built lazily on
	/// the first connected prepare pass, and again on the Reset event or when the "s3mb.path"
	/// config value changes.
	/// </summary>
	[MetaData]
    [KfNodeAttr]
	public class S3mbLoader : VSingleLinkable, IValueGenerator{

        /// <summary>
        /// Root folder of the tile set. It is filled from the "s3mb.path" config entry at
        /// construction and deserialization and by pathChanged, and controlerInit reads it when it
        /// builds a controller.
        /// </summary>
        protected VString _ScpPath;
        [VBindable(VBindableSupport.Set)]
        [VCategory("Setup")]
        [System.ComponentModel.DefaultValue("")]
        public String ScpPath{
            get {return _ScpPath.Value;}
            set { _ScpPath.SetValue(value); }
        }

        /// <summary>
        /// Rebuilds the controller from the current path, which drops every loaded tile and
        /// restarts the worker threads.
        /// </summary>
        [VCategory("Event")]
        void Method_Reset(object sender, EventArgs e)
        {
            controlerInit();
        }

        /// <summary>
        /// Overwritten in ValidateComponent2 from the absolute node whenever ABS has flagged a
        /// world change. It is also serialized together with _View and _Projection.
        /// </summary>
        protected VMatrix _World;
        [VBindable(VBindableSupport.Set)]
        [VCategory("Matrices")]
        [Sort(1 , 0)]
        public SlimDX.Matrix World {
            get { return _World.Value;}
            set { _World.SetValue(value);}
        }

        protected VMatrix _View;
        [VBindable(VBindableSupport.Set)]
        [VCategory("Matrices")]
        [Sort(2 , 0)]
        public SlimDX.Matrix View {
            get { return _View.Value; }
            set { _View.SetValue(value); }
        }

        protected VMatrix _Projection;
        [VBindable(VBindableSupport.Set)]
        [VCategory("Matrices")]
        [Sort(3 , 0)]
        public SlimDX.Matrix Projection {
            get { return _Projection.Value; }
            set { _Projection.SetValue(value); }
        }

        /// <summary>
        /// Both groups are needed so that ValidateComponent2 is called with BGroup.Prepare set,
        /// which is where the matrices are gathered and sent to the controller.
        /// </summary>
        protected override BGroup InputGroups {
            get {
                return BGroup.Geometry | BGroup.Prepare;
            }
        }

        
        /// <summary>
        /// Set by ABS.Validate2 when the matching absolute group is invalidated, and read and
        /// cleared by the next ValidateComponent2. Unflagged matrices keep their previous values.
        /// </summary>
        bool worldChanged,viewChanged,projectionChanged;
        /// <summary>
        /// Makes the first connected, unblocked prepare pass create the controller once. Later
        /// rebuilds go through controlerInit directly.
        /// </summary>
        bool _inited = false;
        /// <summary>
        /// Stays null before the first connected pass, when the path is blank, or when construction
        /// threw. Every use goes through ?. for this reason.
        /// </summary>
        TileControler tileControler;

        /// <summary>
        /// All three matrices start as identity. The path is read from config, and pathChanged is
        /// registered as the change handler for that key, with a missing value becoming an empty
        /// string.
        /// </summary>
        public S3mbLoader(VSite site, string name) : base(site, name){
            MetaDataHelper.Init();
            _World = new VMatrix(BGroup.Geometry, this, Ventuz.Kernel.Gfx.MatrixEx.Identity);
            _View = new VMatrix(BGroup.Geometry, this, Ventuz.Kernel.Gfx.MatrixEx.Identity);
            _Projection = new VMatrix(BGroup.Geometry, this, Ventuz.Kernel.Gfx.MatrixEx.Identity);

            _ScpPath = new VString(BGroup.Geometry, this ,  "");
            _ScpPath.SetValue(
                ConfigManager.GetConfig("s3mb.path" , pathChanged) ?? ""
            );
            // Dispose hides the base member with new, so it runs only through this Disposing
            // subscription or a direct call on this type.
            Disposing += (sender, e) => Dispose();
        }

        /// <summary>
        /// Unregisters the config handler so later path changes can no longer rebuild a controller,
        /// then disposes the controller. That stops its threads and frees its tiles.
        /// </summary>
        public new void Dispose(){
            ConfigManager.RemoveHandle("s3mb.path" , pathChanged);
            tileControler?.Dispose();
            tileControler = null;

        }

        /// <summary>
        /// Writes version 1 and then the three matrices in a fixed order that Deserialize must read
        /// back the same way. The path is not written because it always comes from config.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context){
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_World);
            serializer.Write(_View);
            serializer.Write(_Projection);
        }

        /// <summary>
        /// Reads the matrices in the order Serialize wrote them. It then repeats the constructor's
        /// path setup and Disposing hookup, because the constructor does not run on this path.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context){
            MetaDataHelper.Init();
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _World = (VMatrix)deserializer.ReadObject();
            _View = (VMatrix)deserializer.ReadObject();
            _Projection = (VMatrix)deserializer.ReadObject();
            _ScpPath = new VString(BGroup.Geometry, this ,  "");
            _ScpPath.SetValue(
                ConfigManager.GetConfig("s3mb.path" , pathChanged) ?? ""
            );
            Disposing += (sender, e) => Dispose();
        }

        /// <summary>
        /// Runs only on the prepare pass while the node is active, and adds OutputData on every
        /// such pass. It uses the first absolute node only, and replaces only the matrices flagged
        /// since the last pass.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups){
            if((groups & BGroup.Prepare) != 0 && !__inactive){
                groups |= BGroup.OutputData;
                if(absNodes != null && absNodes.Count > 0){
                    var world = SlimDX.Matrix.Identity;
                    var view = SlimDX.Matrix.Identity;
                    var projection = SlimDX.Matrix.Identity;
                    // Only the first absolute node is consulted, even if several are attached.
                    AbsNodeBase abs = absNodes.Nodes[0];
                    if(abs.IsConnected() && abs.BlockFlags == 0){
                        if(worldChanged) world = ((IAbsWorld)abs).WorldMatrix;
                        if(viewChanged) view = ((IAbsView)abs).ViewMatrix;
                        // Unlike world and view, the projection is computed on demand for this
                        // device.
                        if(projectionChanged) projection = ((IAbsProjection)abs).GetProjectionMatrix(device, RenderSetupManipulator.Projection, null);
                        if(worldChanged && _World.SetValue(world)) groups |= BGroup.OutputData;
                        if(viewChanged && _View.SetValue(view)) groups |= BGroup.OutputData;
                        if(projectionChanged && _Projection.SetValue(projection)) groups |= BGroup.OutputData;
                        // Runs once per instance. If controlerInit failed or the path was blank,
                        // no further attempt is made here.
                        if(!_inited){
                            _inited = true;
                            if(tileControler == null){
                                controlerInit();
                            }
                        }
                        // SlimDX uses row vectors, so World * View maps model space to view space.
                        // The controller combines this with the projection to build its frustum.
                        tileControler?.UpdateWVP(_World.Value * _View.Value, _Projection.Value);
                    }
                    // Cleared even when the node is disconnected or blocked, so a change seen in
                    // that state is not applied until ABS flags it again.
                    worldChanged = viewChanged = projectionChanged = false;
                }
            }
            return groups;
        }

        /// <summary>
        /// Config callback for "s3mb.path". It stores the new value and rebuilds the controller at
        /// once, so tiles from the old path are discarded.
        /// </summary>
        void pathChanged(object sender, string key, string value){
            _ScpPath.SetValue(
                value
                );
            controlerInit();
        }

        /// <summary>
        /// Disposes the old controller before anything else, which waits for its threads to finish,
        /// then builds a new one only for a non-blank path. A thrown exception is logged with its
        /// stack trace and leaves tileControler null.
        /// </summary>
        void controlerInit()
        {
            try
            {
                tileControler?.Dispose();
                tileControler = null;
                if (!string.IsNullOrWhiteSpace(this._ScpPath.Value))
                {
                    // The components matched by this query path become the fixed pool of scene
                    // nodes that tiles are drawn into. Each one must be a VLinkable.
                    tileControler = new TileControler(this._ScpPath.Value, VQuery.QueryArrayByPath("VLinkableContainer[#nTileLoader]", this, false), this);
                }
                else
                {
                    Log.Warning(this, "S3MB Cannot get config: s3mb.path");
                }

            }
            catch (Exception e)
            {
                Log.Error(this, "S3MB " + e.StackTrace);
            }

        }

        /// <summary>
        /// Supplies the ABS node through which world, view and projection reach this loader.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode() {
            return new ABS(this);
        }

        /// <summary>
        /// Axis-aligned box of a root tile, read from the .scp JSON. Vectors and Center cache their
        /// first result, so ToLeftHand must run before either is read.
        /// </summary>
        public class BoundingBox {
            public Vector3 max;
            public Vector3 min;

            /// <summary>
            /// Swaps y and z of both corners, so max (10, 20, 30) becomes (10, 30, 20). Vertex
            /// positions and patch spheres get the same swap, which keeps boxes aligned with the
            /// meshes.
            /// </summary>
            public void ToLeftHand(){
                max = new Vector3{x = max.x, y = max.z, z = max.y};
                min = new Vector3{x = min.x, y = min.z, z = min.y};
            }

            SlimDX.Vector3[] vectors;
            /// <summary>
            /// Returns the eight corners, cast to float, for the frustum box test. The array is
            /// built once and reused.
            /// </summary>
            public SlimDX.Vector3[] Vectors {
                get {
                    if(vectors != null) return vectors;
                    vectors = new SlimDX.Vector3[8];
                    vectors[0] = new SlimDX.Vector3((float)min.x,(float)min.y,(float)min.z );
                    vectors[1] = new SlimDX.Vector3((float)max.x,(float)max.y,(float)max.z );
                    vectors[2] = new SlimDX.Vector3((float)max.x,(float)min.y,(float)min.z );
                    vectors[3] = new SlimDX.Vector3((float)min.x,(float)max.y,(float)min.z );
                    vectors[4] = new SlimDX.Vector3((float)min.x,(float)min.y,(float)max.z );
                    vectors[5] = new SlimDX.Vector3((float)max.x,(float)max.y,(float)min.z );
                    vectors[6] = new SlimDX.Vector3((float)min.x,(float)max.y,(float)max.z );
                    vectors[7] = new SlimDX.Vector3((float)max.x,(float)min.y,(float)max.z );
                    return vectors;
                }
            }

            SlimDX.Vector3? center;
            /// <summary>
            /// Midpoint of min and max, cached after the first read. For example, min (0, 0, 0) and
            /// max (10, 4, 2) give (5, 2, 1).
            /// </summary>
            public SlimDX.Vector3 Center{
                get {
                    if(center.HasValue){
                        return center.Value;
                    } else {
                        center
                         = new SlimDX.Vector3(
                             (float)(min.x+ max.x) * 0.5f,
                            (float)(min.y + max.y) *0.5f,
                            (float)(min.z + max.z) *0.5f
                        );
                        return center.Value;
                    }
                }
            }

            /// <summary>
            /// Double-precision target for JSON deserialization. It is distinct from
            /// SlimDX.Vector3, which the box converts to when building Vectors and Center.
            /// </summary>
            public class Vector3{
                public double x;
                public double y;
                public double z;
            }
        }

        /// <summary>
        /// Patch bounding sphere. TileData.Load passes the file's y and z already swapped, and
        /// Center and R give float values for the frustum tests.
        /// </summary>
        public class BoundingSphere {
            public double r;
            SlimDX.Vector3 center;
            public BoundingSphere(double x, double y, double z, double r){
                center = new SlimDX.Vector3((float)x, (float)y, (float)z);
                this.r = r;
            }
            public Vector3 Center { get { return center;} }
            public float R { get { return (float)r; } }
        }

        /// <summary>
        /// One root entry of the .scp file. Its url is relative to the folder holding the .scp and
        /// is resolved by TileData.FromScpTile.
        /// </summary>
        public class ScpTile {
            public BoundingBox boundingBox;
            public String url;
        }

        /// <summary>
        /// Root object of the .scp JSON. Of its members, only tiles is read by the controller.
        /// </summary>
        public class ScpInfo{
            public String asset;
            public String crs;
            public String dataType;
            public String lodType;
            public List<ScpTile> tiles;
        }

        /// <summary>
        /// Tree-shaped description of a tile with its level, model path, range settings and child
        /// tiles.
        /// </summary>
        public class TileInfo {
            public BoundingBox boundingBox;
            public int lodNum;
            public String modelPath;
            public int rangeMode;
            public double rangeValue;
            public List<TileInfo> children;
        }

        /// <summary>
        /// Pooled holder of one skeleton's geometry. TileVResManager hands instances out and takes
        /// them back, and each reuse replaces the geometry and material through UpdateData.
        /// </summary>
        public class TileVMesh : IDisposable{
            public Ventuz.Kernel.Gfx.VResMesh Mesh;
            public TileVMaterial Material;
            public TileVMesh(SlimDX.Direct3D11.Device device , Utilities.Geometry.IGeometryApiV1x2 geometryApi){
                this.device = device;
                this.geometryApi = geometryApi;
                Mesh = new VResMesh(VCommonRemoting2.Renderer.ResourceManager, VCommonRemoting2.Renderer.Device);
            }

            SlimDX.Direct3D11.Device device;
            Utilities.Geometry.IGeometryApiV1x2 geometryApi;

            /// <summary>
            /// Builds position/normal/texcoord vertices using vertexDimension as the stride. With
            /// dimension 3, vertex 2 starts at float 6. Normals are zero and only the first two
            /// components of the first texture coordinate set are used.
            /// </summary>
            public void UpdateData(S3M.ModelEntities.Skeleton skeleton, Dictionary<string, TileVMaterial> mats){
                var geoData = new Utilities.Geometry.GeoData<Utilities.Geometry.VertexPNT>();
                // Read from a GeoData that has no vertices added yet. When it is zero, indices are
                // copied unchanged; otherwise each one is shifted by it.
                var startVertexIndex = (uint)geoData.vertexCount;
                var vertexData = skeleton.dataPack;
                var textureCoord0 = vertexData.textureCoords[0];
                for(var i = 0; i < vertexData.vertexCount ; i ++){
                    var vertex = new Utilities.Geometry.VertexPNT();
                    var vertexDimension = vertexData.vertexDimension;
                    var vertexStart = i * vertexDimension;
                    var textureStart = i * textureCoord0.dimension;
                    // Positions are stored as (x, z, y). That swap is a mirror, which flips
                    // triangle orientation, so the index loops below swap each triangle's second
                    // and third indices to restore the winding.
                    vertex.Set(
                        vertexData.vertexData[vertexStart + 0],
                        vertexData.vertexData[vertexStart + 2],
                        vertexData.vertexData[vertexStart + 1],
                        0f,0f,0f,
                        textureCoord0.data[textureStart + 0],
                        textureCoord0.data[textureStart + 1]
                    );
                    geoData.AddVertex(vertex);
                }



                // Only the first index pack is used. Each loop step reads three indices, and the
                // 16-bit or 32-bit array is chosen by enIndexType.
                var indexData = skeleton.indexPacks[0];
                if(startVertexIndex == 0){
                    if(indexData.enIndexType == S3M.ModelEntities.VertexIndexType.VIT_16BIT){
                        for(var i = 0 ; i < indexData.indexCount ; i += 3 ){
                            geoData.AddIndex(indexData.indexData16[i]);
                            geoData.AddIndex(indexData.indexData16[i + 2]);
                            geoData.AddIndex(indexData.indexData16[i + 1]);
                        }
                    } else {
                        for(var i = 0 ; i < indexData.indexCount ; i += 3 ){
                            geoData.AddIndex(indexData.indexData32[i]);
                            geoData.AddIndex(indexData.indexData32[i + 2]);
                            geoData.AddIndex(indexData.indexData32[i + 1]);
                        }
                    }
                }
                else {
                    if(indexData.enIndexType == S3M.ModelEntities.VertexIndexType.VIT_16BIT){
                        for(var i = 0 ; i < indexData.indexCount ; i += 3 ){
                            geoData.AddIndex(startVertexIndex + indexData.indexData16[i]);
                            geoData.AddIndex(startVertexIndex + indexData.indexData16[i + 2]);
                            geoData.AddIndex(startVertexIndex + indexData.indexData16[i + 1]);
                        }
                    } else {
                        for(var i = 0 ; i < indexData.indexCount ; i += 3 ){
                            geoData.AddIndex(startVertexIndex + indexData.indexData32[i]);
                            geoData.AddIndex(startVertexIndex + indexData.indexData32[i + 2]);
                            geoData.AddIndex(startVertexIndex + indexData.indexData32[i + 1]);
                        }
                    }
                }
                var geo = geometryApi.BuildGeometry(geoData);
                Mesh.SetGeometry((Ventuz.Kernel.Engine.GeometryHandle)geo);
                // The material is looked up by the first pass name of the first index pack. An
                // unknown name throws KeyNotFoundException, which TileData.Load catches and turns
                // into State.Fault.
                Material = mats[skeleton.indexPacks[0].passNames[0]];
                }

            /// <summary>
            /// Replaces the mesh geometry with what the geometry service builds from null data,
            /// then drops the mesh reference so a second call leaves it alone.
            /// </summary>
            public void Dispose()
            {
                if (Mesh != null){
                    Mesh.SetGeometry((Ventuz.Kernel.Engine.GeometryHandle)geometryApi.BuildGeometry((Utilities.Geometry.GeoData<object>)null));
                }
                Mesh = null;
            }
        }

        /// <summary>
        /// Binds a material id to the texture named by its first texture unit state. Textures must
        /// therefore be built before materials.
        /// </summary>
        public class TileVMaterial{
            public string Id;
            public TileVTexture Texture;
            /// <summary>
            /// Throws KeyNotFoundException when the texture unit names a texture that is not in the
            /// dictionary.
            /// </summary>
            public static TileVMaterial FromEntity(S3M.S3MMaterial material, Dictionary<string, TileVTexture> textures){
                var mat = new TileVMaterial();
                mat.Id = material.material.id;
                mat.Texture = textures[material.material.textureunitstates[0].textureunitstate.id];
                return mat;
            }

            /// <summary>
            /// Keys the result by material id. If two materials share an id, the later one wins.
            /// </summary>
            public static Dictionary<string, TileVMaterial> FromEntity(S3M.S3MMaterialGroup materialGroup, Dictionary<string, TileVTexture> textures){
                var ret = new Dictionary<string, TileVMaterial>();
                foreach(var i in materialGroup.material){
                    var m = FromEntity(i,textures);
                    ret[m.Id] = m;
                }
                return ret;
            }
            /// <summary>
            /// Parses the material group from JSON with Newtonsoft.Json and then builds the
            /// dictionary as above.
            /// </summary>
            public static Dictionary<string, TileVMaterial> FromEntity(string entity, Dictionary<string, TileVTexture> textures){
                return FromEntity(Newtonsoft.Json.JsonConvert.DeserializeObject<S3M.S3MMaterialGroup>(entity),textures);
            }
            
        }

        /// <summary>
        /// Pooled texture holder. The DDS bytes become a Direct3D 11 texture, which is wrapped in a
        /// VTexture and attached to the VResTexture under the texture's name.
        /// </summary>
        public class TileVTexture : IDisposable {
            SlimDX.Direct3D11.Device device;
            public Ventuz.Kernel.Gfx.VResTexture Texture;
            SlimDX.Direct3D11.Texture2D texture2d;
            VTexture vTexture;
            public string Id;

            public TileVTexture(SlimDX.Direct3D11.Device device){
                this.device = device;
                Texture = new VResTexture(VCommonRemoting2.Renderer.ResourceManager, VCommonRemoting2.Renderer.Device, null, "");
            }

            /// <summary>
            /// Releases the previous Direct3D texture and wrapper first, so a reused pooled
            /// instance holds only the texture it was given last.
            /// </summary>
            public void UpdateData(S3M.ModelEntities.Texture texture){
                if(texture2d != null){
                    texture2d.Dispose();
                }
                if(vTexture != null) {
                    vTexture.Dispose();
                }
                var textureData = texture.texData;
                texture2d = SlimDX.Direct3D11.Texture2D.FromMemory(device,textureData.ddsData);
                // The wrapper is given the native pointer of texture2d, so texture2d must stay
                // alive for as long as vTexture is attached.
                vTexture = new VTexture(texture2d.ComPointer, false,Ventuz.Kernel.Engine.GammaEnum.Linear);
                Texture.SetTexture(vTexture , texture.strName);
            }
            
            /// <summary>
            /// Releases both native objects and the texture held by the VResTexture, then clears
            /// all three references.
            /// </summary>
            public void Dispose(){
                if(texture2d != null){
                    texture2d.Dispose();
                }
                if(vTexture != null) {
                    vTexture.Dispose();
                }
                Texture.Texture.Dispose();
                texture2d = null;
                vTexture = null;
                Texture = null;
            }
        }

        /// <summary>
        /// Builds the mesh and texture for a single skeleton of a tile, selected by position. The
        /// texture at index id is paired with the skeleton at the same index.
        /// </summary>
        public class TileVResource : IDisposable {
            public Ventuz.Kernel.Gfx.VResMesh Mesh;
            public Ventuz.Kernel.Gfx.VResTexture Texture;
            public TileVResource(SlimDX.Direct3D11.Device device, Utilities.Geometry.IGeometryApiV1x2 geometryApi){
                this.device = device;
                this.geometryApi = geometryApi;
                Mesh = new VResMesh(VCommonRemoting2.Renderer.ResourceManager, VCommonRemoting2.Renderer.Device);
                Texture = new VResTexture(VCommonRemoting2.Renderer.ResourceManager, VCommonRemoting2.Renderer.Device, null,"");
            }

            SlimDX.Direct3D11.Device device;
            Utilities.Geometry.IGeometryApiV1x2 geometryApi;

            public void UpdateData(
                S3M.S3MBTile tile,
                string name,
                int id
                ){

                    // The texture and skeleton lists are matched by index, so id must be valid in
                    // both.
                    var textureData = tile.model.textures[id].texData;
                    var texture = SlimDX.Direct3D11.Texture2D.FromMemory(device,textureData.ddsData);
                    
                    VTexture vTexture = new VTexture(texture.ComPointer ,false,Ventuz.Kernel.Engine.GammaEnum.Linear);

                    Texture.SetTexture(vTexture , name);



                    // Vertex layout and y/z swap are the same as in TileVMesh.UpdateData.
                    var geoData = new Utilities.Geometry.GeoData<Utilities.Geometry.VertexPNT>();
                    var skeleton = tile.model.skeletons[id];
                    var startVertexIndex = (uint)geoData.vertexCount;
                    var vertexData = skeleton.dataPack;
                    var textureCoord0 = vertexData.textureCoords[0];
                    for(var i = 0; i < vertexData.vertexCount ; i ++){
                        var vertex = new Utilities.Geometry.VertexPNT();
                        var vertexDimension = vertexData.vertexDimension;
                        var vertexStart = i * vertexDimension;
                        var textureStart = i * textureCoord0.dimension;
                        vertex.Set(
                            vertexData.vertexData[vertexStart + 0],
                            vertexData.vertexData[vertexStart + 2],
                            vertexData.vertexData[vertexStart + 1],
                            0f,0f,0f,
                            textureCoord0.data[textureStart + 0],
                            textureCoord0.data[textureStart + 1]
                        );
                        geoData.AddVertex(vertex);
                    }



                    // This path reads the 16-bit index array only, and swaps the second and third
                    // index of each triangle for the mirrored positions.
                    var indexData = skeleton.indexPacks[0];
                    if(startVertexIndex == 0){
                        for(var i = 0 ; i < indexData.indexCount ; i += 3 ){
                            geoData.AddIndex(indexData.indexData16[i]);
                            geoData.AddIndex(indexData.indexData16[i + 2]);
                            geoData.AddIndex(indexData.indexData16[i + 1]);
                        }
                    }
                    else {
                        for(var i = 0 ; i < indexData.indexCount ; i += 3 ){
                            geoData.AddIndex(startVertexIndex + indexData.indexData16[i]);
                            geoData.AddIndex(startVertexIndex + indexData.indexData16[i + 2]);
                            geoData.AddIndex(startVertexIndex + indexData.indexData16[i + 1]);
                        }
                    }

                    var geo = geometryApi.BuildGeometry(geoData);

                    Mesh.SetGeometry((Ventuz.Kernel.Engine.GeometryHandle)geo);
                 }
                
            
            /// <summary>
            /// Releases only the texture held by the VResTexture. The mesh is left as it is.
            /// </summary>
            public void Dispose(){
                Texture.Texture.Dispose();
            }
        }



        /// <summary>
        /// Process-wide pools of meshes and textures, held in one static instance. That instance
        /// takes the geometry service and device when the type initializes. Returned objects keep
        /// their old content until UpdateData replaces it.
        /// </summary>
        public class TileVResManager{

            private List<TileVMesh> meshCache = new List<TileVMesh>();
            private List<TileVTexture> textureCache = new List<TileVTexture>();
            /// <summary>
            /// The pooled meshes are built with this geometry service.
            /// </summary>
            private Utilities.Geometry.IGeometryApiV1x2 geometryApi = (Utilities.Geometry.IGeometryApiV1x2)Utilities.Factory.GetService(typeof(Utilities.Geometry.IGeometryApiV1x2));
            private SlimDX.Direct3D11.Device Device = VentuzDeviceHandle.GetDevice();

            
            /// <summary>
            /// Every Malloc and Free call goes through this instance, and each list serves as its
            /// own lock.
            /// </summary>
            static TileVResManager resManager = new TileVResManager();

            /// <summary>
            /// Takes from the front of the pool, or creates a new mesh when the pool is empty. A
            /// pool [a, b] returns a and keeps [b].
            /// </summary>
            public static TileVMesh MallocMesh(){
                lock(resManager.meshCache){
                    if(resManager.meshCache.Count > 0){
                        var ret =resManager.meshCache[0];
                        resManager.meshCache.RemoveAt(0);
                        return ret;
                    } else {
                        return new TileVMesh(resManager.Device, resManager.geometryApi);
                    }
                }
            }

            /// <summary>
            /// Adds the mesh back without checking for duplicates, so each mesh must be freed once
            /// per allocation.
            /// </summary>
            public static void FreeMesh(TileVMesh res){
                lock(resManager.meshCache){
                    resManager.meshCache.Add(res);
                }
            }

            /// <summary>
            /// Same front-first reuse as MallocMesh, applied to textures.
            /// </summary>
            public static TileVTexture MallocTexture(){
                lock(resManager.textureCache){
                    if(resManager.textureCache.Count > 0){
                        var ret =resManager.textureCache[0];
                        resManager.textureCache.RemoveAt(0);
                        return ret;
                    } else {
                        return new TileVTexture(resManager.Device);
                    }
                }
            }

            public static void FreeTexture(TileVTexture res){
                lock(resManager.textureCache){
                    resManager.textureCache.Add(res);
                }
            }
            /// <summary>
            /// Disposes and empties only the pooled items. Objects still held by tiles are not
            /// touched.
            /// </summary>
            public static void Dispose(){
                lock(resManager.meshCache){
                    foreach(var i in resManager.meshCache){
                        i.Dispose();
                    }
                    resManager.meshCache.Clear();
                }
                lock(resManager.textureCache){
                    foreach(var i in resManager.textureCache){
                        i.Dispose();
                    }
                    resManager.textureCache.Clear();
                }
            }

        }
        
        /// <summary>
        /// Wraps one scene node from the pool. The node is blocked while it has no tile data, and
        /// busyCount counts the ticks it waits before it may be reused.
        /// </summary>
        public class TileNode {
            public VLinkable root;
            public TileNodeControler nodeControler;
            public NodeState state;
            public int busyCount;
            public TileNode(VLinkable root, TileNodeControler nodeControler){
                this.root = root;
                this.nodeControler = nodeControler;
                // New nodes start hidden until a patch assigns data to them.
                this.root.Blocked = true;
                state = NodeState.Idle;
            }

            /// <summary>
            /// Assigns the mesh's geometry and its material's texture through the "Geometry" and
            /// "Texture" properties, then unblocks the node. Both properties must exist on the
            /// scene node, and the method always returns true.
            /// </summary>
            public bool SetTileData(TileVMesh mesh){
                state = NodeState.Displaying;
                root.Properties["Geometry"].SetValue(null, mesh.Mesh);
                root.Properties["Texture"].SetValue(null, mesh.Material.Texture.Texture);
                root.Blocked = false;
                return true;
            }

            /// <summary>
            /// Leaves state unchanged, because FreeNodes decides from it which pool the node joins.
            /// Always returns true.
            /// </summary>
            public bool ClearTileData(){
                root.Blocked = true; // 必须先尝试隐藏他，收到回复之后再编辑资源
                root.Properties["Geometry"].SetValue(null,null);
                root.Properties["Texture"].SetValue(null, null);
                return true;
            }

        }

        /// <summary>
        /// Pool of scene nodes keyed by component ID. Freed nodes that were showing go to
        /// busyingNodes and only become idle on the next tick, so the renderer gets a frame with
        /// the node blocked before it is reused.
        /// </summary>
        public class TileNodeControler : IDisposable{
            List<TileNode> nodes = new List<TileNode>(); 
            Dictionary<Guid,TileNode> idleNodes = new Dictionary<Guid, TileNode>();
            Dictionary<Guid,TileNode> busyingNodes = new Dictionary<Guid, TileNode>();

            /// <summary>
            /// Every node starts idle. A component that is not a VLinkable makes the TileNode
            /// constructor throw when it sets Blocked.
            /// </summary>
            public TileNodeControler(List<VComponent> tileNodes){
                foreach(var i in tileNodes){
                    var tn = new TileNode(i as VLinkable, this);
                    idleNodes[i.ID] = tn;
                    nodes.Add(tn);
                }
            }

            /// <summary>
            /// Reads the count without taking the lock.
            /// </summary>
            public int GetIdleCount(){
                return idleNodes.Count;
            }

            public int GetCount(){
                return nodes.Count;
            }

            /// <summary>
            /// Either returns all the requested nodes or returns null. Idle nodes are taken first,
            /// then busy ones. With 2 idle, 3 busy and a request for 4, it returns both idle nodes
            /// plus 2 busy ones marked Idle. Locks are taken busy then idle, the same order as
            /// FreeNodes and tick.
            /// </summary>
            public List<TileNode> MallocIdleNodes(int count){
                lock(busyingNodes){
                    lock(idleNodes){
                        if(idleNodes.Count + busyingNodes.Count < count)
                            return null;
                        
                        var ret = new List<TileNode>();
                        for(var i = 0 ; i < count; i++){
                            if(idleNodes.Count > 0) {
                                var kv = idleNodes.First();
                                idleNodes.Remove(kv.Key);
                                ret.Add(kv.Value);
                            }
                            else {
                                var kv = busyingNodes.First();
                                kv.Value.state = NodeState.Idle;
                                busyingNodes.Remove(kv.Key);
                                ret.Add(kv.Value);
                            }
                        }
                        return ret;
                    }
                }
            }

            /// <summary>
            /// Clears every node. A node still marked Idle goes straight back to the idle pool, and
            /// any other node becomes Busying with busyCount 1. Null or empty input returns at
            /// once.
            /// </summary>
            public void FreeNodes(List<TileNode> nodes){
                if(nodes == null || nodes.Count == 0 ) return;
                lock(busyingNodes){
                    lock(idleNodes){
                        foreach(var i in nodes){
                            i.ClearTileData();
                            if(i.state == NodeState.Idle){
                                idleNodes[i.root.ID] = i;
                            } else {
                                i.state = NodeState.Busying;
                                i.busyCount = 1;
                                busyingNodes[i.root.ID] =  i;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Called from UpdateWVP on each prepare pass. Each busy node loses one count, and
            /// those that reach zero move to the idle pool after the loop, which keeps the
            /// dictionary unchanged during enumeration.
            /// </summary>
            public void tick(){
                if(busyingNodes.Count == 0) return;
                lock(busyingNodes){
                    lock(idleNodes){
                        var toIdle = new List<Guid>();
                        foreach(var i in busyingNodes) {
                            i.Value.busyCount--;
                            if(i.Value.busyCount == 0){
                                i.Value.state = NodeState.Idle;
                                toIdle.Add(i.Key);
                            }
                        }
                        foreach(var i in toIdle){
                            idleNodes[i] = busyingNodes[i];
                            busyingNodes.Remove(i);
                        }
                    }
                }
            }

            /// <summary>
            /// Has no effect: nodes keep whatever tile data they last received.
            /// </summary>
            public void Dispose(){

            }
        }


        

        /// <summary>
        /// One level-of-detail patch of a tile. Its key is the tile's file path plus "." plus the
        /// patch index. It lists the skeleton names drawn for it and holds the nodes assigned while
        /// it is displayed.
        /// </summary>
        public class TilePatch : IDisposable {
            public TileData tile;
            public String key;
            public BoundingSphere boundingSphere;
            public float lodFactor;
            public String childTile;
            public List<String> skeletons;
            public List<TileNode> nodes;
            public double distance;

            /// <summary>
            /// Clears the data of the assigned nodes and drops the list. The nodes are not returned
            /// to the TileNodeControler pool here.
            /// </summary>
            public void Dispose(){
                if(nodes != null){
                    foreach(var i in nodes){
                        i.ClearTileData();
                    }
                    nodes = null;
                }
            }
        }


        /// <summary>
        /// One tile file and its loaded content. lodNum doubles per level: a root is 1, its
        /// children 2, their children 4. time is refreshed whenever the frustum pass reaches the
        /// tile while it is Ready, and it drives both eviction and load order.
        /// </summary>
        public class TileData : IDisposable {
            public enum State {
                Fault = -1,
                UnInit = 0 , 
                Loading = 1,
                Ready = 2,
                Disposed = 3
            }

            public S3mbLoader owner;
            public String tileName;
            public String tilePath;
            public String fullFile;
            public String url;
            
            public int lodNum;
            /// <summary>
            /// Filled by Load from the pools and returned to them by Dispose.
            /// </summary>
            public Dictionary<string, TileVMesh> vMeshes;
            public Dictionary<string, TileVMaterial> vMaterials;
            public Dictionary<string, TileVTexture> vTextures;

            public TilePatch parent;

            /// <summary>
            /// Child tiles keyed by the child file name stored in the patches, created lazily by
            /// the frustum pass.
            /// </summary>
            public Dictionary<String , TileData> children;

            public List<TilePatch> patches;

            public long time;

            public double distanceSquared;
            /// <summary>
            /// The full file path, used as the key in the controller's allTiles map.
            /// </summary>
            public string Key{
                get{
                    return fullFile;
                }
            }
            public bool IsDisposed = false;
            public State state = State.UnInit;
            /// <summary>
            /// fullFile is tilePath + tileName, so tilePath must end with "/". The parent patch's
            /// tile decides lodNum.
            /// </summary>
            public TileData ( string tilePath , string tileName ,TilePatch parent , S3mbLoader owner){
                this.owner = owner;
                this.tilePath = tilePath;
                this.tileName = tileName;
                this.fullFile = tilePath + tileName;
                this.parent = parent;
                this.lodNum = parent != null ? parent.tile.lodNum * 2 : 1;
                this.time = DateTime.Now.Ticks;

            }
            /// <summary>
            /// Clears the disposed flag and renews the timestamp. A disposed tile is left in
            /// State.Disposed, so the next Load parses the file again.
            /// </summary>
            public void Reload(){
                lock(this){
                    IsDisposed = false;
                }
                time = DateTime.Now.Ticks;
            }

            /// <summary>
            /// Marks the tile disposed under the same lock that Load holds while filling
            /// collections. Patches, and children recursively, are disposed, and meshes and
            /// textures go back to the pools.
            /// </summary>
            public void Dispose(){
                lock(this){
                    IsDisposed = true;
                    state = State.Disposed;
                    if(patches != null){
                        foreach(var i in patches){
                            i.Dispose();
                        }
                        patches = null;
                    }
                    if(children != null){
                        foreach(var i in children.Values){
                            i.Dispose();
                        }
                        children = null;
                    }
                    if(vMeshes != null){
                        foreach(var i in vMeshes.Values){
                            TileVResManager.FreeMesh(i);
                        }
                        vMeshes = null;
                    }
                    if(vTextures != null){
                        foreach(var i in vTextures.Values){
                            TileVResManager.FreeTexture(i);
                        }
                        vTextures = null;
                    }
                }
            }
            /// <summary>
            /// Resolves the url against rootDir. Each leading "../" removes the last segment of
            /// rootDir and a leading "./" is dropped. For example, "C:/data/city" with
            /// "../tiles/a.s3mb" gives "C:/data/tiles/a.s3mb". Returns null when rootDir runs out
            /// of segments or the file does not exist.
            /// </summary>
            public static TileData FromScpTile(String rootDir, ScpTile scpInfo, S3mbLoader owner){
                var tileUrl = scpInfo.url;

                while(tileUrl.StartsWith("../")){
                    var r2 = rootDir.LastIndexOf('/');
                    if(r2 < 0) {
                        return null;
                    }
                    rootDir = rootDir.Substring(0,r2);
                    
                    tileUrl = tileUrl.Substring(3);
                }

                if(tileUrl.StartsWith("./")){
                    tileUrl = tileUrl.Substring(2);
                }

                var fullPath = rootDir + "/" + tileUrl;
                if(!System.IO.File.Exists(fullPath)) {
                    return null;
                }

                // Splits after the last "/", so the path part keeps its trailing slash, as the
                // constructor requires.
                var lastSep = fullPath.LastIndexOf("/") + 1;
                return new TileData(fullPath.Substring(0, lastSep), fullPath.Substring(lastSep), null, owner);
                
            }

            /// <summary>
            /// Runs on a loading thread. It acts only in State.UnInit or State.Disposed, so a Fault
            /// tile is not retried until Dispose moves it to Disposed. The file is parsed outside
            /// the lock and the results are built inside it.
            /// </summary>
            public State Load(){
                if(IsDisposed) {
                    return state;
                }
                if(state == State.UnInit || state == State.Disposed) {
                    try{
                        state = State.Loading;
                        var tileobj = S3M.S3MBTile.FromFile(fullFile);
                        
                        lock(this){
                            // If the tile was disposed while the file was being read, the parsed
                            // data is dropped and the state returns to UnInit.
                            if(!IsDisposed){
                                patches = new List<TilePatch>();
                                var patchId = 0;
                                foreach(var i in tileobj.shell.patchLod.patches){
                                    var patch = new TilePatch();
                                    var b = i.boundingSphere;
                                    patch.tile = this;
                                    patch.key = this.fullFile + "." + (patchId ++);
                                    // The sphere's y and z are swapped to match the mirrored
                                    // vertex positions.
                                    patch.boundingSphere = new BoundingSphere(b.x,b.z,b.y,b.r );
                                    patch.lodFactor = i.lodFactor;
                                    patch.childTile = i.strChildTile;
                                    patch.skeletons = new List<string>();
                                    foreach(var j in i.geodes){
                                        foreach(var k in j.skeletonNames){
                                            patch.skeletons.Add(k);
                                        }
                                        
                                    }
                                    patches.Add(patch);
                                }

                                // Textures are built before materials and materials before meshes,
                                // because each step looks up the one before it by name.
                                vTextures = new Dictionary<string, TileVTexture>();
                                foreach(var i in tileobj.model.textures){
                                    var t = TileVResManager.MallocTexture();
                                    t.UpdateData(i);
                                    vTextures[i.strName] = t;
                                }

                                vMaterials = TileVMaterial.FromEntity(tileobj.model.materials, vTextures);

                                vMeshes = new Dictionary<string, TileVMesh>();
                                foreach(var i in tileobj.model.skeletons){
                                    var m = TileVResManager.MallocMesh();
                                    m.UpdateData(i, vMaterials);
                                    vMeshes[i.name] = m;
                                }
                                state = State.Ready;
                            } else {
                                state = State.UnInit;
                            }
                        }
                    } catch(Exception e){
                        // Any exception during parsing or building ends in State.Fault. Resources
                        // already taken from the pools stay in the tile until Dispose.
                        Log.Info("S3MB patches... fault");
                        state = State.Fault;
                        Log.Error(owner, Key + " " + e.StackTrace);
                    }
                }
                return state;
            }

            

        }
        
        

        /// <summary>
        /// Runs one tile set. UpdateWVP stores the latest matrices, the frustum thread turns them
        /// into a displayed patch set and node assignments, and the loading threads take tiles from
        /// loadingTiles. Coarser levels are loaded first, and within a level the oldest timestamp
        /// goes first.
        /// </summary>
        public class TileControler : IDisposable {
            public S3mbLoader owner;
            public String RootPath;
            public Frustum Frustum;
            /// <summary>
            /// Root tiles keyed by .scp url. A null value records a url whose file could not be
            /// found.
            /// </summary>
            public Dictionary<string , TileData> RootTiles = new Dictionary<string, TileData>();
            public ScpInfo ScpInfo;
            /// <summary>
            /// Patches currently displayed, keyed by patch key. The frustum thread replaces the
            /// whole map on each pass.
            /// </summary>
            public Dictionary<string , TilePatch> DisplayingPatches = new Dictionary<string, TilePatch>();

            Matrix wv;
            Matrix p;

            List<TileData> loadingTiles = new List<TileData>();
            /// <summary>
            /// Every known tile keyed by file path. The frustum thread scans it for eviction.
            /// </summary>
            Dictionary<string , TileData> allTiles = new Dictionary<string, TileData>();
            System.Threading.Thread _updateFrustumThread;
            
            public TileNodeControler nodeControler;
            /// <summary>
            /// Each thread copies this value at startup and leaves its loop once it changes.
            /// Dispose increments it.
            /// </summary>
            int exitTag = 0;
            bool wvpUpdated = false;
            int loadingThreadCount = 0;
            int threadCount = System.Environment.ProcessorCount;
            
            public TileControler( String rootPath, List<VComponent> tileNodes, S3mbLoader owner){
                this.owner = owner;
                // The "s3mb.threadCount" config value overrides the processor count, and anything
                // that does not parse falls back to it. The result is capped at 16, and zero or
                // less starts no loading threads.
                var th = ConfigManager.GetConfig("s3mb.threadCount" , null);
                if(!int.TryParse(th, out threadCount)) threadCount = System.Environment.ProcessorCount;
                if(threadCount > 16) threadCount = 16;
                Log.Info(this.owner, "S3MB Get " + tileNodes.Count + " Tile Node");
                nodeControler = new TileNodeControler(tileNodes);
                // "C:\\data\\city\\" becomes "C:/data/city", which is the form the later "/" joins
                // expect.
                rootPath = rootPath.Replace('\\' , '/').TrimEnd('/');
                var di = new System.IO.DirectoryInfo(rootPath);
                var scpFile = rootPath + "/Config.scp";
                // Config.scp is preferred. Otherwise the first .scp file listed in the folder is
                // used, compared case-insensitively. With none, the constructor logs an error and
                // returns before starting any thread.
                if(!System.IO.File.Exists(scpFile)){
                    var scpFiles = di.GetFiles().ToList().FindAll(x => x.Extension.ToLower() == ".scp");
                    if(scpFiles.Count == 0){
                        scpFile = null;
                    } else {
                        scpFile = scpFiles[0].FullName;   
                    }
                }

                if(string.IsNullOrWhiteSpace(scpFile)){
                    Log.Error(owner,"S3MB Cannot find the '.scp' file in path: "+ rootPath);
                    return;
                }
                RootPath = rootPath;
                ScpInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<ScpInfo>(System.IO.File.ReadAllText(scpFile));
                // Converted once here, before any Center or Vectors read could cache values that
                // still use the file's axis order.
                foreach(var i in ScpInfo.tiles){
                    i.boundingBox.ToLeftHand();
                }
                Log.Info(this.owner , "S3MB Read '.scp' file sucess. Get " + ScpInfo.tiles.Count +" tiles. path = " + RootPath);

                // Identity frustum until the first UpdateWVP reaches the frustum thread.
                Frustum =  Frustum.FromMatrix( SlimDX.Matrix.Identity, SlimDX.Matrix.Identity );
                for(int i = 0 ; i < threadCount ; i ++){
                    // The loop index is passed as the thread id used in log lines.
                    new Thread(loadingThread).Start(i);
                    loadingThreadCount ++;
                }
                _updateFrustumThread = new Thread(updateFrustumThread);
                _updateFrustumThread.Start();
            }

            /// <summary>
            /// Signals exit, then waits up to 1000 sleeps of 2 ms for the frustum thread to clear
            /// its field and the loading count to reach zero. Tiles are disposed whether or not the
            /// threads have stopped by then.
            /// </summary>
            public void Dispose(){
                exitTag ++;
                for(var i = 0 ; i< 1000 && ( _updateFrustumThread != null || loadingThreadCount != 0 )  ; i++){
                    Thread.Sleep(2);
                }

                foreach(var i in allTiles){
                    if(i.Value != null)
                        i.Value.Dispose();
                }
                allTiles.Clear();
                RootTiles.Clear();
                DisplayingPatches.Clear();
                loadingTiles.Clear();
                
            

            }

            /// <summary>
            /// Chooses the patches of one Ready tile. A root tile's patches count only within 500
            /// units of the eye, and deeper levels are not distance-limited. A patch inside the
            /// frustum is drawn unless its child tile is Ready and fits the node budget, in which
            /// case the patch is queued for the next level instead.
            /// </summary>
            public bool GetTilePatchByFrustum(TileData tile, List<TilePatch> patches, List<TilePatch> subLevelPatches, ref int nodeCount){
                if (tile == null)  return true;
                if(tile.state == TileData.State.Ready){
                    // Touching the timestamp keeps tiles that are in use from being evicted.
                    tile.time = DateTime.Now.Ticks;
                    foreach(var patch in tile.patches){
                        var boundingSphere = patch.boundingSphere;
                        var dis = Frustum.EyeDistance(boundingSphere.Center);
                        
                        patch.distance = dis;
                        var disToLod = dis * tile.lodNum;
                        if((dis< 500) || tile.lodNum > 1){
                        if(Frustum.IsSphereInFrustum(boundingSphere.Center, boundingSphere.R)){
                            // Refinement uses distance times lodNum. At lodNum 2, a distance of
                            // 300 gives 600 and refines, while 400 gives 800 and draws the patch
                            // itself.
                            if(patch.lodFactor > 0 && disToLod < 700 ){
                                if(tile.children == null){
                                    tile.children = new Dictionary<string, TileData>();
                                }
                                // A new or reloaded child is queued, and the parent patch is still
                                // drawn until the child is Ready.
                                if(!tile.children.ContainsKey(patch.childTile)){
                                    var childTile = new TileData(tile.tilePath, patch.childTile, patch, owner);
                                    tile.children[patch.childTile] = childTile;
                                    allTiles[childTile.Key] = childTile;
                                    lock(loadingTiles){
                                        loadingTiles.Add(childTile);
                                        // The queue is re-sorted after each insert so the loading
                                        // threads always take the lowest lodNum, and then the
                                        // oldest time, from the front.
                                        loadingTiles.Sort((x,y) => x.lodNum == y.lodNum ? x.time.CompareTo(y.time) : x.lodNum.CompareTo(y.lodNum));
                                    } 
                                } else if( tile.children[patch.childTile].IsDisposed) {
                                    var child = tile.children[patch.childTile];
                                    child.Reload();
                                    allTiles[child.Key] = child;
                                    lock(loadingTiles){
                                        loadingTiles.Add(child);
                                        loadingTiles.Sort((x,y) => x.lodNum == y.lodNum ? x.time.CompareTo(y.time) : x.lodNum.CompareTo(y.lodNum));
                                    }
                                } else {
                                    var child = tile.children[patch.childTile];
                                    // Refining adds the child's patches in place of this one. With
                                    // 4 child patches and a budget of 5, 3 is subtracted, leaving
                                    // 2, and a budget below 3 keeps the parent patch.
                                    if(child.state == TileData.State.Ready && ! (child.patches.Count - 1 > nodeCount)){
                                        nodeCount -= child.patches.Count - 1;
                                        subLevelPatches.Add(patch);
                                        continue;
                                    };
                                }

                            }
                            patches.Add(patch);
                        }
                        }
                    }
                }
                return true;
            }
            

            /// <summary>
            /// Builds the full displayed list. Nearby visible root tiles are queued or collected,
            /// nearest first. The tree is then walked one level at a time, with each level sorted
            /// by patch distance so nearer patches use the shared budget first.
            /// </summary>
            public List<TilePatch> GetTilePatchByFrustum()
            {
                List<TilePatch> tiles = new List<TilePatch>();
                List<TilePatch> subLevelPatches = new List<TilePatch>();
                var nodeCount = nodeControler.GetCount();
                
                var visbleRootTiles = new List<TileData>();
                foreach(var root in ScpInfo.tiles){
                    var eyeDis = Frustum.EyeDistanceSquared(root.boundingBox.Center);
                    // The squared distance is compared with 500 * 500 = 250000 to avoid a square
                    // root.
                    if(eyeDis < 500 * 500 && Frustum.IsBoxInFrustum(root.boundingBox.Vectors)){
                        if(!RootTiles.ContainsKey(root.url)){
                            TileData rootTile = TileData.FromScpTile(RootPath, root,this.owner);
                            if(rootTile != null){
                                rootTile.url = root.url;
                                allTiles[rootTile.Key] = rootTile;
                                lock(loadingTiles){
                                    loadingTiles.Add(rootTile);
                                    loadingTiles.Sort((x,y) => x.lodNum == y.lodNum ? x.time.CompareTo(y.time) : x.lodNum.CompareTo(y.lodNum));
                                } 
                            }
                            // Stored even when FromScpTile returned null, so a missing file is not
                            // checked again until the entry is removed.
                            RootTiles[root.url] = rootTile;
                        }
                        var tile = RootTiles[root.url];
                        if(tile != null && tile.state == TileData.State.Ready){
                            tile.distanceSquared = eyeDis;
                            visbleRootTiles.Add(tile);
                        }
                        
                    }
                }
                visbleRootTiles.Sort((x,y) => x.distanceSquared.CompareTo(y.distanceSquared));
                foreach(var i in visbleRootTiles){
                    // The budget is reset for each root to the pool size, minus patches already
                    // chosen, minus pending deeper patches, minus one.
                    nodeCount =nodeControler.GetCount() -  tiles.Count - subLevelPatches.Count -1;
                    GetTilePatchByFrustum(i, tiles , subLevelPatches, ref nodeCount);   
                }
 
                while (subLevelPatches.Count > 0)
                {
                    subLevelPatches.Sort((x,y) => x.distance.CompareTo(y.distance));
                    var newSubLevelPatches = new List<TilePatch>();
                    foreach(var i in subLevelPatches){
                        // The child entry exists here because a patch is queued for this level
                        // only after its Ready child has been found.
                        if(!GetTilePatchByFrustum(i.tile.children[i.childTile], tiles, newSubLevelPatches, ref nodeCount)){
                            return tiles;
                        }
                    }
                    subLevelPatches = newSubLevelPatches;


                }
                return tiles;

            }

            /// <summary>
            /// Called on the render side for each prepare pass. It advances the node pool, then
            /// stores the matrices under the same lock the frustum thread uses to read them.
            /// </summary>
            public void UpdateWVP(SlimDX.Matrix wv , SlimDX.Matrix p){
                nodeControler.tick();
                lock(this){
                this.wv = wv;
                this.p = p;
                wvpUpdated = true;
                }
            }

            /// <summary>
            /// Polls every millisecond until new matrices arrive, then rebuilds the displayed set.
            /// Patches that left give back their nodes, new patches get one node per skeleton, and
            /// stale tiles are evicted. An exception ends the thread after it is logged.
            /// </summary>
            void updateFrustumThread(){
                Log.Info(owner, "S3MB update frustum thread start... ");
                System.Threading.Thread.CurrentThread.IsBackground = true;
                var eTag = this.exitTag;
                try{
                while(eTag == this.exitTag){

                    if(! wvpUpdated) {
                        Thread.Sleep(1);
                        continue;
                    }

                    // wv and p are read under the lock so the frustum is built from a pair stored
                    // together.
                    lock(this){
                    this.wvpUpdated = false;
                    
                    Frustum.Update(wv,p);
                    }
                    var tiles = GetTilePatchByFrustum();
                    // The map is swapped as a whole. Whatever remains in the old map afterwards is
                    // exactly the set of patches that stopped being displayed.
                    var lastDisplayPatches = this.DisplayingPatches;
                    this.DisplayingPatches = new Dictionary<string, TilePatch>();
                    foreach(var i in tiles){
                        DisplayingPatches[i.key] = i;
                        if(lastDisplayPatches.ContainsKey(i.key)){
                            lastDisplayPatches.Remove(i.key);
                        }
                    }

                    foreach( var i in lastDisplayPatches.Values){
                        nodeControler.FreeNodes(i.nodes);
                        i.nodes = null;
                    }

                    foreach(var i in DisplayingPatches.Values){
                        if(i.nodes == null){
                            // The nodes are null when the pool cannot provide one per skeleton,
                            // and the patch then tries again on the next pass. Nodes are matched
                            // to skeleton names by position.
                            i.nodes = nodeControler.MallocIdleNodes(i.skeletons.Count);
                            if(i.nodes != null){
                                for(var j = 0; j < i.skeletons.Count; j ++){
                                    i.nodes[j].SetTileData(i.tile.vMeshes[i.skeletons[j]]);
                                }
                            }
                        }
                    }
                    
                    
                    
                    

                    var now = DateTime.Now.Ticks;

                    // DateTime ticks are 100 ns, so 100000000 ticks is 10 seconds since the tile
                    // was last reached, created or reloaded. Disposing a tile also disposes its
                    // children.
                    var tileToClear = this.allTiles.Values.ToList().FindAll(x => now - x.time > 100000000 );
                    foreach(var i in tileToClear){
                        i.Dispose();
                    }
                    // Removing a disposed root from RootTiles lets a later pass recreate it from
                    // the .scp entry.
                    foreach(var i in this.allTiles.Values.ToList().FindAll(x => x.IsDisposed)){
                        if(i.url != null){
                            RootTiles.Remove(i.url);
                        }
                        DisplayingPatches.Remove(i.Key);
                        allTiles.Remove(i.Key);
                    }
 
                }
                } catch(Exception e){
                    Log.Error(owner, "S3MB update frustum thread catched...");
                    Log.Error(owner, e.StackTrace);
                }
                
                Log.Info(owner, "S3MB update frustum thread exit... ");
                // Cleared last, because Dispose waits for this field to become null.
                _updateFrustumThread = null;
            }

            /// <summary>
            /// Takes the front tile under the lock and loads it outside the lock, so the frustum
            /// thread can keep queueing during a load. It sleeps 2 ms per loop even when the queue
            /// is empty.
            /// </summary>
            void loadingThread(object id){
                Log.Info(owner, "S3MB load tile thread start... " + id);
                System.Threading.Thread.CurrentThread.IsBackground = true;
                var eTag = this.exitTag;
                try{
                while(eTag == this.exitTag)
                {
                    TileData tile = null;
                    lock(loadingTiles){
                        if(loadingTiles.Count > 0){
                            tile = loadingTiles[0];
                            loadingTiles.RemoveAt(0);
                        }
                    }
                    tile?.Load();
                    Thread.Sleep(2);
                }
                } catch(Exception e){
                    Log.Info(owner, "S3MB load tile thread catched... " + e.StackTrace);
                }
                Log.Info(owner, "S3MB load tile thread exit... " + id);
                // Interlocked keeps the count exact when several threads exit at once, and Dispose
                // waits for it to reach zero.
                Interlocked.Decrement(ref loadingThreadCount);
            }
        
        
        }

		/// <summary>
		/// Absolute node that forwards the inherited world, view and projection. During validation
		/// it sets the loader's change flags, which ValidateComponent2 reads next.
		/// </summary>
		private class ABS : AbsNode, IAbsWorld, IAbsView, IAbsProjection {
            S3mbLoader s3mbLoader;
            SlimDX.Matrix IAbsWorld.WorldMatrix { get { return World.WorldMatrix; } }
            public Ventuz.Basics.GeoSystem GetGeoSystem { get { return World.GetGeoSystem; } }
            public SlimDX.Matrix ViewMatrix { get { return View.ViewMatrix; } }
            public SlimDX.Vector3 ViewDirection { get { return View.ViewDirection; } }
            public SlimDX.Vector3 ViewPosition { get { return View.ViewPosition; } }
            public SlimDX.Matrix ViewOrigin { get { return View.ViewOrigin; } }
            
            public ABS(S3mbLoader s3mbLoader) : base(s3mbLoader) { 
                this.s3mbLoader = s3mbLoader;
            }

            void IAbsWorld.ApplyWorld(VDevice device) {  World.ApplyWorld(device);}
            void IAbsView.ApplyView(VDevice device, RenderSetupManipulator allowedSetup) { View.ApplyView(device, allowedSetup); }
            public SlimDX.Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Ventuz.Kernel.Engine.Viewport? viewport) { return Projection.GetProjectionMatrix(device, allowedSetup, viewport); }
            void IAbsProjection.ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup) { Projection.ApplyProjection(device, allowedSetup);}
            
            /// <summary>
            /// Skipped when manually blocked. Otherwise a change in connection, or in each of the
            /// three groups, invalidates that group and sets the matching flag on the loader.
            /// </summary>
            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked) {
                if (manualBlocked) return;

                if ((InvalidGroups & (BGroup)(AbsGroup.Connected | AbsGroup.World)) != 0)
                {
                    this.InvalidateWorld();
                    s3mbLoader.worldChanged = true;
                }
                if ((InvalidGroups & (BGroup)(AbsGroup.Connected | AbsGroup.Projection)) != 0)
                {
                    this.InvalidateProjection();
                    s3mbLoader.projectionChanged = true;
                }
                if ((InvalidGroups & (BGroup)(AbsGroup.Connected | AbsGroup.View)) != 0){
                    this.InvalidateView();
                    s3mbLoader.viewChanged = true;
                }
            }
        }

        /// <summary>
        /// Pool status of a TileNode. Idle nodes are free or just handed out, SetTileData sets
        /// Displaying, and FreeNodes sets Busying for nodes waiting out a tick.
        /// </summary>
        public enum NodeState {
            Idle,
            Ready,
            Displaying,
            Busying
        }
	}
}
