// Stand-in for Valheim's EffectList: a list of effect entries; nothing is played here, so an entry holds nothing.
using System;

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData { }
}
