/*
 * Decides which punishment a bad pull gets, carries it out, and returns a taunt for the caller to
 * show. Punish rolls once against GoldBiterTune.OdinChance, while ForceThor and ForceOdin skip the
 * roll. Odin's strike is handed to GoldBiterMachine.DropSkyGrenade. Thor's strike spawns a
 * short-lived copy of a dormant bolt visual and then damages nearby characters through Smack. The
 * bolt template and its holder are built on first use and shared by every later strike.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldBiter
{
    /// <summary>
    /// The punishment for a bad pull. Odin is rolled first and drops a grenade
    /// out of the sky; otherwise Thor strikes with the Obliterator's lightning,
    /// which hurts and throws back every character nearby.
    /// </summary>
    internal static class GoldBiterWrath
    {
        private static readonly string[] ThorLines =
        {
            "Thor: I have seen better pulls from a boar.",
            "Thor: The thunder is disappointed.",
            "Thor: Mind the sky, gambler.",
            "Thor: That was not worthy of the storm."
        };

        private static readonly string[] OdinLines =
        {
            "Odin: I sent the grenade. Blame the pull.",
            "Odin: I looked away. Then I looked back.",
            "Odin: Wisdom was not in that pull.",
            "Odin: The Allfather is not amused."
        };

        /// <summary>
        /// Seconds each spawned bolt copy lives before it is destroyed.
        /// </summary>
        private const float BoltLife = 6f;

        /// <summary>
        /// Survives scene loads and parents the dormant bolt template.
        /// </summary>
        private static GameObject s_holder;
        private static GameObject s_bolt;
        /// <summary>
        /// Records a failed lookup so later calls skip the search; nothing here resets it.
        /// </summary>
        private static bool s_boltMissing;

        internal static string Punish(Vector3 pos)
        {
            // Random.value lies in [0,1]. A chance of 0 never picks Odin, and 0.25 picks him on
            // about one pull in four.
            if (UnityEngine.Random.value < GoldBiterTune.OdinChance)
            {
                StrikeOdin(pos);
                return Line(OdinLines);
            }

            StrikeThor(pos);
            return Line(ThorLines);
        }

        internal static string ForceThor(Vector3 pos)
        {
            StrikeThor(pos);
            return Line(ThorLines);
        }

        internal static string ForceOdin(Vector3 pos)
        {
            StrikeOdin(pos);
            return Line(OdinLines);
        }

        private static void StrikeThor(Vector3 pos)
        {
            GameObject bolt = Bolt();

            // With no bolt visual found, the strike still deals its damage.
            if (bolt != null)
            {
                // A clone of the inactive template starts inactive, hence the SetActive call.
                GameObject b = UnityEngine.Object.Instantiate(bolt, pos, Quaternion.identity);
                b.SetActive(true);
                UnityEngine.Object.Destroy(b, BoltLife);
            }

            // Radius 4, push 80, 28 lightning and 8 blunt damage.
            Smack(pos, 4f, 80f, 28f, 8f);
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: Thor's bolt.");
        }

        private static void StrikeOdin(Vector3 pos)
        {
            GoldBiterMachine.DropSkyGrenade(pos);
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: Odin drops the grenade.");
        }

        // The Obliterator's own lightning, cut out of its prefab the first time
        // it is asked for and kept dormant from then on.
        private static GameObject Bolt()
        {
            if (s_bolt != null || s_boltMissing)
            {
                return s_bolt;
            }

            GameObject obliterator = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("incinerator")
                : null;
            Incinerator incinerator = obliterator != null
                ? obliterator.GetComponent<Incinerator>()
                : null;
            GameObject source = incinerator != null ? incinerator.m_lightingAOEs : null;

            if (source == null)
            {
                s_boltMissing = true;
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: the Obliterator's lightning was not found.");
                return null;
            }

            if (s_holder == null)
            {
                s_holder = new GameObject("GoldBiterWrath");
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }

            // The source is deactivated while it is copied, so the copy's components do not wake
            // up before Strip removes them. The source's own state is restored right after.
            bool wasActive = source.activeSelf;
            source.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(source, s_holder.transform, false);
            source.SetActive(wasActive);

            copy.name = "GoldBiter_Bolt";
            copy.SetActive(false);
            Strip(copy);
            s_bolt = copy;
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: Thor's bolt borrowed from the Obliterator.");
            return s_bolt;
        }

        // The copy keeps only the look: its area damage, network sync, network
        // view and spawn abilities are removed.
        private static void Strip(GameObject copy)
        {
            foreach (Aoe x in copy.GetComponentsInChildren<Aoe>(true))
            {
                UnityEngine.Object.DestroyImmediate(x);
            }

            foreach (ZSyncTransform x in copy.GetComponentsInChildren<ZSyncTransform>(true))
            {
                UnityEngine.Object.DestroyImmediate(x);
            }

            foreach (ZNetView x in copy.GetComponentsInChildren<ZNetView>(true))
            {
                UnityEngine.Object.DestroyImmediate(x);
            }

            foreach (SpawnAbility x in copy.GetComponentsInChildren<SpawnAbility>(true))
            {
                UnityEngine.Object.DestroyImmediate(x);
            }
        }

        /// <summary>
        /// Damages every living character within the radius and pushes each one away from the
        /// strike point, tilted upward.
        /// </summary>
        private static void Smack(Vector3 pos, float radius, float push, float lightning, float blunt)
        {
            List<Character> hit = new List<Character>();
            Character.GetCharactersInRange(pos, radius, hit);

            for (int i = 0; i < hit.Count; i++)
            {
                Character c = hit[i];

                if (c == null || c.IsDead())
                {
                    continue;
                }

                // The push direction is flattened to the ground first. Within 0.5 m of the centre
                // (squared 0.25), the character is pushed backward from its own facing instead.
                Vector3 away = c.transform.position - pos;
                away.y = 0f;

                if (away.sqrMagnitude < 0.25f)
                {
                    away = -c.transform.forward;
                }

                // The upward part is fixed before normalizing, so nearer characters fly steeper.
                // An offset of 3 m gives a direction of about (0.94, 0.34), while 0.6 m gives
                // about (0.48, 0.88).
                away.y = 1.1f;
                HitData data = new HitData();
                data.m_damage.m_lightning = lightning;
                data.m_damage.m_blunt = blunt;
                data.m_point = pos;
                data.m_dir = away.normalized;
                data.m_pushForce = push;
                c.Damage(data);
            }
        }

        private static string Line(string[] lines)
        {
            // The integer Range excludes its maximum, so any index from 0 to Length-1 can be
            // picked.
            return lines[UnityEngine.Random.Range(0, lines.Length)];
        }
    }
}
