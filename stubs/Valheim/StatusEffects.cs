// Stand-in for Valheim's status effects (StatusEffect, SE_Stats, SEMan): effects a character carries for their time
// to live, with start and stop effects; SE_Stats changes movement speed and stamina regeneration.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject {
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();
    /// <summary>As the game: a shallow copy (the effect lists are shared with the original).</summary>
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public virtual bool CanAdd(Character character) => true;
    public virtual void Setup(Character character) { m_character = character; TriggerStartEffects(); }
    public void TriggerStartEffects() => m_startEffects.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() => m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
    public void ResetTime() => m_time = 0f;
    public Character GetCharacter() => m_character;
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
}

public class SE_Stats : StatusEffect {
    public float m_speedModifier;
    public float m_staminaRegenMultiplier = 1f;
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
}

/// <summary>A character's status effects: added as copies of the database's, kept until their time runs out.</summary>
public class SEMan {
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    /// <summary>
    /// The view argument is ignored in this stub. The game's SEMan keeps its view to sync status
    /// effects over the network.
    /// </summary>
    public SEMan(Character character, ZNetView nview) => m_character = character;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f) {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se != null ? AddStatusEffect(se, resetTime, itemLevel, skillLevel) : null;
    }
    /// <summary>
    /// itemLevel, skillLevel and variant are ignored here. The game passes the levels on to the new
    /// effect.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1) {
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) have.ResetTime(); return null; }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }
    public StatusEffect GetStatusEffect(int nameHash) { foreach (StatusEffect se in m_statusEffects) if (se.NameHash() == nameHash) return se; return null; }
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        if (!quiet) se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }
    /// <summary>Ages the effects and removes those whose time is up.</summary>
    public void Update(float dt) {
        foreach (StatusEffect se in m_statusEffects.ToArray()) {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.Remove(se); }
        }
    }
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { float baseSpeed = speed; foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir); }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier); }
}
