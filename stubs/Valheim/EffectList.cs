// Stand-in for Valheim's EffectList: the effect prefabs something plays.
using System;

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData { }
}
