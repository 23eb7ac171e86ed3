// Stand-in for Valheim's ItemDrop: an item lying in the world, and the item data it carries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = GetHoverName();
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        return text + "\n[<color=yellow><b>E</b></color>] Pick up";
    }

    public string GetHoverName() { return Localize(m_itemData.m_shared.m_name); }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (hold || player == null) return false;
        // A copy made from the prefab points its drop prefab at itself; point it back at the prefab.
        if ((m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject) && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name.Replace("(Clone)", "")) ?? m_itemData.m_dropPrefab;
        if (!player.GetInventory().AddItem(m_itemData))
        {
            player.Message(MessageHud.MessageType.Center, "Your pack is full.");
            return false;
        }
        Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) { return false; }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        go.SetActive(true);
        return drop;
    }

    internal static string Localize(string text)
    {
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        // The copy has its own custom data; the shared data stays shared.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : new Dictionary<string, string>();
            return copy;
        }

        /// <summary>
        /// The tooltip in this stub is only the localized description and the weight of the stack,
        /// far less than the game shows for an item.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            return Localize(m_shared.m_description) + "\nWeight: " + (m_shared.m_weight * stack).ToString("0.0", CultureInfo.InvariantCulture);
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_questItem;
            public bool m_teleportable = true;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }

        public enum ItemType { Material = 1, Tool = 19, Fish = 21 }
    }
}
