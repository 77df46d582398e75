// Stand-in for Valheim's creatures (Character, Humanoid, Player, CharacterDrop, LevelEffects, BaseAI, AnimalAI,
// MonsterAI, Tameable): levels, health, hits, factions, taming and drops computed as the game computes them.
// Tameable): levels, health, hits, factions, taming and drops computed as the game computes them; status effects,
// walking, attacking with the held item, stamina and eitr.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible {
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss, m_flying, m_aiSkipTarget;
    public float m_health = 10f;
    public float m_runSpeed = 7f;
    protected int m_level = 1;
    protected SEMan m_seman;
    protected Vector3 m_moveDir;
    private float m_maxHealth;
    private float m_currentHealth = -1f;
    protected ZNetView m_nview;
    protected CapsuleCollider m_collider;

    protected virtual void Awake() {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        m_collider = GetComponent<CapsuleCollider>();
        m_maxHealth = m_health;
        if (m_currentHealth < 0f) m_currentHealth = m_health;
        s_characters.Add(this);
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    protected virtual void FixedUpdate() { float dt = Time.fixedDeltaTime; m_seman.Update(dt); UpdateWalking(dt); }
    /// <summary>As the game: runs along the move direction at the run speed, changed by the status effects.</summary>
    private void UpdateWalking(float dt) {
        if (m_moveDir == Vector3.zero || IsDead()) return;
        float speed = m_runSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        transform.position += m_moveDir.normalized * speed * dt;
    }
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public SEMan GetSEMan() => m_seman;
    public void SetTamed(bool tamed) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }

    public static List<Character> GetAllCharacters() => s_characters;
    public int GetLevel() => m_level;
    /// <summary>As the game: health grows by the level and the level effects show the stars.</summary>
    public void SetLevel(int level) {
        if (level < 1) return;
        m_level = level;
        SetMaxHealth(m_health * level);
        SetHealth(GetMaxHealth());
        GetComponentInChildren<LevelEffects>()?.SetupLevelVisualization(level);
    }
    public float GetHealth() => m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = Mathf.Clamp(health, 0f, m_maxHealth);
    public float GetMaxHealth() => m_maxHealth;
    public void SetMaxHealth(float health) => m_maxHealth = health;
    public bool IsBoss() => m_boss;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_currentHealth <= 0f;
    /// <summary>
    /// Returns the raw m_name in this stub, while Valheim's passes it through the localisation
    /// first.
    /// </summary>
    public string GetHoverName() => m_name;
    public Faction GetFaction() => m_faction;
    public bool IsFlying() => m_flying;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public virtual bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public Vector3 GetCenterPoint() { Collider c = GetComponent<Collider>(); return c != null ? c.bounds.center : transform.position + Vector3.up; }
    public Vector3 GetVelocity() { Rigidbody body = GetComponent<Rigidbody>(); return body != null ? body.velocity : Vector3.zero; }
    public static bool IsCharacterInRange(Vector3 point, float range) { foreach (Character c in s_characters) if (Vector3.Distance(c.transform.position, point) < range) return true; return false; }

    /// <summary>As the game: the hit's total damage comes off the health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) {
        if (IsDead()) return;
        // The total damage comes off whole in this stub, with no damage modifiers, blocking or
        // armour, while Valheim's runs the hit through them first.
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
    }
    public bool InInterior() => transform.position.y > 3000f;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public CapsuleCollider GetCollider() => m_collider;
    public float GetRadius() => m_collider.radius;
}

public partial class Humanoid : Character {
    protected Attack m_currentAttack;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    /// <summary>As the game: attacks with a copy of the held item's attack.</summary>
    public bool StartAttack(Character target, bool secondaryAttack) {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return false;
        Attack attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }
}

public partial class Player : Humanoid {
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private string m_playerName = "Stranger";
    /// <summary>
    /// Every player gets this same fixed ID in this stub, while in Valheim the ID comes from the
    /// player's profile.
    /// </summary>
    private long m_playerID = 12345L;
    public float m_maxStamina = 100f, m_staminaRegen = 6f, m_staminaRegenDelay = 1f, m_eitrRegen = 2f;
    private float m_stamina = 100f, m_staminaRegenTimer, m_eitr, m_maxEitr;

