// Stand-in for Valheim's ZNetScene: the world's named prefabs.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    /// <summary>
    /// This scans the list on every call, so prefabs added at any time are found. The game looks
    /// names up in a table it builds once.
    /// </summary>
    public GameObject GetPrefab(string name)
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null && prefab.name == name) return prefab;
        return null;
    }
}
