/*
 * Drives the slot machine the way the player does, looking at it and pressing E, with Random
 * seeded so each pull's faces and jackpot draw are fixed. Tests check the coin cost, spin timing,
 * reel angles, lever motion, match glow and refusals. They also check how the jackpot ledger
 * grows, pays out and is stored in the world's global keys. The heckling fish has its own test,
 * with its tuning temporarily lowered and restored in finally.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Xunit;

namespace GoldBiter.Tests
{
    public class PullTests
    {
        /// <summary>
        /// The centre message logged once for each spin that ends without a win.
        /// </summary>
        private const string Miss = "[Center] The reels don't line up.";

        /// E on what the player looks at, as the host does it.
        private static GameObject Pull()
        {
            Host.Player.FindHoverObject(out GameObject hover, out Character _);
            // The hovered object can be a child part, so the interaction goes to the nearest
            // Interactable among its parents.
            hover.GetComponentInParent<Interactable>().Interact(Host.Player, false, false);
            return hover;
        }

        /// <summary>
        /// Reads the jackpot sign's UI Text at the fixed child path.
        /// </summary>
        private static string Sign(GoldBiterMachine m) { return m.transform.Find("slot_sign/label/text").GetComponent<Text>().text; }

        [Fact]
        public void APullTakes25SpinsSettlesOnTheRolledFacesAndFeedsTheJackpot()
        {
            Host.Clear();
            GoldBiterMachine m = Host.Build();
            int pot = GoldBiterLedger.PotOf(m.MachineType);
            Random.InitState(3); // rolls a miss showing 4, 5, 1; no jackpot
            int mark = Host.Mark;
            GameObject hover = Pull();
            // 425 is the 500 from Clear, less what Build took and the 25-coin pull.
            Assert.Equal(425, Host.Coins());
            // 3.7 s covers the 25 spins and the reels settling.
            Host.Seconds(3.7f);

            Assert.Equal(1, Host.Occurrences(Host.Since(mark), Miss));
            int[] faces = { 4, 5, 1 };
            for (int i = 0; i < 3; i++)
                Assert.True(Host.Angle(Quaternion.Euler(faces[i] * 60f, 0f, 90f), m.transform.Find("reel_" + i).localRotation) < 0.1f);
            // Each pull adds 5 to the machine type's pot.
            Assert.Equal(pot + 5, GoldBiterLedger.PotOf(m.MachineType));
            Assert.StartsWith("JACKPOT  " + (pot + 5), Sign(m));
            Assert.Contains("Jackpot " + (pot + 5), hover.GetComponentInParent<Hoverable>().GetHoverText());
        }

        [Fact]
        public void TheLeverThrowsAndAPairOfMatchingReelsLightsAtTheGlowSetting()
        {
            Host.Clear();
            GoldBiterMachine m = Host.Build();
            Transform lever = m.transform.Find("ph_lever_slot");
            Random.InitState(5); // rolls a miss showing 1, 1, 3
            Pull();
            Host.Seconds(0.15f);
            // About 0.15 s in, the lever is thrown to around -55°, within 10°.
            Assert.True(Host.Angle(Quaternion.Euler(-55f, 0f, 0f), lever.localRotation) < 10f);
            Host.Seconds(2.3f);
            // By 2.45 s the lever is back at rest.
            Assert.True(Host.Angle(Quaternion.identity, lever.localRotation) < 0.1f);
            for (int i = 0; i < 3; i++)
            {
                Light glow = m.transform.Find("reel_" + i + "/match_glow")?.GetComponent<Light>();
                // Reels 0 and 1 show the matching 1, 1, so only they glow; reel 2 has no light or
                // an unlit one.
                Assert.Equal(i < 2, glow != null && glow.enabled);
                // Lit reels shine at 8 × the Glow setting, checked to three decimals.
                if (i < 2) Assert.Equal(8f * GoldBiterTune.Glow, glow.intensity, 3);
            }
            // Lets the spin run out, 3.65 s in all, before the next test.
            Host.Seconds(1.2f);
        }

        [Fact]
        public void APullIsRefusedWithoutTakingCoinsWhenThePackIsShortOrTheReelsTurn()
        {
            Host.Clear();
            GoldBiterMachine m = Host.Build();
            Inventory pack = Host.Player.GetInventory();
            // Build leaves 450 coins, so removing 426 leaves 24, one short of a pull.
            pack.RemoveItem("$item_coins", 426);
            int mark = Host.Mark;
            Pull();
            Assert.Contains("[Center] A pull is 25 coins.", Host.Since(mark));
            Assert.Equal(24, Host.Coins());

            // Exactly 25 again, so one pull empties the pack.
            pack.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 1);
            Random.InitState(3); // rolls a miss
            Pull();
            Host.Seconds(1f);
            mark = Host.Mark;
            // A second pull one second in, while the first spin is still turning.
            Pull();
            Assert.Contains("[Center] The reels are still turning.", Host.Since(mark));
            Assert.Contains("The reels are still turning.", m.GetHoverText());
            // The refused pull took nothing; the 25 went to the first pull.
            Assert.Equal(0, Host.Coins());
            Host.Seconds(3f);
            // Only the spin that was running reports a miss.
            Assert.Equal(1, Host.Occurrences(Host.Since(mark), Miss));
        }

        [Fact]
        public void TheOneIn200DrawPaysThePotInCoinsThroughTheLootBoxAndResetsIt()
        {
            Host.Clear();
            GoldBiterMachine m = Host.Build();
            // The payout includes this pull's own 5.
            int won = GoldBiterLedger.PotOf(m.MachineType) + 5;
            Random.InitState(66); // rolls a miss, then the jackpot draw hits
            int mark = Host.Mark;
            Pull();
            Host.Seconds(3.7f);

            Assert.Contains("[Center] Jackpot. " + won + " coins.", Host.Since(mark));
            GoldBiterLootHold box = Assert.Single(Host.All<GoldBiterLootHold>());
            Assert.Equal("Coins", box.Prize);
            Assert.Equal(won, box.Amount);
            // After paying out, the pot starts over at 100.
            Assert.Equal(100, GoldBiterLedger.PotOf(m.MachineType));
            Assert.StartsWith("JACKPOT  100\nJACKPOT " + won, Sign(m));
            // The ledger is kept as "pot|entries" in a global key named after the machine type.
            Assert.True(ZoneSystem.instance.GetGlobalKey("GoldBiter_Pot_" + m.MachineType, out string kept));
            Assert.StartsWith("100|JACKPOT " + won, kept);
        }

        [Fact]
        public void TheLedgerReadsAFreshBoardBackFromTheWorldsGlobalKeyAndStoresOverIt()
        {
            // The key name and the stored value are separated by a space; the pot comes first,
            // then the payout entries, each after a '|'.
            ZoneSystem.instance.SetGlobalKey("GoldBiter_Pot_ledgertest 345|5 rockets|JACKPOT 120");
            ZoneSystem.instance.SetGlobalKey("GoldBiter_Pot_ledgerlow 40");
            try
            {
                Assert.Equal(345, GoldBiterLedger.PotOf("ledgertest"));
                Assert.Equal("JACKPOT  345\n5 rockets\nJACKPOT 120", GoldBiterLedger.SignText("ledgertest"));
                // A stored pot of 40 reads as 100, and an empty history reads as "no payouts yet".
                Assert.Equal("JACKPOT  100\nno payouts yet", GoldBiterLedger.SignText("ledgerlow"));

                Random.InitState(3); // no jackpot
                // Returns 0 because there is no jackpot; the pot goes from 345 to 350, and the new
                // entry goes first with its '|' replaced by a space so it does not split the
                // record.
                Assert.Equal(0, GoldBiterLedger.Pull("ledgertest", "2 red|mead"));
                Assert.True(ZoneSystem.instance.GetGlobalKey("GoldBiter_Pot_ledgertest", out string kept));
                Assert.Equal("350|2 red mead|5 rockets|JACKPOT 120", kept);
            }
            finally
            {
                // The world is shared by every test, so these keys are removed even when an assert
                // fails.
                ZoneSystem.instance.RemoveGlobalKey("GoldBiter_Pot_ledgertest");
                ZoneSystem.instance.RemoveGlobalKey("GoldBiter_Pot_ledgerlow");
            }
        }

        [Fact]
        public void AtFishSureAMissBringsOutAFishThatHecklesOnceAndGoesAfter120Seconds()
        {
            // The current settings are saved here so finally can put them back.
            int after = GoldBiterTune.FishAfter, sure = GoldBiterTune.FishSure;
            GoldBiterTune.ApplyJson("{\"fishafter\":2,\"fishsure\":2}");
            try
            {
                Host.Clear();
                GoldBiterMachine m = Host.Build();
                Random.InitState(1); // three misses in a row, no jackpot
                int mark = Host.Mark;
                Pull();
                Host.Seconds(3.7f);
                // One miss is not enough to bring out the fish at these settings.
                Assert.Empty(Host.All<GoldBiterFishHeckle>());

                Pull();
                Host.Seconds(3.7f);
                Assert.Contains("[Center] The reels don't line up. A fish has opinions.", Host.Since(mark));
                GoldBiterFishHeckle fish = Assert.Single(Host.All<GoldBiterFishHeckle>());
                Host.Seconds(2f);
                // Within 2 s the fish has moved to within 0.15 m of its spot by the machine.
                Assert.True(Vector3.Distance(GoldBiterTune.FishSpot(m), fish.transform.position) < 0.15f);

                // The fish cleared the streak: the next miss brings none.
                Pull();
                Host.Seconds(3.7f);
                Assert.Single(Host.All<GoldBiterFishHeckle>());
                // The fish leaves after 120 s.
                Host.Seconds(120f);
                Assert.Empty(Host.All<GoldBiterFishHeckle>());

                string[] said = Host.Since(mark).Split('\n').Where(l => l.StartsWith("Perch: \"")).ToArray();
                Assert.Single(said);
                // Substring(8) removes the 8 characters of `Perch: "`, and TrimEnd removes the
                // closing quote.
                Assert.Contains(said[0].Trim().Substring(8).TrimEnd('"'), GoldBiterFishHeckle.Lines);
            }
            finally
            {
                GoldBiterTune.ApplyJson("{\"fishafter\":" + after + ",\"fishsure\":" + sure + "}");
            }
        }
    }
}
