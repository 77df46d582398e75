// Stand-in for Valheim's weather and day cycle (EnvMan, EnvSetup, EnvEntry, BiomeEnvSetup), the biome the player
// stands in (BiomeSector, WorldGenerator) and the events that force a weather (RandEventSystem, RandomEvent,
// PersistentEventSystem): a few environments per biome, chosen each period by weight, and the day from net time.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EnvSetup {
    public string m_name = "";
    public bool m_isWet, m_isFreezing, m_isFreezingAtNight, m_isCold, m_alwaysDark;
    public float m_rainCloudAlpha;
    /// <summary>The weather's particle systems (rain, snow, mist), active while it is the current environment.</summary>
    public GameObject[] m_psystems = new GameObject[0];
}

[Serializable]
public class EnvEntry {
    public string m_environment = "";
    public float m_weight = 1f;
    public bool m_ashlandsOverride, m_deepnorthOverride;
    [NonSerialized] public EnvSetup m_env;
}

[Serializable]
public class BiomeEnvSetup {
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>The biome at a place in the world.</summary>
public class BiomeSector {
    public Heightmap.Biome Biome;
    public BiomeSector(Heightmap.Biome biome) => Biome = biome;
}

/// <summary>The world's layout: Meadows in the middle, then rings of biomes, the Ashlands far south and the Deep North far north.</summary>
public class WorldGenerator {
    public static readonly WorldGenerator instance = new WorldGenerator();
    private static float WorldAngle(float x, float y) => Mathf.Sin(Mathf.Atan2(x, y) * 20f);
    /// <summary>
    /// Biomes here come from fixed rings of distance and the sign of x, with no noise, so every
    /// border is an exact circle or the x = 0 line, unlike the game's generator.
    /// </summary>
    public static bool IsAshlands(float x, float y) => new Vector2(x, y - 4000f).magnitude > 12000f + WorldAngle(x, y) * 100f;
    public static bool IsDeepnorth(float x, float y) => new Vector2(x, y + 4000f).magnitude > 12000f + WorldAngle(x, y) * 100f;
    public Heightmap.Biome GetBiome(Vector3 point) {
        if (IsAshlands(point.x, point.z)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(point.x, point.z)) return Heightmap.Biome.DeepNorth;
        float d = new Vector2(point.x, point.z).magnitude;
        bool east = point.x >= 0f;
        if (d < 1000f) return Heightmap.Biome.Meadows;
        if (d < 3000f) return east ? Heightmap.Biome.BlackForest : Heightmap.Biome.Swamp;
        if (d < 5000f) return east ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        if (d < 7000f && east) return Heightmap.Biome.Mistlands;
        return Heightmap.Biome.Ocean;
    }
}

public class EnvMan : MonoBehaviour {
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    /// <summary>Forces this environment by name while set (the "env" console command).</summary>
    public string m_debugEnv = "";
    /// <summary>Lights the sky from m_debugTime while set (the "tod" console command).</summary>
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 666L;
    private float m_smoothDayFraction;
    private long m_environmentPeriod = -1L;
    private Heightmap.Biome m_currentBiome;
    private EnvSetup m_currentEnv;

