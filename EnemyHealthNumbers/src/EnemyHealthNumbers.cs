using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace EnemyHealthNumbers
{
    /// <summary>
    /// Adds the current/maximum health number to Valheim's bars for enemies, bosses and (optionally)
    /// players and the mount - the BetterUI "Enemy Health Number" feature, rebuilt as a small
    /// standalone mod.
    ///
    /// Vanilla composes the enemy-bar texts EVERY FRAME:
    ///     m_healthBarText.text = Mathf.CeilToInt(e.GetHealth()) + "/" + Mathf.CeilToInt(e.GetMaxHealth())
    /// This mod instead adds its own text object (a clone of the name label, so font, outline and
    /// tint match) and then gets out of the way: it writes only when the numbers CHANGE.
    ///
    /// Two safety rules govern every patch, because a bad claim must never raise inside the game's
    /// own per-frame callbacks (UpdateHuds runs from Hud.Update):
    ///  - decide once, up front, whether to act at all, and
    ///  - wrap whatever has to happen in a single try/catch with a log line that says what failed,
    ///    and count the failures: after a few of them the feature switches itself off for the
    ///    session instead of spamming.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class EnemyHealthNumbersPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cylevel.EnemyHealthNumbers";
        public const string PluginName = "Enemy Health Numbers";
        public const string PluginVersion = "1.0.1";

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ShowOnEnemies;
        internal static ConfigEntry<bool> ShowOnBosses;
        internal static ConfigEntry<bool> ShowOnPlayers;
        internal static ConfigEntry<bool> ShowOnMount;
        internal static ConfigEntry<HealthFormat> Format;
        internal static ConfigEntry<int> EnemyFontSize;
        internal static ConfigEntry<int> BossFontSize;
        internal static ConfigEntry<float> EnemyOffsetY;
        internal static ConfigEntry<float> BossOffsetY;
        internal static ConfigEntry<float> PlayerOffsetY;
        internal static ConfigEntry<float> OffsetX;
        internal static ConfigEntry<Color> TextColor;

        private Harmony _harmony;

        public enum HealthFormat
        {
            CurrentAndMax,      // 245/400
            CurrentOnly,        // 245
            Percent,            // 61%
            CurrentMaxAndPercent // 245/400 (61%)
        }

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. Turning it off blanks the numbers on existing bars.");

            ShowOnEnemies = Config.Bind("General", "Show on enemies", true,
                "Add a health number to normal enemy bars.");

            ShowOnBosses = Config.Bind("General", "Show on bosses", true,
                "Add a health number to the big boss bar.");

            ShowOnPlayers = Config.Bind("General", "Show on players", true,
                "Add a health number to other players' bars.");

            ShowOnMount = Config.Bind("General", "Show on mount", true,
                "Your ridden mount's panel already shows its current health; this changes it to the " +
                "chosen format.");

            Format = Config.Bind("General", "Format", HealthFormat.CurrentAndMax,
                "CurrentAndMax = 245/400, CurrentOnly = 245, Percent = 61%, CurrentMaxAndPercent = 245/400 (61%).");

            EnemyFontSize = Config.Bind("Look", "Enemy font size", 14,
                new ConfigDescription("Font size of the number on enemy and player bars.",
                    new AcceptableValueRange<int>(6, 40)));

            BossFontSize = Config.Bind("Look", "Boss font size", 18,
                new ConfigDescription("Font size of the number on the boss bar.",
                    new AcceptableValueRange<int>(6, 60)));

            EnemyOffsetY = Config.Bind("Look", "Enemy text Y offset", 7f,
                new ConfigDescription(
                    "Vertical position of the number on enemy bars (BetterUI used 7, but it also made " +
                    "the bar three times taller). Applies to bars created from now on.",
                    new AcceptableValueRange<float>(-60f, 60f)));

            BossOffsetY = Config.Bind("Look", "Boss text Y offset", 0f,
                new ConfigDescription("Vertical position of the number on the boss bar (BetterUI used 0). " +
                    "Applies to bars created from now on.",
                    new AcceptableValueRange<float>(-100f, 100f)));

            PlayerOffsetY = Config.Bind("Look", "Player text Y offset", 3.5f,
                new ConfigDescription("Vertical position of the number on other players' bars " +
                    "(BetterUI used 3.5). Applies to bars created from now on.",
                    new AcceptableValueRange<float>(-60f, 60f)));

            OffsetX = Config.Bind("Look", "Text X offset", 0f,
                new ConfigDescription(
                    "Horizontal shift relative to the name label. Applies to bars created from now on.",
                    new AcceptableValueRange<float>(-200f, 200f)));

            TextColor = Config.Bind("Look", "Text color", Color.white,
                "Color of the number. Applies to bars created from now on.");

            // Changing any setting drops the skipped per-character state, so bars that were skipped
            // get another chance at the new settings. (The enabled/format settings are read every
            // update anyway.)
            Config.SettingChanged += OnSettingChanged;

            // The GUID doubles as the Harmony id, so UnpatchSelf removes only this plugin's
            // patches.
            _harmony = new Harmony(PluginGuid);
            try
            {
                Patches.Init();
                // Init runs first so a missing field throws before any patch is applied.
                _harmony.PatchAll(typeof(EnemyHealthNumbersPlugin).Assembly);
                Log.LogInfo("Enemy health numbers enabled.");
            }
            catch (Exception e)
            {
                Log.LogError("Setup failed - health numbers will not be shown. " + e);
                // Removes any patches PatchAll managed to apply before it threw.
                _harmony.UnpatchSelf();
            }
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            Patches.ForgetSkipped(); // let bars we once skipped try again
        }

        private void OnDestroy()
        {
            Config.SettingChanged -= OnSettingChanged;
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }

    /// <summary>One row of the text we manage - an EnemyHud.HudData entry we attached a number to.</summary>
    internal class Entry
    {
        public TextMeshProUGUI Text;
        public Character Character;
        public bool IsBoss;
        /// <summary>
        /// -1 means nothing written yet, so the first Refresh always writes.
        /// </summary>
        public int LastHealth = -1;
        public int LastMax = -1;
        public EnemyHealthNumbersPlugin.HealthFormat LastFormat;
        /// <summary>
        /// -1 is outside the allowed 6-60 range, so the first Refresh always sets the size.
        /// </summary>
        public int LastFontSize = -1;
        public bool Blanked;
    }

    [HarmonyPatch]
    public static class Patches
    {
        private static FieldInfo _fGui;
        private static FieldInfo _fName;

        private static readonly Dictionary<Character, Entry> Entries = new Dictionary<Character, Entry>();

        /// <summary>
        /// Entries whose bar this mod manages, newest last. Walking this list on every update keeps
        /// each managed number in sync with its character's health.
        /// </summary>
        private static readonly List<Entry> Live = new List<Entry>();

        /// <summary>"No number on this character" - recorded so the ShowHud check is not redone
        /// every frame for characters this mod skips.</summary>
        private static readonly Entry Skipped = new Entry();

        private static bool _failed;
        private static int _errors;

        internal static void Init()
        {
            Type hudData = AccessTools.Inner(typeof(EnemyHud), "HudData");
            if (hudData == null) throw new InvalidOperationException("EnemyHud.HudData not found");

            _fGui = Require(hudData, "m_gui");
            _fName = Require(hudData, "m_name");

            // The fields the patches rely on - so a rename after a Valheim update is a clear setup
            // error, not a silent no-op.
            if (AccessTools.Field(typeof(EnemyHud), "m_huds") == null)
                throw new InvalidOperationException("EnemyHud.m_huds not found");
            // The mount postfix reads this field directly, so a missing one would fail at run
            // time; checking it here makes it a setup error.
            if (AccessTools.Field(typeof(Hud), "m_mountHealthText") == null)
                throw new InvalidOperationException("Hud.m_mountHealthText not found");
        }

        private static FieldInfo Require(Type t, string name)
        {
            FieldInfo f = AccessTools.Field(t, name);
            if (f == null) throw new InvalidOperationException("Field not found: " + t.FullName + "." + name);
            return f;
        }

        internal static void ForgetSkipped()
        {
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            var stale = new List<Character>();
            foreach (KeyValuePair<Character, Entry> kv in Entries)
                if (kv.Value == Skipped) stale.Add(kv.Key);
            for (int i = 0; i < stale.Count; i++) Entries.Remove(stale[i]);
        }

        // -------------------------------------------------------------------------------------

        /// <summary>Adds the number to a bar when the game shows its health bar.</summary>
        [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        [HarmonyPostfix]
        public static void ShowHudPostfix(Character c, bool isMount, object ___m_huds)
        {
            if (_failed || c == null || !EnemyHealthNumbersPlugin.Enabled.Value) return;

            Entry known;
            if (Entries.TryGetValue(c, out known))
            {
                // An entry with a null Text (dropped after an update error) is neither case, so it
                // falls through and gets a new number.
                if (known == Skipped || known.Text != null) return; // checked already (or has a number)
            }

            try
            {
                var dict = ___m_huds as System.Collections.IDictionary;
                // Dictionary's non-generic indexer returns null for a missing key instead of
                // throwing, so a character without a HudData entry simply returns here. The value
                // type is only found by reflection, hence the IDictionary view of ___m_huds.
                object hudData = dict == null ? null : dict[c];
                if (hudData == null) return;

                // Created only once per Character (tracked here), so settings changed later do not
                // pile up duplicate texts - ForgetSkipped lets a fresh decision happen instead, and
                // the old entry (if any) is dropped from the live list first.
                Entry entry = Create(hudData, c, isMount);
                if (known != null) Live.Remove(known);
                // A null result is stored as Skipped, so this character is not re-examined every
                // frame until a setting changes.
                Entries[c] = entry ?? Skipped;
                if (entry != null)
                {
                    Live.Add(entry);
                    // Refreshing now shows the number in the same frame instead of at the next
                    // UpdateHuds.
                    Refresh(entry);
                }
            }
            catch (Exception e)
            {
                // Marking the character Skipped keeps a failing creation from repeating on every
                // ShowHud call.
                Entries[c] = Skipped;
                Trouble("creating a health number", e);
            }
        }

        /// <summary>Keeps every managed number fresh, including bars that are off-screen.</summary>
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        [HarmonyPostfix]
        public static void UpdateHudsPostfix()
        {
            if (_failed) return;
            // Read once per update so every entry in this pass sees the same setting.
            bool enabled = EnemyHealthNumbersPlugin.Enabled.Value;

            // Walks backwards so RemoveAt(i) does not skip the entry that follows.
            for (int i = Live.Count - 1; i >= 0 && !_failed; i--)
            {
                Entry entry = Live[i];
                // Unity's overloaded == makes destroyed objects compare equal to null, so bars or
                // characters that are gone are dropped here.
                if (entry.Text == null || entry.Character == null)
                {
                    Live.RemoveAt(i);
                    if (entry.Character != null) Entries.Remove(entry.Character);
                    continue;
                }

                try
                {
                    if (!enabled)
                    {
                        Blank(entry);
                        continue;
                    }
                    Refresh(entry);
                }
                catch (Exception e)
                {
                    // Dropping the entry stops one broken bar from raising on every frame.
                    Live.RemoveAt(i);
                    // Its text goes too, so no stale number stays under the new one. With Text null,
                    // ShowHudPostfix treats this character as not yet numbered and builds a new entry
                    // next time.
                    UnityEngine.Object.Destroy(entry.Text.gameObject);
                    entry.Text = null;
                    Trouble("updating a health number", e);
                }
            }

            // Characters that died or unloaded leave no key behind, skipped ones included.
            List<Character> gone = null;
            foreach (KeyValuePair<Character, Entry> kv in Entries)
                if (kv.Key == null) (gone ?? (gone = new List<Character>())).Add(kv.Key);
            if (gone != null) for (int i = 0; i < gone.Count; i++) Entries.Remove(gone[i]);
        }

        /// <summary>The ridden mount's panel already lives in the Hud; just reformat it (it shows only
        /// the current health today).</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "UpdateMount")]
        public static void UpdateMountPostfix(Hud __instance, Player player)
        {
            // While disabled the mount panel is left to the game's own text.
            if (_failed || !EnemyHealthNumbersPlugin.Enabled.Value) return;
            if (!EnemyHealthNumbersPlugin.ShowOnMount.Value) return;

            try
            {
                // The controller may be something other than a saddle; the as-cast then gives null
                // and the method returns.
                var controller = player == null ? null : player.GetDoodadController();
                Sadle sadle = controller as Sadle;
                if (sadle == null || __instance.m_mountHealthText == null) return;

                Character mount = sadle.GetCharacter();
                if (mount == null) return;

                // As a postfix this overwrites the text the game has just written for the mount.
                __instance.m_mountHealthText.text = Compose(Mathf.CeilToInt(mount.GetHealth()),
                    Mathf.CeilToInt(mount.GetMaxHealth()), EnemyHealthNumbersPlugin.Format.Value);
            }
            catch (Exception e)
            {
                Trouble("updating the mount health number", e);
            }
        }

        private static void Trouble(string what, Exception e)
        {
            // The count never resets. Only the first three errors are logged in full, and the
            // tenth switches the feature off.
            _errors++;
            if (_errors <= 3)
                EnemyHealthNumbersPlugin.Log.LogWarning("Enemy health numbers: error while " + what + ": " + e);
            if (_errors >= 10)
            {
                _failed = true;
                EnemyHealthNumbersPlugin.Log.LogError(
                    "Enemy health numbers disabled for this session after repeated errors.");
                for (int i = 0; i < Live.Count; i++) // blank every number left behind
                {
                    // Each blank is guarded on its own so one broken text cannot stop the rest
                    // from being cleared.
                    try { Blank(Live[i]); } catch (Exception) { }
                }
                Live.Clear();
                Entries.Clear();
            }
        }

        // -------------------------------------------------------------------------------------
        // Creating the text
        // -------------------------------------------------------------------------------------

        private static Entry Create(object hud, Character c, bool isMount)
        {
            // Mounts get Skipped here, so no second number is attached to the mount's own bar.
            if (isMount) return null; // UpdateMountPostfix owns the mount's panel

            bool isPlayer = c.IsPlayer();
            // A player is never treated as a boss, so players always use the player settings.
            bool isBoss = !isPlayer && c.IsBoss();
            bool show =
                isPlayer ? EnemyHealthNumbersPlugin.ShowOnPlayers.Value :
                isBoss ? EnemyHealthNumbersPlugin.ShowOnBosses.Value :
                EnemyHealthNumbersPlugin.ShowOnEnemies.Value;
            if (!show) return null;

            TextMeshProUGUI nameLabel = _fName.GetValue(hud) as TextMeshProUGUI;
            GameObject gui = _fGui.GetValue(hud) as GameObject;
            // Either missing makes the character Skipped instead of raising.
            if (nameLabel == null || gui == null) return null;

            // A clone of the name label keeps the game's font, outline, colour and scaling.
            TextMeshProUGUI text = UnityEngine.Object.Instantiate(nameLabel, nameLabel.transform.parent);
            text.name = "EHN_HealthText";

            // Our own number is fixed-size, set from this mod's font-size settings - the name
            // label's auto-sizing would otherwise shrink it whenever the number is long.
            text.enableAutoSizing = false;
            text.richText = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Center;
            text.color = EnemyHealthNumbersPlugin.TextColor.Value;
            // Cleared so the copied name never shows, even if the first Refresh fails.
            text.text = "";

            RectTransform rt = text.rectTransform;
            float y = isBoss ? EnemyHealthNumbersPlugin.BossOffsetY.Value :
                      isPlayer ? EnemyHealthNumbersPlugin.PlayerOffsetY.Value :
                      EnemyHealthNumbersPlugin.EnemyOffsetY.Value;
            // X is the name label's X plus the offset, but Y replaces the label's Y outright, so
            // the Y settings are positions within the parent, not shifts from the name.
            rt.anchoredPosition = new Vector2(nameLabel.rectTransform.anchoredPosition.x
                                              + EnemyHealthNumbersPlugin.OffsetX.Value, y);
            // Draw on top of the other texts in the bar.
            rt.SetAsLastSibling();

            return new Entry
            {
                Text = text,
                Character = c,
                IsBoss = isBoss
            };
        }

        private static void Blank(Entry entry)
        {
            // Writes the empty text only once per blank, so while disabled the per-frame loop
            // touches no text.
            if (!entry.Blanked && entry.Text != null)
            {
                entry.Text.text = "";
                entry.Blanked = true;
                entry.LastHealth = -1;
            }
        }

        private static void Refresh(Entry entry)
        {
            // Vanilla's own rounding:
            // Mathf.CeilToInt(GetHealth()) + "/" + Mathf.CeilToInt(GetMaxHealth()).
            int health = Mathf.CeilToInt(entry.Character.GetHealth());
            int max = Mathf.CeilToInt(entry.Character.GetMaxHealth());
            EnemyHealthNumbersPlugin.HealthFormat format = EnemyHealthNumbersPlugin.Format.Value;
            // Players and ordinary enemies share the enemy font size.
            int size = entry.IsBoss ? EnemyHealthNumbersPlugin.BossFontSize.Value : EnemyHealthNumbersPlugin.EnemyFontSize.Value;
            // Font size is applied before the unchanged-text early return, so a new size reaches
            // existing bars even while their health stays the same.
            if (size != entry.LastFontSize)
            {
                entry.Text.fontSize = size;
                entry.LastFontSize = size;
            }

            // The text is (re)written only when something shown changes.
            if (!entry.Blanked && health == entry.LastHealth && max == entry.LastMax && format == entry.LastFormat)
                return;

            entry.Blanked = false;
            entry.LastHealth = health;
            entry.LastMax = max;
            entry.LastFormat = format;
            entry.Text.text = Compose(health, max, format);
        }

        private static string Compose(int health, int max, EnemyHealthNumbersPlugin.HealthFormat format)
        {
            // The percentage is clamped to 0-100; the health value itself is shown as is.
            int percent = max > 0 ? Mathf.Clamp(Mathf.RoundToInt(100f * health / max), 0, 100) : 0;
            switch (format)
            {
                case EnemyHealthNumbersPlugin.HealthFormat.CurrentOnly:
                    return health.ToString();
                case EnemyHealthNumbersPlugin.HealthFormat.Percent:
                    return percent + "%";
                case EnemyHealthNumbersPlugin.HealthFormat.CurrentMaxAndPercent:
                    return health + "/" + max + " (" + percent + "%)";
                // Also covers CurrentAndMax and any value outside the enum.
                default:
                    return health + "/" + max;
            }
        }
    }
}
