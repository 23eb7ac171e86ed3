// Stand-in for Valheim's Aoe (area damage); it does nothing here.
using UnityEngine;

public class Aoe : MonoBehaviour
{
}
