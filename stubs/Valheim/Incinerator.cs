// Stand-in for Valheim's Incinerator (the Obliterator): only its lightning effect object.
using UnityEngine;

public class Incinerator : MonoBehaviour
{
    public GameObject m_lightingAOEs;
}
