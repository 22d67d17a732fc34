// Stand-in for the game's weapon swing trail component (assembly_valheim.dll); not the real game.
using UnityEngine;

public class MeleeWeaponTrail : MonoBehaviour { }
