using System.Collections.Generic;
using UnityEngine;

namespace GoldBiter;

/// A loot pile on the ground: shows what it holds on hover and is picked up
/// with E.
internal class GoldBiterLootHold : MonoBehaviour, Hoverable, Interactable
{
	internal string Prize;
	internal int Amount;

	/// <summary>
	/// Every enabled pile is listed here so hover lookup needs no physics raycast;
	/// OnEnable/OnDisable keep it in step, so a destroyed pile leaves the list.
	/// </summary>
	private static readonly List<GoldBiterLootHold> s_boxes = new List<GoldBiterLootHold>();

	private void OnEnable()
	{
		if (!s_boxes.Contains(this))
			s_boxes.Add(this);
	}

	private void OnDisable()
	{
		s_boxes.Remove(this);
	}

	/// The nearest pile a player is facing, measured straight from the eye.
	internal static GoldBiterLootHold LookingAt(Player player)
	{
		if (player == null || s_boxes.Count == 0)
			return null;
		var eye = player.m_eye;
		var origin = eye != null ? eye.position : player.transform.position + Vector3.up * 1.6f;
		var gaze = eye != null ? eye.forward : player.transform.forward;

		GoldBiterLootHold best = null;
		var reach = 3.6f;
		for (var i = 0; i < s_boxes.Count; i++)
		{
			var box = s_boxes[i];
			if (box == null)
				continue;
			// Aim a quarter metre above the pile's pivot; targets closer than 0.05 m are skipped
			// so the division below never nears zero.
			var offset = box.transform.position + Vector3.up * 0.25f - origin;
			var dist = offset.magnitude;
			if (dist > reach || dist < 0.05f)
				continue;
			// 0.45 is the cosine limit, roughly 63 degrees off the gaze.
			if (Vector3.Dot(gaze, offset / dist) < 0.45f)
				continue; // off to the side, not looked at
			// Shrinking reach makes later piles count only if nearer, so the nearest facing pile
			// wins.
			reach = dist;
			best = box;
		}

		return best;
	}

	public string GetHoverName()
	{
		return "Gold-Biter loot";
	}

	public float GetHoverOffset()
	{
		return 1.5f;
	}

	public string GetHoverText()
	{
		return Amount + " inside\n" + GoldBiterCrate.GoldLine() + "\n[<color=yellow><b>E</b></color>] Pick up";
	}

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		if (hold)
			return false;
		// A failed pocket leaves the pile in place with its amount unchanged.
		if (!GoldBiterCrate.Pocket(user, Prize, Amount))
			return false;
		Destroy(gameObject);
		return true;
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item)
	{
		return false;
	}
}
