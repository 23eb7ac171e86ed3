using HarmonyLib;
using UnityEngine;

namespace GoldBiter;

/// Lets the local player target a loot pile the game's own hover search
/// misses, unless a loot pile is already the hover object.
[HarmonyPatch(typeof(Player), "FindHoverObject")]
internal static class GoldBiterLootHover
{
	private static void Postfix(Player __instance, ref GameObject hover)
	{
		// Only the local player's hover is replaced; other players' searches are left alone.
		if (__instance != Player.m_localPlayer)
			return;
		// A pile found by the game's own search is kept as it is.
		if (hover != null && hover.GetComponentInParent<GoldBiterLootHold>() != null)
			return;
		var box = GoldBiterLootHold.LookingAt(__instance);
		if (box != null)
			hover = box.gameObject;
	}
}
