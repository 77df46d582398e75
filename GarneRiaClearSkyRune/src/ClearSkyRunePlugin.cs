/*
 * Adds a Clear Sky Rune to GarneRia's Rune Focus build menu by cloning the Canopy Rune prefab, and
 * calms the local player's weather while they stand near one. Awake binds the config and runs
 * Setup, which finds GarneRia types by reflection, builds and registers the clone and installs
 * Harmony patches; a failure rolls back through Teardown. Each engraved rune adds its
 * ClearSkyRuneController to the static Live list. The EnvMan.FixedUpdate prefix calls
 * Weather.Tick, which checks the player against Live and writes or clears EnvMan.m_debugEnv.
 * Unlock and energy-cost postfixes make the new piece follow the Canopy Rune's rules.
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

namespace GarneRiaClearSkyRune
{
    // Load AFTER GarneRia (hard dependency handles that) and read its metadata for the version check.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(GarneRiaGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class ClearSkyRunePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id, so Teardown unpatches only the patches made under this id.
        /// </summary>
        public const string PluginGuid = "cylevel.GarneRiaClearSkyRune";
        public const string PluginName = "GarneRia - Clear Sky Rune";
        public const string PluginVersion = "1.0.1";

        internal const string GarneRiaGuid = "hyleanlegend.GarneRia";
        /// <summary>
        /// Name of the Canopy Rune prefab that is cloned and whose unlock state the new piece
        /// reuses.
        /// </summary>
        internal const string OrigName = "garneria_CanopyRune";
        internal const string RuneName = "garneria_ClearSkyRune";
        /// <summary>
        /// Instances spawned from the prefab carry Unity's (Clone) suffix, so IsOurPiece accepts
        /// both names.
        /// </summary>
        internal const string RuneCloneName = "garneria_ClearSkyRune(Clone)";
        private const string RuneFocusItemName = "$item_garneria_runefocus";

        /// <summary>
        /// Only major and minor are compared, so any 1.5.x release passes the check.
        /// </summary>
        private const int TestedMajor = 1;
        private const int TestedMinor = 5;

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<string> PreferredEnvironment;
        internal static ConfigEntry<float> EnergyCost;
        internal static ConfigEntry<float> Glow;
        internal static ConfigEntry<bool> AllowUntestedVersion;

        /// <summary>
        /// Static state filled by Setup so Teardown can undo what was added, even after a Setup
        /// that stopped partway.
        /// </summary>
        private static Harmony _harmony;
        private static GameObject _container;
        private static GameObject _clone;
        private static PieceTable _table;
        private static List<GameObject> _registeredPrefabs;
        private static Texture2D _glyph;

        void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. When false the plugin does nothing at all (restart required). Multiplayer: install this add-on on the host (or dedicated server) AND on every client - a server without it permanently deletes engraved Clear Sky Runes when their area loads (unknown prefab); a client without it sees no rune and no effect. Fires going out, rain wear on buildings and weather-gated spawns are decided by whoever owns the object (on a hosted game usually the host) using that player's weather, so they follow the owner's rune state, not each client's.");
            Radius = Config.Bind("General", "Radius", 50f, new ConfigDescription(
                "Radius in metres around the engraved rune inside which the weather is clear for you. Capped at 64: beyond that the rune's zone can be unloaded while you are still inside. Applied per client; changes apply within a second.",
                new AcceptableValueRange<float>(5f, 64f)));
            PreferredEnvironment = Config.Bind("General", "Preferred environment", "",
                "Leave empty to let the rune pick the calmest environment of whatever biome you are in (no rain, ash, storm or darkness; a biome with no dry weather of its own, like the Swamp, gets plain Clear; the Mountain keeps its light snow and Freezing because both of its weathers are freezing). Or name one environment to force everywhere, e.g. Clear. The 'env' console command lists the names; boss and raid weather always wins over the rune.");
            EnergyCost = Config.Bind("General", "Energy cost", 120f, new ConfigDescription(
                "Runic energy needed to engrave the rune. 0 = same as the Canopy Rune (energyCost_garneria_CanopyRune, 70 by default).",
                new AcceptableValueRange<float>(0f, 400f)));
            Glow = Config.Bind("General", "Glow", 1.4f, new ConfigDescription(
                "Brightness of the engraved glyph.",
                new AcceptableValueRange<float>(0f, 3f)));
            AllowUntestedVersion = Config.Bind("Advanced", "Allow untested GarneRia version", false,
                "This add-on was verified against GarneRia 1.5.x. With any other version it stays off unless this is true.");

            // Returns before Setup, so no patch is installed and the prefab is never registered.
            if (!Enabled.Value)
            {
                Log.LogWarning("Clear Sky Rune is OFF on this game instance. If this instance is the host or server, any placed Clear Sky Runes are permanently deleted when their area loads.");
                return;
            }

            // On failure Teardown undoes whatever part of Setup had already run; each of its steps
            // checks for null first.
            try
            {
                Setup();
                Log.LogInfo("Clear Sky Rune registered. Multiplayer: the host/server and every client need this add-on; the weather change is applied per client.");
            }
            catch (Exception e)
            {
                Log.LogError("Setup failed - the Clear Sky Rune will not be available. Nothing else is affected. " + e);
                Teardown();
                Log.LogWarning("If this instance is the host or server, any placed Clear Sky Runes are permanently deleted when their area loads.");
            }
        }

        /// <summary>
        /// Removes the rune and the patches when the plugin object is destroyed.
        /// </summary>
        void OnDestroy()
        {
            Teardown();
        }

        private static void Teardown()
        {
            // Clears the forced weather first, but only if it still holds the value Weather wrote.
            Weather.Release();
            try
            {
                // Removal from the menu and from GarneRia's prefab list is keyed on the clone
                // reference, so other entries are untouched.
                if (_table != null && _clone != null) _table.m_pieces.Remove(_clone);
                if (_registeredPrefabs != null && _clone != null) _registeredPrefabs.Remove(_clone);
                // Destroying the container also destroys the clone prefab parented under it.
                if (_container != null) UnityEngine.Object.Destroy(_container);
            }
            catch (Exception e) { Log.LogWarning("Unregister failed: " + e.Message); }
            _clone = null;
            _container = null;
            _table = null;
            if (_harmony != null)
            {
                List<MethodBase> patched;
                // Copied into a list before unpatching so no live enumeration runs while patches
                // change; if the query throws, nothing is unpatched.
                try { patched = new List<MethodBase>(_harmony.GetPatchedMethods()); }
                catch (Exception) { patched = new List<MethodBase>(); }
                foreach (var m in patched)
                {
                    // Passing PluginGuid removes only this plugin's patches from methods other
                    // mods may also patch.
                    try { _harmony.Unpatch(m, HarmonyPatchType.All, PluginGuid); }
                    catch (Exception e) { Log.LogWarning("Unpatch failed for " + m.Name + ": " + e.Message); }
                }
            }
            // With OrigPiece null the unlock postfix stops overriding results.
            Patches.OrigPiece = null;
        }

        private static void CheckGarneRiaVersion()
        {
            PluginInfo info;
            // PluginInfos is keyed by GUID; Setup refuses to run if GarneRia is not listed there.
            if (!Chainloader.PluginInfos.TryGetValue(GarneRiaGuid, out info) || info == null)
                throw new InvalidOperationException("GarneRia is not loaded");
            Version v = info.Metadata.Version;
            // Example: 1.5.3 passes; 1.6.0 or 2.5.0 needs the Allow untested option or Setup
            // throws.
            if (v.Major == TestedMajor && v.Minor == TestedMinor) return;
            if (AllowUntestedVersion.Value)
            {
                Log.LogWarning("GarneRia " + v + " is untested with this add-on (verified with " + TestedMajor + '.' + TestedMinor + ".x); continuing because the config allows it.");
                return;
            }
            throw new InvalidOperationException("GarneRia " + v + " is untested with this add-on (verified with " + TestedMajor + '.' + TestedMinor + ".x). Set 'Allow untested GarneRia version' to true to try anyway.");
        }

        private static Type RequireType(string name)
        {
            // The Require helpers turn a missing member into an exception, so Setup fails as a
            // whole and Awake rolls it back instead of failing later inside a patch.
            Type t = AccessTools.TypeByName(name);
            if (t == null) throw new InvalidOperationException("GarneRia type not found: " + name);
            return t;
        }

        private static MethodInfo RequireMethod(Type t, string name, Type[] args)
        {
            // A null args array does a name-only lookup.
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
            MethodInfo m = AccessTools.Method(typeof(Patches), name);
            if (m == null) throw new InvalidOperationException("Patch method missing: " + name);
            return new HarmonyMethod(m);
        }

        private static void Setup()
        {
            // Every version check and reflective lookup runs before any Harmony patch is
            // installed, so an incompatible GarneRia aborts before the game's methods are touched.
            CheckGarneRiaVersion();

            Type mod = RequireType("ValheimMod.ValheimMod");
            // isModAwake is a static property, read through its getter with a null target.
            MethodInfo awake = RequireMethod(mod, "get_isModAwake", Type.EmptyTypes);
            // Setup needs GarneRia's own initialisation to have finished.
            if (!(bool)awake.Invoke(null, null)) throw new InvalidOperationException("GarneRia did not finish initialising (isModAwake is false)");

            Type origType = RequireType("ValheimMod.Monobehaviours.CanopyRune");
            Type projType = RequireType("ValheimMod.Monobehaviours.RuneProjector");
            Type unlockManager = RequireType("ValheimMod.UnlockManager");
            Type pieceCfg = RequireType("ValheimMod.GarneriaPieceConfig");
            Type setupHandler = RequireType("ValheimMod.CustomContentSetupHandler");

            MethodInfo isUnlockable = RequireMethod(unlockManager, "isUnlockable", new[] { typeof(Piece) });
            MethodInfo isUnlocked = RequireMethod(unlockManager, "isUnlocked", new[] { typeof(Player), typeof(Piece) });
            MethodInfo getEnergy = RequireMethod(pieceCfg, "getEnergyCost", new[] { typeof(Piece) });
            MethodInfo register = RequireMethod(setupHandler, "RegisterPrefab", new[] { typeof(GameObject) });
            // EnvMan.FixedUpdate is the hook that drives Weather.Tick.
            MethodInfo envUpdate = RequireMethod(typeof(EnvMan), "FixedUpdate", Type.EmptyTypes);
            // Touched by the prefix since v1 - must still exist.
            if (AccessTools.Field(typeof(EnvMan), "m_debugEnv") == null ||
                AccessTools.Method(typeof(Player), "GetCurrentBiomeData") == null ||
                AccessTools.Method(typeof(EnvMan), "GetAvailableEnvironments", new[] { typeof(BiomeSector) }) == null)
                throw new InvalidOperationException("EnvMan / Player weather API changed");
            FieldInfo runeTexField = RequireField(projType, "runeTexture");
            // Stored for the controller, which calls setIntensity on the projector component by
            // reflection.
            ClearSkyRuneController.SetIntensityMethod = RequireMethod(projType, "setIntensity", new[] { typeof(float) });
            ClearSkyRuneController.ProjectorType = projType;

            // Looked up now so its absence fails Setup before the clone is built.
            ConstructorInfo pieceCfgCtor = pieceCfg.GetConstructor(new[] { typeof(Heightmap.Biome), typeof(string), typeof(string) });
            if (pieceCfgCtor == null) throw new InvalidOperationException("GarneriaPieceConfig(Biome, string, string) constructor not found");

            // Static fields, read with a null target; the as-cast yields null on a type mismatch,
            // which is checked next.
            List<GameObject> itemPrefabs = RequireField(setupHandler, "RegisteredItemPrefabs").GetValue(null) as List<GameObject>;
            List<GameObject> nonItemPrefabs = RequireField(setupHandler, "RegisteredNonItemPrefabs").GetValue(null) as List<GameObject>;
            if (itemPrefabs == null || nonItemPrefabs == null) throw new InvalidOperationException("GarneRia's prefab lists have an unexpected type");

            // Bound to GarneRia's own method; the unlock postfix calls it with the Canopy Rune
            // piece, which IsOurPiece rejects, so the postfix returns at once on that nested call.
            Patches.IsUnlockedOriginal = (Func<Player, Piece, bool>)Delegate.CreateDelegate(typeof(Func<Player, Piece, bool>), isUnlocked);

            PieceTable runeFocus = null;
            // The Rune Focus item is matched by its name token; its build piece table is the menu
            // the rune joins.
            foreach (GameObject item in itemPrefabs)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_name == RuneFocusItemName)
                {
                    runeFocus = drop.m_itemData.m_shared.m_buildPieces;
                    break;
                }
            }
            if (runeFocus == null) throw new InvalidOperationException("Rune Focus piece table not found");

            // Take out anything left over from a previous (possibly older) version of this plugin.
            GameObject orig = null;
            // Collected first and removed after, because removing from m_pieces inside its own
            // foreach would throw.
            List<GameObject> stale = new List<GameObject>();
            foreach (GameObject p in runeFocus.m_pieces)
            {
                if (p != null && p.name == RuneName) stale.Add(p);
                else if (p != null && p.name == OrigName) orig = p;
            }
            foreach (GameObject p in stale)
            {
                Log.LogInfo("Replacing a stale Clear Sky Rune entry.");
                runeFocus.m_pieces.Remove(p);
                nonItemPrefabs.Remove(p);
            }
            if (orig == null || orig.GetComponent<Piece>() == null || orig.GetComponent(origType) == null)
                throw new InvalidOperationException("Canopy Rune prefab not found in the Rune Focus piece table");
            // Read by the unlock postfix to give the clone the Canopy Rune's unlock state.
            Patches.OrigPiece = orig.GetComponent<Piece>();

            _glyph = Glyph.Build();
            // Centred pivot at 100 pixels per unit; the same texture also replaces the projector's
            // rune texture below.
            Sprite icon = Sprite.Create(_glyph, new Rect(0, 0, _glyph.width, _glyph.height), new Vector2(0.5f, 0.5f), 100f);

            // The unlock and cost postfixes filter on IsOurPiece, so GarneRia's results for every
            // other piece pass through unchanged.
            _harmony = new Harmony(PluginGuid);
            _harmony.Patch(isUnlockable, postfix: PatchMethod("IsUnlockablePostfix"));
            _harmony.Patch(isUnlocked, postfix: PatchMethod("IsUnlockedPostfix"));
            _harmony.Patch(getEnergy, postfix: PatchMethod("EnergyCostPostfix"));
            _harmony.Patch(envUpdate, prefix: PatchMethod("EnvManFixedUpdatePrefix"));

            _container = new GameObject("GarneRiaClearSkyRune_Prefabs");
            // An inactive parent keeps the clone inactive, so its components do not run as a live
            // scene object; DontDestroyOnLoad keeps it across scene changes.
            _container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_container);

            GameObject clone = UnityEngine.Object.Instantiate(orig, _container.transform);
            clone.name = RuneName;
            Component origC = clone.GetComponent(origType);
            // DestroyImmediate rather than Destroy, so the Canopy Rune component, its Demister and
            // its particle force field are gone before the check below and before the controller
            // is added.
            if (origC != null) UnityEngine.Object.DestroyImmediate(origC);
            Demister dem = clone.GetComponent<Demister>();
            if (dem != null) UnityEngine.Object.DestroyImmediate(dem);
            ParticleSystemForceField ff = clone.GetComponent<ParticleSystemForceField>();
            if (ff != null) UnityEngine.Object.DestroyImmediate(ff);
            if (clone.GetComponent(origType) != null) throw new InvalidOperationException("Could not remove the CanopyRune component from the clone");
            clone.AddComponent<ClearSkyRuneController>();

            Piece piece = clone.GetComponent<Piece>();
            piece.m_name = "Clear Sky Rune";
            piece.m_description = "Engrave on a standing stone. Within its reach the weather stays fair for you: no rain, ash or storm, whatever rages beyond. The wrath of a boss or a raid still darkens the sky.";
            piece.m_icon = icon;

            Component proj = clone.GetComponent(projType);
            // Only the projector's rune texture is swapped for the generated glyph; the rest of
            // the projector stays as cloned.
            if (proj != null) runeTexField.SetValue(proj, _glyph);

            _clone = clone;
            _table = runeFocus;
            _registeredPrefabs = nonItemPrefabs;

            // The constructed object is discarded; the call is made only for what
            // GarneriaPieceConfig's constructor does with these arguments.
            pieceCfgCtor.Invoke(new object[] { Heightmap.Biome.BlackForest, RuneName, OrigName });
            // Teardown later removes the clone from the non-item prefab list read above.
            register.Invoke(null, new object[] { clone });

            // Shows up in the Rune Focus build menu right after the Canopy Rune.
            int idx = runeFocus.m_pieces.IndexOf(orig);
            // orig was found in this same list, so idx is at least 0.
            runeFocus.m_pieces.Insert(idx + 1, clone);
        }
    }

    /// <summary>
    /// Component added to the rune prefab; every live, non-ghost instance is an anchor that Weather
    /// measures the player's distance against, and it keeps the projector glow in step with the
    /// Glow setting.
    /// </summary>
    public class ClearSkyRuneController : MonoBehaviour
    {
        /// <summary>
        /// Shared with Weather.Inside, which also prunes destroyed entries from it.
        /// </summary>
        internal static readonly List<ClearSkyRuneController> Live = new List<ClearSkyRuneController>();

        internal static MethodInfo SetIntensityMethod;
        internal static Type ProjectorType;

        private Component _projector;
        private float _nextCheck;
        private bool _ghost;

        void Awake()
        {
            // Captured at Awake; instances created while ZNetView.m_forceDisableInit is set never
            // join Live or update the glow, so they clear no weather.
            _ghost = ZNetView.m_forceDisableInit;
        }

        void OnEnable()
        {
            // Contains guards against a double add when the component is enabled again.
            if (!_ghost && !Live.Contains(this)) Live.Add(this);
        }

        void OnDisable()
        {
            // Disabled or destroyed runes stop counting at once.
            Live.Remove(this);
        }

        void Start()
        {
            if (_ghost) return;
            Apply();
        }

        void Update()
        {
            if (_ghost || Time.time < _nextCheck) return;
            // Throttles Apply to once a second.
            _nextCheck = Time.time + 1f;
            Apply();
        }

        // The glow is property-based, so a changed Glow config value takes effect within a second.
        private float _appliedGlow = -1f;

        private void Apply()
        {
            try
            {
                // Falls back to the config default if the entry was never bound.
                float glow = ClearSkyRunePlugin.Glow != null ? ClearSkyRunePlugin.Glow.Value : 1.4f;
                // The start value of -1 is outside the 0 to 3 range, so the first call always
                // applies; later calls invoke setIntensity only after the value changes. Example:
                // Glow 1.4 is applied once, then nothing happens until it is set to, say, 2.
                if (glow != _appliedGlow && SetIntensityMethod != null && ProjectorType != null)
                {
                    // Cached after the first lookup; if no projector is found, _appliedGlow stays
                    // unchanged and the lookup is retried each second.
                    if (_projector == null) _projector = GetComponent(ProjectorType);
                    if (_projector != null)
                    {
                        SetIntensityMethod.Invoke(_projector, new object[] { glow });
                        _appliedGlow = glow;
                    }
                }
            }
            catch (Exception e)
            {
                // MethodInfo.Invoke wraps the target's exception in a TargetInvocationException,
                // so the inner one is logged when present.
                Exception inner = e.InnerException ?? e;
                ClearSkyRunePlugin.Log.LogWarning("Clear Sky Rune update failed: " + inner.GetType().Name + ": " + inner.Message);
                // Backs off for 30 seconds after a failure instead of logging every second.
                _nextCheck = Time.time + 30f;
            }
        }
    }

    /// <summary>
    /// Owns EnvMan.m_debugEnv, the forced environment, for the local player: sets it while the
    /// player is near a live rune and clears it only if it still holds the value written here.
    /// </summary>
    internal static class Weather
    {
        /// <summary>
        /// _owning means the current m_debugEnv was written here; _yielded means something else
        /// replaced it while owned, and stays set until the player leaves every rune's reach.
        /// </summary>
        private static bool _owning;
        private static bool _yielded;
        private static EnvMan _env;
        private static string _lastWritten = "";
        /// <summary>
        /// Pick's cache: the chosen name is reused for the same biome for up to one second.
        /// </summary>
        private static float _nextPick;
        private static Heightmap.Biome _pickedBiome = Heightmap.Biome.None;
        private static string _picked = "";
        /// <summary>
        /// Last bad override name, so the warning is logged once per distinct value.
        /// </summary>
        private static string _badName;

        /// <summary>
        /// Case-insensitive lookup that returns the environment's own spelling, or null if none
        /// matches; e.g. 'clear' returns the stored 'Clear' if that exists.
        /// </summary>
        private static string Canonical(EnvMan env, string name)
        {
            List<EnvSetup> all = env.m_environments;
            if (all != null)
                for (int i = 0; i < all.Count; ++i)
                    if (all[i] != null && string.Equals(all[i].m_name, name, StringComparison.OrdinalIgnoreCase))
                        return all[i].m_name;
            return null;
        }

        private static bool Inside(Vector3 pos)
        {
            // Distance is taken on the XZ plane, so height is ignored. Example: rune at x=0, z=0
            // and player at x=30, z=40 gives 50, inside at the default Radius of 50.
            float r = ClearSkyRunePlugin.Radius.Value;
            var runes = ClearSkyRuneController.Live;
            // Walks backwards so RemoveAt does not skip entries; the null test uses Unity's check,
            // so destroyed controllers are dropped here.
            for (int i = runes.Count - 1; i >= 0; --i)
            {
                ClearSkyRuneController rune = runes[i];
                if (rune == null) { runes.RemoveAt(i); continue; }
                if (Utils.DistanceXZ(rune.transform.position, pos) <= r) return true;
            }
            return false;
        }

        private static float Score(EnvSetup env)
        {
            // Lower is calmer. Example: a wet environment with full rain cloud alpha and two
            // particle systems scores 100 + 10 + 8 = 118; a dry one with clear in its name and no
            // particles scores -5.
            float s = 0f;
            if (env.m_isWet) s += 100f;
            if (env.m_alwaysDark) s += 50f;
            if (env.m_isFreezing) s += 20f;
            if (env.m_isFreezingAtNight) s += 3f;
            if (env.m_isCold) s += 2f;
            s += Mathf.Clamp01(env.m_rainCloudAlpha) * 10f;
            s += (env.m_psystems != null ? env.m_psystems.Length : 0) * 4f;
            // Small bonus that breaks near-ties toward environments named clear.
            if (env.m_name != null && env.m_name.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0) s -= 5f;
            return s;
        }

        private static string Pick(EnvMan env, Player player)
        {
            // Optional hard override.
            string ov = ClearSkyRunePlugin.PreferredEnvironment.Value;
            // A valid override bypasses the biome cache entirely.
            if (!string.IsNullOrEmpty(ov))
            {
                string canon = Canonical(env, ov.Trim());
                if (canon != null) return canon;
                if (_badName != ov) { _badName = ov; ClearSkyRunePlugin.Log.LogWarning("Preferred environment '" + ov + "' does not exist - using the biome's calmest environment instead."); }
            }

            BiomeSector biome = player.GetCurrentBiomeData();
            Heightmap.Biome b = biome != null ? biome.Biome : Heightmap.Biome.None;
            // Cache hit only for the same biome, within the second, with a non-empty earlier pick.
            if (b == _pickedBiome && Time.time < _nextPick && !string.IsNullOrEmpty(_picked)) return _picked;
            _nextPick = Time.time + 1f;
            _pickedBiome = b;

            string best = "";
            float bestScore = float.MaxValue;
            // Only environments the game lists for this biome sector are considered.
            List<EnvEntry> all = biome != null ? env.GetAvailableEnvironments(biome) : null;
            if (all != null)
            {
                Vector3 pos = player.transform.position;
                bool ash = WorldGenerator.IsAshlands(pos.x, pos.z);
                bool north = WorldGenerator.IsDeepnorth(pos.x, pos.z);
                foreach (EnvEntry entry in all)
                {
                    if (entry == null) continue;
                    // Ashlands and Deep North override entries are skipped unless the player
                    // stands in that region.
                    if (entry.m_ashlandsOverride && !ash) continue;
                    if (entry.m_deepnorthOverride && !north) continue;
                    EnvSetup envSetup = entry.m_env;
                    if (envSetup == null || string.IsNullOrEmpty(envSetup.m_name)) continue;
                    float s = Score(envSetup);
                    // Strict less-than keeps the first entry on a tie.
                    if (s < bestScore) { bestScore = s; best = envSetup.m_name; }
                }
            }

            // Any wet or always-dark environment scores at least 50, so such a best is replaced. A
            // freezing environment with two particle systems, 20 + 8 = 28, stays below and is
            // kept.
            if (string.IsNullOrEmpty(best) || bestScore >= 50f)
            {
                // No environment of its own, or only wet or dark ones: plain Clear.
                string clear = Canonical(env, "Clear");
                // If Clear exists it is used; if not, a non-empty best is kept, and only an empty
                // best falls back to the literal name.
                if (clear != null || string.IsNullOrEmpty(best)) best = clear != null ? clear : "Clear";
            }

            _picked = best;
            return best;
        }

        internal static void Tick(EnvMan env)
        {
            // A different EnvMan resets all state, since ownership of the old instance's field
            // says nothing about the new one.
            if (!ReferenceEquals(env, _env))
            {
                _env = env;
                _owning = false;
                _yielded = false;
                _lastWritten = "";
                _pickedBiome = Heightmap.Biome.None;
                _picked = "";
            }

            Player player = Player.m_localPlayer;
            // Interiors, a missing ZNet instance or an empty Live list all count as outside, so
            // the forced weather is released.
            bool inside = player != null && ZNet.instance != null && !player.InInterior()
                && ClearSkyRuneController.Live.Count > 0 && Inside(player.transform.position);

            // Someone else changed the forced weather (console command, event): stop owning and
            // leave it alone until the player has left the rune's reach.
            if (_owning && (env.m_debugEnv == null || env.m_debugEnv != _lastWritten)) { _owning = false; _yielded = true; _lastWritten = ""; return; }

            if (!inside)
            {
                // Leaving the reach clears _yielded, so the rune can take over again on the next
                // entry.
                _yielded = false;
                Release(env);
                return;
            }

            if (!_owning)
            {
                // Never overwrites forced weather it did not write, and stays off after yielding.
                if (_yielded || !string.IsNullOrEmpty(env.m_debugEnv)) return;
            }

            string ovEvent = RandEventSystem.instance != null ? RandEventSystem.instance.GetEnvOverride() : null;
            if (string.IsNullOrEmpty(ovEvent) && PersistentEventSystem.instance != null)
                ovEvent = PersistentEventSystem.instance.GetEnvironmentOverride();
            // Random or persistent event weather takes precedence: the rune's value is released
            // and nothing is written.
            if (!string.IsNullOrEmpty(ovEvent)) { Release(env); return; }

            string want = Pick(env, player);
            // Compared first so the field is written only when the pick changes.
            if (env.m_debugEnv != want) env.m_debugEnv = want;
            _lastWritten = want;
            _owning = true;
        }

        internal static void Release(EnvMan env)
        {
            // Clears the field only when it still holds the value written here, so forced weather
            // from another source survives.
            if (_owning && env != null && env.m_debugEnv == _lastWritten) env.m_debugEnv = "";
            _owning = false;
            _lastWritten = "";
        }

        /// <summary>
        /// EnvMan.instance may be null, which the overload above tolerates.
        /// </summary>
        internal static void Release() { Release(EnvMan.instance); }
    }

    /// <summary>
    /// Harmony patch bodies, found by name through PatchMethod; each unlock and cost postfix acts
    /// only on pieces whose GameObject name matches the rune prefab or its instance name.
    /// </summary>
    public static class Patches
    {
        internal static Piece OrigPiece;
        internal static Func<Player, Piece, bool> IsUnlockedOriginal;

        private static bool _failed;

        private static bool IsOurPiece(Piece piece)
        {
            if (piece == null) return false;
            string n = piece.gameObject.name;
            return n == ClearSkyRunePlugin.RuneName || n == ClearSkyRunePlugin.RuneCloneName;
        }

        public static void IsUnlockablePostfix(Piece piece, ref bool __result)
        {
            // Only ever turns false into true, and only for this rune.
            if (!__result && IsOurPiece(piece)) __result = true;
        }

        // Same unlock condition as the Canopy Rune.
        public static void IsUnlockedPostfix(Player player, Piece piece, ref bool __result)
        {
            // Replaces the result with the Canopy Rune's unlock state for the same player.
            if (!IsOurPiece(piece) || OrigPiece == null || IsUnlockedOriginal == null) return;
            __result = IsUnlockedOriginal(player, OrigPiece);
        }

        // Configured runic energy cost; 0 keeps GarneRia's own value.
        public static void EnergyCostPostfix(Piece piece, ref float __result)
        {
            if (!IsOurPiece(piece)) return;
            // Zero keeps GarneRia's value. Only a positive setting replaces it.
            if (ClearSkyRunePlugin.EnergyCost != null && ClearSkyRunePlugin.EnergyCost.Value > 0f)
                __result = ClearSkyRunePlugin.EnergyCost.Value;
        }

        public static void EnvManFixedUpdatePrefix(EnvMan __instance)
        {
            // _failed is static, so one error disables weather handling for the rest of the
            // process.
            if (_failed || __instance == null) return;
            // The prefix returns void, so EnvMan.FixedUpdate always runs afterwards with whatever
            // m_debugEnv Tick left.
            try { Weather.Tick(__instance); }
            catch (Exception e)
            {
                _failed = true;
                // Releases any forced weather this code wrote before giving up.
                Weather.Release(__instance);
                ClearSkyRunePlugin.Log.LogError("Clear Sky Rune weather disabled for this session after an error: " + e);
            }
        }

    }
}
