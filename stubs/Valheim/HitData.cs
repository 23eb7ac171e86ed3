// Stand-in for Valheim's HitData: the damage kinds, point, direction and push of one hit.
using System;
using UnityEngine;

[Serializable]
public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;

    public float GetTotalDamage()
    {
        DamageTypes d = m_damage;
        return d.m_blunt + d.m_lightning + d.m_poison;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt;
        public float m_lightning;
        public float m_poison;
    }
}
