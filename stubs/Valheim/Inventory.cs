// Stand-in for Valheim's Inventory: a grid of item stacks that counts, adds and removes items by name.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private readonly int m_slots;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Only the slot count w times h is kept in this stub; the name and background are ignored, and
    /// stacks get no grid positions as they do in the game.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_slots = w * h;
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    /// <summary>
    /// Quality and world level are ignored here, both when counting and in the RemoveItem by name
    /// below: every stack whose name matches counts and can be taken from.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) return;
            if (item.m_shared.m_name != name) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    // All or nothing: new stacks are copies of the prefab's item data.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        return AddItem(item);
    }

    // Plain items top up stacks of the same name first; items with custom data always take a slot of their own.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        bool merge = item.m_customData == null || item.m_customData.Count == 0;
        int room = (m_slots - m_inventory.Count) * max;
        if (merge)
            foreach (ItemDrop.ItemData s in m_inventory)
                if (Stacks(s, item)) room += Math.Max(0, max - s.m_stack);
        if (room < item.m_stack) return false;
        int left = item.m_stack;
        if (merge)
            foreach (ItemDrop.ItemData s in m_inventory)
            {
                if (left <= 0 || !Stacks(s, item)) continue;
                int put = Math.Min(left, max - s.m_stack);
                if (put <= 0) continue;
                s.m_stack += put;
                left -= put;
            }
        while (left > 0)
        {
            ItemDrop.ItemData slot = left <= max ? item : item.Clone();
            slot.m_stack = Math.Min(left, max);
            left -= slot.m_stack;
            m_inventory.Add(slot);
        }
        return true;
    }

    private static bool Stacks(ItemDrop.ItemData s, ItemDrop.ItemData item)
    {
        return s != item && s.m_shared.m_name == item.m_shared.m_name && (s.m_customData == null || s.m_customData.Count == 0);
    }
}
