// Stand-in for the game's character classes (assembly_valheim.dll); not the real game.
using UnityEngine;

public class Character : MonoBehaviour { }
public class Humanoid : Character { }
public class Player : Humanoid { }
