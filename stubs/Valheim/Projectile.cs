// Stand-in for Valheim's Projectile: flies along its velocity and is gone after 3 s.
using UnityEngine;

public class Projectile : MonoBehaviour, IProjectile
{
    private Vector3 m_vel;
    private float m_flight;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_vel = velocity;
    }

    private void Update()
    {
        transform.position += m_vel * Time.deltaTime;
        m_flight += Time.deltaTime;
        if (m_flight >= 3f) Destroy(gameObject);
    }
}
