// Stand-in for Unity's particle systems and LOD groups: a particle system only knows whether it plays and emits;
// a LOD group keeps its levels. Nothing is drawn.
namespace UnityEngine;

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

public class ParticleSystem : Component {
    private bool m_playing = true, m_emitting = true;
    public bool isPlaying => m_playing;
    public bool isEmitting => m_emitting;
    public void Play() { m_playing = m_emitting = true; }
    /// <summary>Stops emitting; particles in the air live on unless cleared. With children, the child systems stop too.</summary>
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) {
        foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) {
            ps.m_emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_playing = false;
        }
    }
}

public struct LOD {
    public float screenRelativeTransitionHeight;
    public Renderer[] renderers;
    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
}

public class LODGroup : Component {
    public LOD[] m_lods = new LOD[0];
    public Vector3 localReferencePoint;
    public float size = 1f;
    public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
    public LOD[] GetLODs() => (LOD[])m_lods.Clone();
}
