// Stand-in for the game's IProjectile interface (assembly_valheim.dll); not the real game.
using UnityEngine;

public interface IProjectile { void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo); }
