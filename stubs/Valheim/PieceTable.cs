// Stand-in for Valheim's PieceTable: the list of pieces a build tool (the Hammer) offers.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
