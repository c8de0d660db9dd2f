// Stand-in for Unity's file loading: the serialized layout of each engine class the game's files hold (Unity's class
// ids, field names and types, as a 2020.3 player writes them), shared by the loader and the editor's writer, and
// which of those fields each engine property stands for.
using System;
using System.Collections.Generic;
using System.Linq;
using AssetsTools.NET;
using UnityEngine.AI;

namespace UnityEngine
{
    internal sealed class ClassSchema
    {
        internal const int MONO_BEHAVIOUR = 114, MONO_SCRIPT = 115, BUILD_SETTINGS = 141, ASSET_BUNDLE = 142;

        static readonly List<ClassSchema> s_all = new List<ClassSchema>();

        internal int Id;
        // Null for records that are no engine object here (MonoScript, BuildSettings, AssetBundle).
        internal Type Type;
        internal AssetTypeTemplateField Fields;
        // Unity's field path and the engine member it is read from and written to.
        internal KeyValuePair<string, string>[] Members;

        internal static ClassSchema ById(int id)
        {
            return s_all.Find(c => c.Id == id);
        }

        // The class of an engine type: its own, or the nearest base class's (scripts are MonoBehaviours).
        internal static ClassSchema For(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                ClassSchema c = s_all.Find(s => s.Type == t);
                if (c != null) return c;
            }
            return null;
        }

