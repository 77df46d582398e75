/*
 * Overwrites the maximum and per-level durability on the shared data of the Rune Focus item with
 * configured values, and keeps the first values seen so they can be put back. Items are found two
 * ways: from GarneRia's registered prefab list, read by reflection at startup, and from a Harmony
 * postfix on ObjectDB Awake and CopyOtherDB. Every new tracked item and every settings change
 * calls Apply. Apply writes the configured values, or calls Restore when disabled. Both log only
 * when their message differs from the last one.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RuneFocusCapacity
{
    // Raises how much runic energy the Rune Focus can hold. The focus energy is the item's
    // durability, so the amounts are a quality curve of max durability. Applied to the shared
    // item data, so it covers foci in every inventory at once.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(GarneRiaGuid)]
    public class RuneFocusCapacityPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cylevel.RuneFocusCapacity";
        public const string PluginName = "Rune Focus Capacity";
        public const string PluginVersion = "1.0.0";

        internal const string GarneRiaGuid = "hyleanlegend.GarneRia";
        internal const string FocusPrefab = "RuneFocus";
        internal const string FocusItemName = "$item_garneria_runefocus";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> BaseEnergy;
        internal static ConfigEntry<float> EnergyPerLevel;

        /// <summary>
        /// Maps each tracked shared data to its original max durability (x) and durability per
        /// level (y).
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData.SharedData, Vector2> Originals
            = new Dictionary<ItemDrop.ItemData.SharedData, Vector2>();

        static Harmony _harmony;
        /// <summary>
        /// Holds the last logged message, so repeated Apply or Restore calls with an unchanged
        /// result stay silent; "restored" marks the restored state.
        /// </summary>
        static string _lastReport;

        void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. Off: the Rune Focus holds GarneRia's own amounts (100 / 200 / 300 / 400).");
            BaseEnergy = Config.Bind("General", "Energy at quality 1", 250f,
                new ConfigDescription("Most runic energy a quality 1 Rune Focus can hold (GarneRia: 100).",
                    new AcceptableValueRange<float>(10f, 10000f)));
            EnergyPerLevel = Config.Bind("General", "Energy per quality level", 250f,
                new ConfigDescription(
                    "Added for each quality level above 1 (GarneRia: 100). The defaults give 250 / " +
                    "500 / 750 / 1000 at qualities 1 to 4. Applies at once, also to foci already in " +
                    "your inventory; their current energy is kept.",
                    new AcceptableValueRange<float>(0f, 10000f)));

            // All three settings rerun Apply, so an edit reaches tracked items at once.
            Enabled.SettingChanged += OnSettingChanged;
            BaseEnergy.SettingChanged += OnSettingChanged;
            EnergyPerLevel.SettingChanged += OnSettingChanged;

            try
            {
                // Track the focus GarneRia registered, and change it when the item database is built.
                var handler = AccessTools.TypeByName("ValheimMod.CustomContentSetupHandler");
                // Each reflection step yields null when its target is missing, so a missing type,
                // field or list leads to the warning rather than an exception.
                var registered = handler != null
                    ? AccessTools.Field(handler, "RegisteredItemPrefabs") : null;
                var prefabs = registered != null
                    ? registered.GetValue(null) as List<GameObject> : null;
                if (prefabs != null)
                {
                    foreach (var prefab in prefabs)
                        Track(prefab);
                }
                else
                    Log.LogWarning("GarneRia's item list was not found; the Rune Focus will be " +
                                   "changed when the item database loads.");

                _harmony = new Harmony(PluginGuid);
                foreach (var method in new[] { "Awake", "CopyOtherDB" })
                {
                    // Low priority makes this postfix run after higher-priority postfixes on the
                    // same methods.
                    _harmony.Patch(AccessTools.Method(typeof(ObjectDB), method),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(RuneFocusCapacityPlugin),
                            nameof(ObjectDBPostfix))) { priority = Priority.Low });
                }

                // Writes the values to any prefabs tracked from GarneRia's list; with none
                // tracked, nothing is logged.
                Apply();
            }
            catch (Exception ex)
            {
                Log.LogError("Rune Focus Capacity failed to start; the Rune Focus keeps GarneRia's " +
                             "amounts. " + ex);
                // Puts back any originals already overwritten before the failure.
                Restore();
            }
        }

        void OnDestroy()
        {
            // Restore runs before unpatching, so the shared item data returns to its original
            // amounts.
            Restore();
            if (_harmony != null)
                _harmony.UnpatchSelf();
        }

        static void OnSettingChanged(object sender, EventArgs e) { Apply(); }

        static bool Track(GameObject prefab)
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var data = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            // Matches on the item name rather than the prefab name, and returns false for a null
            // prefab, a missing ItemDrop or any other item.
            if (data == null || data.m_name != FocusItemName)
                return false;
            // Only the first sighting is stored, so a later call never records already-changed
            // amounts as originals.
            if (!Originals.ContainsKey(data))
                Originals[data] = new Vector2(data.m_maxDurability, data.m_durabilityPerLevel);
            return true;
        }

        public static void ObjectDBPostfix(ObjectDB __instance)
        {
            try
            {
                if (__instance == null)
                    return;
                // GetItemPrefab may return null; Track turns that into false, and Apply is then
                // skipped.
                if (Track(__instance.GetItemPrefab(FocusPrefab)))
                    Apply();
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not update the Rune Focus: " + ex.Message);
            }
        }

        static void Apply()
        {
            if (!Enabled.Value)
            {
                Restore();
                return;
            }

            // Clamps again beyond the config range: the base is at least 1 and the per-level
            // amount is never negative.
            float energy = Mathf.Max(1f, BaseEnergy.Value);
            float perLevel = Mathf.Max(0f, EnergyPerLevel.Value);
            int maxQuality = 1;
            foreach (var data in Originals.Keys)
            {
                data.m_maxDurability = energy;
                data.m_durabilityPerLevel = perLevel;
                // The largest max quality among tracked items sets how many amounts the report
                // lists.
                maxQuality = Mathf.Max(maxQuality, data.m_maxQuality);
            }

            // Checked after the loop, so nothing is logged until a focus is tracked.
            if (Originals.Count == 0)
                return;

            var shown = new List<string>();
            // With base 250, 250 per level and max quality 4, this gives 250, 500, 750, 1000.
            for (int quality = 1; quality <= maxQuality; quality++)
                shown.Add(Mathf.RoundToInt(energy + (quality - 1) * perLevel).ToString());

            string report = "Rune Focus holds " + string.Join(" / ", shown.ToArray())
                + " runic energy at quality 1-" + maxQuality + ".";
            if (report != _lastReport)
            {
                _lastReport = report;
                Log.LogInfo(report);
            }
        }

        static void Restore()
        {
            foreach (var pair in Originals)
            {
                pair.Key.m_maxDurability = pair.Value.x;
                pair.Key.m_durabilityPerLevel = pair.Value.y;
            }
            // Logs only if something was tracked and the restore message was not the last one.
            if (Originals.Count > 0 && _lastReport != "restored")
            {
                _lastReport = "restored";
                Log.LogInfo("Rune Focus capacity back to GarneRia's own amounts.");
            }
        }
    }
}