    protected override void Awake() { base.Awake(); m_faction = Faction.Players; s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerName(string name) => m_playerName = name;
    public long GetPlayerID() => m_playerID;
    protected override void FixedUpdate() { base.FixedUpdate(); UpdateStats(Time.fixedDeltaTime); }
    /// <summary>As the game: stamina comes back after the regen delay, at the rate the status effects allow; eitr comes back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStats(float dt) {
        m_staminaRegenTimer -= dt;
        if (m_stamina < m_maxStamina && m_staminaRegenTimer <= 0f) {
            float multiplier = 1f;
            m_seman.ModifyStaminaRegen(ref multiplier);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt * multiplier);
        }
        if (m_eitr < m_maxEitr) m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * dt);
    }
    public float GetStamina() => m_stamina;
    public void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); m_staminaRegenTimer = m_staminaRegenDelay; }
    public float GetEitr() => m_eitr;
    public void SetMaxEitr(float eitr, bool flashBar) => m_maxEitr = eitr;
    public void AddEitr(float v) => m_eitr = Mathf.Min(m_maxEitr, m_eitr + v);
    public override bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public override void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);
    public BiomeSector GetCurrentBiomeData() => new BiomeSector(WorldGenerator.instance.GetBiome(transform.position));
    private IDoodadController m_doodadController;
    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;
    /// <summary>
    /// In this stub a station's level is always recorded as 1 and never raised, while Valheim
    /// stores the station's current level and raises it when a higher one is met.
    /// </summary>
    private readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    /// <summary>The player knows the station, at level 1 (a station without extensions).</summary>
    public void AddKnownStation(CraftingStation station) { if (!m_knownStations.ContainsKey(station.m_name)) m_knownStations[station.m_name] = 1; }
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showOnlyIfNotHidden = false) { if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon, showOnlyIfNotHidden); }

    /// <summary>Called by the game once the player has spawned in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }
}

public class CharacterDrop : MonoBehaviour {
    [Serializable]
    public class Drop {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }
    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;

    private void Start() => m_character = GetComponent<Character>();

    /// <summary>As the game: a level-scaled drop is multiplied by 2 per star.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList() {
        var list = new List<KeyValuePair<GameObject, int>>();
        if (m_character == null) m_character = GetComponent<Character>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        int multiplier = Mathf.Max(1, (int)Mathf.Pow(2f, level - 1));
        foreach (Drop drop in m_drops) {
            // Only the amount is scaled by level here, while Valheim also multiplies a
            // level-scaled drop's chance by the same factor, so at level 2 (factor 2) a 0.4 chance
            // becomes 0.8.
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= multiplier;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }
}

public class LevelEffects : MonoBehaviour {
    [Serializable]
    public class LevelSetup {
        public float m_scale = 1f;
        public GameObject m_enableObject;
    }
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    /// <summary>As the game: level 2 uses the first setup, level 3 the second, and so on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level) {
        if (level <= 1) return;
        // A level more than one above the setup count reads past the list and throws here, where
        // Valheim returns first.
        LevelSetup setup = m_levelSetups[level - 2];
        transform.localScale = new Vector3(setup.m_scale, setup.m_scale, setup.m_scale);
        if (setup.m_enableObject != null) setup.m_enableObject.SetActive(true);
    }
}

public class BaseAI : MonoBehaviour {
    protected Character m_character;
    protected bool m_sleeping;
    private bool m_aggravated;
    protected virtual void Awake() => m_character = GetComponent<Character>();
    public bool IsSleeping() => m_sleeping;
    public bool IsAggravated() => m_aggravated;
    public void SetAggravated(bool aggro) => m_aggravated = aggro;
    /// <summary>The players' side (players, their tames and spawns) and the rest fight each other; a faction never fights itself.</summary>
    public static bool IsEnemy(Character a, Character b) {
        // This is simpler than Valheim's check, where two players fight only with PvP on and
        // Dverger turn hostile only when aggravated; this stub has neither rule.
        if (a == b || a.GetFaction() == b.GetFaction()) return false;
        bool aSide = a.GetFaction() == Character.Faction.Players || a.GetFaction() == Character.Faction.PlayerSpawned || a.IsTamed();
        bool bSide = b.GetFaction() == Character.Faction.Players || b.GetFaction() == Character.Faction.PlayerSpawned || b.IsTamed();
        return aSide != bSide;
    }
}

public class AnimalAI : BaseAI { }
public class MonsterAI : BaseAI { }

/// <summary>As the game: a fed creature counts its taming time down while it is not hungry, and is tamed at zero.</summary>
public class Tameable : MonoBehaviour {
    public float m_tamingTime = 1800f, m_fedDuration = 30f;
    private ZNetView m_nview;
    private Character m_character;
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); }
    public bool IsHungry() {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return true;
        long fed = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return fed == 0L || (ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds > m_fedDuration;
    }
    public void OnConsumedItem(ItemDrop.ItemData item) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks); }
    private void FixedUpdate() {
        if (m_nview == null || !m_nview.IsOwner() || m_character.IsTamed() || IsHungry()) return;
        ZDO zdo = m_nview.GetZDO();
        float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - Time.fixedDeltaTime;
        zdo.Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0f) zdo.Set(ZDOVars.s_tamed, true);
    }
}
