// Replacement for Jotunn's PieceManager: custom piece categories, custom pieces, and adding them to a piece table.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static readonly PieceManager s_instance = new PieceManager();
        public static PieceManager Instance => s_instance;

        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();

        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!m_categories.TryGetValue(name, out Piece.PieceCategory category))
                m_categories[name] = category = (Piece.PieceCategory)(200 + m_categories.Count);
            return category;
        }

        public void AddPiece(CustomPiece customPiece)
        {
            // Only the prefab is recorded; the piece config's table and category are not applied
            // here. A piece reaches a table only through RegisterPieceInPieceTable, whereas Jotunn
            // adds it to the configured table when the game loads.
            if (customPiece != null) PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
        }

        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category = null)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            PieceTable table = FindTable(pieceTable) ?? throw new Exception("Could not find PieceTable " + pieceTable);
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            if (category == null) return;
            var piece = prefab.GetComponent<Piece>();
            if (piece != null) piece.m_category = AddPieceCategory(category);
        }

        private static PieceTable FindTable(string name)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item == null) continue;
                var drop = item.GetComponent<ItemDrop>();
                PieceTable table = drop?.m_itemData?.m_shared?.m_buildPieces;
                if (table == null) continue;
                string tableName = table.gameObject.name;
                if (tableName == name || tableName == "_" + name + "PieceTable") return table;
            }
            return null;
        }
    }
}
