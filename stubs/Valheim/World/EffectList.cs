// Stand-in for the game's effect prefab lists (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// This stub ignores variant, while the game skips effects that are tagged with a different
    /// variant.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            var go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            go.transform.localScale *= scale;
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}
