// Stand-in for Valheim's WearNTear: a built piece's health and wear settings.
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noSupportWear;
    public bool m_noRoofWear;
    public bool m_supports = true;
}
