/*
 * Exercises the punishing actions the tuning actions can trigger. Thor hurts the player and throws
 * it under a visual-only bolt that lasts six seconds. Odin's grenade drops from 18 m above the
 * player and bursts on landing. A kicked grenade lands on the machine's marked spot and bursts
 * about three seconds later. Victims are bare Characters, and the player steps 30 m away after the
 * throw so only the victim's health changes. Timing is checked from both sides of each event.
 */
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace GoldBiter.Tests
{
    public class WrathTests
    {
        /// <summary>
        /// A bare Character at the given point; the tests read 100 health from it before any blast.
        /// </summary>
        private static Character Victim(Vector3 at)
        {
            var go = new GameObject("Victim");
            go.transform.position = at;
            return go.AddComponent<Character>();
        }

        private static GoldBiterBombFuse Grenade()
        {
            // Null when there is no grenade; throws if there is more than one.
            return Host.All<GoldBiterBombFuse>().SingleOrDefault();
        }

        private static GameObject[] Named(string prefix)
        {
            // Only active objects, matched by name prefix.
            return Host.All<GameObject>()
                .Where(g => g.name.StartsWith(prefix)).ToArray();
        }

        /// The player steps far away, so only the victim stands where the blast lands.
        private static void StepAway()
        {
            Host.Player.transform.position = new Vector3(0f, 0f, -30f);
        }

        [Fact]
        public void ThorHurtsAndThrowsThePlayerUnderABorrowedBoltForSixSeconds()
        {
            Host.Clear();
            float health = Host.Player.GetHealth();
            int mark = Host.Mark;
            GameObject[] earlier = Named("GoldBiter_Bolt");
            GoldBiterTune.Act("thor");
            // Thor takes 36 health, not going below 0.
            Assert.Equal(Mathf.Max(0f, health - 36f), Host.Player.GetHealth(), 3);
            // Struck at its own feet, the player is thrown back from its facing (+z) and up.
            Vector3 at = Host.Player.transform.position;
            Assert.True(at.y > 0.5f && at.z < -0.5f, at.ToString());
            Assert.Contains("[Center] Thor: ", Host.Since(mark));

            // Only the bolt created by this strike, not bolts left by earlier tests.
            GameObject bolt = Named("GoldBiter_Bolt").Except(earlier).Single();
            // The bolt lands at the origin, where Clear left the player.
            Assert.Equal(Vector3.zero, bolt.transform.position);
            // Passing true includes inactive children, so no hidden part may carry these
            // components.
            Assert.Null(bolt.GetComponentInChildren<Aoe>(true));
            Assert.Null(bolt.GetComponentInChildren<ZSyncTransform>(true));
            Assert.Null(bolt.GetComponentInChildren<ZNetView>(true));
            Assert.Null(bolt.GetComponentInChildren<SpawnAbility>(true));
            // The bolt still exists at 5.8 s and is gone by 6.2 s.
            Host.Seconds(5.8f);
            Assert.True(bolt != null);
            Host.Seconds(0.4f);
            Assert.True(bolt == null);
        }

        [Fact]
        public void OdinsGrenadeFallsFromEighteenMetresAndHurtsOnlyOnceLanded()
        {
            Host.Clear();
            Character victim = Victim(Vector3.zero);
            int mark = Host.Mark;
            GoldBiterTune.Act("odin");
            // The player steps away only after the throw, so the grenade starts 18 m above the
            // origin.
            StepAway();
            Assert.Contains("[Center] Odin: ", Host.Since(mark));
            GoldBiterBombFuse grenade = Grenade();
            Assert.Equal(new Vector3(0f, 18f, 0f), grenade.transform.position);
            Host.Seconds(1.05f);
            // At 1.05 s the grenade is still in the air and has done no harm.
            Assert.True(grenade != null && grenade.transform.position.y > 0.5f);
            Assert.Equal(100f, victim.GetHealth());
            Host.Seconds(0.2f);
            Assert.True(grenade == null);
            // From 100 to 45: 55 damage from the burst.
            Assert.Equal(45f, victim.GetHealth(), 3);
            Object.Destroy(victim.gameObject);
        }

        [Fact]
        public void AKickedGrenadeLandsOnTheMarkedSpotAndBurstsThreeSecondsLater()
        {
            Host.Clear();
            GoldBiterMachine machine = Host.Build();
            Vector3 spot = GoldBiterTune.GrenadeSpot(machine);
            GoldBiterTune.Act("grenade");
            GameObject shown = Named("grenade_mark").Single();
            Assert.Equal(spot, shown.transform.position);
            // A second grenade action hides the mark but keeps the object.
            GoldBiterTune.Act("grenade");
            Assert.False(shown.activeSelf);

            Character victim = Victim(spot);
            GoldBiterTune.Act("drop");
            StepAway();
            // The kick's own small shove at the mouth may reach the victim; only the burst counts.
            float health = victim.GetHealth();
            Host.Seconds(0.6f);
            GoldBiterBombFuse grenade = Grenade();
            // The kicked grenade has landed on the marked spot by 0.6 s.
            Assert.Equal(spot, grenade.transform.position);
            Host.Seconds(2.8f);
            Assert.True(grenade != null);
            // At 3.4 s it has not burst and the victim is unhurt.
            Assert.Equal(health, victim.GetHealth());
            Host.Seconds(0.4f);
            Assert.True(grenade == null);
            // It bursts between 3.4 and 3.8 s, doing 55 damage.
            Assert.Equal(health - 55f, victim.GetHealth(), 3);
            Object.Destroy(victim.gameObject);
        }
    }
}
