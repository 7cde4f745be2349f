/*
 * Loads a glTF 2.0 binary container, from a file path or an in-memory byte array, and builds a
 * Unity GameObject hierarchy under a given parent. ParseGlbInternal checks the header, splits the
 * data into its JSON and BIN chunks, resolves the buffer list, decodes images into textures, turns
 * glTF materials into Unity materials, and then walks the scene's node tree, creating one child
 * object per triangle primitive. The order matters: materials look up textures by index and
 * primitives look up materials by index, so both must exist before the node walk. The parsed JSON
 * arrays and the buffer list are passed down as parameters rather than stored, and mesh, triangle
 * and blend-shape totals are threaded through by ref to form the summary text. Geometry moves from
 * glTF's right-handed space by negating X, which in turn requires reversed triangle winding and
 * negated quaternion Y/Z.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PeakCompanion.Visual;

/// <summary>
/// glTF 2.0 / .glb 解析与建模。
/// 坐标变换：glTF 为右手系、Unity 为左手系，仅对 X 轴取反实现手性转换。
/// 支持 .glb 二进制容器与 .gltf + 外部 .bin，支持 SkinnedMeshRenderer 形状键（Blend Shapes）。
/// </summary>
public sealed class RuntimeGlbImporter : IGlbModelImporter
{
    /// <summary>
    /// These are compared against BitConverter.ToUInt32 reads, which follow the machine's byte
    /// order, so they match the file's little-endian header and chunk-type fields on little-endian
    /// hosts.
    /// </summary>
    private const uint GlbMagic = 0x46546C67;            // "glTF"（小端字节序 0x46546C67，即 file[0]=0x67='g'）
    private const uint ChunkTypeJson = 0x4E4F534A;        // "JSON"
    private const uint ChunkTypeBin = 0x004E4942;         // "BIN\0"

    /// <summary>
    /// Used with ?. for texture-decode warnings and also handed to
    /// ShaderHelper.CreateOpaqueMaterial when materials are built.
    /// </summary>
    private readonly ManualLogSource _log;

    public RuntimeGlbImporter(ManualLogSource log)
    {
        _log = log;
    }

    /// <summary>
    /// Reads the whole file into memory and delegates to ParseGlbInternal, passing the file's
    /// directory so relative buffer URIs can be found beside it. Both out values are cleared first,
    /// so every early return leaves loadedRoot null.
    /// </summary>
    public bool TryLoadGlb(string filePath, Transform parent, out GameObject loadedRoot, out string infoOrError)
    {
        loadedRoot = null;
        infoOrError = null;

        // A blank path or a missing file is rejected before any IO, so an exception from the read
        // below reports its own message instead.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            infoOrError = UI.Loc.T("指定的 .glb 文件不存在。", "Specified .glb file not found.");
            return false;
        }

        byte[] fileBytes;
        // Any exception from reading, such as an access or sharing error, becomes a false return
        // carrying the exception message rather than propagating.
        try { fileBytes = File.ReadAllBytes(filePath); }
        catch (Exception ex)
        {
            infoOrError = UI.Loc.F("读取文件失败：{0}", "Failed to read file: {0}", ex.Message);
            return false;
        }

        return ParseGlbInternal(fileBytes, Path.GetFileNameWithoutExtension(filePath), Path.GetDirectoryName(filePath), parent, out loadedRoot, out infoOrError);
    }

    /// <summary>
    /// Parses bytes already in memory with a null base directory, so buffers that reference
    /// external files resolve to null. A blank name becomes "Embedded"; other names are trimmed
    /// before naming the root object.
    /// </summary>
    public bool TryLoadGlbBytes(byte[] fileBytes, string displayName, Transform parent, out GameObject loadedRoot, out string infoOrError)
    {
        return ParseGlbInternal(fileBytes, string.IsNullOrWhiteSpace(displayName) ? "Embedded" : displayName.Trim(),
            null, parent, out loadedRoot, out infoOrError);
    }

    /// <summary>解析 .glb 二进制。baseDir 用于解析 .gltf 外部 .bin 引用（内嵌字节流则为 null）。</summary>
    private bool ParseGlbInternal(byte[] fileBytes, string displayName, string baseDir,
        Transform parent, out GameObject loadedRoot, out string infoOrError)
    {
        // On success loadedRoot is the new root under parent and infoOrError holds a
        // mesh/triangle/texture summary; on failure loadedRoot stays null and infoOrError holds
        // the reason.
        loadedRoot = null;
        infoOrError = null;

        // 20 bytes is the 12-byte file header (magic, version, total length) plus one 8-byte chunk
        // header, the least the reads below can index without running past the array.
        if (fileBytes == null || fileBytes.Length < 20)
        {
            infoOrError = UI.Loc.T("文件过小，不是有效的 .glb 文件。", "File too small to be a valid .glb.");
            return false;
        }

        // Only magic and version are read; the total-length field at bytes 8–11 is skipped, and
        // the chunk loop is bounded by the actual array length.
        uint magic = BitConverter.ToUInt32(fileBytes, 0);
        uint version = BitConverter.ToUInt32(fileBytes, 4);
        if (magic != GlbMagic)
        {
            infoOrError = UI.Loc.T("文件头不是 glTF Binary (.glb)。", "Invalid glTF Binary (.glb) header.");
            return false;
        }
        if (version != 2)
        {
            infoOrError = UI.Loc.F("仅支持 glTF 2.0（当前版本 {0}）。", "Only glTF 2.0 is supported (found v{0}).", version);
            return false;
        }

        // 解析 JSON 与 BIN chunk
        JObject json = null;
        byte[] binChunk = null;
        // Chunks start right after the 12-byte header; each one is an 8-byte length/type header
        // followed by its payload.
        int offset = 12;
        // The loop stops when fewer than 8 bytes remain for another chunk header, or when a chunk
        // claims more bytes than are left; anything after that point is ignored.
        while (offset + 8 <= fileBytes.Length)
        {
            uint chunkLen = BitConverter.ToUInt32(fileBytes, offset);
            uint chunkType = BitConverter.ToUInt32(fileBytes, offset + 4);
            offset += 8;
            // The long cast keeps offset + chunkLen from wrapping when a corrupt length near
            // uint.MaxValue is read, so such a chunk ends the loop instead of slipping past the
            // check.
            if (offset + (long)chunkLen > fileBytes.Length) break;

            // Only the first JSON chunk and the first BIN chunk are kept; later chunks of the same
            // type and chunks of unknown type are skipped by advancing offset.
            if (chunkType == ChunkTypeJson && json == null)
            {
                // Trailing NULs and whitespace are trimmed because a chunk payload may be padded
                // to a 4-byte boundary; a parse exception fails the whole load with its message.
                string jsonStr = System.Text.Encoding.UTF8.GetString(fileBytes, offset, (int)chunkLen).TrimEnd('\0', ' ', '\t', '\r', '\n');
                try { json = JObject.Parse(jsonStr); }
                catch (Exception ex)
                {
                    infoOrError = UI.Loc.F("解析 .glb 失败：{0}", "Failed to parse .glb: {0}", ex.Message);
                    return false;
                }
            }
            else if (chunkType == ChunkTypeBin && binChunk == null)
            {
                // The BIN chunk is copied into its own array so it can serve as buffer 0
                // independently of fileBytes.
                binChunk = new byte[chunkLen];
                Buffer.BlockCopy(fileBytes, offset, binChunk, 0, (int)chunkLen);
            }
            // Example: a 100-byte JSON chunk whose header sits at offset 12 has its payload at
            // 20–119, and offset then becomes 120, where the BIN chunk header would start.
            offset += (int)chunkLen;
        }

        // Data with only a BIN chunk, or whose JSON chunk was cut off by the length check, fails
        // here.
        if (json == null)
        {
            infoOrError = UI.Loc.T(".glb 缺少 JSON 数据块。", ".glb is missing JSON chunk.");
            return false;
        }

        // 检查 Draco 压缩（不支持）
        if (HasExtension(json["extensionsRequired"] as JArray, "KHR_draco_mesh_compression") ||
            HasExtension(json["extensionsUsed"] as JArray, "KHR_draco_mesh_compression"))
        {
            // Draco is looked for in both extensionsRequired and extensionsUsed,
            // case-insensitively, so data that merely lists it as used is rejected as well.
            infoOrError = UI.Loc.T("此 .glb 使用了 Draco 压缩，请在导出时关闭 Draco 压缩。", "Draco compression is unsupported; re-export without Draco.");
            return false;
        }

        // 解析缓冲区（优先使用 .glb 内嵌 BIN）
        List<byte[]> buffers = ResolveBuffers(json["buffers"] as JArray, binChunk, baseDir);

        // Missing or non-array top-level entries become empty arrays, so later index checks
        // against Count simply fail instead of dereferencing null.
        JArray bufferViews = json["bufferViews"] as JArray ?? new JArray();
        JArray accessors = json["accessors"] as JArray ?? new JArray();
        JArray imagesArr = json["images"] as JArray ?? new JArray();
        JArray samplersArr = json["samplers"] as JArray ?? new JArray();
        JArray texturesArr = json["textures"] as JArray ?? new JArray();
        JArray materialsArr = json["materials"] as JArray ?? new JArray();
        JArray meshesArr = json["meshes"] as JArray ?? new JArray();
        JArray nodesArr = json["nodes"] as JArray ?? new JArray();

        // 预加载贴图与材质
        var loadedTextures = LoadTextures(imagesArr, samplersArr, texturesArr, bufferViews, buffers);
        // Materials are built after textures because they look textures up by texture index; a
        // material's position in the returned list equals its glTF material index.
        var loadedMaterials = LoadMaterials(materialsArr, loadedTextures);

        // The root exists before the node walk and is destroyed when no mesh gets built or the
        // walk throws, so callers never receive a partial hierarchy.
        var root = new GameObject(displayName + "_GLB");
        // worldPositionStays false plus the identity local transform places the model exactly at
        // the parent's origin with the parent's orientation and scale.
        root.transform.SetParent(parent, false);
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;

        // Updated by ref inside the recursion: one per mesh built from a triangle primitive, its
        // triangle count, and its blend-shape count.
        int meshCount = 0;
        int totalTriangles = 0;
        int totalBlendShapes = 0;

        // Exceptions from JSON value conversion or Unity calls during building are caught below
        // and reported as a parse failure.
        try
        {
            // 解析场景根节点
            var sceneRootNodeIndices = ResolveSceneRootNodes(json, nodesArr);

            // Each scene root becomes a child of the root object; nodes not reachable from these
            // roots are not built.
            for (int i = 0; i < sceneRootNodeIndices.Count; i++)
            {
                BuildNodeRecursive(sceneRootNodeIndices[i], root.transform, nodesArr, meshesArr,
                    accessors, bufferViews, buffers, loadedMaterials,
                    ref meshCount, ref totalTriangles, ref totalBlendShapes);
            }

            // If every primitive is non-triangle, lacks POSITION, or fails to read, no mesh is
            // built and the load counts as a failure.
            if (meshCount == 0)
            {
                Object.Destroy(root);
                infoOrError = UI.Loc.T("该 .glb 未包含可渲染的三角形网格。", "No renderable triangle meshes found in .glb.");
                return false;
            }

            loadedRoot = root;
            // The blend-shape count is shown only when non-zero; the texture figure counts glTF
            // texture entries that resolved to a decoded image.
            infoOrError = totalBlendShapes > 0
                ? UI.Loc.F("{0} 网格 · {1:N0} 面 · {2} 贴图 · {3} 表情键", "{0} meshes · {1:N0} tris · {2} tex · {3} shapes", meshCount, totalTriangles, loadedTextures.Count, totalBlendShapes)
                : UI.Loc.F("{0} 网格 · {1:N0} 面 · {2} 贴图", "{0} meshes · {1:N0} tris · {2} tex", meshCount, totalTriangles, loadedTextures.Count);
            return true;
        }
        catch (Exception ex)
        {
            Object.Destroy(root);
            infoOrError = UI.Loc.F("解析 .glb 失败：{0}", "Failed to parse .glb: {0}", ex.Message);
            return false;
        }
    }

    // ---------------------------------------------------------------- 扩展检测

    private static bool HasExtension(JArray arr, string ext)
    {
        // A null array means the list is absent and counts as not containing the extension;
        // matching ignores case.
        if (arr == null) return false;
        for (int i = 0; i < arr.Count; i++)
        {
            if (string.Equals(arr[i]?.Value<string>(), ext, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    // ---------------------------------------------------------------- 缓冲区

    private static List<byte[]> ResolveBuffers(JArray buffersArr, byte[] binChunk, string baseDir)
    {
        // Returns one entry per glTF buffer in buffer order, so buffer indices in bufferViews map
        // straight to list positions; an entry is null when its data could not be obtained, and
        // TryGetBufferViewSlice then treats it as unusable.
        var result = new List<byte[]>();
        // With no buffers array the BIN chunk, if present, is still exposed as buffer 0.
        if (buffersArr == null || buffersArr.Count == 0)
        {
            if (binChunk != null) result.Add(binChunk);
            return result;
        }

        for (int i = 0; i < buffersArr.Count; i++)
        {
            var bufObj = buffersArr[i] as JObject;
            string uri = bufObj?.Value<string>("uri");

            // A buffer without a uri refers to the container's BIN chunk, which can only be buffer
            // 0; any other uri-less buffer gets null.
            if (string.IsNullOrEmpty(uri))
            {
                result.Add(i == 0 ? binChunk : null);
                continue;
            }

            // 内嵌 base64 数据 URI
            if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // For a data URI everything after the first comma is decoded as base64; the media
                // type before it is not inspected, and a FormatException from a bad body is not
                // caught in this method.
                int commaIdx = uri.IndexOf(',');
                result.Add(commaIdx > 0 ? Convert.FromBase64String(uri.Substring(commaIdx + 1)) : null);
                continue;
            }

            // 外部 .bin 文件
            if (!string.IsNullOrEmpty(baseDir))
            {
                // The uri is percent-decoded, combined with baseDir and made absolute, so ".."
                // segments are collapsed before the containment check.
                string binPath = Path.GetFullPath(Path.Combine(baseDir, Uri.UnescapeDataString(uri)));
                // The file is read only if the resolved path stays inside baseDir and exists;
                // otherwise the buffer is null and any view using it is skipped later.
                result.Add(IsPathUnderDirectory(baseDir, binPath) && File.Exists(binPath) ? File.ReadAllBytes(binPath) : null);
            }
            else
            {
                // Without a base directory, as with byte-array input, external references cannot
                // be resolved and get null.
                result.Add(null);
            }
        }
        return result;
    }

    /// <summary>
    /// Appending a separator to the base keeps a sibling folder from matching by prefix: base "dir"
    /// becomes "dir\" on Windows, so "dir\a.bin" matches but "dir2\a.bin" does not. Case is ignored
    /// in the comparison.
    /// </summary>
    private static bool IsPathUnderDirectory(string baseDir, string fullPath)
    {
        string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------- 贴图

    private Dictionary<int, Texture2D> LoadTextures(JArray imagesArr, JArray samplersArr,
        JArray texturesArr, JArray bufferViews, List<byte[]> buffers)
    {
        // Images are decoded first into a map keyed by image index, then each glTF texture entry
        // is pointed at its source image's Texture2D; the result is keyed by texture index, which
        // is what materials reference. An image that fails to decode has no entry, so textures
        // using it are absent too.
        var texByImage = new Dictionary<int, Texture2D>();

        // 解码所有图像（PNG 或 JPEG）
        for (int i = 0; i < imagesArr.Count; i++)
        {
            if (!(imagesArr[i] is JObject imgObj)) continue;

            byte[] imageData = null;
            // bufferView takes precedence over uri, and only data: URIs are handled, so images
            // that refer to external files get no data and are skipped.
            if (imgObj["bufferView"] != null)
            {
                int bvIdx = imgObj.Value<int>("bufferView");
                if (TryGetBufferViewSlice(bufferViews, buffers, bvIdx,
                    out byte[] src, out int bvOff, out int bvLen, out _))
                {
                    // The slice is copied so LoadImage receives an array holding just the encoded
                    // image.
                    imageData = new byte[bvLen];
                    Buffer.BlockCopy(src, bvOff, imageData, 0, bvLen);
                }
            }
            else if (imgObj["uri"] != null)
            {
                string uri = imgObj.Value<string>("uri");
                if (!string.IsNullOrEmpty(uri) && uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    int commaIdx = uri.IndexOf(',');
                    if (commaIdx > 0)
                    {
                        try { imageData = Convert.FromBase64String(uri.Substring(commaIdx + 1)); }
                        catch (FormatException ex)
                        {
                            _log?.LogWarning($"[GLB] 解码内嵌贴图 #{i} 失败: {ex.Message}");
                        }
                    }
                }
            }

            if (imageData == null || imageData.Length == 0) continue;

            try
            {
                // LoadImage replaces the texture's size and format with the image's own, so the
                // initial 2×2 only needs to be valid; the last argument requests mipmaps.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // markNonReadable false keeps the pixels readable on the CPU; a false return means
                // the data could not be decoded, and the texture is destroyed so it does not
                // linger.
                if (ImageConversion.LoadImage(tex, imageData, false))
                {
                    tex.name = imgObj.Value<string>("name") ?? $"GlbImage_{i}";
                    // Repeat and bilinear are the defaults; a sampler on a referencing texture may
                    // override them below.
                    tex.wrapMode = TextureWrapMode.Repeat;
                    tex.filterMode = FilterMode.Bilinear;
                    texByImage[i] = tex;
                }
                else Object.Destroy(tex);
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[GLB] 解码内嵌贴图 #{i} 失败: {ex.Message}");
            }
        }

        // 将贴图映射到每个 texture 索引
        var result = new Dictionary<int, Texture2D>();
        for (int i = 0; i < texturesArr.Count; i++)
        {
            if (!(texturesArr[i] is JObject texObj)) continue;
            if (texObj["source"] == null) continue;
            int imgIdx = texObj.Value<int>("source");
            if (!texByImage.TryGetValue(imgIdx, out var tex)) continue;

            // Sampler settings are written straight onto the image's Texture2D instance.
            if (texObj["sampler"] != null)
            {
                int spIdx = texObj.Value<int>("sampler");
                if (spIdx >= 0 && spIdx < samplersArr.Count && samplersArr[spIdx] is JObject spl)
                {
                    if (spl["wrapS"] != null) tex.wrapModeU = MapWrapMode(spl.Value<int>("wrapS"));
                    if (spl["wrapT"] != null) tex.wrapModeV = MapWrapMode(spl.Value<int>("wrapT"));
                    // Only a NEAREST magFilter changes filtering, to Point; minFilter is not read.
                    if (spl["magFilter"] != null && spl.Value<int>("magFilter") == 9728) // NEAREST
                        tex.filterMode = FilterMode.Point;
                }
            }
            result[i] = tex;
        }

        return result;
    }

    /// <summary>
    /// Maps glTF wrap constants from the OpenGL set: CLAMP_TO_EDGE to Clamp and MIRRORED_REPEAT to
    /// Mirror; REPEAT and any unknown value give Repeat.
    /// </summary>
    private static TextureWrapMode MapWrapMode(int glWrap)
    {
        switch (glWrap)
        {
            case 33071: return TextureWrapMode.Clamp;
            case 33648: return TextureWrapMode.Mirror;
            default: return TextureWrapMode.Repeat;
        }
    }

    // ---------------------------------------------------------------- 材质

    private List<Material> LoadMaterials(JArray materialsArr, Dictionary<int, Texture2D> textures)
    {
        // Creates one Unity material per glTF material, appended in order so the list index equals
        // the glTF material index; a non-object entry still yields a default material so later
        // indices don't shift.
        var result = new List<Material>();

        for (int i = 0; i < materialsArr.Count; i++)
        {
            var matObj = materialsArr[i] as JObject;
            // Defaults used when a property is absent: white base colour, no emission, metallic 0,
            // roughness 0.65, OPAQUE, cutoff 0.5, single-sided.
            Color baseColor = Color.white;
            Texture2D baseMap = null;
            Texture2D emissionMap = null;
            Color emissionColor = Color.black;
            float metallic = 0f;
            float roughness = 0.65f;
            string alphaMode = matObj?.Value<string>("alphaMode") ?? "OPAQUE";
            float alphaCutoff = matObj?["alphaCutoff"] != null ? matObj.Value<float>("alphaCutoff") : 0.5f;
            bool doubleSided = matObj?["doubleSided"] != null && matObj.Value<bool>("doubleSided");

            var pbr = matObj?["pbrMetallicRoughness"] as JObject;
            if (pbr != null)
            {
                var colArr = pbr["baseColorFactor"] as JArray;
                // Three components suffice; alpha defaults to 1 when the factor has only RGB.
                if (colArr != null && colArr.Count >= 3)
                {
                    baseColor = new Color(
                        colArr[0].Value<float>(), colArr[1].Value<float>(), colArr[2].Value<float>(),
                        colArr.Count >= 4 ? colArr[3].Value<float>() : 1f);
                }

                // A texture index with no decoded texture leaves baseMap null through TryGetValue.
                if (pbr["baseColorTexture"]?["index"] != null)
                    textures.TryGetValue(pbr["baseColorTexture"].Value<int>("index"), out baseMap);

                if (pbr["metallicFactor"] != null) metallic = Mathf.Clamp01(pbr.Value<float>("metallicFactor"));
                if (pbr["roughnessFactor"] != null) roughness = Mathf.Clamp01(pbr.Value<float>("roughnessFactor"));
            }

            var emArr = matObj?["emissiveFactor"] as JArray;
            if (emArr != null && emArr.Count >= 3)
                emissionColor = new Color(emArr[0].Value<float>(), emArr[1].Value<float>(), emArr[2].Value<float>(), 1f);

            if (matObj?["emissiveTexture"]?["index"] != null)
                textures.TryGetValue(matObj["emissiveTexture"].Value<int>("index"), out emissionMap);

            var mat = CreateUrpMaterial(baseColor, baseMap, emissionColor, emissionMap, metallic, roughness, alphaMode, alphaCutoff, doubleSided);
            mat.name = matObj?.Value<string>("name") ?? $"GlbMat_{i}";
            result.Add(mat);
        }

        return result;
    }

    /// <summary>
    /// Starts from ShaderHelper's opaque material and sets each property only if the shader reports
    /// it through HasProperty; the base texture goes under both _BaseMap and _MainTex so either
    /// naming is covered.
    /// </summary>
    private Material CreateUrpMaterial(Color baseColor, Texture2D baseMap, Color emissionColor,
        Texture2D emissionMap, float metallic, float roughness, string alphaMode, float alphaCutoff, bool doubleSided)
    {
        bool isBlend = string.Equals(alphaMode, "BLEND", StringComparison.OrdinalIgnoreCase);
        bool isMask = string.Equals(alphaMode, "MASK", StringComparison.OrdinalIgnoreCase);

        var mat = ShaderHelper.CreateOpaqueMaterial(baseColor, null, _log);
        if (baseMap != null)
        {
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", baseMap);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", baseMap);
        }

        // Metallic is capped at 0.15 and smoothness (1 − roughness) held within 0.04–0.16.
        // Example: metallic 1, roughness 0.2 give _Metallic 0.15 and smoothness 0.8 clamped to
        // 0.16; roughness 0.9 gives 0.1, unchanged.
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", Mathf.Min(metallic, 0.15f));
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", Mathf.Clamp(1f - roughness, 0.04f, 0.16f));

        // Emission turns on when there is an emissive texture or any emissive channel above 0.01.
        // With a texture but a black factor the colour becomes white, so the texture shows at full
        // strength.
        if (emissionMap != null || emissionColor.maxColorComponent > 0.01f)
        {
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", emissionColor.maxColorComponent > 0.01f ? emissionColor : Color.white);
            }
            if (emissionMap != null && mat.HasProperty("_EmissionMap"))
                mat.SetTexture("_EmissionMap", emissionMap);
        }

        // _Cull 0 disables face culling so both sides of a double-sided surface render.
        if (doubleSided && mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);

        // MASK enables alpha clipping at the glTF cutoff with queue 2450, Unity's alpha-test
        // range; BLEND switches to a transparent surface with source-alpha blending, no depth
        // writes and queue 3000. OPAQUE and any other mode keep the base material's settings.
        if (isMask)
        {
            if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", 1f);
            if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", alphaCutoff);
            mat.EnableKeyword("_ALPHATEST_ON");
            mat.renderQueue = 2450;
        }
        else if (isBlend)
        {
            if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
            if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.renderQueue = 3000;
        }

        return mat;
    }

    // ---------------------------------------------------------------- 场景节点

    private static List<int> ResolveSceneRootNodes(JObject json, JArray nodesArr)
    {
        // Prefers the node list of the scene chosen by "scene" (default 0); if that scene or its
        // nodes list is missing, falls back to every node that no node lists as a child. Example:
        // four nodes where node 0 has children [1, 2] give roots [0, 3].
        var result = new List<int>();
        var scenesArr = json["scenes"] as JArray;
        // An out-of-range scene index, or no scenes array, falls through to the child-set fallback
        // below.
        int sceneIdx = json["scene"] != null ? json.Value<int>("scene") : 0;

        if (scenesArr != null && sceneIdx >= 0 && sceneIdx < scenesArr.Count)
        {
            var nodesList = scenesArr[sceneIdx]?["nodes"] as JArray;
            if (nodesList != null)
            {
                for (int i = 0; i < nodesList.Count; i++)
                    result.Add(nodesList[i].Value<int>());
                return result;
            }
        }

        // 回退：使用未被任何节点作为子节点的节点
        var childSet = new HashSet<int>();
        for (int i = 0; i < nodesArr.Count; i++)
        {
            var children = nodesArr[i]?["children"] as JArray;
            if (children == null) continue;
            for (int j = 0; j < children.Count; j++)
                childSet.Add(children[j].Value<int>());
        }
        for (int i = 0; i < nodesArr.Count; i++)
            if (!childSet.Contains(i)) result.Add(i);

        return result;
    }

    /// <summary>
    /// Depth-first: creates the node's GameObject under parent, applies its local transform, builds
    /// its mesh primitives as children of it, then recurses into its children with the same shared
    /// arrays and counters. Out-of-range or non-object indices are skipped without creating
    /// anything.
    /// </summary>
    private void BuildNodeRecursive(int nodeIdx, Transform parent, JArray nodesArr, JArray meshesArr,
        JArray accessors, JArray bufferViews, List<byte[]> buffers, List<Material> materials,
        ref int meshCount, ref int totalTriangles, ref int totalBlendShapes)
    {
        if (nodeIdx < 0 || nodeIdx >= nodesArr.Count) return;
        if (!(nodesArr[nodeIdx] is JObject node)) return;

        // A missing name gives "Node_<index>", e.g. "Node_3".
        var go = new GameObject(node.Value<string>("name") ?? $"Node_{nodeIdx}");
        go.transform.SetParent(parent, false);
        ApplyNodeTransform(go.transform, node);

        if (node["mesh"] != null)
        {
            int meshIdx = node.Value<int>("mesh");
            if (meshIdx >= 0 && meshIdx < meshesArr.Count && meshesArr[meshIdx] is JObject meshObj)
                BuildMeshPrimitives(go.transform, meshObj, accessors, bufferViews, buffers, materials,
                    ref meshCount, ref totalTriangles, ref totalBlendShapes);
        }

        var children = node["children"] as JArray;
        if (children != null)
        {
            for (int i = 0; i < children.Count; i++)
                BuildNodeRecursive(children[i].Value<int>(), go.transform, nodesArr, meshesArr,
                    accessors, bufferViews, buffers, materials,
                    ref meshCount, ref totalTriangles, ref totalBlendShapes);
        }
    }

    /// <summary>
    /// A 16-element matrix takes precedence over translation/rotation/scale; otherwise each TRS
    /// part present is converted on its own, and absent parts leave the transform's current values,
    /// which for a new object are identity.
    /// </summary>
    private static void ApplyNodeTransform(Transform t, JObject node)
    {
        // 4×4 列优先矩阵（优先于 TRS）
        var matArr = node["matrix"] as JArray;
        if (matArr != null && matArr.Count == 16)
        {
            var m = default(Matrix4x4);
            // glTF stores matrices column-major, so element col*4+row fills m[row, col]; elements
            // 12–14 land in m03, m13, m23, the translation column.
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    m[row, col] = matArr[col * 4 + row].Value<float>();

            // 对角矩阵 S = diag(-1, 1, 1)，满足 S = S^T = S^-1
            // RHS→LHS 基变换：将 glTF 右手系矩阵 M 转换为 Unity 左手系矩阵 M'
            //   M' = S * M * S^T = S * M * S^-1
            Matrix4x4 mirror = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
            // Conjugating by the X mirror negates every entry whose row or column, but not both,
            // is 0: a translation (1, 2, 3) becomes (−1, 2, 3), while m00 and the YZ block keep
            // their signs.
            Matrix4x4 transformed = mirror * m * mirror;

            t.localPosition = new Vector3(transformed.m03, transformed.m13, transformed.m23);

            var xAxis = new Vector3(transformed.m00, transformed.m10, transformed.m20);
            var yAxis = new Vector3(transformed.m01, transformed.m11, transformed.m21);
            var zAxis = new Vector3(transformed.m02, transformed.m12, transformed.m22);

            // Scale is the length of each basis column; rotation is rebuilt from the Z and Y axes
            // with LookRotation and left unchanged if either is near zero. Shear in the matrix is
            // not represented.
            t.localScale = new Vector3(xAxis.magnitude, yAxis.magnitude, zAxis.magnitude);
            if (zAxis.sqrMagnitude > 1e-5f && yAxis.sqrMagnitude > 1e-5f)
                t.localRotation = Quaternion.LookRotation(zAxis.normalized, yAxis.normalized);
            return;
        }

        // TRS 分解路径
        var translationArr = node["translation"] as JArray;
        if (translationArr != null && translationArr.Count >= 3)
        {
            // Only X is negated, the same mirror applied to vertex positions.
            t.localPosition = new Vector3(
                -translationArr[0].Value<float>(),
                 translationArr[1].Value<float>(),
                 translationArr[2].Value<float>());
        }

        var rotArr = node["rotation"] as JArray;
        if (rotArr != null && rotArr.Count >= 4)
        {
            // Mirroring X keeps the rotation angle about X but reverses rotations about Y and Z,
            // which for a quaternion means negating y and z while keeping x and w.
            t.localRotation = new Quaternion(
                 rotArr[0].Value<float>(),
                -rotArr[1].Value<float>(),
                -rotArr[2].Value<float>(),
                 rotArr[3].Value<float>());
        }

        var scaleArr = node["scale"] as JArray;
        if (scaleArr != null && scaleArr.Count >= 3)
        {
            // Scale magnitudes are unaffected by the mirror, so components are copied unchanged.
            t.localScale = new Vector3(
                scaleArr[0].Value<float>(),
                scaleArr[1].Value<float>(),
                scaleArr[2].Value<float>());
        }
    }

    // ---------------------------------------------------------------- 网格图元

    private void BuildMeshPrimitives(Transform nodeTransform, JObject meshObj,
        JArray accessors, JArray bufferViews, List<byte[]> buffers, List<Material> materials,
        ref int meshCount, ref int totalTriangles, ref int totalBlendShapes)
    {
        // Each triangle primitive becomes its own child object "Prim_<p>" with a new Mesh;
        // primitives are skipped when not triangles, when POSITION is missing or unreadable, or
        // when fewer than three indices are available.
        var prims = meshObj["primitives"] as JArray;
        if (prims == null) return;

        // extras.targetNames（显式 Blend Shape 名称列表）
        var targetNamesArr = meshObj["extras"]?["targetNames"] as JArray;

        for (int p = 0; p < prims.Count; p++)
        {
            if (!(prims[p] is JObject prim)) continue;
            // Mode defaults to 4, TRIANGLES; strips, fans, lines and points are skipped.
            if ((prim["mode"] != null ? prim.Value<int>("mode") : 4) != 4) continue;

            var attrs = prim["attributes"] as JObject;
            if (attrs?["POSITION"] == null) continue;

            // Positions and normals are mirrored on X to match the mirrored node transforms.
            Vector3[] positions = ReadVec3Accessor(attrs.Value<int>("POSITION"), accessors, bufferViews, buffers, mirrorX: true);
            if (positions == null || positions.Length == 0) continue;

            Vector3[] normals = attrs["NORMAL"] != null
                ? ReadVec3Accessor(attrs.Value<int>("NORMAL"), accessors, bufferViews, buffers, mirrorX: true)
                : null;
            // V is flipped to 1 − v because glTF's UV origin is the top-left corner and Unity's
            // the bottom-left; v 0.25 becomes 0.75.
            Vector2[] uvs = attrs["TEXCOORD_0"] != null
                ? ReadVec2Accessor(attrs.Value<int>("TEXCOORD_0"), accessors, bufferViews, buffers, flipV: true)
                : null;
            Color[] colors = attrs["COLOR_0"] != null
                ? ReadColorAccessor(attrs.Value<int>("COLOR_0"), accessors, bufferViews, buffers)
                : null;

            int[] indices;
            // Without indices each consecutive three vertices form a triangle, so the identity
            // list 0..n−1 is used.
            if (prim["indices"] != null)
                indices = ReadIndicesAccessor(prim.Value<int>("indices"), accessors, bufferViews, buffers);
            else
            {
                indices = new int[positions.Length];
                for (int i = 0; i < positions.Length; i++) indices[i] = i;
            }

            if (indices == null || indices.Length < 3) continue;

            // X 轴取反后需反转三角形绕序
            int triCount = indices.Length - (indices.Length % 3);
            // Indices that don't make a whole triangle are dropped: 10 indices give triCount 9,
            // three triangles.
            var flippedTris = new int[triCount];
            for (int i = 0; i < triCount; i += 3)
            {
                // Swapping the second and third index reverses each triangle's winding, which is
                // needed because mirroring X turns front faces into back faces.
                flippedTris[i]     = indices[i];
                flippedTris[i + 1] = indices[i + 2];
                flippedTris[i + 2] = indices[i + 1];
            }

            var mesh = new Mesh { name = meshObj.Value<string>("name") ?? $"GlbMesh_{meshCount}" };
            // 16-bit indices cannot reach vertex numbers above 65535, so larger meshes switch to
            // the 32-bit format before data is assigned.
            if (positions.Length > 65535) mesh.indexFormat = IndexFormat.UInt32;
            // Vertices are set before triangles because Unity validates triangle indices against
            // the current vertex count.
            mesh.vertices = positions;
            // Attribute arrays are assigned only when their length matches the vertex count; an
            // absent or mismatched normal array falls back to RecalculateNormals once triangles
            // are set.
            if (normals != null && normals.Length == positions.Length) mesh.normals = normals;
            if (uvs != null && uvs.Length == positions.Length) mesh.uv = uvs;
            if (colors != null && colors.Length == positions.Length) mesh.colors = colors;
            mesh.triangles = flippedTris;
            if (normals == null || normals.Length != positions.Length) mesh.RecalculateNormals();

            // 形状键（Blend Shapes）
            int shapeCount = 0;
            var targetsArr = prim["targets"] as JArray;
            if (targetsArr != null && targetsArr.Count > 0)
            {
                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int ti = 0; ti < targetsArr.Count; ti++)
                {
                    var target = targetsArr[ti] as JObject;
                    if (target?["POSITION"] == null) continue;

                    Vector3[] deltaPos = ReadVec3Accessor(target.Value<int>("POSITION"), accessors, bufferViews, buffers, mirrorX: true);
                    // A target whose position deltas can't be read or differ in count from the
                    // base vertices is skipped and not counted; names still use the target index,
                    // so skipping target 1 gives Shape_0 and Shape_2.
                    if (deltaPos == null || deltaPos.Length != positions.Length) continue;

                    Vector3[] deltaNorm = target["NORMAL"] != null
                        ? ReadVec3Accessor(target.Value<int>("NORMAL"), accessors, bufferViews, buffers, mirrorX: true)
                        : null;
                    // Normal deltas of the wrong length are dropped while the position deltas are
                    // still used.
                    if (deltaNorm != null && deltaNorm.Length != positions.Length) deltaNorm = null;

                    string shapeName;
                    if (targetNamesArr != null && ti < targetNamesArr.Count && !string.IsNullOrWhiteSpace(targetNamesArr[ti]?.Value<string>()))
                        shapeName = targetNamesArr[ti].Value<string>().Trim();
                    else
                        shapeName = $"Shape_{ti}";

                    // Duplicate names, compared case-insensitively, get "_<targetIndex>" appended:
                    // two targets named "Smile" at indices 1 and 3 become "Smile" and "Smile_3".
                    if (!usedNames.Add(shapeName)) shapeName = $"{shapeName}_{ti}";

                    // Each target becomes a single frame at weight 100 holding the full delta; no
                    // tangent deltas are supplied.
                    mesh.AddBlendShapeFrame(shapeName, 100f, deltaPos, deltaNorm, null);
                    shapeCount++;
                }
                totalBlendShapes += shapeCount;
            }

            // Bounds are recomputed after triangles and shapes are set and reflect the base
            // positions.
            mesh.RecalculateBounds();

            // 材质
            int matIdx = prim["material"] != null ? prim.Value<int>("material") : -1;
            // An absent, out-of-range or null material index gets a fresh white opaque material
            // created for this primitive.
            var mat = matIdx >= 0 && matIdx < materials.Count && materials[matIdx] != null
                ? materials[matIdx]
                : ShaderHelper.CreateOpaqueMaterial(Color.white, null, _log);

            // 创建渲染器
            var primGo = new GameObject($"Prim_{p}");
            primGo.transform.SetParent(nodeTransform, false);

            // Meshes with blend shapes use a SkinnedMeshRenderer, since only that renderer applies
            // blend-shape weights; it has no bones, uses the primitive itself as rootBone, and
            // updateWhenOffscreen keeps bounds following the deformed shape.
            if (shapeCount > 0)
            {
                var smr = primGo.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.sharedMaterial = mat;
                smr.rootBone = primGo.transform;
                smr.localBounds = mesh.bounds;
                smr.updateWhenOffscreen = true;
                smr.shadowCastingMode = ShadowCastingMode.On;
                smr.receiveShadows = true;
            }
            else
            {
                primGo.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = primGo.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.On;
                mr.receiveShadows = true;
            }

            meshCount++;
            // Adds this primitive's whole triangles to the running total reported in the summary.
            totalTriangles += triCount / 3;
        }
    }

    // ================================================================ 访问器读取

    /// <summary>解析 bufferView 引用，返回 (数据, 偏移量, 长度, 步长)。</summary>
    private static bool TryGetBufferViewSlice(
        JArray bufferViews, List<byte[]> buffers, int bvIdx,
        out byte[] data, out int byteOffset, out int byteLength, out int byteStride)
    {
        // On success data is the whole buffer array and byteOffset/byteLength locate the view
        // inside it; byteStride 0 means tightly packed, left for callers to resolve. Fails on an
        // out-of-range view, a missing or null buffer, or a view reaching past the buffer's end.
        data = null; byteOffset = 0; byteLength = 0; byteStride = 0;
        if (bvIdx < 0 || bvIdx >= bufferViews.Count) return false;
        if (!(bufferViews[bvIdx] is JObject bvObj)) return false;

        int bufIdx = bvObj.Value<int>("buffer");
        if (bufIdx < 0 || bufIdx >= buffers.Count || buffers[bufIdx] == null) return false;

        data = buffers[bufIdx];
        byteOffset = bvObj["byteOffset"] != null ? bvObj.Value<int>("byteOffset") : 0;
        byteLength = bvObj.Value<int>("byteLength");
        byteStride = bvObj["byteStride"] != null ? bvObj.Value<int>("byteStride") : 0;

        // Example: in a 1000-byte buffer, byteOffset 900 with byteLength 200 fails because 1100 >
        // 1000.
        return byteOffset >= 0 && byteLength >= 0 && byteOffset + byteLength <= data.Length;
    }

    /// <summary>解析 accessor，返回 (数据, 基准偏移量, 元素数, 组件类型, 步长, 类型字符串)。</summary>
    private static bool TryResolveAccessor(
        int accessorIdx, JArray accessors, JArray bufferViews, List<byte[]> buffers,
        out byte[] data, out int baseOffset, out int count, out int compType, out int stride, out string accType)
    {
        // baseOffset combines the view's and the accessor's byte offsets, and stride is the view's
        // byteStride or the packed element size; accessors without a bufferView fail here.
        data = null; baseOffset = 0; count = 0; compType = 0; stride = 0; accType = null;

        if (accessorIdx < 0 || accessorIdx >= accessors.Count) return false;
        if (!(accessors[accessorIdx] is JObject accObj)) return false;
        if (accObj["bufferView"] == null) return false;

        int bvIdx = accObj.Value<int>("bufferView");
        if (!TryGetBufferViewSlice(bufferViews, buffers, bvIdx, out byte[] srcData, out int bvOffset, out _, out int bvStride))
            return false;

        int accOffset = accObj["byteOffset"] != null ? accObj.Value<int>("byteOffset") : 0;
        count      = accObj.Value<int>("count");
        compType   = accObj.Value<int>("componentType");
        accType    = accObj.Value<string>("type") ?? "SCALAR";

        data = srcData;
        baseOffset = bvOffset + accOffset;

        // Element size is component bytes times component count: VEC3 of FLOAT is 4 × 3 = 12,
        // which becomes the stride when the view gives none.
        int compSize = ComponentByteSize(compType) * TypeComponentCount(accType);
        stride = bvStride > 0 ? bvStride : compSize;

        // The last element must end inside the buffer: baseOffset + (count − 1) · stride + size ≤
        // length. With offset 0, count 3, stride 12 and size 12 that needs 36 bytes. A zero count
        // or an unknown type or component type also fails.
        return count > 0 && compSize > 0 && baseOffset + (count - 1) * stride + compSize <= srcData.Length;
    }

    /// <summary>
    /// Reads FLOAT VEC3 data only, returning null for any other component type; dense values come
    /// from the bufferView first, then sparse entries overwrite individual elements. Without a
    /// bufferView the array starts at zero, as glTF defines for sparse-only accessors, and with
    /// neither source the result is null.
    /// </summary>
    private static Vector3[] ReadVec3Accessor(int idx, JArray accessors, JArray bufferViews,
        List<byte[]> buffers, bool mirrorX)
    {
        if (idx < 0 || idx >= accessors.Count) return null;
        if (!(accessors[idx] is JObject accObj)) return null;

        int count    = accObj.Value<int>("count");
        int compType = accObj.Value<int>("componentType");
        if (count <= 0 || compType != 5126) return null; // 仅支持 FLOAT

        var result = new Vector3[count];

        if (accObj["bufferView"] != null)
        {
            if (!TryResolveAccessor(idx, accessors, bufferViews, buffers,
                out byte[] data, out int baseOffset, out int accCount, out int _, out int stride, out _))
                return null;

            for (int i = 0; i < count; i++)
            {
                // Each element's x, y and z are read as consecutive 4-byte floats from its strided
                // start.
                int b = baseOffset + i * stride;
                float x = BitConverter.ToSingle(data, b);
                float y = BitConverter.ToSingle(data, b + 4);
                float z = BitConverter.ToSingle(data, b + 8);
                result[i] = new Vector3(mirrorX ? -x : x, y, z);
            }
        }
        else if (accObj["sparse"] == null)
        {
            return null;
        }

        // 稀疏访问器
        var sparseObj = accObj["sparse"] as JObject;
        if (sparseObj != null)
        {
            int sparseCount = sparseObj.Value<int>("count");
            var idxAcc = sparseObj["indices"] as JObject;
            var valAcc = sparseObj["values"] as JObject;

            // Sparse data is applied only when the count is positive and both the indices and
            // values blocks name a bufferView.
            if (sparseCount > 0 && idxAcc?["bufferView"] != null && valAcc?["bufferView"] != null)
            {
                int idxBvIdx   = idxAcc.Value<int>("bufferView");
                int idxAccOff  = idxAcc["byteOffset"] != null ? idxAcc.Value<int>("byteOffset") : 0;
                int idxCompType = idxAcc.Value<int>("componentType");

                int valBvIdx   = valAcc.Value<int>("bufferView");
                int valAccOff  = valAcc["byteOffset"] != null ? valAcc.Value<int>("byteOffset") : 0;

                if (TryGetBufferViewSlice(bufferViews, buffers, idxBvIdx,
                    out byte[] idxData, out int idxBase, out _, out int idxStride) &&
                    TryGetBufferViewSlice(bufferViews, buffers, valBvIdx,
                    out byte[] valData, out int valBase, out _, out int valStride))
                {
                    int idxCompSize = ComponentByteSize(idxCompType);
                    int sparseIdxStride = idxStride > 0 ? idxStride : idxCompSize;
                    // Values default to 12-byte packing, one VEC3 of floats per entry.
                    int sparseValStride = valStride > 0 ? valStride : 12; // VEC3 × 4 字节

                    int dataIdxBase = idxBase + idxAccOff;
                    int dataValBase = valBase + valAccOff;

                    // Each sparse entry pairs an index with a 12-byte value and overwrites that
                    // element. Reading stops at the first entry that would run past either buffer;
                    // an unsupported index type or out-of-range index skips just that entry.
                    for (int i = 0; i < sparseCount; i++)
                    {
                        int ii = dataIdxBase + i * sparseIdxStride;
                        int vi = dataValBase + i * sparseValStride;
                        if (ii + idxCompSize > idxData.Length || vi + 12 > valData.Length) break;

                        int posIdx;
                        if (idxCompType == 5123) posIdx = BitConverter.ToUInt16(idxData, ii);
                        else if (idxCompType == 5125) posIdx = (int)BitConverter.ToUInt32(idxData, ii);
                        else if (idxCompType == 5121) posIdx = idxData[ii];
                        else continue;

                        if (posIdx < 0 || posIdx >= count) continue;

                        float x = BitConverter.ToSingle(valData, vi);
                        float y = BitConverter.ToSingle(valData, vi + 4);
                        float z = BitConverter.ToSingle(valData, vi + 8);
                        result[posIdx] = new Vector3(mirrorX ? -x : x, y, z);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Accepts float, unsigned-short and unsigned-byte components, normalising integers by 65535 or
    /// 255, so a ushort of 32768 gives about 0.5; any other type returns null for the whole array.
    /// </summary>
    private static Vector2[] ReadVec2Accessor(int idx, JArray accessors, JArray bufferViews,
        List<byte[]> buffers, bool flipV)
    {
        if (!TryResolveAccessor(idx, accessors, bufferViews, buffers,
            out byte[] data, out int baseOffset, out int count, out int compType, out int stride, out _))
            return null;

        var result = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            int b = baseOffset + i * stride;
            float u, v;
            if (compType == 5126)
            {
                u = BitConverter.ToSingle(data, b);
                v = BitConverter.ToSingle(data, b + 4);
            }
            else if (compType == 5123)
            {
                u = BitConverter.ToUInt16(data, b) / 65535f;
                v = BitConverter.ToUInt16(data, b + 2) / 65535f;
            }
            else if (compType == 5121)
            {
                u = data[b] / 255f;
                v = data[b + 1] / 255f;
            }
            else return null;

            result[i] = new Vector2(u, flipV ? 1f - v : v);
        }
        return result;
    }

    /// <summary>
    /// Needs at least three components (VEC3 or VEC4); a missing alpha becomes 1, and components
    /// are read compSize bytes apart within each element.
    /// </summary>
    private static Color[] ReadColorAccessor(int idx, JArray accessors, JArray bufferViews, List<byte[]> buffers)
    {
        if (!TryResolveAccessor(idx, accessors, bufferViews, buffers,
            out byte[] data, out int baseOffset, out int count, out int compType, out int stride, out string accType))
            return null;

        int n = TypeComponentCount(accType);
        if (n < 3) return null;

        var result = new Color[count];
        int compSize = ComponentByteSize(compType);
        for (int i = 0; i < count; i++)
        {
            int b = baseOffset + i * stride;
            float r = ReadNormalizedComponent(data, b, compType);
            float g = ReadNormalizedComponent(data, b + compSize, compType);
            float bv = ReadNormalizedComponent(data, b + compSize * 2, compType);
            float a = n >= 4 ? ReadNormalizedComponent(data, b + compSize * 3, compType) : 1f;
            result[i] = new Color(r, g, bv, a);
        }
        return result;
    }

    /// <summary>
    /// Accepts unsigned byte, short and int indices; any other type returns null, which makes the
    /// caller skip the primitive.
    /// </summary>
    private static int[] ReadIndicesAccessor(int idx, JArray accessors, JArray bufferViews, List<byte[]> buffers)
    {
        if (!TryResolveAccessor(idx, accessors, bufferViews, buffers,
            out byte[] data, out int baseOffset, out int count, out int compType, out int stride, out _))
            return null;

        var result = new int[count];
        for (int i = 0; i < count; i++)
        {
            int b = baseOffset + i * stride;
            if (compType == 5123) result[i] = BitConverter.ToUInt16(data, b);
            else if (compType == 5125) result[i] = (int)BitConverter.ToUInt32(data, b);
            else if (compType == 5121) result[i] = data[b];
            else return null;
        }
        return result;
    }

    /// <summary>
    /// Floats are returned as stored, unsigned shorts and bytes are normalised to 0–1, and any
    /// other type yields 1.
    /// </summary>
    private static float ReadNormalizedComponent(byte[] data, int offset, int compType)
    {
        if (compType == 5126) return BitConverter.ToSingle(data, offset);
        if (compType == 5123) return BitConverter.ToUInt16(data, offset) / 65535f;
        if (compType == 5121) return data[offset] / 255f;
        return 1f;
    }

    /// <summary>
    /// Bytes per glTF componentType; unknown types give 0, which makes TryResolveAccessor reject
    /// the accessor.
    /// </summary>
    private static int ComponentByteSize(int compType)
    {
        switch (compType)
        {
            case 5120: case 5121: return 1;
            case 5122: case 5123: return 2;
            case 5125: case 5126: return 4;
            default: return 0;
        }
    }

    /// <summary>
    /// Components per element for each glTF type string, with matrices counting every cell; an
    /// unknown type gives 0 and the same rejection.
    /// </summary>
    private static int TypeComponentCount(string type)
    {
        switch (type)
        {
            case "SCALAR": return 1;
            case "VEC2":   return 2;
            case "VEC3":   return 3;
            case "VEC4":   return 4;
            case "MAT2":   return 4;
            case "MAT3":   return 9;
            case "MAT4":   return 16;
            default:       return 0;
        }
    }
}
