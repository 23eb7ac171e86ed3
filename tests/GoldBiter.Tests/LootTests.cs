/*
 * Checks the loot box from its spawn at the machine's mouth, through pickup with E, to opening it
 * from the pack. It also covers the refusals: an unknown prize, a full pack and a box whose stored
 * contents cannot be read. Rockets counts live Projectile objects, so every opening or fireworks
 * action should add exactly one.
 */
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace GoldBiter.Tests
{
    public class LootTests
    {
        /// <summary>
        /// Finds the first pack item GoldBiterCrate.IsLoot accepts, or null if there is none.
        /// </summary>
        private static ItemDrop.ItemData Loot()
        {
            return Host.Player.GetInventory().GetAllItems().FirstOrDefault(GoldBiterCrate.IsLoot);
        }

        private static int Rockets()
        {
            return Host.All<Projectile>().Length;
        }

        [Fact]
        public void ALootBoxFliesOutIsPickedUpWithEAndOpensIntoCoinsAndAFirework()
        {
            Host.Clear();
            GoldBiterMachine machine = Host.Build();
            Assert.True(GoldBiterCrate.Spawn(machine, "Coins", 7));
            GoldBiterLootHold pile = Host.All<GoldBiterLootHold>().Single();
            // The box appears at the mouth and has settled at the landing spot 0.6 s later.
            Assert.Equal(machine.Mouth(), pile.transform.position);
            Host.Seconds(0.6f);
            Assert.Equal(machine.Landing(), pile.transform.position);
            string gold = "You have " + Host.Coins() + " gold";
            // The floating label shows the contents, then the player's current gold.
            Assert.Equal("7 Coins\n" + gold, pile.GetComponentInChildren<TextMesh>().text);

            // The player steps up to 1.5 m short of the pile, looking along +z.
            Vector3 land = machine.Landing();
            // Clear left the player's rotation at identity, facing +z, so the pile is 1.5 m
            // straight ahead.
            Host.Player.transform.position = new Vector3(land.x, 0f, land.z - 1.5f);
            Host.Player.FindHoverObject(out GameObject hover, out Character _);
            Assert.Same(pile.gameObject, hover);
            Assert.Equal("Gold-Biter loot", hover.GetComponent<Hoverable>().GetHoverName());
            Assert.StartsWith("7 inside\n" + gold, hover.GetComponent<Hoverable>().GetHoverText());
            Assert.True(hover.GetComponent<Interactable>().Interact(Host.Player, false, false));
            Engine.Frame(1f / 30f);
            // Unity's overloaded == reports a destroyed object as null; Assert.Null, which checks
            // the plain reference, would not.
            Assert.True(pile == null);

            ItemDrop.ItemData loot = Loot();
            // The box's contents travel in the item's custom data, under gb_item and gb_n.
            Assert.Equal("Coins", loot.m_customData["gb_item"]);
            Assert.Equal("7", loot.m_customData["gb_n"]);
            Assert.Contains("7 Coins", loot.GetTooltip());
            // Dropping one copy checks the hover text on the ground item; the dropped object is
            // then removed.
            ItemDrop dropped = ItemDrop.DropItem(loot, 1, land, Quaternion.identity);
            Assert.Contains("Gold-Biter loot", dropped.GetHoverText());
            Assert.Contains("7 Coins\n" + gold, dropped.GetHoverText());
            Object.Destroy(dropped.gameObject);

            int coins = Host.Coins(), rockets = Rockets();
            // Opening pays the 7 coins, uses up the box and launches one rocket.
            Host.Player.UseItem(Host.Player.GetInventory(), loot, true);
            Assert.Equal(coins + 7, Host.Coins());
            Assert.Null(Loot());
            Assert.Equal(rockets + 1, Rockets());
        }

        [Fact]
        public void NoBoxForAnUnknownPrizeAFullPackKeepsTheBoxAndAnEmptyOneOpensToNothing()
        {
            Host.Clear();
            // An unknown prize name makes Spawn return false and leaves no box in the world.
            Assert.False(GoldBiterCrate.Spawn(Host.Build(), "NoSuchPrize", 3));
            Assert.Empty(Host.All<GoldBiterLootHold>());

            Inventory pack = Host.Player.GetInventory();
            // Pocket puts a box straight into the pack, without the flight and pickup.
            Assert.True(GoldBiterCrate.Pocket(Host.Player, "Iron", 5));
            ItemDrop.ItemData loot = Loot();
            // Treats the pack as 32 slots and a Copper stack as 50, so every free slot fills.
            int free = 32 - pack.GetAllItems().Count;
            Assert.True(pack.AddItem(ObjectDB.instance.GetItemPrefab("Copper"), free * 50));
            int mark = Host.Mark;
            Host.Player.UseItem(pack, loot, true);
            Assert.Contains("[Center] No room for the prize.", Host.Since(mark));
            // The same item instance stays in the pack when there is no room for the prize.
            Assert.Same(loot, Loot());
            Assert.Equal(0, pack.CountItems("$item_iron"));
            pack.RemoveItem("$item_copper", free * 50);

            // Each case first restores valid data and then breaks one key: an empty item name, or
            // a count that is not a number.
            foreach ((string key, string value) in new[] { ("gb_item", ""), ("gb_n", "lots") })
            {
                loot.m_customData["gb_item"] = "Iron";
                loot.m_customData["gb_n"] = "5";
                loot.m_customData[key] = value;
                mark = Host.Mark;
                Host.Player.UseItem(pack, loot, true);
                Assert.Contains("[Center] The loot is empty.", Host.Since(mark));
                Assert.Same(loot, Loot());
                Assert.Equal(0, pack.CountItems("$item_iron"));
            }
        }

        [Fact]
        public void FireworksOnThePageLaunchTheNextColourInTurn()
        {
            Host.Clear();
            // The colour cycle, in the order the launches follow.
            string[] order = { "White", "Blue", "Cyan", "Green", "Purple", "Red", "Yellow" };
            int rockets = Rockets(), mark = Host.Mark;
            GoldBiterTune.Act("fireworks");
            GoldBiterTune.Act("fireworks");
            // Each launch names its rocket prefab on a centre line; the colour is the part after
            // the prefix.
            string[] said = Host.Since(mark).Split('\n').Where(l => l.StartsWith("[Center] FireworksRocket_"))
                .Select(l => l.Substring("[Center] FireworksRocket_".Length).Trim()).ToArray();
            Assert.Equal(2, said.Length);
            // The second colour is the one after the first, wrapping around: Yellow at index 6
            // gives (6 + 1) % 7 = 0, White.
            Assert.Equal(order[(Array.IndexOf(order, said[0]) + 1) % order.Length], said[1]);
            Assert.Equal(rockets + 2, Rockets());
        }
    }
}
