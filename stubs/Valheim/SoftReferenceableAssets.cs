// Stand-in for Valheim's SoftReferenceableAssets: asset ids by bundle path, resolved to the prefabs the world registered.
using System.Collections.Generic;

namespace SoftReferenceableAssets
{
    public struct AssetID
    {
        internal readonly string m_path;

        internal AssetID(string path) { m_path = path; }

        public bool IsValid { get { return !string.IsNullOrEmpty(m_path); } }
    }

    public static class Runtime
    {
        private static readonly Dictionary<string, UnityEngine.Object> s_assets = new Dictionary<string, UnityEngine.Object>();

        public static Dictionary<string, AssetID> GetAllAssetPathsInBundleMappedToAssetID()
        {
            var ids = new Dictionary<string, AssetID>();
            foreach (string path in s_assets.Keys) ids[path] = new AssetID(path);
            return ids;
        }

        internal static void Clear() { s_assets.Clear(); }

        internal static void Add(string path, UnityEngine.Object asset) { s_assets[path] = asset; }

        internal static UnityEngine.Object Resolve(AssetID id)
        {
            return id.IsValid && s_assets.TryGetValue(id.m_path, out UnityEngine.Object asset) ? asset : null;
        }
    }

    public class SoftReference<T> where T : UnityEngine.Object
    {
        private readonly AssetID m_id;
        private T m_asset;

        public SoftReference(AssetID id) { m_id = id; }

        public bool IsLoaded { get { return m_asset != null; } }

        public T Asset { get { return m_asset; } }

        public void Load() { m_asset = Runtime.Resolve(m_id) as T; }

        public void WaitForLoadToComplete() { if (!IsLoaded) Load(); }
    }
}
