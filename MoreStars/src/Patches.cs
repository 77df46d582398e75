using System.Reflection; using System.Collections.Generic; using System.Reflection.Emit;
using HarmonyLib; using UnityEngine;

namespace MoreStars;

[HarmonyPatch]
public static class SpawnPatches {
    /// <summary>
    /// Level 3, that is two stars.
    /// </summary>
    private const int VanillaCap = 3;

    // Turns the vanilla 2-star cap into the configured one. Returns false (and changes nothing)
    // when the cap is not the vanilla one or the configured one is not higher.
    private static bool Lift(ref int maxLevel) {
        int want = Sync.MaxLevel;
        // Only an exact 3 is raised, so spawners capped at 1 or with their own caps are left
        // alone.
        if (maxLevel == VanillaCap && want > VanillaCap) { maxLevel = want; return true; }
        return false;
    }

    // Each prefix raises the cap for the duration of the spawn; the finalizer puts the vanilla
    // cap back, also when the spawn throws.

    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    [HarmonyPrefix]
    public static void SpawnSystemPrefix(SpawnSystem.SpawnData critter, out bool __state)
        => __state = critter != null && Lift(ref critter.m_maxLevel);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    public static void SpawnSystemFinalizer(SpawnSystem.SpawnData critter, bool __state)
    {
        // Putting back 3 is exact because Lift only raised from 3. A value left raised would stop
        // Lift from matching, and later Max stars changes would not take effect.
        if (__state && critter != null)
            critter.m_maxLevel = VanillaCap;
    }
    // The raised entries of the area are remembered so that only those are restored after SpawnOne.
    [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
    [HarmonyPrefix]
    public static void SpawnAreaPrefix(SpawnArea __instance, out List<SpawnArea.SpawnData> __state) {
        // Null means nothing was raised, and the finalizer then does nothing.
        __state = null;
        if (__instance == null || __instance.m_prefabs == null) return;
        foreach (SpawnArea.SpawnData d in __instance.m_prefabs)
            if (d != null && Lift(ref d.m_maxLevel)) {
                if (__state == null) __state = new List<SpawnArea.SpawnData>();
                __state.Add(d);
            }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
    public static void SpawnAreaFinalizer(List<SpawnArea.SpawnData> __state)
    {
        if (__state == null) return;
        foreach (SpawnArea.SpawnData d in __state)
            d.m_maxLevel = VanillaCap;
    }

    // TriggerSpawner carries its own level-up chance, so the multiplier is applied to it for the
    // spawn and the original value is put back afterwards.

    [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
    [HarmonyPrefix]
    public static void CreatureSpawnerPrefix(CreatureSpawner __instance, out bool __state)
        => __state = __instance != null && Lift(ref __instance.m_maxLevel);
    [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
    [HarmonyFinalizer]
    public static void CreatureSpawnerFinalizer(CreatureSpawner __instance, bool __state)
    {
        if (__state && __instance != null)
            __instance.m_maxLevel = VanillaCap;
    }

    [HarmonyPatch(typeof(TriggerSpawner), "Spawn")]
    [HarmonyPrefix]
    public static void TriggerSpawnerPrefix(TriggerSpawner __instance, out float __state)
    {
        __state = float.NaN;
        if (__instance == null) return;
        if (Lift(ref __instance.m_maxLevel)) {
            // The chance is scaled only when the cap was lifted; for example 10 with multiplier
            // 1.5 becomes 15 for the spawn, then 10 again.
            __state = __instance.m_levelupChance;
            __instance.m_levelupChance *= Sync.ChanceMultiplier;
        }
    }
    [HarmonyPatch(typeof(TriggerSpawner), "Spawn")]
    [HarmonyFinalizer]
    public static void TriggerSpawnerFinalizer(TriggerSpawner __instance, float __state)
    {
        if (!float.IsNaN(__state) && __instance != null) {
            __instance.m_maxLevel = VanillaCap;
            __instance.m_levelupChance = __state;
        }
    }

    // The level-up chance of both spawn paths is scaled by the multiplier.
    [HarmonyPatch(typeof(SpawnSystem), "GetLevelUpChance", new[] { typeof(Vector3), typeof(float) })]
    [HarmonyPostfix]
    public static void SpawnSystemChancePostfix(ref float __result) => __result *= Sync.ChanceMultiplier;
    /// <summary>
    /// These two scale the chance whether or not Lift raised the cap.
    /// </summary>
    [HarmonyPatch(typeof(SpawnArea), "GetLevelUpChance")]
    [HarmonyPostfix]
    public static void SpawnAreaChancePostfix(ref float __result) => __result *= Sync.ChanceMultiplier;
}
[HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
public static class LootPatch {
    /// <summary>
    /// With cap 4: 3 stars gives 8, returned as 4; 1 star gives 2, kept. Cap 0 returns the
    /// multiplier unchanged.
    /// </summary>
    public static int Cap(int multiplier) {
        int cap = Sync.LootCap;
        return (cap > 0 && multiplier > cap) ? cap : multiplier;
    }
    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        var il = new List<CodeInstruction>(instructions);
        MethodInfo pow = AccessTools.Method(typeof(Mathf), nameof(Mathf.Pow), new[] { typeof(float), typeof(float) });
        MethodInfo max = AccessTools.Method(typeof(Mathf), nameof(Mathf.Max), new[] { typeof(int),   typeof(int) });
        MethodInfo cap = AccessTools.Method(typeof(LootPatch), nameof(Cap));
        int hits = 0, at = -1;
        for (int i = 0; i + 2 < il.Count; i++)
            if (il[i].Calls(pow) && il[i + 1].opcode == OpCodes.Conv_I4 && il[i + 2].Calls(max)) { hits++; at = i + 3; }
        // Zero or several matches leave the method unchanged.
        if (hits != 1) { MoreStarsPlugin.Log.LogWarning($"Loot multiplier pattern not found ({hits} matches); the loot cap is inactive."); return il; }
        il.Insert(at, new CodeInstruction(OpCodes.Call, cap));
        return il;
    }
}
// Keeps the level used for the creature's looks within the level setups it has.
[HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
public static class LooksPatch {
    public static void Prefix(ref int level, System.Collections.IList ___m_levelSetups) {
        // Levels above the setup count plus 1 are cut to it: with 2 setups, level 5 shows as level
        // 3. An empty or missing list changes nothing.
        if (___m_levelSetups != null && ___m_levelSetups.Count > 0 && level - 1 > ___m_levelSetups.Count)
            level = ___m_levelSetups.Count + 1;
    }
}
[HarmonyPatch]
public static class NetPatches {
    [HarmonyPatch(typeof(ZNet), "Awake")]
    [HarmonyPostfix]
    public static void ZNetAwakePostfix() { try { Sync.Register(); } catch (System.Exception e) { MoreStarsPlugin.Log.LogError("Could not register RPCs: " + e); } }
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    [HarmonyPostfix]
    public static void PlayerOnSpawnedPostfix(Player __instance) {
        // Only the local player's spawn asks the host, and it asks again each time that player
        // spawns.
        try { if (__instance != null && ReferenceEquals(__instance, Player.m_localPlayer)) Sync.RequestFromServer(); }
        catch (System.Exception e) { MoreStarsPlugin.Log.LogWarning("Could not ask the host for its settings: " + e.Message); }
    }
}
