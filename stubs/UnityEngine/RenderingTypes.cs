// Stand-in for Unity's UnityEngine.Rendering: the mesh index formats, how a renderer casts shadows.
namespace UnityEngine.Rendering;

public enum IndexFormat { UInt16, UInt32 }
public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
