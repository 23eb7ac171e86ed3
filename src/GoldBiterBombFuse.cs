/*
 * Animates a bomb along one of two paths and then sets it off. DropFromSky starts an 18-unit
 * accelerating fall that bursts the moment it touches down. Kick starts a short hopping arc that
 * lands, sits still, and bursts when a fuse (three seconds unless already spent) runs out; the
 * fuse only counts once the bomb has stopped moving. Both entry points reset the flight clock and
 * the start pose that Update reads each frame. Burst pushes nearby things away, spawns the first
 * effect prefab it finds and destroys the bomb.
 */
using UnityEngine;

namespace GoldBiter
{
    /// <summary>
    /// A bomb that either falls out of the sky or is kicked along an arc, then goes off.
    /// </summary>
    public class GoldBiterBombFuse : MonoBehaviour
    {
        /// <summary>
        /// Kick flight time in seconds; the sky drop uses its own 1.15-second span in Update.
        /// </summary>
        private const float Flight = 0.55f;
        /// <summary>
        /// Peak height of the kick arc, reached halfway through the flight.
        /// </summary>
        private const float Hop = 0.7f;
        private Vector3 m_from;
        private Vector3 m_land;
        private float m_time;
        private bool m_sky;
        /// <summary>
        /// Set just before Burst so the fuse countdown can never fire a second burst.
        /// </summary>
        private bool m_burst;
        private Vector3 m_axis = Vector3.right;
        /// <summary>
        /// Pose the bomb starts from and spins relative to; a kicked bomb returns to it on landing.
        /// </summary>
        private Quaternion m_rest = Quaternion.identity;
        /// <summary>
        /// Degrees turned over the whole flight; DropFromSky lowers it to 240.
        /// </summary>
        private float m_roll = 480f;
        /// <summary>
        /// Fuse seconds, decremented only while the bomb is not flying.
        /// </summary>
        private float m_left = 3f;
        private bool m_flying = true;

        public void DropFromSky(Vector3 land)
        {
            m_from = land + Vector3.up * 18f;
            m_land = land;
            // Random tilt of up to 20 degrees on x and z plus any heading, so dropped bombs do not
            // all land in the same pose.
            m_rest = Quaternion.Euler(Random.Range(-20f, 20f), Random.Range(0f, 360f),
                Random.Range(-20f, 20f));
            // Spins about the vertical while falling instead of tumbling end over end.
            m_axis = Vector3.up;
            m_roll = 240f;
            m_sky = true;
            m_flying = true;
            m_time = 0f;
            transform.position = m_from;
            transform.rotation = m_rest;
        }

        public void Kick(Vector3 from, Vector3 land, Vector3 court)
        {
            m_from = from;
            m_land = land;
            // Faces the court direction, or world forward when that vector is near zero, so
            // LookRotation always gets a usable direction.
            m_rest = Quaternion.LookRotation(court.sqrMagnitude > 0.0001f ? court : Vector3.forward,
                Vector3.up);
            Vector3 flat = land - from;
            flat.y = 0f;
            // Tumble axis lies flat and square to the horizontal travel: travel along +z gives +x.
            // When from and land sit on nearly one vertical line, it falls back to the court
            // direction, then to world right.
            Vector3 axis = flat.sqrMagnitude > 0.0004f
                ? Vector3.Cross(Vector3.up, flat.normalized)
                : Vector3.Cross(Vector3.up, court);
            if (axis.sqrMagnitude < 0.0001f)
            {
                axis = Vector3.right;
            }
            m_axis = axis.normalized;
            m_flying = true;
            m_time = 0f;
            transform.position = from;
            transform.rotation = m_rest;
        }

        private void Update()
        {
            if (m_flying)
            {
                m_time += Time.deltaTime;
                float span = m_sky ? 1.15f : Flight;
                float t = Mathf.Clamp01(m_time / span);
                if (m_sky)
                {
                    // Squaring t makes the fall speed up: at t = 0.5 the bomb has covered a
                    // quarter of the 18 units, 4.5 of them.
                    transform.position = Vector3.Lerp(m_from, m_land, t * t);
                    transform.rotation = Quaternion.AngleAxis(m_roll * t, m_axis) * m_rest;
                    if (t < 1f)
                    {
                        return;
                    }
                    // Snaps exactly onto the landing point before bursting.
                    transform.position = m_land;
                    m_flying = false;
                    m_burst = true;
                    Burst();
                    return;
                }
                // Smoothstep easing starts and ends the glide gently; at t = 0.5 ease is 0.5 and
                // the sine lift is at its full 0.7.
                float ease = t * t * (3f - 2f * t);
                float lift = Mathf.Sin(t * Mathf.PI) * Hop;
                transform.position = Vector3.Lerp(m_from, m_land, ease) + Vector3.up * lift;
                transform.rotation = Quaternion.AngleAxis(m_roll * t, m_axis) * m_rest;
                if (t < 1f)
                {
                    return;
                }
                transform.position = m_land;
                transform.rotation = m_rest;
                m_flying = false;
                return;
            }
            if (m_burst)
            {
                return;
            }
            // The fuse burns only while a kicked bomb rests on the ground.
            m_left -= Time.deltaTime;
            if (m_left > 0f)
            {
                return;
            }
            m_burst = true;
            Burst();
        }

        private void Burst()
        {
            Vector3 at = transform.position + Vector3.up * 0.3f;
            GoldBiterMachine.Shove(at, transform.forward, 4f, 45f, 35f, 20f);
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                // Tries three effect prefabs in turn and spawns the first one present; with no
                // scene no effect appears, but the bomb is still destroyed.
                GameObject fx = scene.GetPrefab("fx_seeker_brute_explosion");
                if (fx == null)
                {
                    fx = scene.GetPrefab("vfx_surtling_death");
                }
                if (fx == null)
                {
                    fx = scene.GetPrefab("fx_lightning_hit");
                }
                if (fx != null)
                {
                    Instantiate(fx, at, Quaternion.identity);
                }
            }
            Destroy(gameObject);
        }
    }
}
