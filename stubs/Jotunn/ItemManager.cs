// Replacement for Jotunn's ItemManager: adds a custom item prefab to the game's ObjectDB.
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static readonly ItemManager s_instance = new ItemManager();
        public static ItemManager Instance => s_instance;

        public bool AddItem(CustomItem customItem)
        {
            GameObject prefab = customItem?.ItemPrefab;
            ObjectDB db = ObjectDB.instance;
            // The item goes into ObjectDB at once and fails if there is none; Jotunn holds items
            // and adds them when the game loads.
            if (prefab == null || db == null) return false;
            if (db.GetItemPrefab(prefab.name) != null) return false;
            db.m_items.Add(prefab);
            PrefabManager.Instance.AddPrefab(prefab);
            return true;
        }
    }
}
