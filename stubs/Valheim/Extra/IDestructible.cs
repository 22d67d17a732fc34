// Stand-in for the game's IDestructible interface (assembly_valheim.dll); not the real game.
public interface IDestructible { void Damage(HitData hit); }
