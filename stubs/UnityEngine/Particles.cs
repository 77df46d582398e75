// Stand-in for Unity's particle systems, force fields and LOD groups: a particle system knows whether it plays and
// emits and keeps its modules' settings (its modules are views onto it, as in Unity); a force field keeps its range
// and pull; a LOD group keeps its levels. Nothing is drawn.
using System;

namespace UnityEngine;

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

public class ParticleSystem : Component {
    [Serializable]
    public struct MinMaxCurve {
        public float constant;
        public MinMaxCurve(float constant) { this.constant = constant; }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }
    public struct MainModule {
        private readonly ParticleSystem m_ps;
        internal MainModule(ParticleSystem ps) => m_ps = ps;
        public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
        public ParticleSystemScalingMode scalingMode { get => m_ps.m_scalingMode; set => m_ps.m_scalingMode = value; }
    }
    public struct EmissionModule {
        private readonly ParticleSystem m_ps;
        internal EmissionModule(ParticleSystem ps) => m_ps = ps;
        public bool enabled { get => m_ps.m_emissionEnabled; set => m_ps.m_emissionEnabled = value; }
        public float rateOverTimeMultiplier { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
    }
    internal bool m_loop = true, m_emissionEnabled = true;
    internal float m_rateOverTime = 10f;
    internal ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
    public MainModule main => new MainModule(this);
    public EmissionModule emission => new EmissionModule(this);
    private bool m_emitting = true;
    public bool isEmitting => m_emitting;
    /// <summary>Stops emitting. With children, the child systems stop too.</summary>
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) {
        foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) ps.m_emitting = false;
    }
}

/// <summary>Pushes or pulls particles between startRange and endRange of its centre.</summary>
public class ParticleSystemForceField : Behaviour {
    public float startRange;
    public float endRange = 1f;
    public ParticleSystem.MinMaxCurve gravity;
    public float gravityFocus;
}
public class ParticleSystemRenderer : Renderer { }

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
}
