// Stand-in for Unity's lights, particle systems, LOD groups and layers: components that keep their settings
// (nothing is drawn or emitted), and the layer names and masks physics queries filter by.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum LightType { Spot, Directional, Point, Area }
public enum LightShadows { None, Hard, Soft }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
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

public struct LayerMask {
    // The game's layers by number.
    private static readonly string[] s_names = {
        "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost",
        "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
        "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke" };
    public int value;
    public static implicit operator int(LayerMask mask) => mask.value;
    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
    public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : "";
    public static int GetMask(params string[] layerNames) {
        int mask = 0;
        foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
        return mask;
    }
}
