// Stand-in for Unity's particle systems (ParticleSystem, its MinMaxCurve, ParticleSystemForceField): the settings
// the code sets and reads; nothing is simulated.
namespace UnityEngine;

public class ParticleSystem : Component {
    public struct MinMaxCurve {
        public float constant;
        public MinMaxCurve(float constant) => this.constant = constant;
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }
}

/// <summary>Pushes or pulls particles between startRange and endRange of its centre.</summary>
public class ParticleSystemForceField : Behaviour {
    public float startRange;
    public float endRange = 1f;
    public ParticleSystem.MinMaxCurve gravity;
    public float gravityFocus;
}
