// Stand-in for Valheim's effect lists (EffectList): the prefabs an event spawns where it happens.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public class EffectList {
    [Serializable]
    public class EffectData {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns every enabled effect prefab (of the variant, when both name one) at the given pose, under the parent when one is given.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID sourceID = default) {
        var made = new System.Collections.Generic.List<GameObject>();
        foreach (EffectData e in m_effectPrefabs) {
            if (!e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}