        static ClassSchema()
        {
            // m_Tag is laid out but given to no property, so a loaded GameObject gets no saved
            // tag, where Unity restores it.
            Add(1, "GameObject", typeof(GameObject), "m_Layer=layer;m_Name=name",
                V("m_Component", N("ComponentPair", "", P("Component", "component"))), N("unsigned int", "m_Layer"),
                Str("m_Name"), N("UInt16", "m_Tag"), A("bool", "m_IsActive"));
            Add(4, "Transform", typeof(Transform), "m_LocalRotation=localRotation;m_LocalPosition=localPosition;m_LocalScale=localScale",
                Owner(), Floats("Quaternionf", "m_LocalRotation", "x", "y", "z", "w"), Vec3("m_LocalPosition"),
                Vec3("m_LocalScale"), V("m_Children", P("Transform", "")), P("Transform", "m_Father"));
            // Unity's Camera has more fields than these, with m_ClearFlags between m_Enabled and
            // m_BackGroundColor, so this layout matches Unity's only as far as m_Enabled. Only
            // enabled reaches the camera, while Unity also restores its background color and field
            // of view.
            Add(20, "Camera", typeof(Camera), "m_Enabled=enabled",
                Owner(), A("UInt8", "m_Enabled"), Rgba("m_BackGroundColor"), N("float", "field of view"));
            Add(21, "Material", typeof(Material), "m_Name=name;m_Shader=shader;m_CustomRenderQueue=m_CustomRenderQueue",
                Str("m_Name"), P("Shader", "m_Shader"), Str("m_ShaderKeywords"), N("int", "m_CustomRenderQueue"),
                N("UnityPropertySheet", "m_SavedProperties",
                    Map("m_TexEnvs", N("UnityTexEnv", "second", P("Texture", "m_Texture"), Vec2("m_Scale"), Vec2("m_Offset"))),
                    Map("m_Floats", N("float", "second")), Map("m_Colors", Rgba("second"))));
            // Unity's Renderer has many more fields between m_CastShadows and m_LightmapIndex,
            // such as m_ReceiveShadows and m_DynamicOccludee. Read through this layout, a
            // Unity-written record lines up only as far as m_CastShadows.
            Add(23, "MeshRenderer", typeof(MeshRenderer), "m_Enabled=enabled;m_LightmapIndex=lightmapIndex;m_Materials=sharedMaterials;"
                + "m_StaticBatchInfo.subMeshCount=isPartOfStaticBatch;m_StaticBatchRoot=staticBatchRootTransform",
                Owner(), N("bool", "m_Enabled"), A("UInt8", "m_CastShadows"), N("UInt16", "m_LightmapIndex"),
                N("UInt16", "m_LightmapIndexDynamic"), V("m_Materials", P("Material", "")),
                N("StaticBatchInfo", "m_StaticBatchInfo", N("UInt16", "firstSubMesh"), N("UInt16", "subMeshCount")),
                P("Transform", "m_StaticBatchRoot"));
            // The name comes first: the extractor reads it straight from the start of the data.
            Add(28, "Texture2D", typeof(Texture2D), "m_Name=name;m_Width=width;m_Height=height;m_TextureFormat=format;m_MipCount=mipmapCount",
                Str("m_Name"), N("int", "m_Width"), N("int", "m_Height"), N("int", "m_CompleteImageSize"), N("int", "m_TextureFormat"), N("int", "m_MipCount"),
                A("bool", "m_IsReadable"), N("int", "m_ImageCount"), N("int", "m_TextureDimension"), Bytes("image data"),
                StreamInfo());
            Add(33, "MeshFilter", typeof(MeshFilter), "m_Mesh=sharedMesh", Owner(), P("Mesh", "m_Mesh"));
            // Unity's Mesh has m_SubMeshes and other fields before m_IndexFormat, and channel
            // descriptions inside m_VertexData. Here the vertex bytes follow MeshData's own layout
            // rather than Unity's.
            Add(43, "Mesh", typeof(Mesh), "m_Name=name;m_LocalAABB=bounds",
                Str("m_Name"), N("int", "m_IndexFormat"), A("vector", "m_IndexBuffer", Array(N("UInt8", ""), true)),
                N("VertexData", "m_VertexData", N("unsigned int", "m_VertexCount"), Bytes("m_DataSize")),
                N("AABB", "m_LocalAABB", Vec3("m_Center"), Vec3("m_Extent")), StreamInfo());
            Add(48, "Shader", typeof(Shader), "m_Name=name;m_ParsedForm.m_Name=name",
                Str("m_Name"), N("SerializedShader", "m_ParsedForm", Str("m_Name"), Str("m_FallbackName")),
                V("m_Dependencies", P("Shader", "")));
            Add(65, "BoxCollider", typeof(BoxCollider), "m_IsTrigger=isTrigger;m_Enabled=enabled;m_Size=size;m_Center=center",
                Owner(), P("PhysicMaterial", "m_Material"), N("bool", "m_IsTrigger"), A("bool", "m_Enabled"), Vec3("m_Size"),
                Vec3("m_Center"));
            // The bare base; a script's own fields follow it as its MonoCecilTempGenerator description lays them out.
            Add(MONO_BEHAVIOUR, "MonoBehaviour", typeof(MonoBehaviour), "m_Enabled=enabled",
                Owner(), A("UInt8", "m_Enabled"), P("MonoScript", "m_Script"), Str("m_Name"));
            Add(MONO_SCRIPT, "MonoScript", null, "", Str("m_Name"), N("int", "m_ExecutionOrder"), Str("m_ClassName"),
                Str("m_Namespace"), Str("m_AssemblyName"));
            Add(BUILD_SETTINGS, "BuildSettings", null, "", V("scenes", Str(""), true), Str("m_Version"));
            Add(ASSET_BUNDLE, "AssetBundle", null, "", Str("m_Name"), V("m_PreloadTable", P("Object", "")),
                Map("m_Container", AssetInfo("second")), AssetInfo("m_MainAsset"), N("unsigned int", "m_RuntimeCompatibility"),
                Str("m_AssetBundleName"), V("m_Dependencies", Str(""), true), A("bool", "m_IsStreamedSceneAssetBundle"),
                N("int", "m_ExplicitDataLayout"), N("int", "m_PathFlags"), Map("m_SceneHashes", Str("second")));
            Add(143, "CharacterController", typeof(CharacterController), "m_IsTrigger=isTrigger;m_Enabled=enabled",
                Owner(), P("PhysicMaterial", "m_Material"), N("bool", "m_IsTrigger"), A("bool", "m_Enabled"), N("float", "m_Height"),
                N("float", "m_Radius"));
            Add(154, "TerrainCollider", typeof(TerrainCollider), "m_IsTrigger=isTrigger;m_Enabled=enabled;m_TerrainData=terrainData",
                Owner(), P("PhysicMaterial", "m_Material"), N("bool", "m_IsTrigger"), A("bool", "m_Enabled"),
                P("TerrainData", "m_TerrainData"), A("bool", "m_EnableTreeColliders"));
            Add(156, "TerrainData", typeof(TerrainData), "m_Name=name;m_SplatDatabase.m_TerrainLayers=terrainLayers",
                Str("m_Name"), N("SplatDatabase", "m_SplatDatabase", V("m_TerrainLayers", P("TerrainLayer", "")),
                    V("m_AlphaTextures", P("Texture2D", "")), N("int", "m_AlphamapResolution")));
            Add(195, "NavMeshAgent", typeof(NavMeshAgent), "m_Enabled=enabled",
                Owner(), A("UInt8", "m_Enabled"), N("float", "m_Radius"));
            // With no members mapped, a loaded LODGroup gets none of its saved LODs, size or
            // reference point, where Unity restores them.
            Add(205, "LODGroup", typeof(LODGroup), "",
                Owner(), Vec3("m_LocalReferencePoint"), N("float", "m_Size"), V("m_LODs", N("LOD", "", N("float", "screenRelativeHeight"), N("float", "fadeTransitionWidth"),
                    V("renderers", N("LODRenderer", "", P("Renderer", "renderer"))))), A("bool", "m_Enabled"));
            Add(218, "Terrain", typeof(Terrain), "m_Enabled=enabled;m_TerrainData=terrainData",
                Owner(), A("UInt8", "m_Enabled"), P("TerrainData", "m_TerrainData"), P("Material", "m_MaterialTemplate"));
            Add(1953259897, "TerrainLayer", typeof(TerrainLayer), "m_Name=name;m_DiffuseTexture=diffuseTexture;"
                + "m_NormalMapTexture=normalMapTexture;m_TileSize=tileSize;m_TileOffset=tileOffset",
                Str("m_Name"), P("Texture2D", "m_DiffuseTexture"), P("Texture2D", "m_NormalMapTexture"),
                P("Texture2D", "m_MaskMapTexture"), Vec2("m_TileSize"), Vec2("m_TileOffset"), N("float", "m_Smoothness"));
        }

