/*
 * Tests the machine as a Hammer build piece: its registration in the Hammer's piece table, the
 * loot item added to the ObjectDB, placement through the player with its costs taken from the
 * pack, a rule that refuses spots, and GoldBiterMachine.Place under a parent object. The tests
 * share Host's player and world. A rule set with GoldBiterMachine.Restrict is cleared in a finally
 * so that other tests can still build.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Xunit;

namespace GoldBiter.Tests
{
    public class BuildTests
    {
        /// <summary>
        /// World.Item names each item "$item_" plus its lowercased prefab name, so Count("coins")
        /// counts Coins.
        /// </summary>
        private static int Count(string item) { return Host.Player.GetInventory().CountItems("$item_" + item); }

        private static int Machines()
        {
            return Host.All<GoldBiterMachine>().Length;
        }

        [Fact]
        public void TheUpdateRetriesUntilTheHammerHasATableThenRegistersThePieceOnce()
        {
            Assert.DoesNotContain("is on the Hammer", Host.BeforeHammer);
            Assert.DoesNotContain("registration failed", Host.BeforeHammer);

            Piece piece = Host.HammerPiece();
            Assert.NotNull(piece);
            Assert.Equal(PieceManager.Instance.AddPieceCategory("DFG"), piece.m_category);
            // The costs are exactly the stock World.Boot puts in the pack apart from coins:
            // FineWood 20, Bronze 5 and SurtlingCore 2, plus 50 of the 500 Coins.
            Assert.Equal(new[] { "FineWood 20", "Bronze 5", "SurtlingCore 2", "Coins 50" },
                piece.m_resources.Select(r => r.m_resItem.gameObject.name + " " + r.m_amount));
            Assert.Equal((48f, 32f), (piece.m_icon.rect.width, piece.m_icon.rect.height));
            // Assert.Same requires LoadSprite to return the very sprite the piece holds, not just
            // an equal one.
            Assert.Same(piece.m_icon, GoldBiterPlugin.LoadSprite("build_icon.png"));

            // Asking again must not add a second entry. The table keeps a single piece with this
            // name, and the success line appears once.
            GoldBiterMachine.TryRegister();
            Host.Seconds(0.1f);
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Single(table.m_pieces, go => go.GetComponent<Piece>().m_name == GoldBiterMachine.DisplayName);
            Assert.Equal(1, Host.Occurrences(Host.Log, GoldBiterMachine.DisplayName + " is on the Hammer."));
        }

        [Fact]
        public void TheLootTokenIsItsOwnItemClonedFromCoinsThatKeepTheirs()
        {
            // The loot's name, stack and icon differ from Coins while Coins keeps the values
            // World.Item gave it, so the two cannot share one SharedData object.
            GameObject loot = ObjectDB.instance.GetItemPrefab(GoldBiterCrate.ItemName);
            Assert.NotNull(loot);
            ItemDrop.ItemData data = loot.GetComponent<ItemDrop>().m_itemData;
            Assert.Equal("Gold-Biter loot", data.m_shared.m_name);
            Assert.Equal(1, data.m_shared.m_maxStackSize);
            Assert.Equal((40f, 20f), (data.m_shared.m_icons[0].rect.width, data.m_shared.m_icons[0].rect.height));
            Assert.Same(loot, data.m_dropPrefab);

            ItemDrop.ItemData.SharedData coins = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("$item_coins", coins.m_name);
            Assert.Equal(999, coins.m_maxStackSize);
            Assert.Equal(64, coins.m_icons[0].texture.width);
        }

        [Fact]
        public void PlacePieceBuildsALiveMachineAndTakesTheCosts()
        {
            Host.Clear();
            GoldBiterMachine m = Host.Build();

            Assert.True(m.gameObject.activeInHierarchy);
            Assert.True(m.GetComponent<ZNetView>().IsValid());
            Assert.True(Vector3.Distance(new Vector3(0f, 0f, 3f), m.transform.position) < 1e-4f);
            for (int i = 0; i < 3; i++) Assert.NotNull(m.transform.Find("reel_" + i));
            Assert.NotNull(m.transform.Find("ph_lever_slot"));
            Assert.StartsWith("JACKPOT", m.transform.Find("slot_sign/label/text").GetComponent<Text>().text);
            // Building takes 50 of 500 coins and all of the other three resources, leaving 450, 0,
            // 0, 0.
            Assert.Equal(new[] { 450, 0, 0, 0 }, new[] { Count("coins"), Count("finewood"), Count("bronze"), Count("surtlingcore") });
        }

        [Fact]
        public void ARestrictedSpotPlacesAndTakesNothingAndSaysSoAtMostEveryTwoSeconds()
        {
            Host.Clear();
            Piece piece = Host.HammerPiece();
            GoldBiterMachine.Restrict(pos => pos.z > 5f);
            try
            {
                int mark = Host.Mark;
                // The attempts come at t=0, 0.5 and 1.0, and after the 0.5 and 1 second waits, the
                // fourth comes at 2.5. The message is shown at 0 and at 2.5 but not at 0.5 or 1.0,
                // which makes 2.
                for (int i = 0; i < 3; i++)
                {
                    Assert.False(Host.Player.PlacePiece(piece, new Vector3(0f, 0f, 3f), Quaternion.identity));
                    Host.Seconds(0.5f);
                }
                Host.Seconds(1f);
                Assert.False(Host.Player.PlacePiece(piece, new Vector3(0f, 0f, 3f), Quaternion.identity));
                Engine.Frame(1f / 30f);
                Assert.Equal(2, Host.Occurrences(Host.Since(mark), "[Center] That machine only stands in the harbor."));
                Assert.Equal(0, Machines());
                // Nothing was built and the pack still holds the 500, 20, 5, 2 that World.Boot
                // gave it.
                Assert.Equal(new[] { 500, 20, 5, 2 }, new[] { Count("coins"), Count("finewood"), Count("bronze"), Count("surtlingcore") });

                // The rule is asked about the spot: one it accepts is built.
                Assert.True(Host.Player.PlacePiece(piece, new Vector3(0f, 0f, 6f), Quaternion.identity));
                Engine.Frame(1f / 30f);
                Assert.Equal(1, Machines());
            }
            finally
            {
                // The rule is cleared even when a check fails, so other tests are not refused
                // their spots.
                GoldBiterMachine.Restrict(null);
            }
        }

        [Fact]
        public void PlaceBuildsANetworkedMachineUnderTheParentAtThePose()
        {
            Host.Clear();
            var ship = new GameObject("ship");
            ship.transform.position = new Vector3(10f, 2f, 5f);
            ship.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            try
            {
                // The pose is local to the ship, which stands at (10,2,5) turned 90°. The checks
                // read localPosition and localRotation, not world values.
                GoldBiterMachine.Place(ship.transform, new Vector3(1f, 0f, 2f), Quaternion.Euler(0f, 45f, 0f));
                Engine.Frame(1f / 30f);

                Transform t = ship.transform.Find(GoldBiterMachine.PrefabName);
                Assert.NotNull(t);
                Assert.Equal(new Vector3(1f, 0f, 2f), t.localPosition);
                Assert.True(Host.Angle(Quaternion.Euler(0f, 45f, 0f), t.localRotation) < 0.01f);
                Assert.NotNull(t.GetComponent<GoldBiterMachine>());
                ZNetView view = t.GetComponent<ZNetView>();
                // A placed machine must come with a valid ZNetView marked persistent.
                Assert.True(view.IsValid() && view.m_persistent);
                Assert.NotNull(t.Find("reel_2"));
            }
            finally
            {
                Object.DestroyImmediate(ship);
            }
        }
    }
}
