// Stand-in for Valheim's ObjectDB: the world's item prefabs.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }
}
