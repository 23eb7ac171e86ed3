// Replacement for Jotunn's PieceConfig and ItemConfig: the settings handed along with a custom piece or item.
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool Enabled { get; set; }
        public Sprite Icon { get; set; }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
