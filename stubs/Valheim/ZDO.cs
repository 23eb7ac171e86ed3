// Stand-in for Valheim's ZDO: a networked object's int and long values and its owner.
using System.Collections.Generic;

public class ZDO
{
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    private long m_owner;

    public int GetInt(string name, int defaultValue = 0)
    {
        return m_ints.TryGetValue(name, out int value) ? value : defaultValue;
    }

    public long GetLong(string name, long defaultValue = 0)
    {
        return m_longs.TryGetValue(name, out long value) ? value : defaultValue;
    }

    /// <summary>
    /// This only stores the value. The game's ZDO also raises its data revision on a change, which
    /// is what sends the new value to other peers.
    /// </summary>
    public void Set(string name, int value) { m_ints[name] = value; }

    public void Set(string name, long value) { m_longs[name] = value; }

    public bool IsOwner() { return m_owner == ZNet.GetUID(); }

    public void SetOwner(long uid) { m_owner = uid; }
}
