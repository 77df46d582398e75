// Stand-in for Valheim's fish (Fish, IMonoUpdater): a fish keeps the point it was spawned at in its ZDO and is
// listed in Fish.Instances while it is enabled.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A component the game updates from its own lists rather than through Unity's messages.</summary>
public interface IMonoUpdater { }

public class Fish : MonoBehaviour, IMonoUpdater {
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    public float m_minDepth = 1.5f;
    public float m_maxDepth = 4f;
    public float m_height = 0.2f;
    public EffectList m_jumpEffects = new EffectList();
    private ZNetView m_nview;

    private void Awake() {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_spawnPoint, m_nview.GetZDO().GetVec3(ZDOVars.s_spawnPoint, transform.position));
    }
    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);
    /// <summary>Above the water level by more than a hand's breadth.</summary>
    public bool IsOutOfWater() => ZoneSystem.instance != null && transform.position.y > ZoneSystem.instance.m_waterLevel + 0.1f;
}
