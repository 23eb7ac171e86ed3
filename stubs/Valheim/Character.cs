// Stand-in for Valheim's Character: a live creature with health that damage lowers and pushes.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public float m_health = 100f;
    private float m_currentHealth;

    protected virtual void Awake()
    {
        m_currentHealth = m_health;
    }

    private void OnEnable()
    {
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    private void OnDisable()
    {
        s_characters.Remove(this);
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (c != null && Vector3.Distance(c.transform.position, point) <= radius) characters.Add(c);
    }

    public float GetHealth() { return m_currentHealth; }

    public bool IsDead() { return m_currentHealth <= 0f; }

    // Every character here is made by this peer, the only one.
    public ZDOID GetZDOID() { return new ZDOID(ZNet.GetUID()); }

    public virtual Vector3 GetEyePoint() { return transform.position; }

    public void Damage(HitData hit)
    {
        float dmg = hit.GetTotalDamage();
        m_currentHealth = Mathf.Max(0f, m_currentHealth - dmg);
        // A plain push: the hit moves the character along its direction.
        transform.position += hit.m_dir * (hit.m_pushForce * 0.02f);
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} takes {1:0.#} damage ({2:0.#} left).", name, dmg, m_currentHealth));
    }
}
