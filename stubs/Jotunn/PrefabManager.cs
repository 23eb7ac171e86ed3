// Replacement for Jotunn's PrefabManager: makes empty prefabs and finds the ones registered through the managers.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static readonly PrefabManager s_instance = new PrefabManager();
        public static PrefabManager Instance => s_instance;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public GameObject GetPrefab(string name)
        {
            if (name == null) return null;
            // Only prefabs added through these managers are found. Jotunn's lookup also finds the
            // game's own prefabs.
            return m_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null ? prefab : null;
        }

        internal void AddPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            m_prefabs[prefab.name] = prefab;
        }
    }
}
