/*
 * Adds the Sun Rune to GarneRia by cloning its Canopy Rune prefab, and hooks GarneRia's unlock and
 * energy-cost checks and the environment's time of day. Awake binds the config and then runs Setup
 * inside a try; any failure goes to Teardown. Setup first resolves every GarneRia type, method and
 * field it needs, each of which throws if missing. It then patches six methods, builds the clone
 * under a hidden inactive container and registers it. Setup records the static fields _harmony,
 * _clone, _table and _registeredPrefabs, and Teardown reads the same fields to undo only what was
 * actually done.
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

namespace GarneRiaSunRune
{
    /// <summary>
    /// Registers a copy of GarneRia's Canopy Rune as the Sun Rune and hooks the environment's
    /// time of day. The hard dependency makes BepInEx load GarneRia first, so its types and lists
    /// exist when Awake runs.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(GarneRiaGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class SunRunePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id and as the owner passed to Unpatch, so Teardown removes only
        /// the patches this id added.
        /// </summary>
        public const string PluginGuid = "cylevel.GarneRiaSunRune";
        public const string PluginName = "GarneRia - Sun Rune";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// The key CheckGarneRiaVersion looks up in Chainloader.PluginInfos, and the target of the
        /// hard dependency.
        /// </summary>
        internal const string GarneRiaGuid = "hyleanlegend.GarneRia";
        /// <summary>
        /// Prefab that gets cloned. Also passed to GarneriaPieceConfig next to SunName.
        /// </summary>
        internal const string OrigName = "garneria_CanopyRune";
        /// <summary>
        /// Patches.IsSunPiece compares piece object names against this. Setup uses it to find stale
        /// entries and to name the clone.
        /// </summary>
        internal const string SunName = "garneria_SunRune";
        // GameObject.name of anything instantiated from a prefab, including GarneRia's own registration clone.
        internal const string SunCloneName = "garneria_SunRune(Clone)";
        /// <summary>
        /// Compared exactly against m_shared.m_name of each item in GarneRia's item list to find
        /// the Rune Focus.
        /// </summary>
        private const string RuneFocusItemName = "$item_garneria_runefocus";
        /// <summary>
        /// Only major and minor are compared, so any patch number passes: 1.5.0 and 1.5.9 are
        /// accepted, 1.6.0 is not.
        /// </summary>
        private const int TestedMajor = 1;
        private const int TestedMinor = 5;

        /// <summary>
        /// Static so Daylight, Patches and SunRuneController can log through the plugin's source.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Not cached anywhere: Daylight.Inside reads the value on every tick.
        /// </summary>
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> TimeOfDay;
        internal static ConfigEntry<float> TransitionSeconds;
        internal static ConfigEntry<bool> GameplayFollowsRune;
        internal static ConfigEntry<float> EnergyCost;
        internal static ConfigEntry<float> Glow;
        internal static ConfigEntry<bool> AllowUntestedVersion;

        /// <summary>
        /// Stays null if Setup throws before creating it, and Teardown then skips unpatching.
        /// </summary>
        private static Harmony _harmony;
        private static GameObject _container;     // hidden plugin-owned object holding the clone
        private static GameObject _clone;
        /// <summary>
        /// _table and _registeredPrefabs are lists owned by GarneRia. They are held only so
        /// Teardown can take the clone back out of them.
        /// </summary>
        private static PieceTable _table;
        private static List<GameObject> _registeredPrefabs;
        /// <summary>
        /// One texture serves two uses: the build-menu icon sprite and the projector's runeTexture
        /// on the clone.
        /// </summary>
        private static Texture2D _glyph;

        void Awake()
        {
            // Assigned before anything else, so every later path, including the disabled one, can
            // log.
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. When false the plugin does nothing at all (restart required). " +
                "Multiplayer: install this add-on on the host (or dedicated server) AND on every client - " +
                "a server without it permanently deletes engraved Sun Runes when their area loads (unknown prefab); " +
                "a client without it sees no rune and no daylight.");
            Radius = Config.Bind("General", "Radius", 50f,
                new ConfigDescription("Radius in metres around the engraved rune inside which it is daytime for you. " +
                    "Capped at 64: beyond that the rune's zone can be unloaded while you are still inside. " +
                    "Applied per client; changes apply within a second.",
                    new AcceptableValueRange<float>(5f, 64f)));
            TimeOfDay = Config.Bind("General", "Time of day inside", 0.5f,
                new ConfigDescription("Which time the rune holds you at: 0.5 = noon, 0.35 = mid-morning, 0.65 = mid-afternoon " +
                    "(Valheim's day fraction; 0.25 is sunrise, 0.75 sunset). With 'Gameplay follows the rune' on, values " +
                    "below 0.5 are raised to 0.5 so beds keep working.",
                    new AcceptableValueRange<float>(0.3f, 0.7f)));
            GameplayFollowsRune = Config.Bind("General", "Gameplay follows the rune", false,
                "Off (default): only the sky and lighting change; the game's own day/night rules keep following the real clock, " +
                "so night spawns, wisp fountains, sleeping, night cold and Ashlands day-heat behave exactly as before. " +
                "On: the game also treats you as being in daytime while inside - night-only creatures leave and stop spawning, " +
                "day-only ones spawn, wisp fountains go quiet and lured wisps vanish, no night cold - across every zone your game " +
                "simulates (about 300 m around you, not just the rune), and in the Ashlands you build daytime heat while moving. " +
                "If you host, that also decides spawning near you for everyone.");
            TransitionSeconds = Config.Bind("General", "Transition seconds", 4f,
                new ConfigDescription("How long the sky takes to swing from the real time to the rune's daylight when you enter, " +
                    "and back when you leave.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            EnergyCost = Config.Bind("General", "Energy cost", 150f,
                new ConfigDescription("Runic energy needed to engrave the rune. 0 = same as the Canopy Rune (energyCost_garneria_CanopyRune, 70 by default).",
                    new AcceptableValueRange<float>(0f, 400f)));
            Glow = Config.Bind("General", "Glow", 1.5f,
                new ConfigDescription("Brightness of the engraved glyph.", new AcceptableValueRange<float>(0f, 3f)));
            AllowUntestedVersion = Config.Bind("Advanced", "Allow untested GarneRia version", false,
                "This add-on was verified against GarneRia 1.5.x. With any other version it stays off unless this is true.");

            // Returning here skips Setup entirely, so no patches are applied and no prefab is
            // registered.
            if (!Enabled.Value)
            {
                Log.LogWarning("Sun Rune is OFF on this game instance. If this instance is the host or server, " +
                    "any placed Sun Runes are permanently deleted when their area loads.");
                return;
            }

            try
            {
                // Setup throws InvalidOperationException on the first missing type, member or
                // list. Exceptions from reflection and GarneRia calls also land in the catch
                // below.
                Setup();
                Log.LogInfo("Sun Rune registered. Multiplayer: the host/server and every client need this add-on; the daylight is applied per client.");
            }
            catch (Exception e)
            {
                Log.LogError("Setup failed - the Sun Rune will not be available. Nothing else is affected. " + e);
                // Undoes a partial Setup. Whatever was never assigned is still null and is
                // skipped.
                Teardown();
                Log.LogWarning("If this instance is the host or server, any placed Sun Runes are permanently deleted when their area loads.");
            }
        }

        void OnDestroy()
        {
            // Running Teardown after a failed setup is harmless because every step is
            // null-guarded.
            Teardown();
        }

        // Idempotent: reached from a failed setup and from OnDestroy.
        private static void Teardown()
        {
            // Runs first, so the environment's debug time of day is switched off before the hooks
            // that maintain it are removed. It only clears the flag if Daylight had claimed it.
            Daylight.Release();

            try
            {
                // The clone is taken out of the piece table and GarneRia's list before the
                // container is destroyed. Otherwise both would keep a reference to a destroyed
                // object.
                if (_table != null && _clone != null) _table.m_pieces.Remove(_clone);
                // _registeredPrefabs itself is never reset. Clearing _clone below is enough to
                // make a second call skip this removal.
                if (_registeredPrefabs != null && _clone != null) _registeredPrefabs.Remove(_clone);
                if (_container != null) Destroy(_container);
            }
            catch (Exception e) { Log.LogWarning("Unregister failed: " + e.Message); }
            // Cleared so a repeated Teardown finds nothing left to remove or destroy.
            _clone = null;
            _container = null;
            _table = null;

            if (_harmony != null)
            {
                List<MethodBase> patched;
                // The patched methods are copied into a list first, so the loop does not iterate a
                // sequence that each Unpatch changes.
                try { patched = new List<MethodBase>(_harmony.GetPatchedMethods()); }
                catch (Exception) { patched = new List<MethodBase>(); }
                foreach (var m in patched)
                {
                    // Each method is unpatched separately, so one failure is logged and the rest
                    // are still undone.
                    try { _harmony.Unpatch(m, HarmonyPatchType.All, PluginGuid); }
                    catch (Exception e) { Log.LogWarning("Unpatch failed for " + m.Name + ": " + e.Message); }
                }
            }
            // With OrigPiece null, IsUnlockedPostfix returns at once and no longer forwards to the
            // Canopy Rune's unlock state.
            Patches.OrigPiece = null;
        }

        private static void CheckGarneRiaVersion()
        {
            PluginInfo info;
            // A missing entry throws, and Awake's catch turns that into a logged failure and a
            // Teardown.
            if (!Chainloader.PluginInfos.TryGetValue(GarneRiaGuid, out info) || info == null)
                throw new InvalidOperationException("GarneRia is not loaded");
            var v = info.Metadata.Version;
            if (v.Major == TestedMajor && v.Minor == TestedMinor) return;
            // For example, 1.4.2 or 2.5.0 reaches this check and continues only if the Advanced
            // option is true.
            if (AllowUntestedVersion.Value)
            {
                Log.LogWarning("GarneRia " + v + " is untested with this add-on (verified with 1.5.x); continuing because the config allows it.");
                return;
            }
            throw new InvalidOperationException("GarneRia " + v + " is untested with this add-on (verified with 1.5.x). " +
                "Set 'Allow untested GarneRia version' to true to try anyway.");
        }

        private static Type RequireType(string name)
        {
            Type t = AccessTools.TypeByName(name);
            if (t == null) throw new InvalidOperationException("GarneRia type not found: " + name);
            return t;
        }

        private static MethodInfo RequireMethod(Type t, string name, Type[] args)
        {
            // Passing Type.EmptyTypes, as Setup does for getters and FixedUpdate, selects the
            // parameterless overload rather than matching by name alone.
            MethodInfo m = args == null ? AccessTools.Method(t, name) : AccessTools.Method(t, name, args);
            if (m == null) throw new InvalidOperationException("Method not found: " + t.FullName + "." + name);
            return m;
        }

        private static FieldInfo RequireField(Type t, string name)
        {
            FieldInfo f = AccessTools.Field(t, name);
            if (f == null) throw new InvalidOperationException("Field not found: " + t.FullName + "." + name);
            return f;
        }

        private static HarmonyMethod PatchMethod(string name)
        {
            // Callers pass names through nameof, so a renamed patch method fails to compile rather
            // than reaching this throw.
            MethodInfo m = AccessTools.Method(typeof(Patches), name);
            if (m == null) throw new InvalidOperationException("Patch method missing: " + name);
            return new HarmonyMethod(m);
        }

        private static void Setup()
        {
            // The version is checked before any reflection or change, so an untested GarneRia
            // stops everything before a patch exists.
            CheckGarneRiaVersion();

            Type mod = RequireType("ValheimMod.ValheimMod");
            MethodInfo getAwake = RequireMethod(mod, "get_isModAwake", Type.EmptyTypes);
            // The getter is static, so it is invoked with a null target. If it returns false,
            // setup aborts.
            if (!(bool)getAwake.Invoke(null, null))
                throw new InvalidOperationException("GarneRia did not finish initialising (isModAwake is false)");

            Type canopyT = RequireType("ValheimMod.Monobehaviours.CanopyRune");
            Type projectorT = RequireType("ValheimMod.Monobehaviours.RuneProjector");
            Type unlockManager = RequireType("ValheimMod.UnlockManager");
            Type configsT = RequireType("ValheimMod.GarneriaPieceConfig");
            Type registrar = RequireType("ValheimMod.CustomContentSetupHandler");

            // All lookups happen before the first patch or clone. A missing member therefore
            // throws while nothing has been changed yet.
            MethodInfo isUnlockableAccess = RequireMethod(unlockManager, "isUnlockable", new[] { typeof(Piece) });
            MethodInfo isUnlocked = RequireMethod(unlockManager, "isUnlocked", new[] { typeof(Player), typeof(Piece) });
            MethodInfo getEnergy = RequireMethod(configsT, "getEnergyCost", new[] { typeof(Piece) });
            MethodInfo registerPrefab = RequireMethod(registrar, "RegisterPrefab", new[] { typeof(GameObject) });
            MethodInfo envFixedUpdate = RequireMethod(typeof(EnvMan), "FixedUpdate", Type.EmptyTypes);
            MethodInfo envTriggers = RequireMethod(typeof(EnvMan), "UpdateTriggers", new[] { typeof(float), typeof(float), typeof(Heightmap.Biome), typeof(float) });
            MethodInfo envDayFraction = RequireMethod(typeof(EnvMan), "GetDayFraction", Type.EmptyTypes);

            FieldInfo glyphField = RequireField(projectorT, "runeTexture");
            SunRuneController.SetIntensityMethod = RequireMethod(projectorT, "setIntensity", new[] { typeof(float) });
            SunRuneController.ProjectorType = projectorT;
            ConstructorInfo configsCtor = configsT.GetConstructor(new[] { typeof(Heightmap.Biome), typeof(string), typeof(string) });
            if (configsCtor == null) throw new InvalidOperationException("GarneriaPieceConfig(Biome, string, string) constructor not found");
            // Read with a null target, so these are static lists shared with GarneRia.
            var itemList = RequireField(registrar, "RegisteredItemPrefabs").GetValue(null) as List<GameObject>;
            var nonItemList = RequireField(registrar, "RegisteredNonItemPrefabs").GetValue(null) as List<GameObject>;
            if (itemList == null || nonItemList == null) throw new InvalidOperationException("GarneRia's prefab lists have an unexpected type");

            // Bound to GarneRia's isUnlocked. IsUnlockedPostfix calls it with the Canopy Rune
            // piece, which IsSunPiece rejects, so that nested call leaves the result untouched.
            Patches.IsUnlockedOriginal = (Func<Player, Piece, bool>)Delegate.CreateDelegate(typeof(Func<Player, Piece, bool>), isUnlocked);

            // The Canopy Rune is looked up in the Rune Focus's piece table.
            PieceTable table = null;
            // The first item whose shared name matches wins, and its build-piece table is used.
            foreach (GameObject item in itemList)
            {
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null &&
                    drop.m_itemData.m_shared.m_name == RuneFocusItemName)
                { table = drop.m_itemData.m_shared.m_buildPieces; break; }
            }
            if (table == null) throw new InvalidOperationException("Rune Focus piece table not found");

            GameObject orig = null;
            var stale = new List<GameObject>();
            // Every entry already named SunName is collected as stale. If OrigName appears more
            // than once, the last one found is used.
            foreach (var p in table.m_pieces)
            {
                if (p != null && p.name == SunName) stale.Add(p);
                else if (p != null && p.name == OrigName) orig = p;
            }
            // Stale entries are removed from both the table and GarneRia's non-item list, so the
            // new clone is not registered next to an older one.
            foreach (var s in stale) { Log.LogInfo("Replacing a stale Sun Rune entry."); table.m_pieces.Remove(s); nonItemList.Remove(s); }
            // The prefab must carry both a Piece and the CanopyRune component, or it is not
            // treated as the Canopy Rune.
            if (orig == null || orig.GetComponent<Piece>() == null || orig.GetComponent(canopyT) == null)
                throw new InvalidOperationException("Canopy Rune prefab not found in the Rune Focus piece table");
            Patches.OrigPiece = orig.GetComponent<Piece>();

            _glyph = Glyph.Build();
            // The sprite covers the whole texture, pivots at its centre, and uses 100 pixels per
            // unit with a full-rect mesh.
            var icon = Sprite.Create(_glyph, new Rect(0, 0, _glyph.width, _glyph.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);

            _harmony = new Harmony(PluginGuid);
            _harmony.Patch(isUnlockableAccess, postfix: PatchMethod(nameof(Patches.IsUnlockablePostfix)));
            _harmony.Patch(isUnlocked, postfix: PatchMethod(nameof(Patches.IsUnlockedPostfix)));
            _harmony.Patch(getEnergy, postfix: PatchMethod(nameof(Patches.EnergyCostPostfix)));
            _harmony.Patch(envFixedUpdate, prefix: PatchMethod(nameof(Patches.EnvManFixedUpdatePrefix)));
            _harmony.Patch(envTriggers, prefix: PatchMethod(nameof(Patches.UpdateTriggersPrefix)));
            _harmony.Patch(envDayFraction, postfix: PatchMethod(nameof(Patches.GetDayFractionPostfix)));

            // Inactive parent: the clone stays dormant under it.
            _container = new GameObject("GarneRiaSunRune_Prefabs");
            _container.SetActive(false);
            // Keeps the container, and the clone under it, alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_container);

            // Because the parent is inactive, the clone's components do not run Awake or OnEnable,
            // so the template never joins SunRuneController.Live.
            GameObject clone = UnityEngine.Object.Instantiate(orig, _container.transform);
            // Instantiate appends "(Clone)" to the name. Resetting it gives the prefab exactly
            // SunName.
            clone.name = SunName;
            // Strip the Canopy Rune behaviour, its demister and its force field from the clone.
            var origComp = clone.GetComponent(canopyT); if (origComp != null) UnityEngine.Object.DestroyImmediate(origComp);
            var demister = clone.GetComponent<Demister>(); if (demister != null) UnityEngine.Object.DestroyImmediate(demister);
            var ffield = clone.GetComponent<ParticleSystemForceField>(); if (ffield != null) UnityEngine.Object.DestroyImmediate(ffield);
            if (clone.GetComponent(canopyT) != null) throw new InvalidOperationException("Could not remove the CanopyRune component from the clone");

            clone.AddComponent<SunRuneController>();
            var piece = clone.GetComponent<Piece>();
            piece.m_name = "Sun Rune";
            piece.m_description = "Engrave on a standing stone. Within its reach the night gives way and it is day for you, however dark the world beyond. The sky and the light change; the world's creatures keep to the true hour unless the rune is set to rule them too.";
            piece.m_icon = icon;
            var projector = clone.GetComponent(projectorT);
            // Without a projector the glyph is simply not swapped. The icon still uses the
            // texture.
            if (projector != null) glyphField.SetValue(projector, _glyph);

            // Stored before the GarneRia calls, so a throw from them still lets Teardown take
            // out what was added.
            _clone = clone;
            _table = table;
            _registeredPrefabs = nonItemList;
            // The new instance is not kept. It is constructed with BlackForest, SunName and
            // OrigName.
            configsCtor.Invoke(new object[] { Heightmap.Biome.BlackForest, SunName, OrigName });
            // RegisterPrefab is static, so the clone is handed over with a null target.
            registerPrefab.Invoke(null, new object[] { clone });
            // orig was found in this same table, so IndexOf is at least 0. For example, with orig
            // at index 3 the clone goes in at index 4, right after it in the menu.
            int index = table.m_pieces.IndexOf(orig);
            table.m_pieces.Insert(index + 1, clone);
        }
    }
}
