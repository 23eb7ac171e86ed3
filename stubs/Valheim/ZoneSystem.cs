// Stand-in for Valheim's ZoneSystem: the world's global keys, each with an optional value.
using System;
using System.Collections.Generic;

public class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.ContainsKey(Split(name, out _));
    }

    public bool GetGlobalKey(string name, out string value)
    {
        return m_globalKeys.TryGetValue(Split(name, out _), out value);
    }

    // "key value": an existing key is kept as it is.
    public void SetGlobalKey(string name)
    {
        string key = Split(name, out string value);
        if (key.Length > 0 && !m_globalKeys.ContainsKey(key)) m_globalKeys[key] = value;
    }

    public void RemoveGlobalKey(string name)
    {
        m_globalKeys.Remove(Split(name, out _));
    }

    private static string Split(string name, out string value)
    {
        name = (name ?? "").Trim();
        int space = name.IndexOf(' ');
        value = space >= 0 ? name.Substring(space + 1) : "";
        return space >= 0 ? name.Substring(0, space) : name;
    }
}