        static void Add(int id, string name, Type type, string map, params AssetTypeTemplateField[] fields)
        {
            // Going through a type tree gives the template exactly as a reader of the file will see it.
            AssetTypeTemplateField root = N(name, "Base", fields);
            var template = new AssetTypeTemplateField();
            template.FromTypeTree(root.MakeTypeTree(id, 0xffff));
            s_all.Add(new ClassSchema
            {
                Id = id, Type = type, Fields = template,
                Members = map.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('='))
                    .Select(p => new KeyValuePair<string, string>(p[0], p[1])).ToArray(),
            });
        }

        static AssetTypeTemplateField N(string type, string name, params AssetTypeTemplateField[] children)
        {
            return new AssetTypeTemplateField { Type = type, Name = name, Children = children.ToList() };
        }

        // A field Unity aligns to four bytes after it.
        static AssetTypeTemplateField A(string type, string name, params AssetTypeTemplateField[] children)
        {
            AssetTypeTemplateField field = N(type, name, children);
            field.IsAligned = true;
            return field;
        }

        static AssetTypeTemplateField Array(AssetTypeTemplateField element, bool aligned)
        {
            element.Name = "data";
            AssetTypeTemplateField array = N("Array", "Array", N("int", "size"), element);
            array.IsArray = true;
            array.IsAligned = aligned;
            return array;
        }

        static AssetTypeTemplateField V(string name, AssetTypeTemplateField element, bool aligned = false)
        {
            return N("vector", name, Array(element, aligned));
        }

        static AssetTypeTemplateField Map(string name, AssetTypeTemplateField value)
        {
            return N("map", name, Array(N("pair", "", Str("first"), value), false));
        }

        static AssetTypeTemplateField Str(string name)
        {
            return A("string", name, Array(N("char", ""), true));
        }

        static AssetTypeTemplateField Bytes(string name)
        {
            return A("TypelessData", name, N("int", "size"), N("UInt8", "data"));
        }

        static AssetTypeTemplateField P(string cls, string name)
        {
            return N("PPtr<" + cls + ">", name, N("int", "m_FileID"), N("SInt64", "m_PathID"));
        }

        static AssetTypeTemplateField Owner()
        {
            return P("GameObject", "m_GameObject");
        }

        static AssetTypeTemplateField Floats(string type, string name, params string[] names)
        {
            return N(type, name, names.Select(n => N("float", n)).ToArray());
        }

        static AssetTypeTemplateField Vec2(string name) { return Floats("Vector2f", name, "x", "y"); }
        static AssetTypeTemplateField Vec3(string name) { return Floats("Vector3f", name, "x", "y", "z"); }
        static AssetTypeTemplateField Rgba(string name) { return Floats("ColorRGBA", name, "r", "g", "b", "a"); }

        static AssetTypeTemplateField StreamInfo()
        {
            return N("StreamingInfo", "m_StreamData", N("UInt64", "offset"), N("unsigned int", "size"), Str("path"));
        }

        static AssetTypeTemplateField AssetInfo(string name)
        {
            return N("AssetInfo", name, N("int", "preloadIndex"), N("int", "preloadSize"), P("Object", "asset"));
        }
    }
}
