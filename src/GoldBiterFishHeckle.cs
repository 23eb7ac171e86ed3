/*
 * Moves a fish from the machine to a hover point beside it, has it speak once, then lets it idle
 * facing the player until it removes itself. Launch fixes the start point, spin axis, sway
 * direction and the machine to follow. Update first plays a 0.8-second hopping spin toward Aim,
 * then on landing calls the speech method by reflection and switches to a hover that bobs, sways
 * and turns toward the local player. The hover target is read from the machine every frame, so a
 * moved machine is followed. The fish is destroyed after 120 seconds of hovering.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GoldBiter
{
    /// <summary>
    /// A fish that hops out of the machine, hovers beside it, turns to the player and
    /// says one line, then goes away after a while.
    /// </summary>
    public class GoldBiterFishHeckle : MonoBehaviour
    {
        private const float Flight = 0.8f;
        private const float Hop = 0.85f;
        /// <summary>
        /// Seconds of hovering before the fish destroys itself.
        /// </summary>
        private const float Hang = 120f;
        private Vector3 m_from;
        private float m_time;
        private bool m_spoken;
        private RandomSpeak m_speak;
        private GoldBiterMachine m_machine;
        private Vector3 m_axis = Vector3.right;
        private Vector3 m_sway = Vector3.right;
        private Quaternion m_rest = Quaternion.identity;
        private bool m_flying = true;

        /// <summary>
        /// Fixed pool of heckle remarks, reachable across the assembly.
        /// </summary>
        internal static readonly string[] Lines = new string[]
        {
            "That's a lot of coin for a whole lot of nothing.",
            "Again? The reels can hear you, you know.",
            "I was comfortable in there. You kept pulling.",
            "Your purse is lighter. My opinion of you is not.",
            "A fish. That's the prize. You're welcome.",
            "You could have bought bait with that.",
            "I have watched worse gamblers. Not many.",
            "The house thanks you. I do not.",
            "Coins in. Fish out. That is the whole trick.",
            "One more pull and I am bringing a friend."
        };

        /// <summary>
        /// Looked up once by name through Harmony's access tools, which also find non-public
        /// methods; when it is not found the fish stays silent.
        /// </summary>
        private static readonly MethodInfo s_speak =
            AccessTools.Method(typeof(RandomSpeak), "Speak", null, null);

        public void Launch(Vector3 from, Vector3 land, Vector3 court, RandomSpeak speak,
            GoldBiterMachine machine)
        {
            m_from = from;
            m_machine = machine;
            m_speak = speak;
            Vector3 facing = court.sqrMagnitude > 0.0001f ? court : Vector3.forward;
            m_rest = Quaternion.LookRotation(facing, Vector3.up);
            Vector3 flat = land - from;
            flat.y = 0f;
            Vector3 axis = flat.sqrMagnitude > 0.0004f
                ? Vector3.Cross(Vector3.up, flat.normalized)
                : Vector3.Cross(Vector3.up, facing);
            if (axis.sqrMagnitude < 0.0001f)
            {
                axis = Vector3.right;
            }
            m_axis = axis.normalized;
            // Horizontal direction square to the spin axis, which lies along the travel line; used
            // for the idle sway.
            Vector3 side = Vector3.Cross(Vector3.up, m_axis);
            m_sway = side.sqrMagnitude > 0.0001f ? side.normalized : Vector3.forward;
            transform.position = from;
            transform.rotation = m_rest;
        }

        private void Update()
        {
            if (m_flying)
            {
                m_time += Time.deltaTime;
                float t = Mathf.Clamp01(m_time / Flight);
                float ease = t * t * (3f - 2f * t);
                float lift = Mathf.Sin(t * Mathf.PI) * Hop;
                // The end point is re-read each frame, so the arc bends toward a machine that
                // moves mid-flight.
                transform.position = Vector3.Lerp(m_from, Aim(), ease) + Vector3.up * lift;
                // Turns 640 degrees over the flight, then snaps back to the resting pose on
                // landing.
                transform.rotation = Quaternion.AngleAxis(640f * t, m_axis) * m_rest;
                if (t < 1f)
                {
                    return;
                }
                transform.position = Aim();
                transform.rotation = m_rest;
                m_flying = false;
                // Restarts the clock so it now counts hover time toward the 120-second limit.
                m_time = 0f;
                if (m_speak != null && s_speak != null)
                {
                    s_speak.Invoke(m_speak, null);
                }
                m_spoken = true;
                return;
            }
            if (!m_spoken)
            {
                return;
            }
            m_time += Time.deltaTime;
            // A bob of 0.1 at 2.1 radians per second and a sway of 0.07 at 0.85 run at different
            // rates, so the two motions drift out of step.
            float bob = Mathf.Sin(m_time * 2.1f) * 0.1f;
            float sway = Mathf.Sin(m_time * Hop) * 0.07f;
            transform.position = Aim() + Vector3.up * bob + m_sway * sway;
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // Turns only about the vertical. Flattening the vector keeps the fish upright, and
                // a near-zero vector is skipped so LookRotation is never given zero.
                Vector3 look = player.GetEyePoint() - transform.position;
                look.y = 0f;
                if (look.sqrMagnitude > 0.0001f)
                {
                    transform.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
                }
            }
            if (m_time > Hang)
            {
                Destroy(gameObject);
            }
        }

        private Vector3 Aim()
        {
            // A destroyed or absent machine falls back to the launch point.
            if (m_machine == null)
            {
                return m_from;
            }
            return m_machine.FishHover();
        }
    }
}
