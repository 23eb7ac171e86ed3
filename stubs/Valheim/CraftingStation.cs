// Stand-in for Valheim's CraftingStation: only referenced as a piece's (absent) station.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
}
