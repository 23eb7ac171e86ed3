/*
 * Turns a .glb file into a Unity GameObject tree of static meshes. Load reads the file and passes
 * the bytes to Parse. Parse splits out the JSON and BIN chunks and deserialises the JSON into the
 * DTO classes at the end. It builds materials and meshes first, then one GameObject per node. It
 * links parents only after every node exists, because a child index may point to a node built
 * later. Mesh and texture data come from the BIN chunk through accessors and buffer views, and a
 * piece that fails a bounds check yields null and is skipped.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace GoldBiter;

/// GLB (binary glTF 2.0) reader: a named Unity hierarchy, one GameObject per
/// node with a MeshFilter + MeshRenderer, named by the node, under the scene
/// roots, transform applied. Static meshes only: positions, normals, first UV
/// set and an embedded baseColorTexture; no skins, animation or morph targets.
/// Minimal JSON DTOs (public fields) mirror the glTF 2.0 shape; extensions are
/// ignored.
internal static class GoldBiterGlb
{
	/// <summary>
	/// glTF accessor componentType codes. ReadFloats accepts only ComponentFloat, and ReadIndices
	/// reads any code other than the two unsigned ones as 4 bytes wide.
	/// </summary>
	private const int ComponentUnsignedByte = 5121;
	private const int ComponentUnsignedShort = 5123;
	private const int ComponentFloat = 5126;

	/// <summary>
	/// Returns null rather than throwing for an empty path, a missing file or any exception during
	/// parsing, so callers must handle null. The log shows the file name only, not the full path.
	/// </summary>
	internal static GameObject Load(string path)
	{
		if (string.IsNullOrEmpty(path) || !File.Exists(path))
			return null;
		try
		{
			return Parse(File.ReadAllBytes(path), Path.GetFileName(path));
		}
		catch (System.Exception ex)
		{
			GoldBiterPlugin.Log.LogWarning("Gold-Biter: GLB failed " + Path.GetFileName(path) + ": " + ex.Message);
			return null;
		}
	}

	private static GameObject Parse(byte[] data, string fileName)
	{
		// A GLB header is 12 bytes and each chunk header is 8, so 20 bytes is the least that can
		// hold one chunk header. The header's version and total length are not checked; chunks are
		// read until the data runs out.
		if (data.Length < 20 || System.BitConverter.ToUInt32(data, 0) != 0x46546C67u) // glTF
		{
			GoldBiterPlugin.Log.LogWarning("Gold-Biter: " + fileName + " is not a binary glTF.");
			return null;
		}
		string json = null;
		byte[] bin = null;
		// The first chunk starts right after the 12-byte header.
		var at = 12;
		while (at + 8 <= data.Length)
		{
			var chunkLength = System.BitConverter.ToUInt32(data, at);
			var chunkType = System.BitConverter.ToUInt32(data, at + 4);
			at += 8;
			// A chunk claiming more bytes than remain stops the scan. The cast to long keeps a
			// huge uint length from wrapping the sum.
			if (at + (long)chunkLength > data.Length)
				break;
			// If a chunk type appears twice, the later chunk replaces the earlier one.
			if (chunkType == 0x4E4F534Au) // JSON
				json = Encoding.UTF8.GetString(data, at, (int)chunkLength);
			else if (chunkType == 0x004E4942u) // BIN
			{
				bin = new byte[(int)chunkLength];
				System.Array.Copy(data, at, bin, 0, (int)chunkLength);
			}
			// Chunks are 4-byte aligned, so the next start is rounded up; e.g. at 20 with a
			// 37-byte chunk gives (20 + 37 + 3) & ~3 = 60.
			at = (at + (int)chunkLength + 3) & ~3;
		}
		// Both chunks are required, so a GLB without a binary chunk is rejected even if its JSON
		// is valid.
		if (json == null || bin == null)
		{
			GoldBiterPlugin.Log.LogWarning("Gold-Biter: " + fileName + " has no JSON or BIN chunk.");
			return null;
		}

		// Members missing from the JSON keep the DTO field defaults: -1 where a class sets it, 0
		// or null elsewhere.
		var gltf = JsonConvert.DeserializeObject<Gltf>(json);
		if (gltf == null || gltf.nodes == null || gltf.meshes == null)
		{
			GoldBiterPlugin.Log.LogWarning("Gold-Biter: " + fileName + " has no mesh.");
			return null;
		}

		// The root takes the file name without extension and stays at the origin; it is destroyed
		// again if no shader is found.
		var root = new GameObject(Path.GetFileNameWithoutExtension(fileName));
		var shader = FindShader();
		if (shader == null)
		{
			GoldBiterPlugin.Log.LogWarning("Gold-Biter: no shader for " + fileName + ".");
			Object.Destroy(root);
			return null;
		}
		// Each glTF material becomes one Unity material at the same index; all of them use the one
		// shader found above.
		var materials = BuildMaterials(gltf, bin, shader);
		var meshes = BuildMeshes(gltf, bin);
		// Holds one material array per mesh, aligned with that mesh's submeshes, which BuildMeshes
		// creates one per primitive.
		var meshMaterials = new Material[meshes.Length][];
		for (var m = 0; m < gltf.meshes.Length && m < meshes.Length; m++)
			meshMaterials[m] = MaterialsForMesh(gltf.meshes[m], materials, shader);
		var nodes = new GameObject[gltf.nodes.Length];
		for (var i = 0; i < gltf.nodes.Length; i++)
		{
			var n = gltf.nodes[i];
			// Unnamed nodes get "node" plus their index, e.g. node 3 becomes node3.
			nodes[i] = new GameObject(string.IsNullOrEmpty(n.name) ? "node" + i : n.name);
			ApplyTransform(nodes[i].transform, n);
			// A node whose mesh failed to build, leaving a null slot, stays an empty transform so
			// its children still hang correctly.
			if (n.mesh >= 0 && n.mesh < meshes.Length && meshes[n.mesh] != null)
			{
				var mf = nodes[i].AddComponent<MeshFilter>();
				mf.sharedMesh = meshes[n.mesh];
				var mr = nodes[i].AddComponent<MeshRenderer>();
				// Every node using the same glTF mesh index shares the same Mesh and material
				// array.
				mr.sharedMaterials = meshMaterials[n.mesh];
				mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			}
		}

		// Marks each node that some other node lists as a child; this is used only when there is
		// no scene to pick roots from.
		var inTree = new bool[nodes.Length];
		for (var i = 0; i < gltf.nodes.Length; i++)
		{
			var children = gltf.nodes[i].children;
			if (children == null)
				continue;
			for (var j = 0; j < children.Length; j++)
			{
				var c = children[j];
				if (c < 0 || c >= nodes.Length)
					continue;
				// Passing false keeps the local transform set by ApplyTransform. A node listed
				// under several parents ends up under the last one.
				nodes[c].transform.SetParent(nodes[i].transform, false);
				inTree[c] = true;
			}
		}
		// Only scenes[0] supplies the roots, and only the node indices it lists are moved under
		// root.
		if (gltf.scenes != null && gltf.scenes.Length > 0 && gltf.scenes[0].nodes != null)
		{
			var roots = gltf.scenes[0].nodes;
			for (var i = 0; i < roots.Length; i++)
			{
				var c = roots[i];
				if (c >= 0 && c < nodes.Length)
					nodes[c].transform.SetParent(root.transform, false);
			}
		}
		else
		{
			// Without scenes, every node that no other node lists as a child becomes a root.
			for (var i = 0; i < nodes.Length; i++)
			{
				if (!inTree[i])
					nodes[i].transform.SetParent(root.transform, false);
			}
		}
		// Nodes in no scene are not shown, so they are not left loose beside the root.
		for (var i = 0; i < nodes.Length; i++)
			if (nodes[i].transform.parent == null)
				Object.Destroy(nodes[i]);
		// The root carries no components of its own; every renderer sits on the node objects below
		// it.
		return root;
	}

	/// <summary>
	/// A matrix with 16 values wins, and the TRS fields are then ignored. Otherwise each TRS part
	/// is applied only if it has the right length, and Unity's defaults stand for the rest.
	/// </summary>
	private static void ApplyTransform(Transform transform, GltfNode node)
	{
		// glTF is right-handed, Unity left-handed: mirror X on positions and
		// rotations.
		if (node.matrix != null && node.matrix.Length == 16)
		{
			// glTF matrices are column-major, as is Matrix4x4's single index, so value k goes
			// straight to matrix[k]; e.g. value 12 lands in m03, the X translation.
			var matrix = default(Matrix4x4);
			for (var k = 0; k < 16; k++)
				matrix[k] = node.matrix[k];
			transform.localPosition = new Vector3(-matrix.m03, matrix.m13, matrix.m23);
			var q = matrix.rotation;
			// Mirroring X flips the signs of the quaternion's y and z parts, while x and w stay.
			transform.localRotation = new Quaternion(q.x, -q.y, -q.z, q.w);
			// Scale is the length of each basis column, so it comes out positive for every matrix.
			transform.localScale = new Vector3(matrix.GetColumn(0).magnitude, matrix.GetColumn(1).magnitude, matrix.GetColumn(2).magnitude);
			return;
		}
		if (node.translation != null && node.translation.Length == 3)
			transform.localPosition = new Vector3(-node.translation[0], node.translation[1], node.translation[2]);
		if (node.rotation != null && node.rotation.Length == 4)
			transform.localRotation = new Quaternion(node.rotation[0], -node.rotation[1], -node.rotation[2], node.rotation[3]);
		if (node.scale != null && node.scale.Length == 3)
			transform.localScale = new Vector3(node.scale[0], node.scale[1], node.scale[2]);
	}

	private static Shader FindShader()
	{
		// The game's shader names are tried first, then Standard; the first one found serves every
		// material in the file.
		var any = Shader.Find("Custom/Piece") ?? Shader.Find("Custom/Creature") ?? Shader.Find("Custom/StaticObject") ?? Shader.Find("Standard");
		if (any != null)
			return any;
		// If lookup by name finds nothing, the loaded shader objects are searched for the same
		// four names.
		foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
		{
			var name = s != null ? s.name : "";
			if (name == "Custom/Piece" || name == "Custom/Creature" || name == "Custom/StaticObject" || name == "Standard")
				return s;
		}
		// May still return null, which Parse treats as failure.
		return Shader.Find("Diffuse") ?? Shader.Find("Unlit/Texture");
	}

	private static Material[] BuildMaterials(Gltf gltf, byte[] bin, Shader shader)
	{
		// Textures are cached by glTF image index, so materials sharing an image share one
		// Texture2D; only images reached through some baseColorTexture are decoded.
		var source = new Texture2D[gltf.images == null ? 0 : gltf.images.Length];
		var count = gltf.materials == null ? 0 : gltf.materials.Length;
		var materials = new Material[count];
		for (var i = 0; i < count; i++)
		{
			var gMat = gltf.materials[i];
			var mat = new Material(shader);
			mat.name = gMat != null && !string.IsNullOrEmpty(gMat.name) ? gMat.name : "glb_material_" + i;
			mat.color = Color.white;
			var pbr = gMat != null ? gMat.pbrMetallicRoughness : null;
			if (pbr != null)
			{
				if (pbr.baseColorFactor != null && pbr.baseColorFactor.Length >= 3)
				{
					// Alpha defaults to 1 when only RGB is given.
					var a = pbr.baseColorFactor.Length > 3 ? pbr.baseColorFactor[3] : 1.0f;
					mat.color = new Color(pbr.baseColorFactor[0], pbr.baseColorFactor[1], pbr.baseColorFactor[2], a);
				}
				if (pbr.baseColorTexture != null && gltf.textures != null && pbr.baseColorTexture.index >= 0 && pbr.baseColorTexture.index < gltf.textures.Length)
				{
					var src = gltf.textures[pbr.baseColorTexture.index].source;
					if (src >= 0 && src < source.Length)
					{
						if (source[src] == null)
							source[src] = LoadTexture(gltf, bin, src);
						if (source[src] != null)
						{
							mat.mainTexture = source[src];
							// mainTexture is assigned, and _MainTex is also set explicitly
							// whenever the shader declares it.
							if (mat.HasProperty("_MainTex"))
								mat.SetTexture("_MainTex", source[src]);
						}
					}
				}
			}
			if (mat.mainTexture == null)
			{
				// No image: carry the colour in a solid texture and leave
				// the tint white.
				var carried = SolidColor(mat.color);
				mat.mainTexture = carried;
				if (mat.HasProperty("_MainTex"))
					mat.SetTexture("_MainTex", carried);
				// The tint is reset once the colour moves into the texture, so a shader that
				// multiplies tint by texture shows the colour only once.
				mat.color = Color.white;
			}
			materials[i] = mat;
		}
		return materials;
	}

	/// <summary>
	/// Decodes an image stored in the BIN chunk. An image with no bufferView keeps -1 and gives
	/// null.
	/// </summary>
	private static Texture2D LoadTexture(Gltf gltf, byte[] bin, int image)
	{
		var img = gltf.images[image];
		if (img == null || img.bufferView < 0 || gltf.bufferViews == null || img.bufferView >= gltf.bufferViews.Length)
			return null;
		var view = gltf.bufferViews[img.bufferView];
		if (view == null || view.byteLength <= 0)
			return null;
		var offset = view.byteOffset;
		// The view must lie wholly inside BIN; a bad offset or length gives null instead of an
		// exception.
		if (offset < 0 || offset + view.byteLength > bin.Length)
			return null;
		var bytes = new byte[view.byteLength];
		System.Array.Copy(bin, offset, bytes, 0, view.byteLength);
		// LoadImage replaces the 2x2 size and format with the decoded image's own. Passing true
		// for mipChain lets Apply build mipmaps.
		var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
		if (!ImageConversion.LoadImage(tex, bytes))
		{
			Object.Destroy(tex);
			return null;
		}
		tex.wrapMode = TextureWrapMode.Repeat;
		tex.filterMode = FilterMode.Bilinear;
		// Apply(true, true) regenerates mipmaps and makes the texture non-readable, dropping its
		// CPU copy.
		tex.Apply(true, true);
		return tex;
	}

	/// <summary>
	/// Builds a 2x2 clamped, point-filtered texture of one colour, so every UV samples exactly that
	/// colour.
	/// </summary>
	private static Texture2D SolidColor(Color color)
	{
		var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
		var px = new Color[4];
		for (var k = 0; k < px.Length; k++)
			px[k] = color;
		t.SetPixels(px);
		t.wrapMode = TextureWrapMode.Clamp;
		t.filterMode = FilterMode.Point;
		t.Apply(false, true);
		return t;
	}

	/// <summary>
	/// Primitive p gets slot p. A missing or out-of-range material index gets its own fresh white
	/// material.
	/// </summary>
	private static Material[] MaterialsForMesh(GltfMesh mesh, Material[] materials, Shader shader)
	{
		var n = mesh.primitives == null ? 0 : mesh.primitives.Length;
		var arr = new Material[n];
		for (var p = 0; p < n; p++)
		{
			var m = mesh.primitives[p].material;
			arr[p] = m >= 0 && m < materials.Length && materials[m] != null ? materials[m] : new Material(shader) { color = Color.white };
		}
		return arr;
	}

	/// <summary>
	/// Each glTF mesh becomes one Unity mesh. Its primitives' vertices are appended into shared
	/// lists, and each primitive becomes a submesh whose indices are shifted by the vertex count
	/// before it. A mesh with no usable vertices leaves its slot null.
	/// </summary>
	private static Mesh[] BuildMeshes(Gltf gltf, byte[] bin)
	{
		var meshes = new Mesh[gltf.meshes.Length];
		for (var m = 0; m < meshes.Length; m++)
		{
			var gMesh = gltf.meshes[m];
			if (gMesh == null || gMesh.primitives == null)
				continue;
			var mesh = new Mesh();
			mesh.name = string.IsNullOrEmpty(gMesh.name) ? "glb_mesh_" + m : gMesh.name;
			var vertices = new System.Collections.Generic.List<Vector3>();
			var normals = new System.Collections.Generic.List<Vector3>();
			var uvs = new System.Collections.Generic.List<Vector2>();
			var tris = new System.Collections.Generic.List<int[]>();
			// Turns false as soon as any vertex lacks a matching normal. Normals are then
			// recomputed for the whole mesh rather than mixed.
			var fullNormals = true;
			for (var p = 0; p < gMesh.primitives.Length; p++)
			{
				// Each primitive keeps its submesh, empty when it is skipped, so submesh p still
				// takes primitive p's material.
				tris.Add(new int[0]);
				var prim = gMesh.primitives[p];
				if (prim == null || prim.attributes == null || prim.attributes.POSITION < 0)
					continue;
				var vertexStart = vertices.Count;
				// POSITION must be float; any other component type gives null and skips the
				// primitive.
				var pos = ReadFloats(gltf, bin, prim.attributes.POSITION, 3);
				if (pos == null)
					continue;
				var nrm = prim.attributes.NORMAL >= 0 ? ReadFloats(gltf, bin, prim.attributes.NORMAL, 3) : null;
				var uv = prim.attributes.TEXCOORD_0 >= 0 ? ReadFloats(gltf, bin, prim.attributes.TEXCOORD_0, 2) : null;
				var count = pos.Length / 3;
				for (var v = 0; v < count; v++)
				{
					// X is negated to match the mirrored node transforms.
					vertices.Add(new Vector3(-pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]));
					// Normals are used only if their count matches the positions exactly.
					if (nrm != null && nrm.Length == pos.Length)
						normals.Add(new Vector3(-nrm[v * 3], nrm[v * 3 + 1], nrm[v * 3 + 2]));
					else
						fullNormals = false;
					// V is flipped because glTF puts the UV origin at the top left and Unity at
					// the bottom left. UVs of the wrong length become zeros so the list stays
					// aligned with the vertices.
					uvs.Add(uv != null && uv.Length == count * 2 ? new Vector2(uv[v * 2], 1.0f - uv[v * 2 + 1]) : Vector2.zero);
				}
				int[] indices;
				if (prim.indices >= 0)
				{
					indices = ReadIndices(gltf, bin, prim.indices);
					if (indices == null)
						continue;
				}
				else
				{
					// Without an index accessor, vertices are taken in order as a triangle list;
					// e.g. 6 vertices give triangles 0,1,2 and 3,4,5.
					indices = new int[count];
					for (var v = 0; v < count; v++)
						indices[v] = v;
				}
				// Reverse each triangle's order and shift it to this
				// primitive's vertices.
				for (var t = 0; t + 2 < indices.Length; t += 3)
				{
					// Swapping the first and third index reverses the winding, since mirroring X
					// turns front faces into back faces. E.g. with vertexStart 4, triangle 0,1,2
					// becomes 6,5,4.
					var swap = indices[t];
					indices[t] = indices[t + 2] + vertexStart;
					indices[t + 2] = swap + vertexStart;
					indices[t + 1] += vertexStart;
				}
				tris[p] = indices;
			}
			// With no vertices from any primitive, the slot stays null and nodes using this mesh
			// get no renderer.
			if (vertices.Count == 0 || tris.Count == 0)
				continue;
			// Over 65535 vertices need 32-bit indices, and this must be set before SetTriangles;
			// e.g. 70000 vertices switch to UInt32.
			if (vertices.Count > 65535)
				mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			mesh.SetVertices(vertices);
			mesh.SetUVs(0, uvs);
			if (fullNormals && normals.Count == vertices.Count)
				mesh.SetNormals(normals);
			// The submesh count equals the primitive count, empty ones included, so submesh p
			// lines up with slot p from MaterialsForMesh.
			mesh.subMeshCount = tris.Count;
			for (var t = 0; t < tris.Count; t++)
				mesh.SetTriangles(tris[t], t);
			if (!fullNormals)
				mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			meshes[m] = mesh;
		}
		return meshes;
	}

	/// <summary>
	/// Copies count × components floats from an accessor into a flat array; e.g. 10 VEC3 values
	/// fill 30 floats. With no byteStride, elements are taken as tightly packed, 12 bytes for VEC3.
	/// If any element runs past BIN, the result is null rather than a partial array.
	/// </summary>
	private static float[] ReadFloats(Gltf gltf, byte[] bin, int accessorIndex, int components)
	{
		if (gltf.accessors == null || accessorIndex < 0 || accessorIndex >= gltf.accessors.Length)
			return null;
		var acc = gltf.accessors[accessorIndex];
		if (acc == null || acc.componentType != ComponentFloat)
			return null;
		var view = View(gltf, acc.bufferView);
		if (view == null)
			return null;
		var stride = view.byteStride > 0 ? view.byteStride : components * 4;
		// Byte offsets add: the buffer view's start plus the accessor's start within it.
		var offset = view.byteOffset + acc.byteOffset;
		var values = new float[acc.count * components];
		for (var v = 0; v < acc.count; v++)
		{
			var at = offset + v * stride;
			if (at + components * 4 > bin.Length)
				return null;
			for (var k = 0; k < components; k++)
				values[v * components + k] = System.BitConverter.ToSingle(bin, at + k * 4);
		}
		return values;
	}

	/// <summary>
	/// Reads index values as int. Unsigned bytes and shorts widen, and any other component type is
	/// read as 4 bytes.
	/// </summary>
	private static int[] ReadIndices(Gltf gltf, byte[] bin, int accessorIndex)
	{
		if (gltf.accessors == null || accessorIndex < 0 || accessorIndex >= gltf.accessors.Length)
			return null;
		var acc = gltf.accessors[accessorIndex];
		if (acc == null)
			return null;
		var view = View(gltf, acc.bufferView);
		if (view == null)
			return null;
		var size = acc.componentType == ComponentUnsignedByte ? 1
			: acc.componentType == ComponentUnsignedShort ? 2 : 4;
		var stride = view.byteStride > 0 ? view.byteStride : size;
		var offset = view.byteOffset + acc.byteOffset;
		var values = new int[acc.count];
		for (var v = 0; v < acc.count; v++)
		{
			var at = offset + v * stride;
			if (at + size > bin.Length)
				return null;
			values[v] = size == 1 ? bin[at] : size == 2 ? System.BitConverter.ToUInt16(bin, at) : System.BitConverter.ToInt32(bin, at);
		}
		return values;
	}

	/// <summary>
	/// Looks up a bufferView with a bounds check, giving null for a missing or out-of-range index.
	/// </summary>
	private static GltfBufferView View(Gltf gltf, int index)
	{
		if (gltf.bufferViews == null || index < 0 || index >= gltf.bufferViews.Length)
			return null;
		return gltf.bufferViews[index];
	}

	/// <summary>
	/// Newtonsoft fills these public fields by matching JSON member names, so field names must
	/// match glTF's, as with POSITION and TEXCOORD_0.
	/// </summary>
	[System.Serializable]
	private class Gltf
	{
		public GltfScene[] scenes;
		public GltfNode[] nodes;
		public GltfMesh[] meshes;
		public GltfMaterial[] materials;
		public GltfAccessor[] accessors;
		public GltfBufferView[] bufferViews;
		public GltfTexture[] textures;
		public GltfImage[] images;
	}

	[System.Serializable]
	private class GltfScene
	{
		public int[] nodes;
	}

	[System.Serializable]
	private class GltfNode
	{
		public string name;
		/// <summary>
		/// -1 stands for no mesh when the JSON omits it; Parse checks that mesh &gt;= 0.
		/// </summary>
		public int mesh = -1;
		public float[] translation;
		public float[] rotation;
		public float[] scale;
		public float[] matrix;
		public int[] children;
	}

	[System.Serializable]
	private class GltfMesh
	{
		public string name;
		public GltfPrimitive[] primitives;
	}

	[System.Serializable]
	private class GltfPrimitive
	{
		public GltfAttributes attributes;
		/// <summary>
		/// -1 marks a non-indexed primitive or one with no material; BuildMeshes and
		/// MaterialsForMesh test for it.
		/// </summary>
		public int indices = -1;
		public int material = -1;
	}

	[System.Serializable]
	private class GltfAttributes
	{
		/// <summary>
		/// -1 marks an absent attribute, which BuildMeshes checks before reading.
		/// </summary>
		public int POSITION = -1;
		public int NORMAL = -1;
		public int TEXCOORD_0 = -1;
	}

	[System.Serializable]
	private class GltfMaterial
	{
		public string name;
		public GltfPbr pbrMetallicRoughness;
	}

	[System.Serializable]
	private class GltfPbr
	{
		public float[] baseColorFactor;
		public GltfTextureInfo baseColorTexture;
	}

	[System.Serializable]
	private class GltfTextureInfo
	{
		public int index = -1;
	}

	[System.Serializable]
	private class GltfTexture
	{
		public int source = -1;
	}

	[System.Serializable]
	private class GltfImage
	{
		public int bufferView = -1;
	}

	[System.Serializable]
	private class GltfAccessor
	{
		public int bufferView;
		public int byteOffset;
		public int componentType;
		public int count;
	}

	[System.Serializable]
	private class GltfBufferView
	{
		public int byteOffset;
		public int byteLength;
		/// <summary>
		/// 0 when omitted, which the readers treat as tightly packed.
		/// </summary>
		public int byteStride;
	}
}
