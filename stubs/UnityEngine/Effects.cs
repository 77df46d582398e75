// Stand-in for Unity's lights, particle systems and LOD groups: components that keep their settings (nothing
// is drawn or emitted).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum LightType { Spot, Directional, Point, Area }
public enum LightShadows { None, Hard, Soft }
public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

public class Light : Behaviour {
    public LightType type = LightType.Point;
    public Color color = Color.white;
    public float range = 10f, intensity = 1f;
    public LightShadows shadows;
}

public class LODGroup : Component { }

/// <summary>A particle system keeps its modules' settings; its modules are views onto it, as in Unity.</summary>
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
    internal bool m_loop = true, m_emissionEnabled = true, m_playing = true;
    internal float m_rateOverTime = 10f;
    internal ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
    public MainModule main => new MainModule(this);
    public EmissionModule emission => new EmissionModule(this);
    public bool isPlaying => m_playing;
    public void Play() => m_playing = true;
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) ps.m_playing = false; }
}

public class ParticleSystemRenderer : Renderer { }
