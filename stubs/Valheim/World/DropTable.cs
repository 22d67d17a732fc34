// Stand-in for the game's weighted drop table (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    public List<GameObject> GetDropList(int amount)
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        for (int i = 0; i < amount; i++)
        {
            float roll = UnityEngine.Random.Range(0f, m_drops.Sum(d => d.m_weight)), sum = 0f;
            var pick = m_drops.FirstOrDefault(d => roll <= (sum += d.m_weight));
            if (!pick.m_item) pick = m_drops[^1];
            int stack = UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1);
            for (int n = 0; n < stack; n++) result.Add(pick.m_item);
        }
        return result;
    }

    public static void DropItems(List<GameObject> drops, Vector3 center, float radius)
    {
        foreach (var item in drops)
        {
            var offset = UnityEngine.Random.insideUnitSphere * radius;
            UnityEngine.Object.Instantiate(item, center + new Vector3(offset.x, Mathf.Abs(offset.y) + 0.5f, offset.z), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }
    }
}
