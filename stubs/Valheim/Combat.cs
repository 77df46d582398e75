// Stand-in for Valheim's combat (HitData, IDestructible, IProjectile, Projectile, Aoe, ShieldGenerator, Attack,
// Skills): a hit carries its damage (scaled by resistances) to what it reaches; a projectile flies each fixed step from its
// Setup velocity (with its gravity) and hits the first valid target's collider in its way; an area hits what is
// within its radius; a shield stops projectiles crossing its dome.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Skills {
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows }
}

public class HitData {
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    [Serializable]
    public struct DamageModifiers {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    [Serializable]
    public struct DamageTypes {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public float m_pushForce, m_backstabBonus = 1f;
    public int m_statusEffectHash;
    public bool m_blockable, m_dodgeable;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public Vector3 m_point, m_dir;
    public ZDOID m_attacker;
    public short m_toolTier;
    public Collider m_hitCollider;
    public HitData Clone() => (HitData)MemberwiseClone();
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
        // The modifier reported here is the last one met that is neither Normal nor Ignore, on a
        // positive damage, in field order from blunt to spirit, while Valheim's reports the
        // modifier group that took the most damage.
        significantModifier = seen;
    }
}


public interface IDestructible { void Damage(HitData hit); }

public interface IProjectile { void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo); }

[Serializable]
public class Attack {
    public GameObject m_attackProjectile;
    public float m_attackEitr, m_projectileVel = 10f;
    public Attack Clone() => (Attack)MemberwiseClone();
    /// <summary>Pays the eitr and spawns the projectile at the attacker, set up with its owner and weapon.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon) {
        // No stamina is spent here, while Valheim charges the attack's stamina cost before it
        // starts.
        if (m_attackEitr > 0f && !character.HaveEitr(m_attackEitr)) return false;
        character.UseEitr(m_attackEitr);
        if (m_attackProjectile != null) {
            GameObject go = Object.Instantiate(m_attackProjectile, character.transform.position, character.transform.rotation);
            // The projectile is given an empty HitData, so it deals no damage in this stub, while
            // Valheim fills the hit from the weapon's damage.
            go.GetComponent<IProjectile>()?.Setup(character, character.transform.forward * m_projectileVel, -1f, new HitData(), weapon, null);
        }
        return true;
    }
}

public class Projectile : MonoBehaviour, IProjectile {
    public float m_gravity, m_rayRadius, m_ttl = 4f;
    public string m_statusEffect = "";
    public bool m_spawnOnTtl, m_respawnItemOnHit, m_aoeSkipWearNTear, m_noDamageFriendly;
    public EffectList m_onHit = new EffectList();
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon, m_ammo;
    private bool m_didHit;
    internal Vector3 m_startPoint;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) {
        m_owner = owner; m_vel = velocity; m_originalHitData = hitData; m_weapon = item; m_ammo = ammo;
        m_startPoint = transform.position;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }
    public Vector3 GetVelocity() => m_vel;

    private void FixedUpdate() {
        if (m_didHit || m_originalHitData == null) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position, step = m_vel * dt;
        // The nearest collider along the step that is a valid target (or no destructible at all) takes the hit.
        RaycastHit[] hits = Physics.RaycastAll(from, step, step.magnitude + m_rayRadius);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit h in hits) {
            GameObject hitObject = FindHitObject(h.collider);
            if (m_owner != null && hitObject == m_owner.gameObject) continue;
            IDestructible destr = hitObject.GetComponent<IDestructible>();
            if (destr != null && !IsValidTarget(destr)) continue;
            OnHit(h.collider, h.point);
            return;
        }
        transform.position = from + step;
        if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel);
        if (ShieldGenerator.CheckProjectile(this)) { m_didHit = true; Remove(); return; }
        m_ttl -= dt;
        if (m_ttl <= 0f) { if (m_spawnOnTtl) SpawnOnHit(transform.position); m_didHit = true; Remove(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsValidTarget(IDestructible destr) {
        Character character = destr as Character;
        if (character == null) return true;
        if (character == m_owner || character.IsDead()) return false;
        return !(m_noDamageFriendly && m_owner != null && !BaseAI.IsEnemy(m_owner, character));
    }

    private void OnHit(Collider collider, Vector3 point) {
        m_didHit = true;
        IDestructible destr = FindHitObject(collider).GetComponent<IDestructible>();
        if (destr != null) {
            HitData hit = m_originalHitData.Clone();
            // m_statusEffect is never put on the hit in this stub, while Valheim sets its hash on
            // the hit data.
            hit.m_point = point; hit.m_dir = m_vel.normalized;
            if (m_owner != null) hit.m_attacker = m_owner.GetZDOID();
            destr.Damage(hit);
        }
        m_onHit?.Create(point, Quaternion.identity);
        SpawnOnHit(point);
        Remove();
    }

    private void SpawnOnHit(Vector3 point) {
        GameObject prefab = m_spawnOnHit;
        if (prefab == null && m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0) prefab = m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)];
        if (prefab == null) return;
        GameObject go = Object.Instantiate(prefab, point, Quaternion.identity);
        go.GetComponent<IProjectile>()?.Setup(m_owner, m_vel, -1f, m_originalHitData, m_weapon, m_ammo);
    }

    private void Remove() { if (ZNetScene.instance != null && GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject); }

    /// <summary>As the game: the object a collider belongs to is its destructible parent, else its rigidbody's, else its own.</summary>
    public static GameObject FindHitObject(Collider collider) {
        IDestructible destr = collider.gameObject.GetComponentInParent<IDestructible>();
        if (destr != null) return ((Component)destr).gameObject;
        return collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.gameObject;
    }
}