    private void Awake() {
        instance = this;
        // name, wet, dark, freezing, cold, rain clouds, particle systems
        Env("Clear", false, false, false, false, 0f);
        Env("Misty", false, false, false, false, 0f, "Mist");
        Env("Rain", true, false, false, false, 1f, "Rain");
        Env("ThunderStorm", true, false, false, false, 1f, "Rain", "Lightning");
        Env("DeepForest Mist", false, false, false, false, 0f, "Mist");
        Env("SwampRain", true, false, false, false, 1f, "Rain", "Mist");
        Env("Snow", false, false, true, true, 0f, "Snow", "SnowMist");
        Env("SnowStorm", false, false, true, true, 1f, "Snow", "Blizzard", "SnowMist");
        Env("Heath clear", false, false, false, false, 0f);
        Env("Mistlands_clear", false, false, false, false, 0f, "Mist");
        Env("Mistlands_rain", true, false, false, false, 1f, "Rain", "Mist");
        Env("Ashlands_misty", false, false, false, false, 0f, "AshMist");
        Env("Ashlands_ashrain", false, false, false, false, 0.5f, "Ash", "Cinders");
        Env("Ashlands_SeaStorm", true, true, false, false, 1f, "Ash", "Rain");
        Env("Twilight_Clear", false, true, true, true, 0f);
        Env("Twilight_SnowStorm", false, true, true, true, 1f, "Snow", "Blizzard");
        Env("Eikthyr", true, true, false, false, 1f, "Rain", "Lightning");
        Biome(Heightmap.Biome.Meadows, ("Clear", 5f), ("Misty", 1f), ("Rain", 1f), ("ThunderStorm", 0.5f));
        Biome(Heightmap.Biome.BlackForest, ("DeepForest Mist", 3f), ("Rain", 1f), ("ThunderStorm", 0.5f));
        Biome(Heightmap.Biome.Swamp, ("SwampRain", 1f));
        Biome(Heightmap.Biome.Mountain, ("Snow", 2f), ("SnowStorm", 1f));
        Biome(Heightmap.Biome.Plains, ("Heath clear", 3f), ("Misty", 1f), ("Rain", 1f));
        Biome(Heightmap.Biome.Mistlands, ("Mistlands_clear", 2f), ("Mistlands_rain", 1f));
        Biome(Heightmap.Biome.AshLands, ("Ashlands_misty", 1f), ("Ashlands_ashrain", 2f));
        Biome(Heightmap.Biome.DeepNorth, ("Twilight_Clear", 1f), ("Twilight_SnowStorm", 1f));
        Biome(Heightmap.Biome.Ocean, ("Clear", 2f), ("Rain", 1f), ("ThunderStorm", 1f), ("Ashlands_SeaStorm", 3f), ("Twilight_SnowStorm", 3f));
        foreach (EnvEntry e in m_biomes[m_biomes.Count - 1].m_environments) { e.m_ashlandsOverride = e.m_environment.StartsWith("Ashlands"); e.m_deepnorthOverride = e.m_environment.StartsWith("Twilight"); }
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Env(string name, bool wet, bool dark, bool freezing, bool cold, float rain, params string[] psystems) {
        var env = new EnvSetup { m_name = name, m_isWet = wet, m_alwaysDark = dark, m_isFreezing = freezing, m_isCold = cold, m_rainCloudAlpha = rain, m_psystems = new GameObject[psystems.Length] };
        // Each particle system is an empty GameObject named after its effect, so only its active
        // state shows the weather; nothing is emitted.
        for (int i = 0; i < psystems.Length; i++) { env.m_psystems[i] = new GameObject(psystems[i]); env.m_psystems[i].transform.SetParent(transform, false); env.m_psystems[i].SetActive(false); }
        m_environments.Add(env);
    }
    private void Biome(Heightmap.Biome biome, params (string env, float weight)[] entries) {
        var setup = new BiomeEnvSetup { m_name = biome.ToString(), m_biome = biome };
        foreach ((string env, float weight) in entries) setup.m_environments.Add(new EnvEntry { m_environment = env, m_weight = weight, m_env = GetEnv(env) });
        m_biomes.Add(setup);
    }

    /// <summary>As the game: the day from net time, the sky from the debug time when set, the time-of-day triggers, then the weather.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate() {
        if (ZNet.instance == null) return;
        double seconds = ZNet.instance.GetTimeSeconds();
        float old = m_smoothDayFraction;
        m_smoothDayFraction = m_debugTimeOfDay ? m_debugTime : RescaleDayFraction((float)(seconds % m_dayLengthSec / m_dayLengthSec));
        BiomeSector sector = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentBiomeData() : null;
        Heightmap.Biome biome = sector != null ? sector.Biome : Heightmap.Biome.None;
        UpdateTriggers(old, m_smoothDayFraction, biome, Time.fixedDeltaTime);
        UpdateEnvironment((long)seconds, sector);
    }

    // Real 0.15..0.85 is the day (0.25..0.75), the rest the night.
    private static float RescaleDayFraction(float f) {
        if (f >= 0.15f && f <= 0.85f) return 0.25f + (f - 0.15f) / 0.7f * 0.5f;
        return f < 0.5f ? f / 0.15f * 0.25f : 0.75f + (f - 0.85f) / 0.15f * 0.25f;
    }

    /// <summary>As the game: crossing into the morning greets the new day.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTriggers(float oldDayFraction, float newDayFraction, Heightmap.Biome biome, float dt) {
        if (Player.m_localPlayer == null || biome == Heightmap.Biome.None) return;
        // Only the morning crossing is handled here, and its message carries no day number, while
        // the game's new-day message names the day.
        if (oldDayFraction > 0.2f && oldDayFraction < 0.25f && newDayFraction > 0.25f && newDayFraction < 0.3f) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_newday");
    }

