// Stand-in for Valheim's Piece: a buildable piece with its category and build costs.
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_canBeRemoved = true;
    public bool m_clipGround;
    public Requirement[] m_resources = new Requirement[0];
    public Sprite m_icon;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    /// Only custom categories, numbered from 200 by the Jotunn replacement, are used here.
    public enum PieceCategory { }
}
