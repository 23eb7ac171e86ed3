using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GoldBiter
{
    /// <summary>
    /// The prize, as an item in your inventory.
    /// 
    /// Winning puts a loot box on the floor. Pick it up and it goes into your
    /// pack as a loot item. Right-click the item to open it: the person gets
    /// the prize and the loot item vanishes.
    /// 
    /// Opening is handled by a Harmony prefix on Humanoid.UseItem.
    /// </summary>
    class GoldBiterCrate : MonoBehaviour
    {
        /// <summary>
        /// Stays as the prefab name that ObjectDB is searched by. PrizeKey and CountKey are stored
        /// in each item's custom data, so renaming any of them stops loot already carried from
        /// being recognised or opened.
        /// </summary>
        internal const string ItemName = "GoldBiter_Loot";
        private const string PrizeKey = "gb_item";
        private const string CountKey = "gb_n";

        // The loot box and the opener come from loot.glb and loot_opener.glb.
        // Each is loaded once as a template and instantiated where it is needed.
        private static bool s_ready;
        private static GameObject s_art;
        private static GameObject s_opener;

        // Valheim's firework rockets.
        private static readonly string[] Rockets = new string[]
        {
            "FireworksRocket_White",
            "FireworksRocket_Blue",
            "FireworksRocket_Cyan",
            "FireworksRocket_Green",
            "FireworksRocket_Purple",
            "FireworksRocket_Red",
            "FireworksRocket_Yellow"
        };

        // Which rocket goes off next, advanced per call so the colours take turns.
        private static int s_rocket;

        /// <summary>
        /// Safe to call again and again. It returns early until ObjectDB and ItemManager exist and
        /// Coins or Amber can be found, and does nothing once s_ready is set.
        /// </summary>
        internal static void TryRegister()
        {
            if (s_ready)
            {
                return;
            }
            if (ObjectDB.instance == null || ItemManager.Instance == null)
            {
                return;
            }

            var existing = ObjectDB.instance.GetItemPrefab(ItemName);
            if (existing != null)
            {
                s_ready = true;
                return;
            }

            var source = ObjectDB.instance.GetItemPrefab("Coins") ?? ObjectDB.instance.GetItemPrefab("Amber");
            if (source == null)
            {
                return; // ObjectDB is not filled yet. We will be called again.
            }

            var prefab = UnityEngine.Object.Instantiate(source);
            // Kept inactive so the template prefab never acts as a live object in the world.
            prefab.SetActive(false);
            prefab.name = ItemName;

            var item = prefab.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                UnityEngine.Object.Destroy(prefab);
                return;
            }
            // A loot box must not be swept up by auto pickup like the coins it is cloned from.
            item.m_autoPickup = false;

            // Make the loot its OWN item rather than Coins with a new name.
            // The clone still shares the donor's shared data, so renaming it
            // in place would rename every Coins too.
            var donor = source.GetComponent<ItemDrop>();
            if (donor != null && donor.m_itemData != null && item.m_itemData.m_shared == donor.m_itemData.m_shared)
            {
                // Without this copy, setting the name, stack size and weight below would change
                // every Coins in the game.
                item.m_itemData.m_shared = CopyShared(item.m_itemData.m_shared);
            }

            var shared = item.m_itemData.m_shared;
            shared.m_name = "Gold-Biter loot";
            shared.m_description = "A prize from the machine. Right-click it in your pack to open it.";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // Each box carries its own prize in custom data, so two boxes must never merge into
            // one stack.
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.2f;
            shared.m_questItem = false;
            shared.m_teleportable = true;

            var icon = GoldBiterPlugin.LoadSprite("loot_icon.png");
            if (icon != null)
            {
                shared.m_icons = new Sprite[] { icon };
            }

            // Drops must make this prefab, not the donor, or a dropped box would land as coins.
            item.m_itemData.m_dropPrefab = prefab;
            HideVanilla(prefab);
            Dress(prefab);
            prefab.AddComponent<GoldBiterLootDrop>();

            bool added = ItemManager.Instance.AddItem(new CustomItem(prefab, false, new ItemConfig
            {
                Name = shared.m_name,
                Description = shared.m_description
            }));

            // Read back the prefab ObjectDB is actually holding and fix it in place.
            var registered = ObjectDB.instance.GetItemPrefab(ItemName);
            if (registered != null)
            {
                var registeredItem = registered.GetComponent<ItemDrop>();
                if (registeredItem != null && registeredItem.m_itemData != null)
                {
                    // The registered prefab may be a different object from the one just built, so
                    // the drop prefab is pointed at it too.
                    registeredItem.m_itemData.m_dropPrefab = registered;
                }
                // Only dress it when loot_art is missing, or a second model would be added beside
                // the first.
                if (registered.transform.Find("loot_art") == null)
                {
                    HideVanilla(registered);
                    Dress(registered);
                }
                if (registered.transform.parent != null)
                {
                    registered.SetActive(true);
                }
            }
            // Also counts as ready when AddItem failed but the item can still be found in
            // ObjectDB, so another path may have registered it.
            s_ready = added || registered != null;
            if (s_ready)
            {
                GoldBiterPlugin.Log.LogInfo("Gold-Biter: loot token registered.");
            }
            else
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: the loot token did not register. Wins fall on the ground.");
            }
        }

        /// <summary>
        /// Drop a loot box that contains the prize at the machine's mouth.
        /// </summary>
        public static bool Spawn(GoldBiterMachine machine, string item, int amount)
        {
            if (machine == null || amount <= 0 || ObjectDB.instance == null)
            {
                return false;
            }
            TryRegister();
            // Refuses a prize this world has no prefab for, so a box that could never pay out is
            // never made.
            if (ObjectDB.instance.GetItemPrefab(item) == null)
            {
                return false;
            }

            var box = new GameObject("GoldBiterLoot");
            box.transform.position = machine.Mouth();
            box.transform.rotation = machine.ChestFacing();

            Dress(box);
            int meshes = ShowLoot(box);

            var hold = box.AddComponent<GoldBiterLootHold>();
            hold.Prize = item;
            hold.Amount = amount;
            var drop = box.AddComponent<GoldBiterLootDrop>();
            // Mouth, Landing and ChestFacing are read again here, so the kick starts at the same
            // point the box was placed.
            drop.Kick(machine.Mouth(), machine.Landing(), machine.ChestFacing());

            var r = box.GetComponentInChildren<Renderer>();
            string size = r != null ? r.bounds.size.ToString("0.00") : "no mesh";
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: loot box " + amount + " " + item + ", renderers " + meshes + ", size " + size + ".");
            return true;
        }

        /// <summary>
        /// Put a loot item straight into someone's pack.
        /// </summary>
        internal static bool Pocket(Humanoid who, string prize, int amount)
        {
            var player = who as Player;
            if (player == null || player.GetInventory() == null || amount <= 0)
            {
                return false;
            }
            TryRegister();

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ItemName) : null;
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null || item.m_itemData == null)
            {
                return false;
            }

            // Clone copies the item data, but the shared data may still be the prefab's own. It is
            // copied below before the name is changed.
            var data = item.m_itemData.Clone();
            if (data.m_shared == null || data.m_shared == item.m_itemData.m_shared)
            {
                data.m_shared = CopyShared(data.m_shared ?? item.m_itemData.m_shared);
            }
            data.m_shared.m_name = "Gold-Biter loot";
            data.m_shared.m_description = "Right-click it in your pack to open it.";
            data.m_shared.m_maxStackSize = 1;
            data.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;

            if (data.m_customData == null)
            {
                data.m_customData = new Dictionary<string, string>();
            }
            data.m_customData[PrizeKey] = prize;
            data.m_customData[CountKey] = amount.ToString(CultureInfo.InvariantCulture);
            // One box stands for the whole prize. The amount lives in CountKey, not in the stack
            // size.
            data.m_stack = 1;
            data.m_dropPrefab = prefab;

            if (!player.GetInventory().AddItem(data))
            {
                player.Message(MessageHud.MessageType.Center, "No room for the loot.");
                return false;
            }
            player.Message(MessageHud.MessageType.Center, "Loot. Right-click it to open.");
            return true;
        }

        /// <summary>
        /// A shallow copy of the given shared data, or fresh shared data when
        /// there is none.
        /// </summary>
        private static ItemDrop.ItemData.SharedData CopyShared(ItemDrop.ItemData.SharedData src)
        {
            if (src == null)
            {
                return new ItemDrop.ItemData.SharedData();
            }
            // A shallow copy. Arrays and other references inside it, such as the icons, are still
            // shared with src.
            return (ItemDrop.ItemData.SharedData)typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(src, null);
        }

        /// <summary>
        /// Make sure loot_art is there and show only its renderers. Returns how
        /// many renderers are shown.
        /// </summary>
        private static int ShowLoot(GameObject item)
        {
            if (item.transform.Find("loot_art") == null)
            {
                Dress(item);
            }
            var art = item.transform.Find("loot_art");
            if (art != null)
            {
                art.gameObject.SetActive(true);
            }

            int shown = 0;
            var renderers = item.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }
                // Only renderers under loot_art are shown. The donor's coin mesh stays hidden.
                bool wanted = art != null && renderers[i].transform.IsChildOf(art);
                renderers[i].enabled = wanted;
                if (wanted) { shown++; }
            }
            return shown;
        }

        /// <summary>
        /// Right-clicking a loot item in the pack delivers the prize and
        /// consumes the loot item.
        ///
        /// Called from Humanoid.UseItem's prefix, with who, inventory and item
        /// exactly as the game passed them in.
        /// </summary>
        internal static void Open(Humanoid who, Inventory inventory, ItemDrop.ItemData item)
        {
            var player = who as Player;
            if (player == null || inventory == null || !IsLoot(item) ||
                ObjectDB.instance == null)
            {
                return;
            }

            string prize;
            // A missing or empty prize, or a count that is not a positive integer, leaves the box
            // in the pack untouched.
            if (!item.m_customData.TryGetValue(PrizeKey, out prize) || string.IsNullOrEmpty(prize))
            {
                player.Message(MessageHud.MessageType.Center, "The loot is empty.");
                return;
            }
            string text;
            int amount;
            if (!item.m_customData.TryGetValue(CountKey, out text) ||
                !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) ||
                amount <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "The loot is empty.");
                return;
            }

            var prefab = ObjectDB.instance.GetItemPrefab(prize);
            if (prefab == null)
            {
                player.Message(MessageHud.MessageType.Center, "The prize is not in this world.");
                return;
            }

            // Put the prize in first, so a full pack does not eat the box and
            // offer nothing.
            if (!player.GetInventory().AddItem(prefab, amount))
            {
                player.Message(MessageHud.MessageType.Center, "No room for the prize.");
                return;
            }

            // Name it while the item still exists.
            string name = PrizeLine(item);
            // Removes one loot item from the inventory the game passed in, while the prize was
            // added to the player's own inventory.
            inventory.RemoveItem(item, 1);

            // About 0.7 m in front of the player and 1.15 m up, near chest height.
            Vector3 spot = player.transform.position + player.transform.forward * 0.7f + Vector3.up * 1.15f;
            ShowOpener(spot, player.transform.rotation);
            Fireworks(spot);

            player.Message(MessageHud.MessageType.Center, name + ". " + GoldLine() + ".");
        }

        internal static void Fireworks(Vector3 pos)
        {
            // A random colour. NextRocket is the version that takes the colours in turn.
            string rocket = Rockets[UnityEngine.Random.Range(0, Rockets.Length)];
            LaunchRocket(pos, rocket);
        }

        /// <summary>
        /// Take the next kind of firework in turn.
        /// </summary>
        internal static string NextRocket()
        {
            // The modulo keeps the index inside the array. The counter itself keeps growing and
            // would go negative only after int overflow.
            string rocket = Rockets[s_rocket % Rockets.Length];
            s_rocket++;
            return rocket;
        }

        /// <summary>
        /// Set off a firework effect at a point. Returns false when it could
        /// not be made.
        /// </summary>
        internal static bool LaunchRocket(Vector3 pos, string name)
        {
            string source = RocketVfx(name);
            GameObject prefab = GoldBiterPrefabs.Find(source);
            if (prefab == null)
            {
                return false;
            }

            // Instantiate from an inactive prefab so the clone can be cleaned
            // up before any of its components wake, then restore the prefab.
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);

            GameObject clone = UnityEngine.Object.Instantiate(
                prefab, pos + Vector3.up * 0.6f, Quaternion.LookRotation(Vector3.up));
            prefab.SetActive(wasActive);

            var item = clone.GetComponent<ItemDrop>();
            if (item != null)
            {
                // DestroyImmediate removes the ItemDrop before the clone is activated below, so it
                // never wakes as an item that can be picked up.
                UnityEngine.Object.DestroyImmediate(item);
            }
            clone.SetActive(true);

            // A projectile is sent straight up with the local player as owner.
            // Anything else is removed after a while.
            var rocket = clone.GetComponentInChildren<IProjectile>(true);
            if (rocket != null)
            {
                // Sent at 16 up, with the local player as owner. This is null when there is no
                // local player.
                rocket.Setup(Player.m_localPlayer, Vector3.up * 16f, 0f, new HitData(), null, null);
            }
            else
            {
                // Clones with no projectile are cleared after 8 seconds.
                UnityEngine.Object.Destroy(clone, 8f);
            }

            GoldBiterPlugin.Log.LogInfo("Gold-Biter: launched " + source + ".");
            return true;
        }

        // Rocket to effect. White and anything unknown get the plain effect.
        private static string RocketVfx(string item)
        {
            if (item == "FireworksRocket_Blue")   return "vfx_Firework_Rocket_Blue";
            if (item == "FireworksRocket_Cyan")   return "vfx_Firework_Rocket_Cyan";
            if (item == "FireworksRocket_Green")  return "vfx_Firework_Rocket_Green";
            if (item == "FireworksRocket_Purple") return "vfx_Firework_Rocket_Purple";
            if (item == "FireworksRocket_Red")    return "vfx_Firework_Rocket_Red";
            if (item == "FireworksRocket_Yellow") return "vfx_Firework_Rocket_Yellow";
            return "vfx_Firework_Rocket";
        }

        /// <summary>
        /// Fits every active loose box again, for example after LootScale changes. Boxes already in
        /// a pack are not touched.
        /// </summary>
        internal static void ResizeLoose()
        {
            var holds = UnityEngine.Object.FindObjectsByType<GoldBiterLootHold>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < holds.Length; i++)
            {
                if (holds[i] != null) { Fit(holds[i].gameObject); }
            }
        }

        // The mesh is scaled until its height is this.
        private static float LootHeight { get { return 0.45f * Mathf.Max(0.25f, GoldBiterTune.LootScale); } }

        internal static float LootTop { get { return LootHeight; } }

        internal static bool IsLoot(ItemDrop.ItemData data)
        {
            return data != null && data.m_customData != null && data.m_customData.ContainsKey(PrizeKey);
        }

        internal static string PrizeLine(string prefab, int amount)
        {
            // A count of zero or less shows as 1 rather than as a blank or negative line.
            if (amount <= 0) { amount = 1; }
            string name = string.IsNullOrEmpty(prefab) ? "Loot" : prefab;
            if (ObjectDB.instance != null && !string.IsNullOrEmpty(prefab))
            {
                var donor = ObjectDB.instance.GetItemPrefab(prefab);
                var item = donor != null ? donor.GetComponent<ItemDrop>() : null;
                if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
                {
                    string n = item.m_itemData.m_shared.m_name;
                    name = Localization.instance != null ? Localization.instance.Localize(n) : n;
                }
            }
            return amount + " " + name;
        }

        /// <summary>
        /// What an item carries, read from the item itself. The loose loot box
        /// and a loot item already in a pack both come through here, so the name
        /// on screen can never disagree between the two.
        /// </summary>
        internal static string PrizeLine(ItemDrop.ItemData data)
        {
            if (!IsLoot(data))
            {
                return "Loot";
            }
            string prefab;
            data.m_customData.TryGetValue(PrizeKey, out prefab);
            string text;
            data.m_customData.TryGetValue(CountKey, out text);
            int amount;
            // A count that is missing or cannot be read parses to 0, which PrizeLine(string, int)
            // shows as 1.
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out amount);
            return PrizeLine(prefab, amount);
        }

        internal static string GoldLine()
        {
            return "You have " + Gold() + " gold";
        }

        /// <summary>
        /// The extra tooltip text for a loot item. Shared between the inventory
        /// and the item lying on the ground, so the two always match.
        /// </summary>
        internal static string Blurb(ItemDrop.ItemData data)
        {
            return PrizeLine(data) + "\n" + GoldLine() + "\nRight-click in your pack to open.";
        }

        private static int Gold()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.GetInventory() == null || ObjectDB.instance == null)
            {
                return 0;
            }
            var donor = ObjectDB.instance.GetItemPrefab("Coins");
            var item = donor != null ? donor.GetComponent<ItemDrop>() : null;
            // Counts by the localised name key. "$item_coins" is used when Coins cannot be found.
            string name = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? item.m_itemData.m_shared.m_name : "$item_coins";
            return player.GetInventory().CountItems(name);
        }

        private static void ShowOpener(Vector3 pos, Quaternion facing)
        {
            var source = Opener();
            if (source == null)
            {
                return;
            }
            var opener = UnityEngine.Object.Instantiate(source, pos, facing);
            opener.name = "loot_opener";
            opener.SetActive(true);
            opener.transform.localScale = Vector3.one;

            // Scale it so its longest side is a fixed size, whatever size the
            // model was made at.
            var bounds = WorldBounds(opener.transform);
            float longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // The longest side is forced to 0.42. For example, a model 2.1 long is scaled by 0.2.
            // The divisor is held at 0.05 or more, so a tiny model is never blown up without
            // limit.
            float s = 0.42f / Mathf.Max(0.05f, longest);
            opener.transform.localScale = Vector3.one * s;

            var colliders = opener.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    // The opener is only for show and must not push or block the player.
                    UnityEngine.Object.Destroy(colliders[i]);
                }
            }
            opener.AddComponent<GoldBiterOpenerFlash>().Begin();
        }

        private static void HideVanilla(GameObject item)
        {
            var renderers = item.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = false;
                }
            }
        }

        private static void Dress(GameObject item)
        {
            GameObject art = Art();
            if (art == null)
            {
                return;
            }

            // Parent a copy of the loot model under the item, then fit it.
            var clone = UnityEngine.Object.Instantiate(art, item.transform, false);
            clone.SetActive(true);
            clone.name = "loot_art";
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localScale = Vector3.one;
            Fit(item);
        }

        private static void Fit(GameObject item)
        {
            var clone = item.transform.Find("loot_art");
            if (clone == null)
            {
                return;
            }
            // Measure at a known scale and then scale from that, since the
            // bounds are measured after the scale is applied.
            clone.localScale = Vector3.one;
            clone.localPosition = Vector3.zero;

            var bounds = BoundsOf(clone, item.transform);
            float scale = LootHeight / Mathf.Max(0.05f, bounds.size.y);
            clone.localScale = Vector3.one * scale;

            bounds = BoundsOf(clone, item.transform);
            // Centres the model on x and z and sets its lowest point on the item's origin, so it
            // rests on the ground.
            clone.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);

            bounds = BoundsOf(clone, item.transform);
            var box = item.GetComponent<BoxCollider>();
            if (box == null)
            {
                // Other colliders, such as the donor's, are removed first so that only the box
                // fitted to the model is left.
                var old = item.GetComponents<Collider>();
                for (int i = 0; i < old.Length; i++)
                {
                    if (old[i] != null)
                    {
                        UnityEngine.Object.DestroyImmediate(old[i]);
                    }
                }
                box = item.AddComponent<BoxCollider>();
            }
            box.center = bounds.center;
            box.size = bounds.size;
        }

        private static GameObject Art()
        {
            if (s_art != null)
            {
                return s_art;
            }
            s_art = Load("loot.glb", "loot_template");
            if (s_art == null)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: loot.glb did not load. The token keeps the coin shape.");
            }
            return s_art;
        }

        private static GameObject Opener()
        {
            if (s_opener != null)
            {
                return s_opener;
            }
            s_opener = Load("loot_opener.glb", "loot_opener_template");
            if (s_opener == null)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: loot_opener.glb did not load. Opening still pays.");
            }
            return s_opener;
        }

        private static GameObject Load(string file, string name)
        {
            string dir = GoldBiterPlugin.PluginDir;
            if (string.IsNullOrEmpty(dir))
            {
                return null;
            }
            string path = System.IO.Path.Combine(dir, file);
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            var template = GoldBiterGlb.Load(path);
            if (template == null)
            {
                return null;
            }
            template.name = name;
            template.SetActive(false);
            return template;
        }

        private static Bounds BoundsOf(Transform art, Transform space)
        {
            // Measured from the mesh corners carried into the item's own space, so the item's
            // world rotation does not swell the box.
            var total = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            var filters = art.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                var mesh = filters[i] != null ? filters[i].sharedMesh : null;
                if (mesh == null)
                {
                    continue;
                }
                var b = mesh.bounds;
                Vector3 c = b.center;
                Vector3 e = b.extents;
                for (int k = 0; k < 8; k++)
                {
                    var local = c + new Vector3(
                        (k & 1) == 0 ? -e.x : e.x,
                        (k & 2) == 0 ? -e.y : e.y,
                        (k & 4) == 0 ? -e.z : e.z);
                    var p = space.InverseTransformPoint(filters[i].transform.TransformPoint(local));
                    if (!any)
                    {
                        total = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        total.Encapsulate(p);
                    }
                }
            }
            if (!any)
            {
                // Used when there is no mesh: a 0.4 cube that sits on the origin.
                total = new Bounds(new Vector3(0f, 0.2f, 0f), new Vector3(0.4f, 0.4f, 0.4f));
            }
            return total;
        }

        // Renderer bounds already include the transform's own position.
        private static Bounds WorldBounds(Transform art)
        {
            // With no renderers the size stays zero, and ShowOpener then divides by 0.05 as its
            // floor.
            var total = new Bounds(art.position, Vector3.zero);
            bool any = false;
            var renderers = art.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }
                if (!any)
                {
                    total = renderers[i].bounds;
                    any = true;
                }
                else
                {
                    total.Encapsulate(renderers[i].bounds);
                }
            }
            return total;
        }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class UsePatch
        {
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                if (!IsLoot(item))
                {
                    return true;
                }
                Open(__instance, inventory, item);
                // Returning false skips the game's own UseItem, so a loot item is only ever opened
                // here, never equipped or consumed by the game.
                return false;
            }
        }

        /// <summary>
        /// The item's own tooltip gets the loot text appended.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[] { typeof(int) })]
        private static class TipPatch
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                if (!IsLoot(__instance))
                {
                    return;
                }
                __result += "\n" + Blurb(__instance);
            }
        }

        /// <summary>
        /// The hover text of a loot item lying on the ground gets the loot text
        /// appended.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
        private static class HoverPatch
        {
            private static void Postfix(ItemDrop __instance, ref string __result)
            {
                if (__instance == null || !IsLoot(__instance.m_itemData))
                {
                    return;
                }
                __result += "\n" + Blurb(__instance.m_itemData);
            }
        }
    }
}
