using UnityEngine;

namespace GoldBiter;

/// A short spin that removes itself after 1.8 seconds.
internal class GoldBiterOpenerFlash : MonoBehaviour
{
	private float m_time;

	internal void Begin()
	{
		m_time = 0.0f;
	}

	private void Update()
	{
		m_time += Time.deltaTime;
		// 140 degrees per second, about 252 degrees over the 1.8 s life.
		transform.Rotate(Vector3.up, 140.0f * Time.deltaTime, Space.World);
		if (m_time < 1.8f)
			return;
		Destroy(gameObject);
	}
}
