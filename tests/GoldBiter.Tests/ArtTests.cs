/*
 * Tests the plugin's binary glTF loader and the machine art that uses it. A small in-memory
 * writer, Glb, builds GLB files from raw JSON fragments and one padded BIN buffer. The tests write
 * these files to the config folder or beside the plugin dll, then either load them with
 * GoldBiterGlb.Load or place a machine with GoldBiterMachine.Place. The checks cover node names
 * and nesting, the X mirroring the tests expect on positions, rotations, normals and bounds, the
 * flipped texture V, materials, and the warning each malformed file must log. Every log check
 * reads only the text after a Host.Mark taken just before the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace GoldBiter.Tests
{
    public class ArtTests
    {
        /// <summary>
        /// This is the folder holding the plugin assembly. Place writes art files here because
        /// GoldBiterMachine.Place is expected to pick them up from beside the dll.
        /// </summary>
        private static readonly string Dll = Path.GetDirectoryName(typeof(GoldBiterPlugin).Assembly.Location);

        [Fact]
        public void LoaderBuildsTheNamedMirroredHierarchyWithMeshesAndMaterials()
        {
            Host.Clear();
            var g = new Glb();
            int picture = g.Picture(Host.Png(16, 8)), red = g.Colour("1,0,0,1");
            int body = g.Mesh(g.Prim(new[] { 0.5f, 0, 0, 1.5f, 0, 0, 1.5f, 1, 2 }, new[] { 0, 1, 2 }, picture,
                new[] { 1f, 0, 0, 1, 0, 0, 1, 0, 0 }, new[] { 0.25f, 0.25f, 1, 0, 0, 1 }));
            int lamp = g.Mesh(g.Prim(new[] { 0f, 0, 0, 1, 0, 0, 0, 1, 0 }, new[] { 0, 1, 2 }, red),
                g.Prim(new[] { 0f, 0, 1, 1, 0, 1, 0, 1, 1 }, new[] { 0, 2, 1 }));
            int cab = g.Node("\"name\":\"cabinet\",\"mesh\":" + body + ",\"translation\":[1,2,3],\"rotation\":[0,0.7071068,0,0.7071068],\"scale\":[2,2,2],\"children\":[1,2]");
            g.Node("\"name\":\"door\",\"matrix\":[0,3,0,0,-1,0,0,0,0,0,1,0,0.25,0.5,-1,1]");
            g.Node("\"name\":\"lamp\",\"mesh\":" + lamp);
            // A node with an empty name is expected to be named by its index, "node3", as the Find
            // below checks.
            int bare = g.Node("\"name\":\"\"");
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "rig.glb");
            File.WriteAllBytes(path, g.Bytes(cab, bare));
            GameObject root = GoldBiterGlb.Load(path);
            // The file is deleted before any check runs, so everything asserted must have been
            // read during Load.
            File.Delete(path);
            try
            {
                // The root takes the file name without its extension.
                Assert.Equal("rig", root.name);
                Assert.Equal(2, root.transform.childCount);
                Assert.NotNull(root.transform.Find("node3"));
                Transform c = root.transform.Find("cabinet"), door = root.transform.Find("cabinet/door");
                Near(new Vector3(-1, 2, 3), c.localPosition);
                Assert.True(Host.Angle(new Quaternion(0, -0.7071068f, 0, 0.7071068f), c.localRotation) < 0.1f);
                Near(new Vector3(2, 2, 2), c.localScale);
                // The door's column-major matrix has columns (0,3,0), (-1,0,0) and (0,0,1) with
                // translation (0.25,0.5,-1). The column lengths give the scale (3,1,1). X turning
                // into Y is +90° about Z, and after mirroring that becomes (0,0,-0.7071,0.7071).
                // The translation becomes (-0.25,0.5,-1).
                Near(new Vector3(-0.25f, 0.5f, -1), door.localPosition);
                Assert.True(Host.Angle(new Quaternion(0, 0, -0.7071068f, 0.7071068f), door.localRotation) < 0.1f);
                Near(new Vector3(3, 1, 1), door.localScale);

                Mesh m = c.GetComponent<MeshFilter>().sharedMesh;
                // The body's x values 0.5, 1.5 and 1.5 mirror to -0.5, -1.5 and -1.5, which gives
                // min (-1.5,0,0) and max (-0.5,1,2).
                Near(new Vector3(-1.5f, 0, 0), m.bounds.min);
                Near(new Vector3(-0.5f, 1, 2), m.bounds.max);
                Near(new Vector3(-1, 0, 0), m.normals[0]);
                // The file's first UV is (0.25,0.25). With V flipped as 1 - v, it comes out as
                // (0.25,0.75).
                Assert.True(m.uv[0].x == 0.25f && m.uv[0].y == 0.75f);
                Texture tex = c.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
                // The material's texture must be the 16×8 PNG from Picture.
                Assert.Equal((16, 8), (tex.width, tex.height));

                Transform l = root.transform.Find("cabinet/lamp");
                Mesh lm = l.GetComponent<MeshFilter>().sharedMesh;
                // No normals in the file: they come from the triangles, so each one's winding shows, and
                // the second primitive's triangle lands on its own vertices 3 to 5.
                Near(new Vector3(0, 0, 1), lm.normals[0]);
                Near(new Vector3(0, 0, -1), lm.normals[3]);
                // The lamp's vertex at x=1 mirrors to -1, so the minimum x is -1.
                Near(new Vector3(-1, 0, 0), lm.bounds.min);
                Material[] mats = l.GetComponent<MeshRenderer>().sharedMaterials;
                // Each primitive gets its own material slot, even the second one, which names no
                // material.
                Assert.Equal(2, mats.Length);
                // The material with only a red base colour is expected to carry a 2×2 texture and
                // a plain white tint, rather than the red as its colour.
                Assert.Equal((2, 2), (mats[0].mainTexture.width, mats[0].mainTexture.height));
                Color tint = mats[0].color;
                Assert.Equal((1f, 1f, 1f, 1f), (tint.r, tint.g, tint.b, tint.a));
            }
            finally
            {
                Object.Destroy(root);
            }
        }

        [Fact]
        public void MalformedFilesComeBackNullWithAWarning()
        {
            Host.Clear();
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "bad.glb");
            byte[] json = Encoding.UTF8.GetBytes("{\"nodes\":[],\"meshes\":[]}");
            byte[] huge = Glb.File(json, new byte[8]);
            // This overwrites the BIN chunk's length field. It sits after the 12-byte header, the
            // 8-byte JSON chunk header, and the JSON rounded up to 4 bytes (`+` binds before `&`).
            // Here the JSON is 24 bytes, so the offset is 44. The chunk then claims nearly 4 GB in
            // a file of a few dozen bytes.
            BitConverter.GetBytes(0xFFFFFFF0u).CopyTo(huge, 20 + (json.Length + 3 & ~3));
            var cases = new (byte[], string)[]
            {
                (Host.Png(4, 4), "bad.glb is not a binary glTF."),
                (Glb.File(json, null), "bad.glb has no JSON or BIN chunk."),
                (Glb.File(null, new byte[8]), "bad.glb has no JSON or BIN chunk."),
                (huge, "bad.glb has no JSON or BIN chunk."),
                (Glb.File(Encoding.UTF8.GetBytes("{\"nodes\":[]}"), new byte[8]), "bad.glb has no mesh."),
                (Glb.File(Encoding.UTF8.GetBytes("{"), new byte[8]), "GLB failed bad.glb"),
            };
            try
            {
                foreach ((byte[] bytes, string warning) in cases)
                {
                    File.WriteAllBytes(path, bytes);
                    // A fresh mark for each case means each warning is matched only against that
                    // case's own output.
                    int mark = Host.Mark;
                    Assert.Null(GoldBiterGlb.Load(path));
                    Assert.Contains("[Warning:", Host.Since(mark));
                    Assert.Contains(warning, Host.Since(mark));
                }
            }
            finally
            {
                File.Delete(path);
            }
            // Once the file is gone, a missing path must also give null.
            Assert.Null(GoldBiterGlb.Load(path));
        }

        [Fact]
        public void CabinetFromMoxxiGlbIsFittedToTheMachineSize()
        {
            Host.Clear();
            int mark = Host.Mark;
            Place(m =>
            {
                Transform art = m.Find("slot_visual/slot_art");
                Assert.Null(m.Find("ph_cabinet"));
                Assert.Equal(1.85f * GoldBiterTune.Machine, art.GetComponentInChildren<MeshRenderer>().bounds.size.y, 3);
            }, ("moxxi.glb", Box(-0.5f, 0, -0.4f, 0.5f, 2, 0.4f)));
            Assert.Contains("cabinet from moxxi.glb.", Host.Since(mark));
        }

        [Fact]
        public void DrumAndLeverGlbsGiveSpinningDrumsAndASplitHandle()
        {
            Host.Clear();
            var g = new Glb();
            // Base and arm are separate scene roots in one file, given to Bytes as hub and arm.
            int hub = g.Node("\"name\":\"base\",\"mesh\":" + g.Mesh(BoxPrim(g, -0.3f, 0, -0.3f, 0.3f, 0.1f, 0.3f)));
            int arm = g.Node("\"name\":\"arm\",\"mesh\":" + g.Mesh(BoxPrim(g, -0.02f, 0.3f, -0.02f, 0.02f, 1, 0.02f)));
            Place(m =>
            {
                for (int i = 0; i < 3; i++)
                    Assert.NotNull(m.Find("slot_visual/reel_" + i + "/aim/spin/drum"));
                // The node named "arm" must end up under lever_handle, while "base" stays directly
                // under lever_art.
                Assert.NotNull(m.Find("slot_visual/ph_lever_slot/lever_art/lever_handle/arm"));
                Assert.NotNull(m.Find("slot_visual/ph_lever_slot/lever_art/base"));
            }, ("moxxi.glb", Box(-0.5f, 0, -0.4f, 0.5f, 2, 0.4f)), ("drum_reel.glb", Box(-0.1f, -0.2f, -0.2f, 0.1f, 0.2f, 0.2f)),
                ("lever.glb", g.Bytes(hub, arm)));
        }

        /// Places a machine through GoldBiterMachine.Place with the given files beside the dll, checks it, then removes both.
        private static void Place(Action<Transform> check, params (string, byte[])[] files)
        {
            // The machine is built under a throwaway parent, so GetChild(0) inside is the placed
            // machine.
            var parent = new GameObject("art_test");
            try
            {
                // The files must exist before Place runs, because placement is where they are
                // read.
                foreach ((string name, byte[] bytes) in files) File.WriteAllBytes(Path.Combine(Dll, name), bytes);
                GoldBiterMachine.Place(parent.transform, Vector3.zero, Quaternion.identity);
                check(parent.transform.GetChild(0));
            }
            finally
            {
                // The files are removed even when a check fails, since art left beside the dll
                // would change what any later placement loads.
                foreach ((string name, byte[] _) in files) File.Delete(Path.Combine(Dll, name));
                Object.Destroy(parent);
            }
        }

        private static byte[] Box(float x0, float y0, float z0, float x1, float y1, float z1)
        {
            var g = new Glb();
            // The result is a GLB with one root node, "shell", so Box(-0.5,0,-0.4,0.5,2,0.4) gives
            // a mesh whose bounds measure 1 × 2 × 0.8.
            return g.Bytes(g.Node("\"name\":\"shell\",\"mesh\":" + g.Mesh(BoxPrim(g, x0, y0, z0, x1, y1, z1))));
        }

        private static string BoxPrim(Glb g, float x0, float y0, float z0, float x1, float y1, float z1)
        {
            // Four vertices and two triangles are enough. The first and last vertices are the two
            // given corners, so the bounds run exactly from (x0,y0,z0) to (x1,y1,z1).
            return g.Prim(new[] { x0, y0, z0, x1, y0, z0, x0, y1, z0, x1, y1, z1 }, new[] { 0, 1, 2, 1, 3, 2 });
        }

        private static void Near(Vector3 want, Vector3 got)
        {
            // The check compares the distance between the vectors against 1e-4 rather than testing
            // exact equality.
            Assert.True((want - got).magnitude < 1e-4f, want + " != " + got);
        }

        /// A compact binary glTF writer: accessors, meshes, nodes, materials and embedded PNGs in one BIN chunk.
        private sealed class Glb
        {
            /// <summary>
            /// All binary data for accessors and images is appended to m_bin. Each list holds JSON
            /// objects whose list index is the id that other objects refer to.
            /// </summary>
            private readonly MemoryStream m_bin = new MemoryStream();
            private readonly List<string> m_views = new List<string>(), m_accessors = new List<string>(), m_meshes = new List<string>(),
                m_nodes = new List<string>(), m_materials = new List<string>(), m_images = new List<string>();

            /// <summary>
            /// Zero bytes pad m_bin to a 4-byte boundary before each view. For example, 3 indices
            /// take 6 bytes, so the next view starts 2 bytes later, at a multiple of 4.
            /// </summary>
            private int View(byte[] data)
            {
                while (m_bin.Length % 4 != 0) m_bin.WriteByte(0);
                m_views.Add("{\"buffer\":0,\"byteOffset\":" + m_bin.Length + ",\"byteLength\":" + data.Length + "}");
                m_bin.Write(data);
                return m_views.Count - 1;
            }

            private int Accessor(byte[] data, int type, int count, string shape)
            {
                m_accessors.Add("{\"bufferView\":" + View(data) + ",\"componentType\":" + type + ",\"count\":" + count + ",\"type\":\"" + shape + "\"}");
                return m_accessors.Count - 1;
            }

            private int Floats(float[] v, int n)
            {
                var data = new byte[v.Length * 4];
                Buffer.BlockCopy(v, 0, data, 0, data.Length);
                // The count is elements, not floats: 9 floats with n=3 make 3 VEC3 elements. Any n
                // other than 2 is labelled VEC3.
                return Accessor(data, 5126, v.Length / n, n == 2 ? "VEC2" : "VEC3");
            }

            /// A primitive's JSON; indices are unsigned shorts.
            public string Prim(float[] pos, int[] indices, int material = -1, float[] normals = null, float[] uvs = null)
            {
                string a = "\"POSITION\":" + Floats(pos, 3) + (normals != null ? ",\"NORMAL\":" + Floats(normals, 3) : "")
                    + (uvs != null ? ",\"TEXCOORD_0\":" + Floats(uvs, 2) : "");
                // Each index is cast to ushort, 2 bytes apiece, and the accessor type 5123 pairs
                // with those bytes. Values above 65535 wrap around.
                int idx = Accessor(indices.SelectMany(i => BitConverter.GetBytes((ushort)i)).ToArray(), 5123, indices.Length, "SCALAR");
                return "{\"attributes\":{" + a + "},\"indices\":" + idx + (material >= 0 ? ",\"material\":" + material : "") + "}";
            }

            public int Mesh(params string[] prims) { return Add(m_meshes, "{\"primitives\":[" + string.Join(",", prims) + "]}"); }
            public int Node(string fields) { return Add(m_nodes, "{" + fields + "}"); }
            public int Colour(string rgba) { return Add(m_materials, "{\"pbrMetallicRoughness\":{\"baseColorFactor\":[" + rgba + "]}}"); }

            public int Picture(byte[] png)
            {
                int image = Add(m_images, "{\"bufferView\":" + View(png) + ",\"mimeType\":\"image/png\"}");
                // Bytes makes one texture per image with "source" equal to its position, so the
                // texture index here equals the image index.
                return Add(m_materials, "{\"pbrMetallicRoughness\":{\"baseColorTexture\":{\"index\":" + image + "}}}");
            }

            /// <summary>
            /// Roots become scene 0's node list. The buffer length is taken after the final
            /// padding, so it matches the BIN chunk written below.
            /// </summary>
            public byte[] Bytes(params int[] roots)
            {
                while (m_bin.Length % 4 != 0) m_bin.WriteByte(0);
                string textures = string.Join(",", m_images.Select((_, i) => "{\"source\":" + i + "}"));
                string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[" + string.Join(",", roots) + "]}]"
                    + ",\"nodes\":[" + string.Join(",", m_nodes) + "],\"meshes\":[" + string.Join(",", m_meshes) + "]"
                    + ",\"materials\":[" + string.Join(",", m_materials) + "],\"textures\":[" + textures + "],\"images\":[" + string.Join(",", m_images) + "]"
                    + ",\"accessors\":[" + string.Join(",", m_accessors) + "],\"bufferViews\":[" + string.Join(",", m_views) + "]"
                    + ",\"buffers\":[{\"byteLength\":" + m_bin.Length + "}]}";
                return File(Encoding.UTF8.GetBytes(json), m_bin.ToArray());
            }

            /// Header and chunks; a null chunk is left out. Chunk lengths leave the 4-byte padding uncounted, so readers must round up.
            public static byte[] File(byte[] json, byte[] bin)
            {
                var s = new MemoryStream();
                var w = new BinaryWriter(s);
                // The header is written as magic, version 2, and a zero total length that is
                // patched once the chunks are in.
                w.Write(0x46546C67u);
                w.Write(2u);
                w.Write(0u);
                // The first tag is paired with the JSON chunk and the second with BIN. The output
                // keeps that order, so JSON comes first whenever both are given.
                foreach ((byte[] d, uint type) in new[] { (json, 0x4E4F534Au), (bin, 0x004E4942u) })
                {
                    if (d == null) continue;
                    w.Write((uint)d.Length);
                    w.Write(type);
                    w.Write(d);
                    while (s.Length % 4 != 0) w.Write((byte)0x20);
                }
                // This goes back to the header's length field and writes the whole file size,
                // padding included.
                s.Position = 8;
                w.Write((uint)s.Length);
                return s.ToArray();
            }

            private static int Add(List<string> list, string item)
            {
                list.Add(item);
                return list.Count - 1;
            }
        }
    }
}
