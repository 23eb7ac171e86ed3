// Replacement for Jotunn's CustomPiece and CustomItem: a prefab wrapped for the piece and item managers.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
        }

        public GameObject PiecePrefab { get; }
    }

    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
        }

        public GameObject ItemPrefab { get; }
    }
}
