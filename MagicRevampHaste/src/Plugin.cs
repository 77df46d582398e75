/*
 * Adds a Haste scroll to the game by copying Magic Revamp's Wind Spell scroll and the Aoe cloud it
 * fires, then pointing the copied cloud at a custom SE_Stats buff. Awake binds the config and runs
 * Setup, which caches reflected game members and puts Harmony postfixes on ObjectDB.Awake,
 * ObjectDB.CopyOtherDB, ZNetScene.Awake and Localization.SetupLanguage. Those postfixes call
 * Spell.Ensure to build the copies once. Registry then adds the item, status effect, recipe and
 * prefabs to each database or scene, and Words adds the texts. State lives in static fields
 * (Spell.Scroll/Cloud/Effect, Registry._recipe and the reflection handles), and config changes are
 * pushed into it by SettingChanged handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagicRevampHaste
{
    /// <summary>
    /// The BepInDependency attribute makes BepInEx load Magic Revamp before this plugin, and
    /// BepInEx does not load this plugin at all without it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("blacks7ar.MagicRevamp")]
    public class HastePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cylevel.MagicRevampHaste";
        public const string PluginName = "Magic Revamp - Haste Spell";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Used only to look up Magic Revamp in Chainloader.PluginInfos so its version can be
        /// logged; it must match the dependency attribute's string.
        /// </summary>
        internal const string MagicRevampGuid = "blacks7ar.MagicRevamp";

        // The Wind Spell (BMR_SailingScroll) is the model for this add-on; it is crafted at the Spell Table.
        internal const string SourceScroll = "BMR_SailingScroll";
        /// <summary>
        /// Fallback station prefab, used when no recipe in the database gives the Wind Spell a
        /// crafting station.
        /// </summary>
        internal const string SpellTable = "BMR_SpellTable";

        /// <summary>
        /// The copies are renamed to these names, and AddToScene hashes them with GetStableHashCode
        /// for the scene's named-prefab table, so renaming them changes the keys the game resolves
        /// them by.
        /// </summary>
        internal const string ScrollName = "cylevel_HasteScroll";
        internal const string CloudName = "cylevel_haste_aoe";
        /// <summary>
        /// Becomes both the buff object's name and the string written into the cloud's
        /// Aoe.m_statusEffect, so the cloud refers to the buff by this exact text.
        /// </summary>
        internal const string EffectName = "cylevel_Haste_SE";
        /// <summary>
        /// Scene prefab that HasteEffect.Setup borrows as its start visual when the buff has none.
        /// </summary>
        internal const string StartEffect = "fx_GP_Stone";

        /// <summary>
        /// Assigned first thing in Awake; every other class logs through it, so nothing here may
        /// log before Awake has run.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Read live rather than copied at load: the haste group is pushed into the copies by
        /// Spell.Apply, and the crafting group into the recipe by Registry.FillRecipe.
        /// </summary>
        internal static ConfigEntry<float> DurationMinutes;
        internal static ConfigEntry<float> SpeedBonus;
        internal static ConfigEntry<float> StaminaRegenBonus;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<bool> BuffTames;
        internal static ConfigEntry<float> EitrCost;
        internal static ConfigEntry<string> CraftingCosts;
        internal static ConfigEntry<int> CraftAmount;
        internal static ConfigEntry<int> StationLevel;

        /// <summary>
        /// Non-null only after Setup has created it and before Teardown clears it; Teardown uses
        /// that to tell whether any patches need removing.
        /// </summary>
        private static Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            // Stored in minutes; Spell.Apply multiplies by 60, so the default 5 becomes a ttl of
            // 300 seconds.
            DurationMinutes = Config.Bind("1 - Haste", "Duration (minutes)", 5f,
                new ConfigDescription("How long the buff lasts. Casting again refreshes it to the full duration.",
                    new AcceptableValueRange<float>(0.5f, 60f)));
            // Stored as a percentage; Spell.Apply divides by 100, so the default 25 becomes an
            // m_speedModifier of 0.25.
            SpeedBonus = Config.Bind("1 - Haste", "Movement speed bonus (%)", 25f,
                new ConfigDescription("Extra walking, running and swimming speed while hasted (swimming gets half, as with every vanilla speed buff).",
                    new AcceptableValueRange<float>(0f, 200f)));
            // Spell.Apply turns this into 1 + value/100, so the default 100 gives a regeneration
            // multiplier of 2.0.
            StaminaRegenBonus = Config.Bind("1 - Haste", "Stamina regeneration bonus (%)", 100f,
                new ConfigDescription("Extra stamina regeneration while hasted. 100 = twice as fast.",
                    new AcceptableValueRange<float>(0f, 500f)));
            Radius = Config.Bind("1 - Haste", "Radius", 10f,
                new ConfigDescription("Reach of the spell in metres, measured from the spot just in front of the caster where the spell lands. Applies to the caster's own casts.",
                    new AcceptableValueRange<float>(2f, 40f)));
            BuffTames = Config.Bind("1 - Haste", "Buff tamed creatures", true,
                "Tamed creatures within reach are allies too and get the speed bonus (stamina means nothing to them). Decided by the config of whoever owns the creature (usually the host or the player nearest to it).");
            EitrCost = Config.Bind("2 - Casting", "Eitr cost", 20f,
                new ConfigDescription("Eitr used per cast (the Wind Spell costs 8, the Shield Spell 45).",
                    new AcceptableValueRange<float>(0f, 200f)));
            // ParseCosts turns the default into three requirements: 20 BMR_PaperHigh, 10 Feathers
            // and 10 Honey.
            CraftingCosts = Config.Bind("3 - Crafting", "Crafting costs", "BMR_PaperHigh:20,Feathers:10,Honey:10",
                "Ingredients for one craft, as PrefabName:Amount separated by commas. Crafted at the same station as the Wind Spell (the Spell Table unless Magic Revamp's Wind Spell config moved it).");
            CraftAmount = Config.Bind("3 - Crafting", "Scrolls per craft", 20,
                new ConfigDescription("How many Haste Spells one craft makes (Magic Revamp's spells make 20).",
                    new AcceptableValueRange<int>(1, 100)));
            StationLevel = Config.Bind("3 - Crafting", "Crafting station level", 2,
                new ConfigDescription("Spell Table level needed (the Wind Spell needs 2).", new AcceptableValueRange<int>(1, 5)));

            // Setup throws on the first game member it cannot find. The catch then calls Teardown,
            // which removes any patches already applied, so the game runs as if this plugin were
            // absent.
            try
            {
                Setup();
                Log.LogInfo("Haste Spell registered. Multiplayer: every player needs this add-on to receive the buff (and to keep the scroll).");
            }
            catch (Exception e)
            {
                Log.LogError("Setup failed - the Haste Spell will not be available. Nothing else is affected. " + e);
                Teardown();
            }
        }

        private void OnDestroy()
        {
            // Removes the patches when Unity destroys the plugin object.
            Teardown();
        }

        /// <summary>
        /// A second call does nothing, because the handle is nulled after the first one.
        /// </summary>
        private static void Teardown()
        {
            if (_harmony != null)
            {
                try { _harmony.UnpatchSelf(); }
                catch (Exception e) { Log.LogWarning("Unpatch failed: " + e.Message); }
                _harmony = null;
            }
        }

        // ------------------------------------------------------------------

        private static MethodInfo RequireMethod(Type t, string name, Type[] args)
        {
            // With null args the method is looked up by name alone; otherwise the parameter list
            // must match exactly.
            MethodInfo m = args == null ? AccessTools.Method(t, name) : AccessTools.Method(t, name, args);
            // Throwing here rather than returning null sends Setup into Awake's catch. All lookups
            // happen before the Harmony instance is created, so a missing member leaves nothing
            // patched.
            if (m == null) throw new InvalidOperationException("Method not found: " + t.FullName + "." + name);
            return m;
        }

        private static FieldInfo RequireField(Type t, string name)
        {
            FieldInfo f = AccessTools.Field(t, name);
            if (f == null) throw new InvalidOperationException("Field not found: " + t.FullName + "." + name);
            return f;
        }

        private static HarmonyMethod Last(string name)
        {
            MethodInfo m = AccessTools.Method(typeof(Patches), name);
            if (m == null) throw new InvalidOperationException("Patch method missing: " + name);
            // Priority.Last makes these postfixes run after postfixes from other plugins on the
            // same method.
            return new HarmonyMethod(m) { priority = Priority.Last };
        }

        private static void Setup()
        {
            PluginInfo mr;
            // Purely informational: the version is logged, and nothing is decided by whether the
            // lookup succeeds.
            if (Chainloader.PluginInfos.TryGetValue(MagicRevampGuid, out mr) && mr != null)
                Log.LogInfo("Magic Revamp " + mr.Metadata.Version + " found (this add-on was made against 1.5.1).");

            // Both ObjectDB methods get the same postfix, so the spell is added whichever of the
            // two fills a database.
            MethodInfo objectDbAwake = RequireMethod(typeof(ObjectDB), "Awake", Type.EmptyTypes);
            MethodInfo objectDbCopy = RequireMethod(typeof(ObjectDB), "CopyOtherDB", new[] { typeof(ObjectDB) });
            MethodInfo zsAwake = RequireMethod(typeof(ZNetScene), "Awake", Type.EmptyTypes);
            MethodInfo setupLanguage = RequireMethod(typeof(Localization), "SetupLanguage", new[] { typeof(string) });

            // Cached on Registry and Words, which later call them through reflection; if any is
            // missing, setup aborts before patching.
            Registry.UpdateRegisters = RequireMethod(typeof(ObjectDB), "UpdateRegisters", Type.EmptyTypes);
            Registry.NamedPrefabs = RequireField(typeof(ZNetScene), "m_namedPrefabs");
            Words.AddWord = RequireMethod(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) });
            // The buff overrides StatusEffect.CanAdd(Character); make sure the game still has it.
            if (AccessTools.Method(typeof(StatusEffect), "CanAdd", new[] { typeof(Character) }) == null)
                throw new InvalidOperationException("StatusEffect.CanAdd(Character) not found");

            // Patches are made under the plugin GUID, so UnpatchSelf in Teardown removes only the
            // patches made here.
            _harmony = new Harmony(PluginGuid);
            _harmony.Patch(objectDbAwake, postfix: Last("ObjectDBPostfix"));
            _harmony.Patch(objectDbCopy, postfix: Last("ObjectDBPostfix"));
            _harmony.Patch(zsAwake, postfix: Last("ZNetSceneAwakePostfix"));
            _harmony.Patch(setupLanguage, postfix: Last("SetupLanguagePostfix"));

            // Haste settings change both the copies and the scroll description, which quotes
            // speed, regeneration, duration and radius, so both are refreshed. BuffTames needs no
            // handler, because CanAdd reads it on every call.
            EventHandler settings = (_, __) => { Spell.Apply(); Words.Refresh(); };
            DurationMinutes.SettingChanged += settings;
            SpeedBonus.SettingChanged += settings;
            StaminaRegenBonus.SettingChanged += settings;
            Radius.SettingChanged += settings;
            EitrCost.SettingChanged += settings;

            // Crafting settings only rebuild the recipe; RefreshRecipe does nothing until a recipe
            // and an ObjectDB exist.
            EventHandler costs = (_, __) => Registry.RefreshRecipe();
            CraftingCosts.SettingChanged += costs;
            CraftAmount.SettingChanged += costs;
            StationLevel.SettingChanged += costs;
        }
    }

    // The buff: an SE_Stats that gives speed and stamina regeneration to whoever the cloud reaches.
    public class HasteEffect : SE_Stats
    {
        // Non-player characters (tamed creatures) only get the buff when the config allows it.
        public override bool CanAdd(Character character)
        {
            // Players and a null character always reach base.CanAdd. Other characters reach it
            // only while BuffTames is on, and the value is read at each hit, so toggling it
            // affects the next cast.
            if (character != null && !character.IsPlayer() && !HastePlugin.BuffTames.Value)
                return false;
            return base.CanAdd(character);
        }

        public override void Setup(Character character)
        {
            // Give the effect a start effect from the scene the first time it is set up, if it has none.
            try
            {
                if (m_startEffects == null) m_startEffects = new EffectList();
                // Only a missing or empty prefab array is filled, so a start effect set elsewhere
                // is kept. If the scene or the prefab is not available yet, the array stays empty
                // and a later Setup tries again.
                if (m_startEffects.m_effectPrefabs == null || m_startEffects.m_effectPrefabs.Length == 0)
                {
                    if (ZNetScene.instance != null)
                    {
                        GameObject fx = ZNetScene.instance.GetPrefab(HastePlugin.StartEffect);
                        if (fx != null)
                        {
                            EffectList.EffectData one = new EffectList.EffectData();
                            one.m_prefab = fx;
                            one.m_enabled = true;
                            one.m_variant = -1;
                            m_startEffects.m_effectPrefabs = new[] { one };
                        }
                    }
                }
            }
            catch (Exception) { }
            // The catch above swallows any failure in the visual part, so base.Setup, and with it
            // the buff itself, still runs.
            base.Setup(character);
        }
    }

    // The scroll, its Aoe cloud and the status effect, cloned from the Wind Spell once and kept.
    internal static class Spell
    {
        /// <summary>
        /// Scroll acts as the built flag. Ensure assigns it last, after Cloud and Effect, so a
        /// non-null Scroll means all three are set; Apply and the Registry methods test only
        /// Scroll.
        /// </summary>
        internal static GameObject Scroll;
        internal static GameObject Cloud;
        internal static HasteEffect Effect;

        private static GameObject _holder;
        /// <summary>
        /// Once set, Ensure stops retrying for the rest of the session, so a broken source is
        /// reported once instead of on every database load.
        /// </summary>
        private static bool _failed;

        internal static bool Ensure(GameObject source)
        {
            // The copies are built only once; every later ObjectDB and ZNetScene postfix reuses
            // the same prefabs.
            if (Scroll != null) return true;
            if (source == null || _failed) return false;
            try
            {
                ItemDrop src = source.GetComponent<ItemDrop>();
                if (src == null || src.m_itemData == null || src.m_itemData.m_shared == null)
                    throw new InvalidOperationException("BMR_SailingScroll has no item data");
                ItemDrop.ItemData.SharedData srcShared = src.m_itemData.m_shared;
                GameObject projectile = srcShared.m_attack != null ? srcShared.m_attack.m_attackProjectile : null;
                // The copy is retuned as an Aoe below, so a Wind Spell whose projectile is
                // anything else cannot be used.
                if (projectile == null || projectile.GetComponent<Aoe>() == null)
                    throw new InvalidOperationException("BMR_SailingScroll no longer casts an Aoe cloud");

                // Keep the clone prefabs under an inactive holder so they never run on their own.
                _holder = new GameObject("cylevel_MagicRevampHaste_Prefabs");
                _holder.SetActive(false);
                // DontDestroyOnLoad keeps the holder and its child prefabs alive across scene
                // loads, because ObjectDB and ZNetScene lists keep referring to them.
                UnityEngine.Object.DontDestroyOnLoad(_holder);

                GameObject clone = UnityEngine.Object.Instantiate(projectile, _holder.transform, false);
                clone.name = HastePlugin.CloudName;
                Aoe hit = clone.GetComponent<Aoe>();
                hit.m_statusEffect = HastePlugin.EffectName;
                // Clearing the boss and player variants removes the Wind Spell's effect names from
                // the copy, leaving m_statusEffect as the only effect named.
                hit.m_statusEffectIfBoss = "";
                hit.m_statusEffectIfPlayer = "";
                // Reach the caster and friendly characters, nothing else, and hit on every contact.
                hit.m_useAttackSettings = false;
                hit.m_hitOwner = true;
                hit.m_hitSame = true;
                hit.m_hitFriendly = true;
                hit.m_hitEnemy = false;
                hit.m_hitProps = false;
                hit.m_hitTerrain = false;
                hit.m_ignorePVP = true;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitInterval = 0f;
                // The cloud lives 1 second; together with a zero hit interval this sets how long
                // it can reach allies who enter it.
                hit.m_ttl = 1f;

                GameObject scroll = UnityEngine.Object.Instantiate(source, _holder.transform, false);
                scroll.name = HastePlugin.ScrollName;
                ItemDrop scrollDrop = scroll.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = scrollDrop.m_itemData.m_shared;
                // If the copy still referred to the original SharedData or Attack, the renaming
                // and retargeting below would change the Wind Spell too, so building stops
                // instead.
                if (ReferenceEquals(shared, srcShared) || ReferenceEquals(shared.m_attack, srcShared.m_attack))
                    throw new InvalidOperationException("the cloned scroll still shares the Wind Spell's data");

                shared.m_name = "$bmr_scroll_haste";
                shared.m_description = "$bmr_scroll_haste_description";
                // The copied attack now fires the haste cloud instead of the wind cloud.
                shared.m_attack.m_attackProjectile = clone;
                // Points the item's drop prefab at the copy instead of the Wind Spell, so a
                // dropped or stored scroll resolves back to the haste scroll.
                scrollDrop.m_itemData.m_dropPrefab = scroll;

                // Make returns the source sprite in batch mode or on failure, so the scroll then
                // shows the Wind Spell's image. icon is null only when the source had no icons,
                // and m_icons is then left as copied.
                Sprite icon = HasteIcon.Make(shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null);
                if (icon != null) shared.m_icons = new[] { icon };

                HasteEffect effect = ScriptableObject.CreateInstance<HasteEffect>();
                effect.name = HastePlugin.EffectName;
                effect.m_name = "$cylevel_haste";
                effect.m_tooltip = "$cylevel_haste_tooltip";
                effect.m_icon = icon;
                effect.m_startEffects = new EffectList();
                effect.m_stopEffects = new EffectList();
                // Replaces the attack status effect the Wind Spell set on its attack with the
                // haste buff.
                shared.m_attackStatusEffect = effect;

                Cloud = clone;
                Effect = effect;
                Scroll = scroll;
                // Must come after Scroll is assigned, because Apply returns early while Scroll is
                // null.
                Apply();
                HastePlugin.Log.LogInfo("Haste Spell built from the Wind Spell.");
                return true;
            }
            catch (Exception ex)
            {
                // On any failure the holder is destroyed and all three references are cleared, so
                // no half-built prefab reaches a database.
                _failed = true;
                HastePlugin.Log.LogError("Could not build the Haste Spell from the Wind Spell - the spell is unavailable: " + ex);
                if (_holder != null) { UnityEngine.Object.Destroy(_holder); _holder = null; }
                Scroll = null;
                Cloud = null;
                Effect = null;
                return false;
            }
        }

        /// <summary>
        /// With the defaults (5 min, 25 %, 100 %, radius 10, eitr 20) this writes ttl 300, speed
        /// modifier 0.25, regeneration multiplier 2.0, Aoe radius 10 and an eitr cost of 20.
        /// </summary>
        internal static void Apply()
        {
            if (Scroll == null) return; // not built yet
            Effect.m_ttl = HastePlugin.DurationMinutes.Value * 60f;
            Effect.m_speedModifier = HastePlugin.SpeedBonus.Value / 100f;
            Effect.m_staminaRegenMultiplier = 1f + HastePlugin.StaminaRegenBonus.Value / 100f;
            Cloud.GetComponent<Aoe>().m_radius = HastePlugin.Radius.Value;
            Scroll.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackEitr = HastePlugin.EitrCost.Value;
        }
    }

    // The recipe, the craft station and the item/prefab registrations.
    internal static class Registry
    {
        /// <summary>
        /// Filled by HastePlugin.Setup before any patch is installed, so the postfixes that reach
        /// this class can use them without null checks.
        /// </summary>
        internal static MethodInfo UpdateRegisters;
        internal static FieldInfo NamedPrefabs;

        /// <summary>
        /// A single recipe object is shared by every database, so FillRecipe can reconfigure
        /// whichever ObjectDB is current.
        /// </summary>
        private static Recipe _recipe;

        /// <summary>
        /// Runs from both ObjectDB postfixes and again from the ZNetScene postfix, so every
        /// insertion is guarded by Contains to avoid duplicates.
        /// </summary>
        internal static void AddToObjectDB(ObjectDB db)
        {
            if (db == null || Spell.Scroll == null) return;
            bool changed = false;
            if (!db.m_items.Contains(Spell.Scroll)) { db.m_items.Add(Spell.Scroll); changed = true; }
            if (!db.m_StatusEffects.Contains(Spell.Effect)) db.m_StatusEffects.Add(Spell.Effect);
            // Rebuild the item lookup so the new scroll can be found by name.
            if (changed) UpdateRegisters.Invoke(db, null);

            if (_recipe == null)
            {
                _recipe = ScriptableObject.CreateInstance<Recipe>();
                _recipe.name = "Recipe_" + HastePlugin.ScrollName;
                _recipe.m_item = Spell.Scroll.GetComponent<ItemDrop>();
            }
            if (!db.m_recipes.Contains(_recipe)) db.m_recipes.Add(_recipe);
            FillRecipe(db);
        }

        internal static void AddToScene(ZNetScene scene)
        {
            if (scene == null || Spell.Scroll == null) return;
            // If the reflected field is missing or holds another type, named is null and only the
            // m_prefabs list is updated.
            Dictionary<int, GameObject> named = NamedPrefabs.GetValue(scene) as Dictionary<int, GameObject>;
            // Both the scroll and its cloud must be resolvable by name in the scene.
            GameObject[] prefabs = { Spell.Scroll, Spell.Cloud };
            foreach (GameObject p in prefabs)
            {
                if (!scene.m_prefabs.Contains(p)) scene.m_prefabs.Add(p);
                int hash = p.name.GetStableHashCode();
                // An entry already registered under the same hash is left in place, not
                // overwritten.
                if (named != null && !named.ContainsKey(hash)) named[hash] = p;
            }
        }

        internal static void RefreshRecipe()
        {
            // Refreshes only the current ObjectDB.instance; other databases pick up the change the
            // next time AddToObjectDB runs on them.
            if (ObjectDB.instance != null && _recipe != null) FillRecipe(ObjectDB.instance);
        }

        private static GameObject FindItem(ObjectDB db, string name)
        {
            GameObject p = db.GetItemPrefab(name);
            // The linear scan below finds items that the name lookup does not yet index, such as
            // items added before the lookup is rebuilt.
            if (p != null) return p;
            foreach (GameObject item in db.m_items)
                if (item != null && item.name == name) return item;
            return null;
        }

        private static void FillRecipe(ObjectDB db)
        {
            CraftingStation station = null;
            // Use the Wind Spell's own crafting station; fall back to the Spell Table prefab.
            GameObject wind = FindItem(db, HastePlugin.SourceScroll);
            // Haste's own recipe is skipped, so the station it received in an earlier fill is not
            // taken for the Wind Spell's.
            if (wind != null)
                foreach (Recipe r in db.m_recipes)
                    if (r != null && r != _recipe && r.m_item != null && r.m_item.gameObject == wind && r.m_craftingStation != null)
                    { station = r.m_craftingStation; break; }
            if (station == null && ZNetScene.instance != null)
            {
                GameObject table = ZNetScene.instance.GetPrefab(HastePlugin.SpellTable);
                if (table != null) station = table.GetComponent<CraftingStation>();
            }
            _recipe.m_craftingStation = station;
            _recipe.m_minStationLevel = HastePlugin.StationLevel.Value;
            _recipe.m_amount = HastePlugin.CraftAmount.Value;
            _recipe.m_resources = ParseCosts(db, HastePlugin.CraftingCosts.Value);
            // Rather than removing the recipe, it is disabled: an empty cost string, or one that
            // resolves no items, gives zero requirements and m_enabled false.
            _recipe.m_enabled = station != null && _recipe.m_resources.Length > 0;
        }

        // "PrefabName:Amount,PrefabName:Amount" -> Requirements of named items, skipping (with a warning)
        // what does not resolve.
        private static Piece.Requirement[] ParseCosts(ObjectDB db, string text)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            // For example, "Feathers:10, Honey" gives 10 Feathers and 1 Honey, since a missing
            // amount stays 1. "Honey:x" is skipped with a warning, anything after a second colon
            // is ignored, and an amount of 0 or less becomes 1 below.
            foreach (string entry in (text ?? "").Split(','))
            {
                string e = entry.Trim();
                if (e.Length == 0) continue;
                string[] parts = e.Split(':');
                int amount = 1;
                if (parts.Length > 1 && !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                { HastePlugin.Log.LogWarning("Crafting costs: '" + e + "' has no valid amount - skipped."); continue; }
                GameObject prefab = FindItem(db, parts[0].Trim());
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    if (db.GetItemPrefab("Wood") != null) // a database without a single item is "nothing resolved yet", not a typo
                        HastePlugin.Log.LogWarning("Crafting costs: no item named '" + parts[0].Trim() + "' - skipped.");
                    continue;
                }
                Piece.Requirement req = new Piece.Requirement();
                req.m_resItem = drop;
                req.m_amount = Mathf.Max(1, amount);
                req.m_amountPerLevel = 0;
                req.m_recover = true;
                list.Add(req);
            }
            return list.ToArray();
        }
    }

    // The texts of the scroll and the buff, added to the game's localization.
    internal static class Words
    {
        internal static MethodInfo AddWord;

        /// <summary>
        /// Returns without doing anything until Setup has cached AddWord; any failure while adding
        /// is logged as a warning rather than thrown.
        /// </summary>
        internal static void AddTo(Localization loc)
        {
            if (loc == null || AddWord == null) return;
            try
            {
                // Keys are added without the leading $ that the item and buff fields use when they
                // refer to them.
                Add(loc, "bmr_scroll_haste", "Haste Spell");
                Add(loc, "bmr_scroll_haste_description", Description());
                Add(loc, "cylevel_haste", "Haste");
                Add(loc, "cylevel_haste_tooltip", "The wind is at your heels.");
            }
            catch (Exception e)
            {
                HastePlugin.Log.LogWarning("Could not add the Haste Spell texts: " + e.Message);
            }
        }

        internal static void Refresh()
        {
            // Rewrites the same keys with the description built from the current config.
            AddTo(Localization.instance);
        }

        private static void Add(Localization loc, string key, string text)
        {
            AddWord.Invoke(loc, new object[] { key, text });
        }

        /// <summary>
        /// Defaults give "move 25% faster and regain stamina 100% faster", a duration of "5
        /// minutes" and "10 m". A duration of 1 gives "1 minute", while 1.5 is not whole and gives
        /// "90 seconds". With both bonuses at 0 the text reads "are hasted".
        /// </summary>
        private static string Description()
        {
            List<string> parts = new List<string>();
            if (HastePlugin.SpeedBonus.Value > 0f) parts.Add("move " + Mathf.RoundToInt(HastePlugin.SpeedBonus.Value) + "% faster");
            if (HastePlugin.StaminaRegenBonus.Value > 0f) parts.Add("regain stamina " + Mathf.RoundToInt(HastePlugin.StaminaRegenBonus.Value) + "% faster");
            string effect = parts.Count == 0 ? "are hasted" : string.Join(" and ", parts.ToArray());
            float dur = HastePlugin.DurationMinutes.Value;
            string duration = Mathf.Approximately(dur, Mathf.Round(dur))
                ? Mathf.RoundToInt(dur) + (Mathf.RoundToInt(dur) == 1 ? " minute" : " minutes")
                : Mathf.RoundToInt(dur * 60f) + " seconds";
            return "A gust of wind gathers at the caster's heels and spreads to every ally within " + Mathf.RoundToInt(HastePlugin.Radius.Value)
                + " m. For " + duration + " they " + effect + ".";
        }
    }

    // Harmony postfixes that build and register the spell and its texts.
    internal static class Patches
    {
        /// <summary>
        /// Limits the missing-Wind-Spell warning to once per session.
        /// </summary>
        private static bool _warned;

        public static void ObjectDBPostfix(ObjectDB __instance)
        {
            try
            {
                if (__instance == null || __instance.m_items == null || __instance.m_items.Count == 0) return; // the blueprint database
                GameObject source = __instance.GetItemPrefab(HastePlugin.SourceScroll);
                // Falls back to a scan for databases whose name lookup has not been built yet.
                if (source == null)
                    foreach (GameObject item in __instance.m_items)
                        if (item != null && item.name == HastePlugin.SourceScroll) { source = item; break; }
                if (!Spell.Ensure(source))
                {
                    // Warns only when the database holds vanilla items (Wood) but has no Wind
                    // Spell. If the source was found, a failure inside Ensure has already logged
                    // its own error.
                    WarnMissing(__instance.GetItemPrefab("Wood") != null && source == null);
                    return;
                }
                Registry.AddToObjectDB(__instance);
                // Adds the texts now, in case Localization was set up before the spell existed.
                Words.Refresh();
            }
            catch (Exception e)
            {
                HastePlugin.Log.LogError("Registering the Haste Spell in the item database failed: " + e);
            }
        }

        public static void ZNetSceneAwakePostfix(ZNetScene __instance)
        {
            try
            {
                if (!Spell.Ensure(__instance.GetPrefab(HastePlugin.SourceScroll)))
                {
                    WarnMissing(true);
                    return;
                }
                Registry.AddToScene(__instance);
                // Also registers with an ObjectDB whose own postfix ran before the spell could be
                // built.
                if (ObjectDB.instance != null) Registry.AddToObjectDB(ObjectDB.instance);
            }
            catch (Exception e)
            {
                HastePlugin.Log.LogError("Registering the Haste Spell prefabs failed: " + e);
            }
        }

        public static void SetupLanguagePostfix(Localization __instance)
        {
            Words.AddTo(__instance);
        }

        private static void WarnMissing(bool really)
        {
            if (really && !_warned)
            {
                _warned = true;
                HastePlugin.Log.LogWarning("Magic Revamp's Wind Spell (" + HastePlugin.SourceScroll + ") was not found - the Haste Spell is unavailable.");
            }
        }
    }

    // The scroll's icon: the Wind Spell's scroll image, copied at run time and recoloured towards a
    // golden hue, with the brightest parts lifted towards cream. Transparency is kept as it is.
    internal static class HasteIcon
    {
        /// <summary>
        /// Hue in Unity's 0..1 scale; 2/18 of the circle is 40 degrees.
        /// </summary>
        private const float TargetHue = 2f / 18f; // golden

        internal static Sprite Make(Sprite source)
        {
            // In batch mode, and for a missing sprite or texture, the source sprite is returned
            // unchanged.
            if (source == null || source.texture == null || Application.isBatchMode) return source;
            try
            {
                int w, h;
                Color[] pixels = ReadSprite(source, out w, out h);
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    float hue, sat, val;
                    Color.RGBToHSV(c, out hue, out sat, out val);
                    // Keeps each pixel's brightness, replaces its hue and raises saturation by 15
                    // %, capped at 1.
                    Color mapped = Color.HSVToRGB(TargetHue, Mathf.Clamp01(sat * 1.15f), val);
                    // Only pixels brighter than 0.75 are lifted. A value of 1.0 gives a blend of
                    // 0.55, 0.875 gives 0.275, and 0.75 or less gives 0. The blend pulls each
                    // channel toward (1, 0.97, 0.85).
                    float cream = Mathf.Max(0f, val - 0.75f) / 0.25f * 0.55f;
                    mapped.r = mapped.r + (1f - mapped.r) * cream;
                    mapped.g = mapped.g + (0.97f - mapped.g) * cream;
                    mapped.b = mapped.b + (0.85f - mapped.b) * cream;
                    mapped.a = c.a;
                    pixels[i] = mapped;
                }
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.name = "HasteSpellIcon";
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels(pixels);
                tex.Apply(false, false);
                // The new sprite covers the whole new texture, with a centred pivot and 100 pixels
                // per unit.
                return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                HastePlugin.Log.LogWarning("Could not draw the Haste Spell icon, using the Wind Spell's: " + e.Message);
                return source;
            }
        }

        private static Color[] ReadSprite(Sprite sprite, out int width, out int height)
        {
            // The source texture is first copied into a temporary render texture and read back
            // from there, so it does not itself have to be readable on the CPU.
            Texture src = sprite.texture;
            Rect r = sprite.textureRect;
            width = Mathf.Max(1, Mathf.RoundToInt(r.width));
            height = Mathf.Max(1, Mathf.RoundToInt(r.height));
            RenderTexture temp = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Texture2D readback = null;
            try
            {
                Graphics.Blit(src, temp);
                RenderTexture.active = temp;
                readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // ReadPixels reads from RenderTexture.active, which is why temp is made active
                // first; the r.x, r.y offset picks the sprite's region out of a shared texture.
                readback.ReadPixels(new Rect(r.x, r.y, width, height), 0, 0);
                readback.Apply();
                return readback.GetPixels();
            }
            finally
            {
                // Runs even when the read throws. It restores the previous active render texture
                // and frees the temporary one, and the readback texture can be destroyed because
                // GetPixels has already copied its pixels into the array.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
                if (readback != null) UnityEngine.Object.Destroy(readback);
            }
        }
    }
}
