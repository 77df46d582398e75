// Stand-in for Valheim's hits (HitData): the damage of one hit by type, the tool tier, where it struck, and the
// resistances that scale it.
using System;
using UnityEngine;

public class HitData {
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageModifiers {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    [Serializable]
    public struct DamageTypes {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public short m_toolTier;
    public Vector3 m_point, m_dir;
    public Collider m_hitCollider;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>As the game: each damage type is scaled by its modifier; the strongest one met is reported.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier) {
        significantModifier = DamageModifier.Normal;
        DamageModifier seen = DamageModifier.Normal;
        float Apply(float dmg, DamageModifier mod) {
            if (dmg <= 0f) return dmg;
            if (mod != DamageModifier.Normal && mod != DamageModifier.Ignore) seen = mod;
            switch (mod) {
                case DamageModifier.Resistant: return dmg * 0.5f;
                case DamageModifier.VeryResistant: return dmg * 0.25f;
                case DamageModifier.SlightlyResistant: return dmg * 0.75f;
                case DamageModifier.Weak: return dmg * 1.5f;
                case DamageModifier.VeryWeak: return dmg * 2f;
                case DamageModifier.SlightlyWeak: return dmg * 1.25f;
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                default: return dmg;
            }
        }
        m_damage.m_blunt = Apply(m_damage.m_blunt, modifiers.m_blunt);
        m_damage.m_slash = Apply(m_damage.m_slash, modifiers.m_slash);
        m_damage.m_pierce = Apply(m_damage.m_pierce, modifiers.m_pierce);
        m_damage.m_chop = Apply(m_damage.m_chop, modifiers.m_chop);
        m_damage.m_pickaxe = Apply(m_damage.m_pickaxe, modifiers.m_pickaxe);
        m_damage.m_fire = Apply(m_damage.m_fire, modifiers.m_fire);
        m_damage.m_frost = Apply(m_damage.m_frost, modifiers.m_frost);
        m_damage.m_lightning = Apply(m_damage.m_lightning, modifiers.m_lightning);
        m_damage.m_poison = Apply(m_damage.m_poison, modifiers.m_poison);
        m_damage.m_spirit = Apply(m_damage.m_spirit, modifiers.m_spirit);
        significantModifier = seen;
    }
}
