/*
 * Resolves a prefab name to a GameObject through three sources in turn and remembers each answer,
 * found or not. The bundle table used as the last source is built once, on first need, as a map
 * from file leaf name to asset id. The matching asset is then loaded synchronously.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace GoldBiter
{
    /// <summary>
    /// Looks up stock prefabs by name. ZNetScene.GetPrefab is the fast path; when a prefab
    /// is not in it, the soft-reference bundle table is searched by leaf name.
    /// </summary>
    internal static class GoldBiterPrefabs
    {
        private static readonly Dictionary<string, GameObject> s_found =
            new Dictionary<string, GameObject>();
        private static Dictionary<string, SoftReferenceableAssets.AssetID> s_paths;

        internal static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Null results are cached as well, so a missing name costs one search and logs one
            // warning.
            if (s_found.TryGetValue(name, out GameObject hit))
            {
                return hit;
            }
            GameObject pf = null;
            if (ZNetScene.instance != null)
            {
                pf = ZNetScene.instance.GetPrefab(name);
            }
            // The next source is the prefab registry of the Jotunn library.
            if (pf == null && PrefabManager.Instance != null)
            {
                pf = PrefabManager.Instance.GetPrefab(name);
            }
            if (pf == null)
            {
                pf = LoadSoft(name);
            }
            s_found[name] = pf;
            if (pf == null)
            {
                GoldBiterPlugin.Log.LogWarning($"Gold-Biter: prefab {name} did not load.");
            }
            return pf;
        }

        private static GameObject LoadSoft(string name)
        {
            if (s_paths == null)
            {
                // Keys ignore case; the map is built on the first call and kept for later ones.
                s_paths = new Dictionary<string, SoftReferenceableAssets.AssetID>(
                    StringComparer.OrdinalIgnoreCase);
                var all = SoftReferenceableAssets.Runtime.GetAllAssetPathsInBundleMappedToAssetID();
                if (all != null)
                {
                    foreach (KeyValuePair<string, SoftReferenceableAssets.AssetID> kv in all)
                    {
                        if (string.IsNullOrEmpty(kv.Key))
                        {
                            continue;
                        }
                        // Reduces a bundle path to its bare name: a path ending in Foo.prefab
                        // gives Foo.
                        int slash = kv.Key.LastIndexOfAny(new char[] { '/', '\\' });
                        string leaf = slash >= 0 ? kv.Key.Substring(slash + 1) : kv.Key;
                        if (leaf.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                        {
                            leaf = leaf.Substring(0, leaf.Length - ".prefab".Length);
                        }
                        // When two paths share a leaf name, the first one listed wins.
                        if (!s_paths.ContainsKey(leaf))
                        {
                            s_paths[leaf] = kv.Value;
                        }
                    }
                }
            }
            if (!s_paths.TryGetValue(name, out SoftReferenceableAssets.AssetID id) || !id.IsValid)
            {
                return null;
            }
            SoftReferenceableAssets.SoftReference<GameObject> sr =
                new SoftReferenceableAssets.SoftReference<GameObject>(id);
            // Blocks until the asset is loaded, so the caller gets it in the same frame.
            sr.Load();
            if (!sr.IsLoaded)
            {
                sr.WaitForLoadToComplete();
            }
            return sr.Asset;
        }
    }
}
