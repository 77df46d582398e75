/*
 * Adds a "Wisp Rune" to GarneRia by cloning its Canopy Rune prefab, replacing the clone's rune
 * behaviour with WispRuneController, retuning its Demister and force field, giving it a drawn
 * glyph, and inserting it right after the original in the Rune Focus piece table. Setup runs only
 * if GarneRia's version passes and its mod reports itself awake. It resolves every GarneRia type
 * and member by reflection before changing anything. Harmony postfixes on GarneRia's unlock and
 * energy-cost methods make the clone share the Canopy Rune's unlock state and use the configured
 * cost. Static fields hold everything Setup creates or changes, so Teardown can undo it after a
 * failure or on destroy.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GarneRiaWispRune
{
    // Add-on for GarneRia (hyleanlegend.GarneRia): a second engraveable rune, the "Wisp Rune", cloned from the
    // Canopy Rune, that holds back Mistlands mist over a configurable radius.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(GarneRiaGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class WispRunePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance id, which Teardown passes to Unpatch so that only
        /// this plugin's patches are removed.
        /// </summary>
        public const string PluginGuid = "cylevel.GarneRiaWispRune";
        public const string PluginName = "GarneRia - Wisp Rune";
        public const string PluginVersion = "1.0.1";
        internal const string GarneRiaGuid = "hyleanlegend.GarneRia";

        /// <summary>
        /// OrigName is the template looked up in the piece table; WispName is given to the clone
        /// and matched by Patches.
        /// </summary>
        internal const string OrigName = "garneria_CanopyRune";
        internal const string WispName = "garneria_WispRune";
        internal const string WispCloneName = WispName + "(Clone)";
        /// <summary>
        /// Compared with ItemDrop shared m_name to find the Rune Focus item, whose m_buildPieces is
        /// the table the clone joins.
        /// </summary>
        private const string RuneFocusItemName = "$item_garneria_runefocus";
        /// <summary>
        /// Only the major and minor numbers are checked, so GarneRia 1.5.3 passes while 1.6.0 needs
        /// AllowUntestedVersion.
        /// </summary>
        private const int TestedMajor = 1;
        private const int TestedMinor = 5;

        /// <summary>
        /// These are null until Awake binds them, which is why the controller and Patches check
        /// them for null before reading.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> EnergyCost;
        internal static ConfigEntry<float> Glow;
        internal static ConfigEntry<bool> AllowUntestedVersion;

        /// <summary>
        /// Non-null only once Setup has passed every lookup, so Teardown can tell whether any
        /// patching happened.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// An inactive, scene-persistent parent for the clone: a prefab instantiated under it stays
        /// inactive, so its components do not run until the game instantiates it as a placed piece.
        /// </summary>
        private static GameObject _container;
        private static GameObject _clone;
        private static PieceTable _table;
        /// <summary>
        /// GarneRia's non-item prefab list, kept so Teardown can remove the clone from it.
        /// </summary>
        private static List<GameObject> _registeredPrefabs;
        /// <summary>
        /// One texture serves both as the build-menu icon and as the projected rune texture.
        /// </summary>
        private static Texture2D _glyph;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. When false the plugin does nothing at all (restart required). Multiplayer: install this add-on on " +
                "the host (or dedicated server) AND on every client - a server without it permanently deletes engraved Wisp Runes " +
                "when their area loads (unknown prefab); a client without it sees no rune and full mist.");
            // The config range already limits input to 2–100, and WispRuneController clamps again
            // when it applies the value.
            Radius = Config.Bind("General", "Radius", 50f,
                new ConfigDescription(
                    "Radius in metres around the engraved rune in which Mistlands mist is held back. For scale: the Wisplight clears 15 m, " +
                    "a Wisp Torch 24 m, the large Dvergr demister 30 m. Changes apply to placed runes within a second. Applied per client " +
                    "(not synced by GarneRia), so use the same value on every machine. The mist emitter does CPU work proportional to the " +
                    "radius squared, which is why the range is capped.",
                    new AcceptableValueRange<float>(2f, 100f)));
            EnergyCost = Config.Bind("General", "Energy cost", 100f,
                new ConfigDescription(
                    "Runic energy needed to engrave the rune. 0 = same as the Canopy Rune (GarneRia's energyCost_garneria_CanopyRune, 70 " +
                    "by default).",
                    new AcceptableValueRange<float>(0f, 400f)));
            Glow = Config.Bind("General", "Glow", 1.2f,
                new ConfigDescription(
                    "Brightness of the engraved glyph (the Canopy Rune uses 0.5 idle, 1.3 active).",
                    new AcceptableValueRange<float>(0f, 3f)));
            AllowUntestedVersion = Config.Bind("Advanced", "Allow untested GarneRia version", false,
                "This add-on was verified against GarneRia " + TestedMajor + "." + TestedMinor +
                ".x. With any other version it stays off unless this is true.");

            // Returning here leaves GarneRia untouched: no patches, no clone and no table entry.
            if (!Enabled.Value)
            {
                Log.LogWarning("Wisp Rune is OFF on this game instance. If this instance is the host or server, any placed Wisp Runes " +
                    "are permanently deleted when their area loads.");
                return;
            }

            // Any exception from Setup, including a failed lookup or version check, leads to
            // Teardown, which reverts whatever part had already been applied.
            try
            {
                Setup();
                Log.LogInfo("Wisp Rune registered. Multiplayer: the host/server and every client need this add-on; Radius, Glow and " +
                    "Energy cost come from each client's own config.");
            }
            catch (Exception e)
            {
                Log.LogError("Setup failed - the Wisp Rune will not be available. Nothing else is affected. " + e);
                Teardown();
                Log.LogWarning("If this instance is the host or server, any placed Wisp Runes are permanently deleted when their area loads.");
            }
        }

        private void OnDestroy()
        {
            Teardown();
        }

        /// <summary>
        /// Reverses Setup step by step, guarding each step with a null check so it works after a
        /// partial Setup and when run a second time, as happens when Awake's catch runs it and
        /// OnDestroy runs it again. Destroying the container also destroys the clone, its child.
        /// </summary>
        private static void Teardown()
        {
            try
            {
                if (_table != null && _clone != null)
                    _table.m_pieces.Remove(_clone);
                if (_registeredPrefabs != null && _clone != null)
                    _registeredPrefabs.Remove(_clone);
                if (_container != null)
                    UnityEngine.Object.Destroy(_container);
            }
            catch (Exception e) { Log.LogWarning("Unregister failed: " + e.Message); }
            _clone      = null;
            _container  = null;
            _table      = null;
            if (_harmony != null)
            {
                List<MethodBase> methods;
                // The patched methods are copied into a list before unpatching begins, and a
                // failure to read them leaves nothing to unpatch instead of throwing.
                try { methods = new List<MethodBase>(_harmony.GetPatchedMethods()); }
                catch (Exception) { methods = new List<MethodBase>(); }
                foreach (MethodBase m in methods)
                {
                    // Each method is unpatched on its own so that one failure does not leave the
                    // rest patched.
                    try { _harmony.Unpatch(m, HarmonyPatchType.All, PluginGuid); }
                    catch (Exception e) { Log.LogWarning("Unpatch failed for " + m.Name + ": " + e.Message); }
                }
            }
            // With OrigPiece cleared, IsUnlockedPostfix stops redirecting even if GarneRia still
            // calls the patched method.
            Patches.OrigPiece = null;
        }

        private static void CheckGarneRiaVersion()
        {
            PluginInfo info;
            // The version comes from BepInEx's loaded plugin metadata; an absent entry counts as a
            // hard failure.
            if (!Chainloader.PluginInfos.TryGetValue(GarneRiaGuid, out info) || info == null)
                throw new InvalidOperationException("GarneRia is not loaded");
            Version v = info.Metadata.Version;
            if (v.Major == TestedMajor && v.Minor == TestedMinor)
                return;
            if (AllowUntestedVersion.Value)
            {
                Log.LogWarning("GarneRia " + v + " is untested with this add-on (verified with " + TestedMajor + "." + TestedMinor +
                    ".x); continuing because the config allows it.");
                return;
            }
            throw new InvalidOperationException("GarneRia " + v + " is untested with this add-on (verified with " + TestedMajor + "." +
                TestedMinor + ".x). Set 'Allow untested GarneRia version' to true to try anyway.");
        }

        // ------------------------------------------------------------------ reflection plumbing (all fail loud)

        private static Type RequireType(string name)
        {
            // The lookups below throw instead of returning null, so Setup stops at the first
            // missing member and the catch in Awake reverts it.
            Type t = AccessTools.TypeByName(name);
            if (t == null) throw new InvalidOperationException("GarneRia type not found: " + name);
            return t;
        }

        private static MethodInfo RequireMethod(Type t, string name, Type[] args)
        {
            // A null argument list makes the lookup match by name only; the callers here all pass
            // explicit signatures.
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
            // Postfixes are found by name on Patches, so renaming one there without renaming it
            // here makes Setup throw.
            MethodInfo m = AccessTools.Method(typeof(Patches), name);
            if (m == null) throw new InvalidOperationException("Patch method missing: " + name);
            return new HarmonyMethod(m);
        }

        // ------------------------------------------------------------------ setup

        private static void Setup()
        {
            // Order matters: the version and readiness checks and every lookup come before the
            // first Patch call, so a failure at any of them leaves GarneRia unchanged.
            CheckGarneRiaVersion();

            Type valheimMod = RequireType("ValheimMod.ValheimMod");
            // isModAwake is a static property, so its getter is invoked with no instance and no
            // arguments.
            if (!(bool)RequireMethod(valheimMod, "get_isModAwake", Type.EmptyTypes).Invoke(null, null))
                throw new InvalidOperationException("GarneRia did not finish initialising (isModAwake is false)");

            Type canopyRune     = RequireType("ValheimMod.Monobehaviours.CanopyRune");
            Type runeProjector  = RequireType("ValheimMod.Monobehaviours.RuneProjector");
            Type unlockManager  = RequireType("ValheimMod.UnlockManager");
            Type pieceConfig    = RequireType("ValheimMod.GarneriaPieceConfig");
            Type setupHandler   = RequireType("ValheimMod.CustomContentSetupHandler");

            // All GarneRia members are resolved before anything is patched or registered, so a
            // missing one throws while nothing has changed yet.
            MethodInfo mIsUnlockable = RequireMethod(unlockManager, "isUnlockable", new[] { typeof(Piece) });
            MethodInfo mIsUnlocked   = RequireMethod(unlockManager, "isUnlocked", new[] { typeof(Player), typeof(Piece) });
            MethodInfo mEnergy       = RequireMethod(pieceConfig, "getEnergyCost", new[] { typeof(Piece) });
            MethodInfo mRegister     = RequireMethod(setupHandler, "RegisterPrefab", new[] { typeof(GameObject) });
            FieldInfo  fRuneTexture  = RequireField(runeProjector, "runeTexture");

            MethodInfo mSetIntensity = RequireMethod(runeProjector, "setIntensity", new[] { typeof(float) });
            // These statics are set before the clone gets its controller, so every controller
            // finds them already filled.
            WispRuneController.SetIntensityMethod = mSetIntensity;
            WispRuneController.ProjectorType = runeProjector;

            ConstructorInfo ctor = pieceConfig.GetConstructor(new[] { typeof(Heightmap.Biome), typeof(string), typeof(string) });
            if (ctor == null)
                throw new InvalidOperationException("GarneriaPieceConfig(Biome, string, string) constructor not found");

            // Both are static fields; the "as" cast yields null for any other type, which the
            // check below turns into an error.
            List<GameObject> regItems = RequireField(setupHandler, "RegisteredItemPrefabs").GetValue(null) as List<GameObject>;
            List<GameObject> regNon   = RequireField(setupHandler, "RegisteredNonItemPrefabs").GetValue(null) as List<GameObject>;
            if (regItems == null || regNon == null)
                throw new InvalidOperationException("GarneRia's prefab lists have an unexpected type");

            // Because the call passes the Canopy piece, IsUnlockedPostfix leaves that result
            // alone, so calling this delegate from inside the postfix cannot recurse.
            Patches.IsUnlockedOriginal = (Func<Player, Piece, bool>)Delegate.CreateDelegate(
                typeof(Func<Player, Piece, bool>), mIsUnlocked);

            // The Rune Focus piece table.
            PieceTable table = null;
            // The first registered item whose shared name matches the Rune Focus supplies the
            // table; any later match is ignored.
            foreach (GameObject go in regItems)
            {
                ItemDrop itemDrop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null &&
                    itemDrop.m_itemData.m_shared.m_name == RuneFocusItemName)
                {
                    table = itemDrop.m_itemData.m_shared.m_buildPieces;
                    break;
                }
            }
            if (table == null) throw new InvalidOperationException("Rune Focus piece table not found");

            // The Canopy Rune prefab is the template we clone.
            GameObject orig = null;
            // Entries already carrying the Wisp name are removed from both the table and
            // GarneRia's list, so the table ends up with exactly one Wisp Rune.
            var stale = new List<GameObject>();
            foreach (GameObject go in table.m_pieces)
            {
                if (go != null && go.name == WispName) stale.Add(go);
                else if (go != null && go.name == OrigName) orig = go;
            }
            foreach (GameObject go in stale)
            {
                Log.LogInfo("Replacing a stale Wisp Rune entry.");
                table.m_pieces.Remove(go);
                regNon.Remove(go);
            }

            // All four components are required here because later steps use the Piece, Demister
            // and force field without null checks.
            if (orig == null || orig.GetComponent<Piece>() == null || orig.GetComponent(canopyRune) == null ||
                orig.GetComponent<Demister>() == null || orig.GetComponent<ParticleSystemForceField>() == null)
            {
                throw new InvalidOperationException("Canopy Rune prefab (with Demister + ParticleSystemForceField) not found in the Rune Focus piece table");
            }
            Patches.OrigPiece = orig.GetComponent<Piece>();

            _glyph = Glyph.Build();
            // Pivot at the centre, 100 pixels per unit; the icon uses the full 512×512 glyph.
            Sprite icon = Sprite.Create(_glyph, new Rect(0, 0, _glyph.width, _glyph.height),
                new Vector2(0.5f, 0.5f), 100f);

            _harmony = new Harmony(PluginGuid);
            _harmony.Patch(mIsUnlockable, postfix: PatchMethod("IsUnlockablePostfix"));
            _harmony.Patch(mIsUnlocked, postfix: PatchMethod("IsUnlockedPostfix"));
            _harmony.Patch(mEnergy, postfix: PatchMethod("EnergyCostPostfix"));

            // The container is deactivated before it becomes a parent, so the clone created under
            // it is inactive from the start.
            _container = new GameObject("GarneRiaWispRune_Prefabs");
            _container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_container);

            GameObject clone = UnityEngine.Object.Instantiate(orig, _container.transform);
            clone.name = WispName;

            // Drop the Canopy Rune's own behaviour; the clone keeps the stock Demister.
            Component cr = clone.GetComponent(canopyRune);
            // DestroyImmediate removes the component now, whereas Destroy waits until the frame
            // ends and the check on the next line would still find it.
            if (cr != null) UnityEngine.Object.DestroyImmediate(cr);
            if (clone.GetComponent(canopyRune) != null) throw new InvalidOperationException("Could not remove the CanopyRune component from the clone");
            clone.AddComponent<WispRuneController>();

            Demister dem = clone.GetComponent<Demister>();
            ParticleSystemForceField field = clone.GetComponent<ParticleSystemForceField>();

            // The Demister belongs to the clone's own copy of the components, so these changes
            // leave the Canopy Rune prefab as it was.
            dem.m_disableForcefieldDelay = 5f;

            // A slight constant negative gravity with zero focus replaces the template's
            // force-field settings; the controller sets endRange separately from Radius.
            field.gravity = new ParticleSystem.MinMaxCurve(-0.05f);
            field.gravityFocus = 0f;

            Piece piece = clone.GetComponent<Piece>();
            // These strings are shown as written, with no localisation tokens, unlike GarneRia's
            // "$item_" names.
            piece.m_name = "Wisp Rune";
            piece.m_description = "Engrave on a standing stone. Holds back the mist for a wide stretch around it, like a great unseen wisp.";
            piece.m_icon = icon;

            Component rp = clone.GetComponent(runeProjector);
            // The glyph goes into the projector's private field by reflection; a clone without a
            // projector keeps no glyph.
            if (rp != null) fRuneTexture.SetValue(rp, _glyph);

            // Stored before calling into GarneRia, so that if registration throws, Teardown can
            // still pull the clone out of the table and list.
            _clone = clone;
            _table = table;
            _registeredPrefabs = regNon;
            // The new instance is discarded; the constructor is called only for what it does
            // inside GarneRia.
            ctor.Invoke(new object[] { Heightmap.Biome.BlackForest, WispName, OrigName });
            // GarneRia's RegisterPrefab is static and is handed the inactive clone.
            mRegister.Invoke(null, new object[] { clone });
            // orig was found in this table above, so idx is at least 0 and the clone sits right
            // after the Canopy Rune.
            int idx = table.m_pieces.IndexOf(orig);
            table.m_pieces.Insert(idx + 1, clone);
        }
    }

    // Applies the configured radius and glow to an engraved Wisp Rune, rechecking once a second; placement ghosts stay inert.
    public class WispRuneController : MonoBehaviour
    {
        /// <summary>
        /// Filled by Setup through reflection; while they are null, Apply skips the glow step.
        /// </summary>
        internal static MethodInfo SetIntensityMethod;
        internal static Type ProjectorType;

        private Demister _demister;
        private ParticleSystemForceField _field;
        private Component _projector;
        /// <summary>
        /// Starts at 0, so the first Update after Start also runs Apply.
        /// </summary>
        private float _nextCheck;
        private bool _ghost;
        /// <summary>
        /// -1 lies outside both config ranges, so the first Apply always writes radius and glow.
        /// </summary>
        private float _appliedRadius = -1f;
        private float _appliedGlow = -1f;

        private void Awake()
        {
            _demister = GetComponent<Demister>();
            _field = GetComponent<ParticleSystemForceField>();

            // Placement ghosts are created with network init disabled; keep their Demister off.
            _ghost = ZNetView.m_forceDisableInit;
            if (_ghost && _demister != null) _demister.enabled = false;
        }

        private void Start()
        {
            if (!_ghost) Apply();
        }

        private void Update()
        {
            // Throttles Apply to about once a second; a config change reaches placed runes within
            // that time.
            if (_ghost || Time.time < _nextCheck) return;
            _nextCheck = Time.time + 1f;
            Apply();
        }

        private void Apply()
        {
            try
            {
                // Clamped to the same 2–100 range as the config; 50 is used if the config was
                // never bound.
                float radius = WispRunePlugin.Radius != null ? Mathf.Clamp(WispRunePlugin.Radius.Value, 2f, 100f) : 50f;
                // Writes happen only when the value changed, so steady frames cost just a
                // comparison.
                if (_field != null && radius != _appliedRadius)
                {
                    _field.endRange = radius;
                    _appliedRadius = radius;
                }

                float glow = WispRunePlugin.Glow != null ? WispRunePlugin.Glow.Value : 1.2f;
                if (glow != _appliedGlow && SetIntensityMethod != null && ProjectorType != null)
                {
                    // The projector is looked up once and cached; if it is missing, _appliedGlow
                    // stays -1 and the lookup is retried on each Apply.
                    if (_projector == null) _projector = GetComponent(ProjectorType);
                    if (_projector != null)
                    {
                        // Invoke wraps any exception thrown by setIntensity, which is why the
                        // catch reports the InnerException.
                        SetIntensityMethod.Invoke(_projector, new object[] { glow });
                        _appliedGlow = glow;
                    }
                }
            }
            catch (Exception e)
            {
                Exception cause = e.InnerException != null ? e.InnerException : e;
                WispRunePlugin.Log.LogWarning("Wisp Rune update failed: " + cause.GetType().Name + ": " + cause.Message);
                _nextCheck = Time.time + 30f; // back off so an incompatibility does not spam
            }
        }
    }

    // Postfixes that make GarneRia unlock the Wisp Rune together with the Canopy Rune and apply the configured energy cost.
    public static class Patches
    {
        internal static Piece OrigPiece;
        internal static Func<Player, Piece, bool> IsUnlockedOriginal;

        /// <summary>
        /// Matches both the prefab name and the instance name Unity gives placed copies, e.g.
        /// "garneria_WispRune(Clone)".
        /// </summary>
        private static bool IsWispPiece(Piece piece)
        {
            if (piece == null) return false;
            string n = piece.gameObject.name;
            return n == WispPieceName || n == (WispPieceName + "(Clone)");
        }

        /// <summary>
        /// Only ever raises false to true, leaving GarneRia's answer for every other piece as it
        /// was.
        /// </summary>
        public static void IsUnlockablePostfix(Piece piece, ref bool __result)
        {
            if (!__result && IsWispPiece(piece)) __result = true;
        }

        /// <summary>
        /// For the Wisp piece, GarneRia's own answer is replaced by the Canopy Rune's unlock state
        /// for the same player.
        /// </summary>
        public static void IsUnlockedPostfix(Player player, Piece piece, ref bool __result)
        {
            if (IsWispPiece(piece) && OrigPiece != null && IsUnlockedOriginal != null)
                __result = IsUnlockedOriginal(player, OrigPiece);
        }

        public static void EnergyCostPostfix(Piece piece, ref float __result)
        {
            // A cost of 0 keeps GarneRia's own result, which is the Canopy cost according to the
            // config text.
            if (IsWispPiece(piece) && WispRunePlugin.EnergyCost != null && WispRunePlugin.EnergyCost.Value > 0f)
                __result = WispRunePlugin.EnergyCost.Value;
        }

        /// <summary>
        /// Must equal WispRunePlugin.WispName, since the clone is named from that constant and
        /// matched by this one.
        /// </summary>
        private const string WispPieceName = "garneria_WispRune";
    }

    // Procedural glyph: three concentric rings, eight rays ending in small circles with cross ticks, and four
    // diagonal spokes between the inner rings, drawn white on transparency.
    internal static class Glyph
    {
        /// <summary>
        /// Centre 255.5 is the midpoint of pixel indices 0–511, so the pattern stays symmetric
        /// around the texture's centre.
        /// </summary>
        private const int Size = 512;
        private const float Centre = 255.5f;
        /// <summary>
        /// Half the stroke width in pixels; pixels within this distance of any shape are fully
        /// opaque.
        /// </summary>
        private const float HalfLine = 2.4f;

        /// <summary>
        /// Builds a distance field: each pixel's alpha depends on its distance to the nearest
        /// segment or ring outline, which gives antialiased strokes.
        /// </summary>
        internal static Texture2D Build()
        {
            var segments = new List<float[]>();
            var rings = new List<float[]>(); // cx, cy, radius

            // Ring radii 26, 95 and 109; ray tips carry circles of radius 16 centred at 190.
            float inner = 26f, innerR = 95f, outerR = 190f, pill = 16f;

            rings.Add(new[] { 0f, 0f, inner });
            rings.Add(new[] { 0f, 0f, innerR });
            rings.Add(new[] { 0f, 0f, innerR + 14f });
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                // Each ray runs from the outer inner ring (109) to 174, where it meets the edge of
                // its end circle at 190 − 16.
                segments.Add(new[] { c * (innerR + 14f), s * (innerR + 14f), c * (outerR - pill), s * (outerR - pill) });
                rings.Add(new[] { c * outerR, s * outerR, pill });

                float fx = c * (innerR + 48f), fy = s * (innerR + 48f);
                // A 24-pixel tick perpendicular to the ray, centred at radius 143.
                segments.Add(new[] { fx - s * 12f, fy + c * 12f, fx + s * 12f, fy - c * 12f });
                // Odd i gives the four diagonals at 45°, 135°, 225° and 315°, each a spoke from
                // radius 26 to 95.
                if (i % 2 == 1) segments.Add(new[] { c * inner, s * inner, c * innerR, s * innerR });
            }

            var pixels = new Color32[Size * Size];
            // 190 + 16 + 2.4 + 2 = 210.4; pixels outside this square skip the distance loops and
            // stay transparent.
            float extent = outerR + pill + HalfLine + 2f;
            for (int y = 0; y < Size; y++)
            {
                float py = y - Centre;
                for (int x = 0; x < Size; x++)
                {
                    float px = x - Centre;
                    byte alpha = 0;
                    if (Mathf.Abs(px) <= extent && Mathf.Abs(py) <= extent)
                    {
                        float d = float.MaxValue;
                        for (int i = 0; i < segments.Count; i++)
                        {
                            float v = DistanceToSegment(px, py, segments[i]);
                            if (v < d) d = v;
                        }
                        for (int i = 0; i < rings.Count; i++)
                        {
                            float dx = px - rings[i][0], dy = py - rings[i][1];
                            float v = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - rings[i][2]);
                            if (v < d) d = v;
                        }
                        // Full alpha for d ≤ 1.9 and none for d ≥ 2.9; e.g. d = 2.4 gives 0.5,
                        // which rounds to 128.
                        float a = Mathf.Clamp01(HalfLine + 0.5f - d);
                        alpha = (byte)Mathf.RoundToInt(a * 255f);
                    }
                    pixels[y * Size + x] = new Color32(255, 255, 255, alpha);
                }
            }

            // Mipmaps are enabled, and Apply(true, false) regenerates them while keeping the
            // texture readable.
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true);
            tex.name = "WispRuneGlyph";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.SetPixels32(pixels);
            tex.Apply(true, false);
            return tex;
        }

        /// <summary>
        /// Projects the point onto the segment, clamps the parameter to 0–1 so ends are measured to
        /// the endpoints, and uses the start point for zero-length segments.
        /// </summary>
        private static float DistanceToSegment(float px, float py, float[] s)
        {
            float dx = s[2] - s[0], dy = s[3] - s[1];
            float len2 = dx * dx + dy * dy;
            float t = len2 > 0f ? Mathf.Clamp01(((px - s[0]) * dx + (py - s[1]) * dy) / len2) : 0f;
            float ex = px - s[0] - t * dx, ey = py - s[1] - t * dy;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }
    }
}
