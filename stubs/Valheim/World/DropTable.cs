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
    public bool m_oneOfEach;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    public List<GameObject> GetDropList(int amount)
    {
        var result = new List<GameObject>();
        var pool = new List<DropData>(m_drops);
        if (pool.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            float roll = UnityEngine.Random.Range(0f, pool.Sum(d => d.m_weight)), sum = 0f;
            var pick = pool.FirstOrDefault(d => roll <= (sum += d.m_weight));
            if (!pick.m_item) pick = pool[^1];
            int stack = UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1);
            for (int n = 0; n < stack; n++) result.Add(pick.m_item);
            if (m_oneOfEach) pool.Remove(pick);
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
