// Stand-in for Valheim's hits and area effects (HitData, IProjectile, Aoe): the damage of one hit by type, the tool
// tier, where it struck, and the resistances that scale it; an area effect hits the characters within its radius that
// its hit flags allow and gives them its status effect.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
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

public interface IProjectile {
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Aoe : MonoBehaviour, IProjectile {
    public string m_statusEffect = "", m_statusEffectIfBoss = "", m_statusEffectIfPlayer = "";
    public bool m_useAttackSettings = true;
    public bool m_hitOwner, m_hitSame, m_hitFriendly = true, m_hitEnemy = true, m_hitProps = true, m_hitTerrain;
    public bool m_ignorePVP, m_blockable, m_dodgeable;
    public float m_hitInterval = 1f, m_ttl = 4f, m_radius = 4f;
    private Character m_owner;
    private ItemDrop.ItemData m_ammo;
    private float m_hitTimer;
    private bool m_initRun = true;
    private readonly List<GameObject> m_hitList = new List<GameObject>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { m_owner = owner; m_ammo = ammo; }

    private void FixedUpdate() {
        if (m_hitInterval > 0f) { m_hitTimer -= Time.fixedDeltaTime; if (m_hitTimer <= 0f) { m_hitTimer = m_hitInterval; m_hitList.Clear(); CheckHits(); } }
        else if (m_initRun) { m_initRun = false; CheckHits(); }
        if (m_ttl > 0f) { m_ttl -= Time.fixedDeltaTime; if (m_ttl <= 0f) ZNetScene.instance.Destroy(gameObject); }
    }

    private void CheckHits() {
        foreach (Collider c in Physics.OverlapSphere(transform.position, m_radius))
            if (ShouldHit(c)) OnHit(c, c.transform.position);
    }

    /// <summary>As the game: the owner, its own faction and friends or enemies are hit as the flags say.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ShouldHit(Collider collider) {
        Character character = collider.GetComponentInParent<Character>();
        if (character == null || m_hitList.Contains(character.gameObject)) return false;
        if (m_owner != null) {
            if (!m_hitOwner && character == m_owner) return false;
            if (!m_hitSame && character != m_owner && character.m_faction == m_owner.m_faction) return false;
            bool enemy = IsEnemy(m_owner, character);
            if (!m_hitFriendly && !enemy) return false;
            if (!m_hitEnemy && enemy) return false;
        }
        return true;
    }

    private void OnHit(Collider collider, Vector3 hitPoint) {
        Character character = collider.GetComponentInParent<Character>();
        m_hitList.Add(character.gameObject);
        string se = character.IsBoss() && m_statusEffectIfBoss != "" ? m_statusEffectIfBoss : character.IsPlayer() && m_statusEffectIfPlayer != "" ? m_statusEffectIfPlayer : m_statusEffect;
        if (!string.IsNullOrEmpty(se)) character.GetSEMan().AddStatusEffect(se.GetStableHashCode(), true);
    }

    /// <summary>As the game's BaseAI.IsEnemy: tamed creatures side with players, a faction never fights itself.</summary>
    private static bool IsEnemy(Character a, Character b) {
        if (a == b) return false;
        if (a.IsTamed() || b.IsTamed()) return !(a.IsTamed() && b.IsTamed() || a.IsTamed() && b.m_faction == Character.Faction.Players || b.IsTamed() && a.m_faction == Character.Faction.Players);
        return a.m_faction != b.m_faction;
    }
}
