/*
 * Adds the Stamina Rune as a new buildable piece of the GarneRia mod by cloning its Canopy Rune.
 * Awake binds the config and, if the plugin is enabled, runs Setup. Setup checks GarneRia's
 * version and that it finished initialising, and finds its types and members by reflection. It
 * then locates the Rune Focus piece table and the Canopy Rune in it, builds the glyph icon and the
 * status effect, and installs the Harmony patches. Last, it clones the Canopy Rune, strips its
 * canopy components, adds the controller and registers the clone with GarneRia. A setup exception,
 * and OnDestroy, run Teardown, which takes the clone out of the lists it joined and removes this
 * plugin's patches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GarneRiaStaminaRune
{
    /// <summary>
    /// Hard dependency: BepInEx loads GarneRia first and skips this plugin when GarneRia is
    /// absent.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(GarneRiaGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class StaminaRunePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cylevel.GarneRiaStaminaRune";
        public const string PluginName = "GarneRia - Stamina Rune";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Must match the BepInDependency attribute; CheckGarneRiaVersion looks this GUID up in
        /// Chainloader.PluginInfos.
        /// </summary>
        internal const string GarneRiaGuid = "hyleanlegend.GarneRia";

        // Prefab names of the original Canopy Rune and of the cloned Stamina Rune.
        internal const string OrigName = "garneria_CanopyRune";
        internal const string RuneName = "garneria_StaminaRune";
        /// <summary>
        /// Unity appends (Clone) to instantiated objects, so placed runes carry this name, and
        /// Patches.IsOurPiece accepts both names.
        /// </summary>
        internal const string RuneCloneName = "garneria_StaminaRune(Clone)";

        // Name of the status effect held on the player while inside the rune's reach.
        internal const string EffectName = "SE_cylevel_StaminaRune";

        // Shared name of the Rune Focus tool, used only to find its piece table.
        private const string RuneFocusItemName = "$item_garneria_runefocus";

        /// <summary>
        /// Only major 1 and minor 5 pass without AllowUntestedVersion; the build number is ignored,
        /// so 1.5.0 and 1.5.3 pass but 1.6.0 does not.
        /// </summary>
        private const int TestedMajor = 1;
        private const int TestedMinor = 5;

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> RegenMultiplier;
        internal static ConfigEntry<bool> RegenWhileUsing;
        internal static ConfigEntry<float> EnergyCost;
        internal static ConfigEntry<float> Glow;
        internal static ConfigEntry<bool> AllowUntestedVersion;

        /// <summary>
        /// Created only after every lookup has succeeded, so a Teardown after an early failure
        /// finds it null and unpatches nothing.
        /// </summary>
        private static Harmony _harmony;
        private static GameObject _container;
        private static GameObject _clone;
        private static PieceTable _table;
        /// <summary>
        /// GarneRia's RegisteredNonItemPrefabs list, kept so Teardown can take the clone out of it.
        /// </summary>
        private static List<GameObject> _registeredPrefabs;
        /// <summary>
        /// Used both for the icon sprite and for the projector texture of the clone.
        /// </summary>
        private static Texture2D _glyph;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. When false the plugin does nothing at all (restart required). " +
                "Multiplayer: install this add-on on the host (or dedicated server) AND on every " +
                "client - a server without it permanently deletes engraved Stamina Runes when " +
                "their area loads (unknown prefab); a client without it sees no rune and gets no " +
                "effect. The effect is applied per client, to each player's own character.");
            // AcceptableValueRange makes BepInEx clamp the value to 5–64. Boost.Near reads it on
            // every scan, so changes apply without a restart.
            Radius = Config.Bind("General", "Radius", 30f, new ConfigDescription(
                "Radius in metres around the engraved rune inside which your stamina regenerates " +
                "faster (also counted up and down, so a cliff or cellar far above or below is " +
                "outside). Capped at 64: beyond that the rune's zone can be unloaded while you are " +
                "still inside. Applied per client.",
                new AcceptableValueRange<float>(5f, 64f)));
            RegenMultiplier = Config.Bind("General", "Regeneration multiplier", 10f, new ConfigDescription(
                "How many times faster stamina regenerates inside the rune (the game's own " +
                "regeneration is about 5 stamina a second with a full bar, rising to about 10 when " +
                "it is nearly empty, times the world's stamina modifier). Adds to other " +
                "regeneration buffs the way the game combines them. Changes apply within a second.",
                new AcceptableValueRange<float>(1f, 50f)));
            RegenWhileUsing = Config.Bind("General", "Regenerate while using stamina", true,
                "Normally stamina only starts coming back a second after you last used any, so " +
                "there is no regeneration at all while you reel in a fish, run or build. On: " +
                "inside the rune it keeps regenerating anyway (reeling counts as blocking, which " +
                "the game regenerates at 80 %; still none while attacking, dodging, wall-running, " +
                "swimming out of your depth or over-encumbered, like the game itself).");
            EnergyCost = Config.Bind("General", "Energy cost", 120f, new ConfigDescription(
                "Runic energy needed to engrave the rune. 0 = same as the Canopy Rune " +
                "(energyCost_garneria_CanopyRune, 70 by default).",
                new AcceptableValueRange<float>(0f, 1000f)));
            Glow = Config.Bind("General", "Glow", 1.4f, new ConfigDescription(
                "Brightness of the engraved glyph.",
                new AcceptableValueRange<float>(0f, 3f)));
            AllowUntestedVersion = Config.Bind("Advanced", "Allow untested GarneRia version", false,
                "This add-on was verified against GarneRia 1.5.x. With any other version it " +
                "stays off unless this is true.");

            // When disabled, only the config is bound: no patches, no clone and no effect.
            if (!Enabled.Value)
            {
                Log.LogWarning("Stamina Rune is OFF on this game instance. If this instance is the " +
                    "host or server, any placed Stamina Runes are permanently deleted when their " +
                    "area loads.");
                return;
            }

            // Teardown checks each field it uses for null, so it can undo whatever Setup managed
            // before throwing.
            try
            {
                Setup();
                Log.LogInfo("Stamina Rune registered. Multiplayer: the host/server and every client " +
                    "need this add-on; the effect is applied per client.");
            }
            catch (Exception e)
            {
                Log.LogError("Setup failed - the Stamina Rune will not be available. Nothing else is " +
                    "affected. " + e);
                Teardown();
                Log.LogWarning("If this instance is the host or server, any placed Stamina Runes are " +
                    "permanently deleted when their area loads.");
            }
        }

        private void OnDestroy()
        {
            Teardown();
        }

        private static void Teardown()
        {
            // Release catches its own errors, so the rest of the teardown always runs.
            Boost.Release();

            try
            {
                if (_table != null && _clone != null)
                {
                    // Leaving the piece table takes the rune out of the build menu. Destroying the
                    // container also destroys the clone, which is its child.
                    _table.m_pieces.Remove(_clone);
                }
                if (_registeredPrefabs != null && _clone != null)
                {
                    _registeredPrefabs.Remove(_clone);
                }
                if (_container != null)
                {
                    UnityEngine.Object.Destroy(_container);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Unregister failed: " + e.Message);
            }
            _clone = null;
            _container = null;
            _table = null;

            if (_harmony != null)
            {
                List<MethodBase> patched;
                try
                {
                    patched = new List<MethodBase>(_harmony.GetPatchedMethods());
                }
                catch (Exception)
                {
                    patched = new List<MethodBase>();
                }
                // Each method is unpatched separately, so one failure is logged and the others are
                // still unpatched.
                foreach (MethodBase m in patched)
                {
                    try
                    {
                        // Passing PluginGuid removes only this plugin's patches and leaves other
                        // mods' patches on the same methods.
                        _harmony.Unpatch(m, HarmonyPatchType.All, PluginGuid);
                    }
                    catch (Exception e)
                    {
                        Log.LogWarning("Unpatch failed for " + m.Name + ": " + e.Message);
                    }
                }
            }

            // With OrigPiece null, IsUnlockedPostfix leaves every result as GarneRia returns it.
            Patches.OrigPiece = null;
        }

        private static void CheckGarneRiaVersion()
        {
            BepInEx.PluginInfo info;
            // Throws before anything changes if GarneRia is not among the loaded plugins.
            if (!Chainloader.PluginInfos.TryGetValue(GarneRiaGuid, out info) || info == null)
            {
                throw new InvalidOperationException("GarneRia is not loaded");
            }
            Version v = info.Metadata.Version;
            if (v.Major == TestedMajor && v.Minor == TestedMinor)
            {
                return;
            }
            if (AllowUntestedVersion.Value)
            {
                Log.LogWarning("GarneRia " + v + " is untested with this add-on (verified with 1.5.x); " +
                    "continuing because the config allows it.");
                return;
            }
            // Thrown before any change, so Awake logs the error and Teardown has nothing to undo.
            throw new InvalidOperationException("GarneRia " + v + " is untested with this add-on " +
                "(verified with 1.5.x). Set 'Allow untested GarneRia version' to true to try anyway.");
        }

        /// <summary>
        /// The Require helpers turn a missing type or member into an exception that names it, so an
        /// incompatible GarneRia stops setup with a specific message.
        /// </summary>
        private static Type RequireType(string name)
        {
            Type t = AccessTools.TypeByName(name);
            if (t == null)
            {
                throw new InvalidOperationException("GarneRia type not found: " + name);
            }
            return t;
        }

        private static MethodInfo RequireMethod(Type t, string name, Type[] args)
        {
            // With null args the method is found by name alone. An array selects the overload with
            // those parameter types, and Type.EmptyTypes means no parameters.
            MethodInfo m = args == null ? AccessTools.Method(t, name) : AccessTools.Method(t, name, args);
            if (m == null)
            {
                throw new InvalidOperationException("Method not found: " + t.FullName + "." + name);
            }
            return m;
        }

        private static FieldInfo RequireField(Type t, string name)
        {
            FieldInfo f = AccessTools.Field(t, name);
            if (f == null)
            {
                throw new InvalidOperationException("Field not found: " + t.FullName + "." + name);
            }
            return f;
        }

        private static HarmonyMethod PatchMethod(string name)
        {
            // Patch methods are found by name, so renaming one in Patches without changing its
            // string makes setup fail here.
            MethodInfo m = AccessTools.Method(typeof(Patches), name);
            if (m == null)
            {
                throw new InvalidOperationException("Patch method missing: " + name);
            }
            return new HarmonyMethod(m);
        }

        private static void Setup()
        {
            CheckGarneRiaVersion();

            Type vm = RequireType("ValheimMod.ValheimMod");
            MethodInfo isModAwake = RequireMethod(vm, "get_isModAwake", Type.EmptyTypes);
            // A false isModAwake stops setup before GarneRia's prefab lists and piece tables are
            // read.
            if (!(bool)isModAwake.Invoke(null, null))
            {
                throw new InvalidOperationException("GarneRia did not finish initialising " +
                    "(isModAwake is false)");
            }

            Type canopyRuneType = RequireType("ValheimMod.Monobehaviours.CanopyRune");
            Type projectorType = RequireType("ValheimMod.Monobehaviours.RuneProjector");
            Type unlockType = RequireType("ValheimMod.UnlockManager");
            Type configType = RequireType("ValheimMod.GarneriaPieceConfig");
            Type setupHandler = RequireType("ValheimMod.CustomContentSetupHandler");

            MethodInfo isUnlockableM = RequireMethod(unlockType, "isUnlockable", new[] { typeof(Piece) });
            MethodInfo isUnlockedM = RequireMethod(unlockType, "isUnlocked", new[] { typeof(Player), typeof(Piece) });
            MethodInfo runeConfigEnergyM = RequireMethod(configType, "getEnergyCost", new[] { typeof(Piece) });
            MethodInfo regPrefabM = RequireMethod(setupHandler, "RegisterPrefab", new[] { typeof(GameObject) });
            MethodInfo updatestatsM = RequireMethod(typeof(Player), "UpdateStats", new[] { typeof(float) });
            MethodInfo objDbAwake = RequireMethod(typeof(ObjectDB), "Awake", Type.EmptyTypes);
            MethodInfo objDbCopyOther = RequireMethod(typeof(ObjectDB), "CopyOtherDB", new[] { typeof(ObjectDB) });
            // Presence only: the prefix receives this field by name.
            RequireField(typeof(Player), "m_staminaRegenTimer");

            // Set on the clone's projector so it draws the generated glyph.
            FieldInfo projectorTextureF = RequireField(projectorType, "runeTexture");

            // Used by the rune's controller to set the projector's brightness from the Glow setting.
            StaminaRuneController.SetIntensityMethod = RequireMethod(projectorType, "setIntensity", new[] { typeof(float) });
            StaminaRuneController.ProjectorType = projectorType;

            // Matched by parameter types. It is invoked near the end with BlackForest, the rune's
            // name and the Canopy Rune's name.
            ConstructorInfo configCtor = configType.GetConstructor(new[] { typeof(Heightmap.Biome), typeof(string), typeof(string) });
            if (configCtor == null)
            {
                throw new InvalidOperationException("GarneriaPieceConfig(Biome, string, string) constructor not found");
            }
            // GetValue(null) reads the static fields. The as-casts yield null instead of throwing
            // on a type mismatch, and the next check reports that.
            List<GameObject> itemPrefabs = RequireField(setupHandler, "RegisteredItemPrefabs").GetValue(null) as List<GameObject>;
            List<GameObject> nonItemPrefabs = RequireField(setupHandler, "RegisteredNonItemPrefabs").GetValue(null) as List<GameObject>;
            if (itemPrefabs == null || nonItemPrefabs == null)
            {
                throw new InvalidOperationException("GarneRia's prefab lists have an unexpected type");
            }

            // GarneRia's own unlock check, used to give the Stamina Rune the Canopy Rune's unlock state.
            Patches.IsUnlockedOriginal =
                (Func<Player, Piece, bool>)Delegate.CreateDelegate(typeof(Func<Player, Piece, bool>), isUnlockedM);

            PieceTable table = null;
            // The table belongs to the first item prefab whose shared item name matches the Rune
            // Focus.
            foreach (GameObject o in itemPrefabs)
            {
                ItemDrop drop = o != null ? o.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null &&
                    drop.m_itemData.m_shared.m_name == RuneFocusItemName)
                {
                    table = drop.m_itemData.m_shared.m_buildPieces;
                    break;
                }
            }
            if (table == null)
            {
                throw new InvalidOperationException("Rune Focus piece table not found");
            }

            GameObject original = null;
            // Matching entries are collected first and removed after the loop, because removing
            // inside foreach would invalidate the enumerator.
            List<GameObject> stale = new List<GameObject>();
            foreach (GameObject p in table.m_pieces)
            {
                if (p != null && p.name == RuneName)
                {
                    stale.Add(p);
                }
                else if (p != null && p.name == OrigName)
                {
                    original = p;
                }
            }
            foreach (GameObject p in stale)
            {
                Log.LogInfo("Replacing a stale Stamina Rune entry.");
                // Removed from both the piece table and GarneRia's prefab list, so neither ends up
                // with two Stamina Runes once the fresh clone is added.
                table.m_pieces.Remove(p);
                nonItemPrefabs.Remove(p);
            }
            // The Canopy Rune must carry both Piece and canopyRuneType. Otherwise setup stops here,
            // before anything is patched or registered.
            if (original == null || original.GetComponent<Piece>() == null || original.GetComponent(canopyRuneType) == null)
            {
                throw new InvalidOperationException("Canopy Rune prefab not found in the Rune Focus piece table");
            }
            Patches.OrigPiece = original.GetComponent<Piece>();

            // The sprite covers the whole texture, with a centred pivot and 100 pixels per unit.
            _glyph = Glyph.Build();
            Sprite icon = Sprite.Create(_glyph, new Rect(0, 0, _glyph.width, _glyph.height),
                new Vector2(0.5f, 0.5f), 100f);

            // Created before the ObjectDB postfixes are installed, because Register does nothing
            // while the template is null.
            Boost.CreateEffect(icon);

            _harmony = new Harmony(PluginGuid);
            // Harmony binds __result, __instance and ___m_staminaRegenTimer in the patch methods
            // by parameter name.
            _harmony.Patch(isUnlockableM, postfix: PatchMethod("IsUnlockablePostfix"));
            _harmony.Patch(isUnlockedM, postfix: PatchMethod("IsUnlockedPostfix"));
            _harmony.Patch(runeConfigEnergyM, postfix: PatchMethod("EnergyCostPostfix"));
            _harmony.Patch(updatestatsM, prefix: PatchMethod("UpdateStatsPrefix"));
            _harmony.Patch(objDbAwake, postfix: PatchMethod("ObjectDBPostfix"));
            _harmony.Patch(objDbCopyOther, postfix: PatchMethod("ObjectDBPostfix"));
            // The item database may already exist; register the effect in it right away too
            // (no-op when it is already there).
            if (ObjectDB.instance != null)
            {
                Boost.Register(ObjectDB.instance);
            }

            // Inactive holder for the cloned prefab, kept across scene loads.
            _container = new GameObject("GarneRiaStaminaRune_Prefabs");
            _container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_container);

            // Instantiating under the inactive holder keeps the clone inactive, so neither the
            // Canopy Rune scripts nor the new controller wake up on the template.
            GameObject clone = UnityEngine.Object.Instantiate(original, _container.transform);
            clone.name = RuneName;

            Component canopyRune = clone.GetComponent(canopyRuneType);
            if (canopyRune != null)
            {
                // DestroyImmediate lets the check below see the component gone; plain Destroy
                // would take effect only at the end of the frame.
                UnityEngine.Object.DestroyImmediate(canopyRune);
            }
            // Demister and ParticleSystemForceField are removed the same way when present.
            Demister demister = clone.GetComponent<Demister>();
            if (demister != null)
            {
                UnityEngine.Object.DestroyImmediate(demister);
            }
            ParticleSystemForceField forceField = clone.GetComponent<ParticleSystemForceField>();
            if (forceField != null)
            {
                UnityEngine.Object.DestroyImmediate(forceField);
            }
            if (clone.GetComponent(canopyRuneType) != null)
            {
                throw new InvalidOperationException("Could not remove the CanopyRune component from the clone");
            }

            // Placed copies of the piece carry this controller, which lists them in Live for
            // Boost.
            clone.AddComponent<StaminaRuneController>();

            Piece piece = clone.GetComponent<Piece>();
            piece.m_name = "Stamina Rune";
            piece.m_description =
                "Engrave on a standing stone. Within its reach your stamina surges back many times " +
                "faster, and keeps coming back even while you spend it - reel, run and build without " +
                "pause.";
            piece.m_icon = icon;

            Component proj = clone.GetComponent(projectorType);
            if (proj != null)
            {
                // Only the clone's projector component is written, so the Canopy Rune keeps its
                // own texture.
                projectorTextureF.SetValue(proj, _glyph);
            }

            // Stored before the GarneRia calls below, so Teardown can remove the clone if either
            // call throws.
            _clone = clone;
            _table = table;
            _registeredPrefabs = nonItemPrefabs;

            configCtor.Invoke(new object[] { Heightmap.Biome.BlackForest, RuneName, OrigName });
            // Invoked with a null target, so RegisterPrefab is static.
            regPrefabM.Invoke(null, new object[] { clone });

            // Right after the Canopy Rune in the piece table.
            int at = table.m_pieces.IndexOf(original);
            // IndexOf cannot return -1 because original was found in this list and only rune
            // entries were removed. If the Canopy Rune sits at index 4, the clone goes to index 5.
            table.m_pieces.Insert(at + 1, clone);
        }
    }
}
