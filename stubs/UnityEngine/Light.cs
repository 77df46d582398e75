// Stand-in for Unity's lights: a light keeps its settings; nothing is lit.
namespace UnityEngine;

public enum LightType { Spot, Directional, Point, Area }
public enum LightShadows { None, Hard, Soft }

public class Light : Behaviour {
    public LightType type = LightType.Point;
    public Color color = Color.white;
    public float range = 10f, intensity = 1f;
    public LightShadows shadows;
}
