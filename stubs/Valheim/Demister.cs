// Stand-in for Valheim's Demister: while enabled, its force field holds the mist back.
using UnityEngine;

public class Demister : MonoBehaviour {
    public ParticleSystemForceField m_forceField;
    public float m_disableForcefieldDelay;
    private void Awake() { if (m_forceField == null) m_forceField = GetComponent<ParticleSystemForceField>(); }
    private void OnEnable() { if (m_forceField != null) m_forceField.enabled = true; }
    private void OnDisable() { if (m_forceField != null) m_forceField.enabled = false; }
}