public class Aoe : MonoBehaviour, IProjectile {
    public string m_statusEffect = "", m_statusEffectIfBoss = "", m_statusEffectIfPlayer = "";
    public bool m_useAttackSettings = true, m_hitOwner, m_hitSame, m_hitFriendly = true, m_hitEnemy = true, m_hitProps = true, m_hitTerrain, m_ignorePVP, m_blockable, m_dodgeable;
    public float m_radius = 4f, m_hitInterval = 1f, m_ttl = 4f;
    public HitData.DamageTypes m_damage;
    private Character m_owner;
    private HitData m_hitData;
    private ItemDrop.ItemData m_weapon, m_ammo;
    private float m_hitTimer;
    private readonly List<GameObject> m_hitList = new List<GameObject>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) {
        m_owner = owner; m_hitData = hitData; m_weapon = item; m_ammo = ammo;
    }

    private void FixedUpdate() {
        m_hitTimer -= Time.fixedDeltaTime;
        if (m_hitTimer <= 0f) {
            // With an interval each object is hit again every interval; without, once.
            m_hitTimer = m_hitInterval;
            if (m_hitInterval > 0f) m_hitList.Clear();
            foreach (Collider c in Physics.OverlapSphere(transform.position, m_radius)) OnHit(c, c.ClosestPoint(transform.position));
        }
        m_ttl -= Time.fixedDeltaTime;
        if (m_ttl <= 0f) { if (ZNetScene.instance != null && GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ShouldHit(Collider collider) {
        GameObject go = Projectile.FindHitObject(collider);
        Character character = go.GetComponent<Character>();
        if (character == null) return go.GetComponent<IDestructible>() != null ? m_hitProps : m_hitTerrain;
        if (character == m_owner) return m_hitOwner;
        if (m_owner != null) {
            bool enemy = BaseAI.IsEnemy(m_owner, character);
            if (!m_hitFriendly && !enemy || !m_hitEnemy && enemy) return false;
            if (!m_hitSame && character.m_name == m_owner.m_name) return false;
        }
        return true;
    }

    private void OnHit(Collider collider, Vector3 point) {
        GameObject go = Projectile.FindHitObject(collider);
        if (m_hitList.Contains(go) || !ShouldHit(collider)) return;
        m_hitList.Add(go);
        IDestructible destr = go.GetComponent<IDestructible>();
        if (destr == null) return;
        var hit = new HitData { m_damage = m_useAttackSettings && m_hitData != null ? m_hitData.m_damage : m_damage, m_point = point, m_blockable = m_blockable, m_dodgeable = m_dodgeable };
        if (m_owner != null) hit.m_attacker = m_owner.GetZDOID();
        Character character = go.GetComponent<Character>();
        string se = character != null && character.IsBoss() && m_statusEffectIfBoss != "" ? m_statusEffectIfBoss
            : character != null && character.IsPlayer() && m_statusEffectIfPlayer != "" ? m_statusEffectIfPlayer : m_statusEffect;
        hit.m_statusEffectHash = string.IsNullOrEmpty(se) ? 0 : se.GetStableHashCode();
        destr.Damage(hit);
    }
}

public class ShieldGenerator : MonoBehaviour {
    private static readonly List<ShieldGenerator> s_instances = new List<ShieldGenerator>();
    public float m_radius = 10f;
    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>As the game: true when the projectile crossed an active shield's dome, which stops it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckProjectile(Projectile projectile) {
        foreach (ShieldGenerator s in s_instances) {
            if (!s.isActiveAndEnabled) continue;
            Vector3 c = s.transform.position;
            if ((projectile.m_startPoint - c).magnitude < s.m_radius != (projectile.transform.position - c).magnitude < s.m_radius) return true;
        }
        return false;
    }
}
