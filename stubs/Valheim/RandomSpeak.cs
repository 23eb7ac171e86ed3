// Stand-in for Valheim's RandomSpeak: something that says a random line of its texts (here, to the console).
using System;
using UnityEngine;

public class RandomSpeak : MonoBehaviour
{
    public EffectList m_speakEffects = new EffectList();
    public string[] m_texts = new string[0];
    public string m_topic = "";
    public float m_chance;
    public float m_interval;
    public float m_triggerDistance;
    public float m_cullDistance;
    public float m_ttl;
    public Vector3 m_offset;
    public bool m_useLargeDialog;
    public bool m_onlyOnce;
    public bool m_onlyOnItemStand;
    public float m_minTOD;
    public float m_maxTOD;
    public bool m_invertTod;
    public bool m_indexFromDay;

    /// <summary>
    /// In this stub a line only goes to the console; no effect is played and no text is shown in
    /// the world.
    /// </summary>
    private void Speak()
    {
        if (m_texts == null || m_texts.Length == 0) return;
        string line = m_texts[UnityEngine.Random.Range(0, m_texts.Length)];
        Console.WriteLine(m_topic + ": \"" + line + "\"");
    }
}
