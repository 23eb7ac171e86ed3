// Stand-in for Valheim's SpawnAbility (spawns things on use); it does nothing here.
using UnityEngine;

public class SpawnAbility : MonoBehaviour
{
}
