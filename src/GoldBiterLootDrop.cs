/*
 * Animates a loot object from a start point to its landing spot and keeps a text label above it
 * turned toward the camera. Kick sets the path and starts the flight. Update then moves and rolls
 * the object each frame until it lands, but only on the owner of its network object, or always
 * when it has none. LateUpdate refreshes the label text from a GoldBiterLootHold on the same
 * object.
 */
using UnityEngine;

namespace GoldBiter;

/// The prize arcing out of an open crate to where it lands, with a floating
/// label. Only the netview's owner flies it.
internal class GoldBiterLootDrop : MonoBehaviour
{
	/// <summary>
	/// Flight time in seconds; t = elapsed / 0.45 runs from 0 to 1.
	/// </summary>
	private const float Flight = 0.45f;

	private Vector3 m_from;
	private Vector3 m_land;
	private Quaternion m_facing;
	private Vector3 m_axis;
	private float m_roll;
	private float m_time;
	private bool m_flying;
	private TextMesh m_label;

	private void Awake()
	{
		// The label is a child so it moves with the drop; LateUpdate resets its height every
		// frame.
		var go = new GameObject("loot_label");
		go.transform.SetParent(transform, false);
		go.transform.localPosition = new Vector3(0.0f, 0.42f, 0.0f);
		m_label = go.AddComponent<TextMesh>();
		m_label.fontSize = 48;
		m_label.characterSize = 0.018f;
		m_label.anchor = TextAnchor.MiddleCenter;
		m_label.alignment = TextAlignment.Center;
		m_label.color = new Color(1.0f, 0.86f, 0.35f);
		m_label.text = "";
		// Tries the LegacyRuntime built-in font first, then Arial.
		var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
		if (font == null)
			font = Resources.GetBuiltinResource<Font>("Arial.ttf");
		if (font != null)
			m_label.font = font;
	}

	/// <summary>
	/// Must be called to start motion, since Update does nothing until then. It snaps the object to
	/// the start position and facing at once.
	/// </summary>
	internal void Kick(Vector3 from, Vector3 land, Quaternion facing)
	{
		m_from = from;
		m_land = land;
		m_facing = facing;
		var across = land - from;
		across.y = 0.0f;
		var along = across.magnitude;
		// The roll axis is horizontal and perpendicular to the travel direction, so the object
		// tumbles forward. For travel under 0.02 horizontally, the object's right axis is used
		// instead.
		var axis = along > 0.02f ? Vector3.Cross(Vector3.up, across / along) : transform.right;
		if (axis.sqrMagnitude < 0.0001f)
			axis = Vector3.right;
		m_axis = axis.normalized;
		// E.g. 0.4 units across gives 0.4 / 0.08 = 5 radians, about 286 degrees of total roll.
		m_roll = along / 0.08f * Mathf.Rad2Deg; // rolled like a wheel of radius 0.08
		m_time = 0.0f;
		m_flying = true;
		transform.position = from;
		transform.rotation = facing;
	}

	private void Update()
	{
		if (!m_flying)
			return;
		var netView = GetComponent<ZNetView>();
		if (netView != null && netView.GetZDO() != null && !netView.IsOwner())
			return; // the owner's position is the truth
		m_time += Time.deltaTime;
		var t = Mathf.Clamp01(m_time / Flight);
		// Smoothstep easing, 3t² − 2t³, makes lat 0.5 at t 0.5 and slow at both ends. The sine arc
		// lifts the object at most 0.12 above the straight line, at mid-flight.
		var lat = t * t * (3.0f - 2.0f * t);
		var arc = Mathf.Sin(t * Mathf.PI) * 0.12f;
		transform.position = Vector3.Lerp(m_from, m_land, lat) + Vector3.up * arc;
		// The roll is applied on top of the resting facing.
		var on = Quaternion.AngleAxis(m_roll * lat, m_axis) * m_facing;
		// Ease the roll back to the resting facing over the last quarter.
		var shave = Mathf.SmoothStep(0.0f, 1.0f, Mathf.InverseLerp(0.75f, 1.0f, t));
		transform.rotation = Quaternion.Slerp(on, m_facing, shave);
		if (t < 1.0f)
			return;
		// The last frame snaps exactly to the landing point and facing, then stops the flight.
		transform.position = m_land;
		transform.rotation = m_facing;
		m_flying = false;
	}

	private void LateUpdate()
	{
		if (m_label == null)
			return;
		var hold = GetComponent<GoldBiterLootHold>();
		if (hold != null)
			m_label.text = GoldBiterCrate.PrizeLine(hold.Prize, hold.Amount) + "\n" + GoldBiterCrate.GoldLine();
		// Placed again every frame, overriding the 0.42 height set in Awake.
		m_label.transform.localPosition = new Vector3(0.0f, GoldBiterCrate.LootTop + 0.08f, 0.0f);
		var cam = Camera.main;
		if (cam == null)
			return;
		// Points the label away from the camera, which is the direction a TextMesh needs to face
		// for its text to read front-on.
		m_label.transform.rotation = Quaternion.LookRotation(m_label.transform.position - cam.transform.position);
	}
}
