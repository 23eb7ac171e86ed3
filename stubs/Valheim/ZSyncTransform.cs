// Stand-in for Valheim's ZSyncTransform (network position sync); it does nothing here.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
}
