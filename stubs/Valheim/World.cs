// Stand-in for the game's side of starting a world: the server, the scene and item prefabs, and the local player.
using System;
using UnityEngine;

public static class World
{
    private static Sprite s_icon;

    public static Player Boot(bool hammer = true)
    {
        if (Player.m_localPlayer != null) UnityEngine.Object.DestroyImmediate(Player.m_localPlayer.gameObject);
        ZNet.instance = new ZNet();
        ZoneSystem.instance = new ZoneSystem();
        Localization.instance = new Localization();
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        SoftReferenceableAssets.Runtime.Clear();
        s_icon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);

        Item("Coins", "Coins", "Shiny coins. Traders and machines take them.", 999, ItemDrop.ItemData.ItemType.Material, 0f);
        Item("FineWood", "Fine wood", "Straight wood from birch and oak.", 50, ItemDrop.ItemData.ItemType.Material, 1f);
        Item("Bronze", "Bronze", "An alloy of copper and tin.", 50, ItemDrop.ItemData.ItemType.Material, 1f);
        Item("SurtlingCore", "Surtling core", "It burns from within.", 50, ItemDrop.ItemData.ItemType.Material, 1f);
        Item("Iron", "Iron", "A bar of iron.", 50, ItemDrop.ItemData.ItemType.Material, 1f);
        Item("Copper", "Copper", "A bar of copper.", 50, ItemDrop.ItemData.ItemType.Material, 1f);
        Item("Silver", "Silver", "A bar of silver.", 50, ItemDrop.ItemData.ItemType.Material, 1f);
        Item("BlackMetal", "Black metal", "A bar of black metal.", 50, ItemDrop.ItemData.ItemType.Material, 1f);
        Item("Fish1", "Perch", "A small fish.", 20, ItemDrop.ItemData.ItemType.Fish, 1f);

        foreach (string name in new[] { "piece_sharpstakes", "piece_workbench", "piece_wood_floor" })
        {
            Material mat = new Material(Shader.Find("Standard"));
            mat.name = name;
            Prefab(name).AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
        foreach (string name in new[] { "sfx_build_hammer_metal", "sfx_chest_close", "sfx_spear_throw", "sfx_bow_fire", "fx_seeker_brute_explosion", "fx_lightning_hit" })
            Prefab(name);
        foreach (string color in new[] { "", "_Blue", "_Cyan", "_Green", "_Purple", "_Red", "_Yellow" })
            Prefab("vfx_Firework_Rocket" + color).AddComponent<Projectile>();

        GameObject incinerator = Prefab("incinerator");
        GameObject aoe = new GameObject("lightningAOE");
        aoe.transform.SetParent(incinerator.transform, false);
        aoe.AddComponent<Aoe>();
        aoe.AddComponent<ZSyncTransform>();
        aoe.AddComponent<ZNetView>();
        aoe.AddComponent<SpawnAbility>();
        incinerator.AddComponent<Incinerator>().m_lightingAOEs = aoe;

        if (hammer) AddHammer();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            SoftReferenceableAssets.Runtime.Add("Assets/World/Prefabs/" + prefab.name + ".prefab", prefab);

        GameObject go = new GameObject("Player");
        go.SetActive(false);
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        GameObject eye = new GameObject("eye");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        Player player = go.AddComponent<Player>();
        player.m_eye = eye.transform;
        go.SetActive(true);
        Player.m_localPlayer = player;
        Inventory pack = player.GetInventory();
        pack.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 500);
        pack.AddItem(ObjectDB.instance.GetItemPrefab("FineWood"), 20);
        pack.AddItem(ObjectDB.instance.GetItemPrefab("Bronze"), 5);
        pack.AddItem(ObjectDB.instance.GetItemPrefab("SurtlingCore"), 2);

        Console.WriteLine("World started: server, " + ZNetScene.instance.m_prefabs.Count + " prefabs, " + ObjectDB.instance.m_items.Count + " items.");
        return player;
    }

    public static void AddHammer()
    {
        if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab("Hammer") != null) return;
        GameObject tableGo = new GameObject("_HammerPieceTable");
        tableGo.SetActive(false);
        PieceTable table = tableGo.AddComponent<PieceTable>();
        Item("Hammer", "Hammer", "Builds and repairs.", 1, ItemDrop.ItemData.ItemType.Tool, 2f).m_itemData.m_shared.m_buildPieces = table;
        SoftReferenceableAssets.Runtime.Add("Assets/World/Prefabs/Hammer.prefab", ObjectDB.instance.GetItemPrefab("Hammer"));
    }

    // An inactive template in the scene.
    private static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    private static ItemDrop Item(string name, string word, string description, int stack, ItemDrop.ItemData.ItemType type, float weight)
    {
        GameObject go = Prefab(name);
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        string token = "item_" + name.ToLowerInvariant();
        shared.m_name = "$" + token;
        shared.m_description = description;
        shared.m_maxStackSize = stack;
        shared.m_itemType = type;
        shared.m_weight = weight;
        shared.m_icons = new[] { s_icon };
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        Localization.instance.AddWord(token, word);
        return drop;
    }
}