    private void UpdateEnvironment(long seconds, BiomeSector sector) {
        string forced = GetEnvironmentOverride();
        if (!string.IsNullOrEmpty(forced)) { m_environmentPeriod = -1L; SetEnv(GetEnv(forced)); return; }
        long period = seconds / m_environmentDuration;
        Heightmap.Biome biome = sector != null ? sector.Biome : Heightmap.Biome.None;
        if (period == m_environmentPeriod && biome == m_currentBiome) return;
        m_environmentPeriod = period; m_currentBiome = biome;
        List<EnvEntry> entries = sector != null ? GetAvailableEnvironments(sector) : null;
        if (entries != null && entries.Count > 0) SetEnv(SelectWeightedEnvironment(entries, Player.m_localPlayer.transform.position, new System.Random((int)period)));
    }

    /// <summary>
    /// Only the debug name and the two event systems can force a weather here; the environment
    /// zones that the game also checks have no part.
    /// </summary>
    private string GetEnvironmentOverride() {
        if (!string.IsNullOrEmpty(m_debugEnv)) return m_debugEnv;
        string ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetEnvOverride() : null;
        if (string.IsNullOrEmpty(ev) && PersistentEventSystem.instance != null) ev = PersistentEventSystem.instance.GetEnvironmentOverride();
        return ev;
    }

    // Entries for the Ashlands or the Deep North count only there; the same period picks the same weather.
    private static EnvSetup SelectWeightedEnvironment(List<EnvEntry> entries, Vector3 pos, System.Random random) {
        bool ash = WorldGenerator.IsAshlands(pos.x, pos.z), north = WorldGenerator.IsDeepnorth(pos.x, pos.z);
        var usable = entries.FindAll(e => e.m_env != null && (!e.m_ashlandsOverride || ash) && (!e.m_deepnorthOverride || north));
        float total = 0f;
        foreach (EnvEntry e in usable) total += e.m_weight;
        // System.Random seeded with the period makes a period's pick repeat within this stub, but
        // the pick differs from the game's, which seeds Unity's random state with the period.
        float roll = (float)random.NextDouble() * total, sum = 0f;
        foreach (EnvEntry e in usable) { sum += e.m_weight; if (roll <= sum) return e.m_env; }
        return usable.Count > 0 ? usable[usable.Count - 1].m_env : null;
    }

    // An unknown name keeps the current weather.
    private void SetEnv(EnvSetup env) {
        if (env == null || env == m_currentEnv) return;
        // The switch is instant and moves only the particle systems; there is no blend of light,
        // fog or wind over a transition, as the game makes between two weathers.
        m_currentEnv = env;
        foreach (EnvSetup e in m_environments) foreach (GameObject ps in e.m_psystems) ps.SetActive(e == env);
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome) => m_biomes.Find(b => b.m_biome == biome.Biome)?.m_environments;
    /// <summary>The day fraction the sky shows: 0 midnight, 0.5 noon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDayFraction() => m_smoothDayFraction;
}

[Serializable]
public class RandomEvent {
    public string m_name = "";
    public string m_forceEnvironment = "";
    public Vector3 m_pos;
}

public class RandEventSystem : MonoBehaviour {
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent> { new RandomEvent { m_name = "army_eikthyr", m_forceEnvironment = "Eikthyr" } };
    public float m_eventRange = 96f;
    private RandomEvent m_randomEvent;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>Starts the named event at a place (the "event" console command).</summary>
    public void SetRandomEventByName(string name, Vector3 pos) {
        RandomEvent ev = m_events.Find(e => e.m_name == name);
        m_randomEvent = ev != null ? new RandomEvent { m_name = ev.m_name, m_forceEnvironment = ev.m_forceEnvironment, m_pos = pos } : null;
    }
    public void ResetRandomEvent() => m_randomEvent = null;
    /// <summary>The running event's weather, for a local player inside its area.</summary>
    public string GetEnvOverride() {
        Player p = Player.m_localPlayer;
        return m_randomEvent != null && p != null && Utils.DistanceXZ(m_randomEvent.m_pos, p.transform.position) < m_eventRange ? m_randomEvent.m_forceEnvironment : null;
    }
}

public class PersistentEventSystem : MonoBehaviour {
    public static PersistentEventSystem instance;
    /// <summary>The weather of the persistent event running here, if any.</summary>
    public string m_environmentOverride = "";
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public string GetEnvironmentOverride() => m_environmentOverride;
}
