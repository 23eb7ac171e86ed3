// Stand-in for Valheim's Player: messages, building pieces from the pack, and the hover ray from the eye.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    private const float MaxInteractDistance = 5f;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextPlayerID = 1000001;

    public static Player m_localPlayer;
    public Transform m_eye;
    private long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        m_playerID = s_nextPlayerID++;
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    public static Player GetPlayer(long playerID)
    {
        foreach (Player p in s_players)
            if (p != null && p.GetPlayerID() == playerID) return p;
        return null;
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    public long GetPlayerID() { return m_playerID; }

    /// <summary>
    /// In this stub a message only goes to the console, with its kind in brackets; the amount and
    /// icon are ignored and no HUD shows anything, unlike the game.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Console.WriteLine("[" + type + "] " + msg);
    }

    public override Vector3 GetEyePoint()
    {
        return m_eye != null ? m_eye.position : base.GetEyePoint();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        Piece.Requirement[] costs = piece.m_resources ?? new Piece.Requirement[0];
        foreach (Piece.Requirement req in costs)
        {
            if (req == null || req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (m_inventory.CountItems(name) < req.m_amount)
            {
                Message(MessageHud.MessageType.Center, "Missing requirements: " + ItemDrop.Localize(name));
                return false;
            }
        }
        foreach (Piece.Requirement req in costs)
            if (req != null && req.m_resItem != null)
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        go.SetActive(true);
        return true;
    }

    /// <summary>
    /// Unlike the game, which casts a physics ray against colliders on its interaction layers, this
    /// stub tests only enabled box colliders on active objects, by a slab test along the eye's
    /// forward ray up to MaxInteractDistance.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        if (m_eye == null) return;
        Vector3 origin = m_eye.position;
        Vector3 dir = m_eye.forward;
        float best = MaxInteractDistance;
        foreach (BoxCollider box in UnityEngine.Object.FindObjectsByType<BoxCollider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (box == null || !box.enabled || !box.gameObject.activeInHierarchy) continue;
            if (box.gameObject.GetComponentInParent<Player>() == this) continue;
            // The ray in the box's local space; the local direction keeps the world length, so t is in world metres.
            Transform t = box.transform;
            Vector3 o = t.InverseTransformPoint(origin);
            Vector3 d = t.InverseTransformPoint(origin + dir) - o;
            Vector3 min = box.center - box.size * 0.5f;
            Vector3 max = box.center + box.size * 0.5f;
            float near = 0f, far = best;
            if (Slab(o.x, d.x, min.x, max.x, ref near, ref far) && Slab(o.y, d.y, min.y, max.y, ref near, ref far)
                && Slab(o.z, d.z, min.z, max.z, ref near, ref far) && (hover == null || near < best))
            {
                best = near;
                hover = box.gameObject;
            }
        }
        hoverCreature = hover != null ? hover.GetComponentInParent<Character>() : null;
    }

    private static bool Slab(float o, float d, float min, float max, ref float near, ref float far)
    {
        if (Mathf.Abs(d) < 1e-8f) return o >= min && o <= max;
        float a = (min - o) / d, b = (max - o) / d;
        if (a > b) { float s = a; a = b; b = s; }
        near = Mathf.Max(near, a);
        far = Mathf.Min(far, b);
        return near <= far;
    }
}
