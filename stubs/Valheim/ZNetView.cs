// Stand-in for Valheim's ZNetView: ties an object to its ZDO and delivers its RPCs in-process.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZNet.GetUID());
    }

    private void OnDestroy()
    {
        m_zdo = null;
    }

    public bool IsValid() { return m_zdo != null; }

    public ZDO GetZDO() { return m_zdo; }

    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZNet.GetUID());
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name] = (sender, args) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)args[0], (U)args[1]);
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        Deliver(method, parameters);
    }

    // The only peer is this one, so every target is reached here.
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        Deliver(method, parameters);
    }

    private void Deliver(string method, object[] parameters)
    {
        if (!IsValid() || method == null) return;
        // The caller's argument objects are cast and handed over as they are. The game serialises
        // RPC parameters into a package and reads fresh copies back, even for the local peer.
        if (m_functions.TryGetValue(method, out Action<long, object[]> f)) f(ZNet.GetUID(), parameters ?? new object[0]);
    }
}
