/*
 * Builds glTF Binary files in memory and feeds them to RuntimeGlbImporter. A valid quad must load
 * as a four-vertex, two-triangle mesh under the given parent, and each kind of damage must be
 * refused with its own English message. Glb assembles the container from any JSON string and BIN
 * payload, so each case breaks exactly one part: the magic, the version, the JSON or the BIN
 * length. Both tests pin the text mode to English and restore it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PeakCompanion.Example;
using PeakCompanion.UI;
using PeakCompanion.Visual;
using UnityEngine;
using Xunit;

namespace PeakCompanion.Tests
{
    public class GlbImporterTests
    {
        // A quad: four corners in the x-y plane, two triangles of unsigned-short indices.
        private const string QuadJson =
            "{\"asset\":{\"version\":\"2.0\"},\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"name\":\"Quad\",\"mesh\":0}]," +
            "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}]," +
            "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":4,\"type\":\"VEC3\"}," +
            "{\"bufferView\":1,\"componentType\":5123,\"count\":6,\"type\":\"SCALAR\"}]," +
            "\"bufferViews\":[{\"buffer\":0,\"byteOffset\":0,\"byteLength\":48},{\"buffer\":0,\"byteOffset\":48,\"byteLength\":12}]," +
            "\"buffers\":[{\"byteLength\":60}]}";

        /// <summary>
        /// Twelve floats (48 bytes) of corners are followed by six ushorts (12 bytes) of indices at
        /// offset 48. That makes 60 bytes, which matches QuadJson's two bufferViews and its buffer
        /// byteLength.
        /// </summary>
        private static byte[] QuadBin()
        {
            float[] corners = { 0f, 0f, 0f, 1f, 0f, 0f, 1f, 1f, 0f, 0f, 1f, 0f };
            ushort[] indices = { 0, 1, 2, 0, 2, 3 };
            var bin = new byte[60];
            Buffer.BlockCopy(corners, 0, bin, 0, 48);
            Buffer.BlockCopy(indices, 0, bin, 48, 12);
            return bin;
        }

        // The binary container: a 12-byte header, the JSON chunk padded with spaces, the BIN chunk
        // padded with zeros.
        private static byte[] Glb(string json, byte[] bin, uint version = 2)
        {
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            // Both chunk lengths are rounded up to a multiple of four. For example, a 41-byte JSON
            // gives 44, while the 60-byte quad BIN stays at 60.
            int jsonLen = (jsonBytes.Length + 3) & ~3;
            int binLen = (bin.Length + 3) & ~3;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(0x46546C67u);
                // The version is a parameter so a test can write a version-1 file with an
                // otherwise valid layout.
                w.Write(version);
                // The total file length is the 12-byte header plus, for each chunk, an 8-byte
                // length-and-type header and its padded payload.
                w.Write(12 + 8 + jsonLen + 8 + binLen);
                w.Write(jsonLen);
                w.Write(0x4E4F534Au);
                w.Write(jsonBytes);
                w.Write(Enumerable.Repeat((byte)' ', jsonLen - jsonBytes.Length).ToArray());
                w.Write(binLen);
                w.Write(0x004E4942u);
                w.Write(bin);
                w.Write(new byte[binLen - bin.Length]);
                return ms.ToArray();
            }
        }

        [Fact]
        public void SmallGlbFileLoadsIntoAQuadMesh()
        {
            // The mode is saved and then set to "en" because the asserts compare exact English
            // text. The finally block puts the saved mode back so other tests are unaffected.
            string mode = Loc.Mode;
            using (var host = new TestHost(startPlugin: false))
            {
                Loc.Mode = "en";
                try
                {
                    string path = Path.Combine(HostWorld.Root, "quad.glb");
                    File.WriteAllBytes(path, Glb(QuadJson, QuadBin()));
                    var parent = new GameObject("Parent");

                    // On success the importer must hand back a new root object parented under
                    // parent, with a short summary in info. On failure, info holds the reason,
                    // which is why info is also the assert message.
                    bool ok = new RuntimeGlbImporter(null).TryLoadGlb(path, parent.transform, out GameObject root, out string info);

                    Assert.True(ok, info);
                    // Six indices make two triangles, and the quad has no images, so the count of
                    // textures is 0.
                    Assert.Equal("1 meshes · 2 tris · 0 tex", info);
                    Assert.Same(parent.transform, root.transform.parent);
                    MeshFilter filter = root.GetComponentInChildren<MeshFilter>(true);
                    Assert.NotNull(filter.GetComponent<MeshRenderer>());
                    Mesh mesh = filter.sharedMesh;
                    Assert.Equal(4, mesh.vertexCount);
                    Assert.Equal(6, mesh.triangles.Length);
                    // glTF's right-handed x turns into the engine's left-handed -x.
                    Assert.Equal(new Vector3(-1f, 1f, 0f), mesh.vertices[2]);

                    // An embedded image that is not base64 is skipped; the mesh still loads.
                    string brokenImage = QuadJson.TrimEnd('}') + ",\"images\":[{\"uri\":\"data:image/png;base64,#not base64#\"}]}";
                    // TryLoadGlbBytes takes the bytes directly plus a name instead of a file path.
                    // The summary must be identical to the first load, which shows that the bad
                    // image added no texture.
                    Assert.True(new RuntimeGlbImporter(null).TryLoadGlbBytes(Glb(brokenImage, QuadBin()), "img", parent.transform, out root, out info), info);
                    Assert.Equal("1 meshes · 2 tris · 0 tex", info);
                }
                finally
                {
                    Loc.Mode = mode;
                }
            }
        }

        [Fact]
        public void BrokenGlbIsRefusedWithItsReason()
        {
            string mode = Loc.Mode;
            using (var host = new TestHost(startPlugin: false))
            {
                Loc.Mode = "en";
                try
                {
                    var importer = new RuntimeGlbImporter(null);
                    var parent = new GameObject("Parent");

                    byte[] notGlb = Glb(QuadJson, QuadBin());
                    // Overwriting the first byte of the header magic must be refused with the
                    // header message, and no root object may be created.
                    notGlb[0] = (byte)'x';
                    Assert.False(importer.TryLoadGlbBytes(notGlb, "bad", parent.transform, out GameObject root, out string error));
                    Assert.Null(root);
                    Assert.Equal("Invalid glTF Binary (.glb) header.", error);

                    // The layout stays valid apart from the version field, so only the version
                    // check can reject this file.
                    Assert.False(importer.TryLoadGlbBytes(Glb(QuadJson, QuadBin(), version: 1), "old", parent.transform, out root, out error));
                    Assert.Equal("Only glTF 2.0 is supported (found v1).", error);

                    // The first 40 characters of QuadJson are not complete JSON. Only the message
                    // prefix is asserted, because the parser's own wording follows it.
                    Assert.False(importer.TryLoadGlbBytes(Glb(QuadJson.Substring(0, 40), QuadBin()), "torn", parent.transform, out root, out error));
                    Assert.StartsWith("Failed to parse .glb: ", error);

                    // The BIN chunk is cut short: the corners' accessor runs past it, so nothing
                    // can be drawn.
                    Assert.False(importer.TryLoadGlbBytes(Glb(QuadJson, QuadBin().Take(40).ToArray()), "cut", parent.transform, out root, out error));
                    Assert.Null(root);
                    // The corners' accessor needs 48 bytes, but only 40 remain. The primitive is
                    // dropped, and with no mesh left the whole load fails.
                    Assert.Equal("No renderable triangle meshes found in .glb.", error);
                }
                finally
                {
                    Loc.Mode = mode;
                }
            }
        }
    }
}
