// Stand-in for the game's terrain tile and biomes (assembly_valheim.dll); not the real game.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    static readonly List<Heightmap> s_heightmaps = new();
    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;

    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h &&
        Mathf.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);
    public static Biome FindBiome(Vector3 point) { var h = FindHeightmap(point); return h ? h.m_biome : Biome.None; }
}
