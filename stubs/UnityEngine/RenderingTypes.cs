// Stand-in for Unity's UnityEngine.Rendering: the mesh index formats.
namespace UnityEngine.Rendering;

public enum IndexFormat { UInt16, UInt32 }
