/*
 * Adds Fishing Rune pieces to the GarneRia Rune Focus build table by cloning GarneRia's Canopy
 * Rune prefab once per variant. Awake binds the shared settings, then fills the static variant
 * list and the name lookup, always in the same order: one general rune followed by nine biome
 * runes. If enabled, Awake runs Setup, which checks the GarneRia version and readiness, resolves
 * GarneRia's types and members by reflection, and applies three Harmony postfixes. Setup then
 * builds each clone, replacing its canopy behaviour with a FishingRuneController and its glyph
 * with a generated one. Teardown reverses this, and Awake calls it when Setup throws so that a
 * partial registration is removed.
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

namespace GarneRiaFishingRune
{
    // Add-on for the mod "GarneRia".
    // Adds Fishing Runes: engrave one on a standing stone by the water and it keeps that
    // stretch of water stocked with fish within its range.
    //
    // Nothing in the base mod is replaced; everything is patched with Harmony:
    //  * GarneriaPieceConfig.getEnergyCost      -> energy cost
    //  * UnlockManager.isUnlockable
    //  * UnlockManager.isUnlocked
    [BepInPlugin("cylevel.GarneRiaFishingRune", "GarneRia - Fishing Rune", "1.2.0")]
    [BepInDependency("hyleanlegend.GarneRia", BepInDependency.DependencyFlags.HardDependency)]
    public class FishingRunePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, and Teardown passes it as the owner when unpatching, so
        /// patches placed under other ids stay in place.
        /// </summary>
        public const string PluginGuid = "cylevel.GarneRiaFishingRune";
        public const string PluginName = "GarneRia - Fishing Rune";
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// Must match the BepInDependency above; CheckGarneRiaVersion looks this key up in
        /// Chainloader.PluginInfos.
        /// </summary>
        internal const string GarneRiaGuid = "hyleanlegend.GarneRia";
        /// <summary>
        /// Name of the Canopy Rune entry in the Rune Focus table. Setup clones it and also passes
        /// it to the GarneriaPieceConfig constructor for each clone.
        /// </summary>
        internal const string OrigName = "garneria_CanopyRune";
        /// <summary>
        /// Prefab name of the general variant only; biome variants get "garneria_FishingRune_"
        /// followed by their key.
        /// </summary>
        internal const string RuneName = "garneria_FishingRune";
        /// <summary>
        /// Setup compares this with the shared m_name of GarneRia's item prefabs to find the Rune
        /// Focus, whose m_buildPieces is the table to extend.
        /// </summary>
        private const string RuneFocusItemName = "$item_garneria_runefocus";

        /// <summary>
        /// Only major and minor are compared, so any 1.5.x release passes the check without the
        /// override.
        /// </summary>
        private const int TestedMajor = 1;
        private const int TestedMinor = 5;

        /// <summary>
        /// Appended to every variant's Species description as a reference list of prefab names.
        /// </summary>
        internal const string SpeciesNames =
            "Fish1 Perch, Fish2 Pike, Fish3 Tuna, Fish4_cave Tetra, Fish5 Trollfish, " +
            "Fish6 Giant herring, Fish7 Grouper, Fish8 Coral cod, Fish9 Anglerfish, " +
            "Fish10 Northern salmon, Fish11 Magmafish, Fish12 Pufferfish.";

        /// <summary>
        /// Assigned at the start of Awake, before any static method that logs can run.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Bound once in Awake and read through .Value. Range-limited entries are clamped by their
        /// AcceptableValueRange.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<int> FishKept;
        internal static ConfigEntry<float> Interval;
        internal static ConfigEntry<bool> Splash;
        internal static ConfigEntry<float> EnergyCost;
        internal static ConfigEntry<float> BiomeEnergyCost;
        internal static ConfigEntry<float> Glow;
        internal static ConfigEntry<bool> AllowUntestedVersion;

        /// <summary>
        /// Menu order; each entry's Index equals its position here, because AddVariant assigns
        /// Index before appending.
        /// </summary>
        internal static readonly List<RuneVariant> Variants = new List<RuneVariant>();
        /// <summary>
        /// Holds two keys per variant: the prefab name and the same name with "(Clone)", which
        /// Unity appends when a prefab is instantiated.
        /// </summary>
        private static readonly Dictionary<string, RuneVariant> ByName = new Dictionary<string, RuneVariant>();

        /// <summary>
        /// Set during Setup and cleared by Teardown. Each step of Teardown is null-checked because
        /// Setup may have stopped partway.
        /// </summary>
        private static Harmony _harmony;
        private static GameObject _container;
        private static PieceTable _table;
        /// <summary>
        /// GarneRia's RegisteredNonItemPrefabs list, kept so Teardown can take the clones back out
        /// of it.
        /// </summary>
        private static List<GameObject> _registeredPrefabs;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. When false the plugin does nothing at all (restart required). Multiplayer: install this add-on on the host (or dedicated server) AND on every client - a server without it permanently deletes engraved Fishing Runes when their area loads (unknown prefab), and while a player without it owns a rune, that rune releases nothing. Fish are released by whichever machine owns the rune (the first player whose loaded area took it in, until that player leaves), using that machine's settings, so keep them the same for everyone.");
            Radius = Config.Bind("General", "Radius", 20f,
                new ConfigDescription(
                    "Radius in metres around an engraved rune. New fish are released only in water inside this circle that is deep enough for them (about 1.7 m for most kinds, 4.2 m for Tuna); a fish then roams 10-20 m around the spot it was released.",
                    new AcceptableValueRange<float>(6f, 48f)));
            FishKept = Config.Bind("General", "Fish kept", 6,
                new ConfigDescription(
                    "A rune releases fish while fewer than this many of its own kinds live within its radius: fish swimming inside it, and fish whose home spot is inside it even while they roam a little outside. Fish that were already there count too. A biome rune, or any rune with a Species list, counts only the kinds it releases, so runes for different biomes side by side each keep their own stock (a kind on both lists counts for both - Perch and Pike for the Meadows, Black Forest and Plains runes, Pufferfish for the Ocean and Mistlands runes). The Fishing Rune without a Species list releases whatever lives there, so it counts every fish.",
                    new AcceptableValueRange<int>(1, 20)));
            Interval = Config.Bind("General", "Seconds between fish", 20f,
                new ConfigDescription(
                    "Wait between two released fish. While the water is fully stocked the wait keeps restarting, so a caught fish is replaced this long after it was taken.",
                    new AcceptableValueRange<float>(5f, 600f)));
            Splash = Config.Bind("General", "Splash", true,
                "Show a splash where a fish is released and make the glyph flare for a moment. Applied per client.");
            EnergyCost = Config.Bind("General", "Energy cost", 100f,
                new ConfigDescription("Runic energy needed to engrave the Fishing Rune. 0 = same as the Canopy Rune (energyCost_garneria_CanopyRune, 70 by default).",
                    new AcceptableValueRange<float>(0f, 1000f)));
            BiomeEnergyCost = Config.Bind("General", "Energy cost (biome runes)", 150f,
                new ConfigDescription("Runic energy needed to engrave one of the biome Fishing Runes. 0 = same as the Canopy Rune.",
                    new AcceptableValueRange<float>(0f, 1000f)));
            Glow = Config.Bind("General", "Glow", 1.4f,
                new ConfigDescription("Brightness of the engraved glyphs.", new AcceptableValueRange<float>(0f, 3f)));
            AllowUntestedVersion = Config.Bind("Advanced", "Allow untested GarneRia version", false,
                "This add-on was verified against GarneRia 1.5.x. With any other version it stays off unless this is true.");

            // Every variant, in menu order.
            Variants.Clear();
            // Biome.None marks the general rune. AddVariant gives it RuneName, the plain display
            // name and the open Species description, and emblem -1 is passed on to Glyph.Build.
            AddVariant(Heightmap.Biome.None, "", "", -1, "");
            // The last argument is used only to build the description texts; it does not decide
            // which fish are released.
            AddVariant(Heightmap.Biome.Meadows, "Meadows", "Meadows", 0, "Perch, Pike");
            AddVariant(Heightmap.Biome.BlackForest, "BlackForest", "Black Forest", 1, "Perch, Pike, Trollfish");
            AddVariant(Heightmap.Biome.Swamp, "Swamp", "Swamp", 2, "Giant herring");
            AddVariant(Heightmap.Biome.Mountain, "Mountain", "Mountain", 3, "Tetra");
            AddVariant(Heightmap.Biome.Plains, "Plains", "Plains", 4, "Perch, Pike, Grouper");
            AddVariant(Heightmap.Biome.Ocean, "Ocean", "Ocean", 5, "Tuna, Coral cod, Pufferfish");
            AddVariant(Heightmap.Biome.Mistlands, "Mistlands", "Mistlands", 6, "Anglerfish, Pufferfish");
            AddVariant(Heightmap.Biome.AshLands, "AshLands", "Ashlands", 7, "Magmafish");
            AddVariant(Heightmap.Biome.DeepNorth, "DeepNorth", "Deep North", 8, "Northern salmon");

            // Variants and their config entries are already bound at this point, so config
            // sections appear even when the plugin is disabled; only patching and cloning are
            // skipped.
            if (!Enabled.Value)
            {
                Log.LogWarning("Fishing Runes are OFF on this game instance. If this instance is the host or server, any placed Fishing Runes are permanently deleted when their area loads.");
                return;
            }
            try
            {
                // Setup can throw after patching or after inserting some clones, so the catch
                // block calls Teardown to remove whatever was already registered.
                Setup();
                Log.LogInfo("Fishing Runes registered (" + Variants.Count + " runes). Multiplayer: the host/server and every client need this add-on.");
            }
            catch (Exception e)
            {
                Log.LogError("Setup failed - the Fishing Runes will not be available. Nothing else is affected. " + e);
                Teardown();
                Log.LogWarning("If this instance is the host or server, any placed Fishing Runes are permanently deleted when their area loads.");
            }
        }

        /// <summary>
        /// Builds one variant and binds its per-variant settings. For example, the second call
        /// (Meadows) gets Index 1, PrefabName "garneria_FishingRune_Meadows" and DisplayName
        /// "Meadows Fishing Rune", which also becomes its config section.
        /// </summary>
        private void AddVariant(Heightmap.Biome biome, string key, string label, int emblem, string fish)
        {
            var v = new RuneVariant();
            v.Index = Variants.Count;
            v.Biome = biome;
            v.Label = label;
            v.Emblem = emblem;
            v.PrefabName = biome == Heightmap.Biome.None ? RuneName : "garneria_FishingRune_" + key;
            v.DisplayName = biome == Heightmap.Biome.None ? "Fishing Rune" : label + " Fishing Rune";

            string section = v.DisplayName;
            // Three description sets: the general rune, the Mountain rune whose default is cave
            // Tetra, and every other biome, whose text is built from label and fish.
            if (biome == Heightmap.Biome.None)
            {
                v.Species = Config.Bind(section, "Species", "",
                    "Leave empty for the fish that naturally live in that water: the kinds the game itself would spawn at that spot (same biome and depth rules), else the kinds of the biome the rune stands in, else Perch. Or give a comma-separated list of fish prefabs to release instead, e.g. 'Fish1, Fish2'. " + SpeciesNames);
                v.Description = "Engrave on a standing stone by the water. The rune keeps the water within its reach stocked: whenever fewer fish swim there than it should hold, it calls up a new one of a kind that lives in these waters.";
            }
            else if (biome == Heightmap.Biome.Mountain)
            {
                v.Species = Config.Bind(section, "Species", "",
                    "Leave empty for the Mountain's fish: the Tetra of its frost caves (the game spawns no fish in open Mountain water; if a mod adds Mountain fish to the spawn lists, those are used instead). Or give a comma-separated list of fish prefabs, e.g. 'Fish4_cave'. " + SpeciesNames);
                v.Description = "Engrave on a standing stone by the water. Wherever it is carved, it keeps the water within its reach stocked with the Tetra of the Mountain's frost caves.";
            }
            else
            {
                v.Species = Config.Bind(section, "Species", "",
                    "Leave empty for every fish the game spawns in the " + label + " (" + fish + "; fish that mods add to the " + label + " spawn list come along). Each kind is released only where the water is deep enough for it. Or give a comma-separated list of fish prefabs to release instead, e.g. just one kind. " + SpeciesNames);
                v.Description = "Engrave on a standing stone by the water. Wherever it is carved, it keeps the water within its reach stocked with the fish of the " + label + ": " + fish + ".";
            }
            // Read only when Setup inserts clones into the table; a hidden variant is still cloned
            // and registered.
            v.InMenu = Config.Bind(section, "In build menu", true,
                "Show this rune in the Rune Focus menu. Hiding it keeps runes already engraved working. Applies after a restart.");

            Variants.Add(v);
            // Assigning by index instead of Add means running Awake again overwrites the keys
            // instead of throwing on duplicates.
            ByName[v.PrefabName] = v;
            ByName[v.PrefabName + "(Clone)"] = v;
        }

        /// <summary>
        /// Matches on the exact GameObject name, so only a template or a direct instance
        /// ("…(Clone)") resolves; a null piece or any other name gives null.
        /// </summary>
        internal static RuneVariant VariantOf(Piece piece)
        {
            if (piece == null) return null;
            RuneVariant v;
            return ByName.TryGetValue(piece.gameObject.name, out v) ? v : null;
        }

        /// <summary>
        /// Returns null for -1 or any index outside the list rather than throwing.
        /// </summary>
        internal static RuneVariant VariantAt(int index)
        {
            return (index >= 0 && index < Variants.Count) ? Variants[index] : null;
        }

        private void OnDestroy()
        {
            Teardown();
        }

        /// <summary>
        /// Undoes Setup in reverse. Each clone is removed from the piece table and from GarneRia's
        /// registered list, the container that parents the clones is destroyed, and every method
        /// patched under this Harmony instance is unpatched. An error while unregistering is
        /// logged, and the fields are cleared anyway.
        /// </summary>
        private static void Teardown()
        {
            try
            {
                foreach (var v in Variants)
                {
                    // Variants that never got a clone, because Setup failed earlier, have nothing
                    // to remove.
                    if (v.Clone == null) continue;
                    if (_table != null) _table.m_pieces.Remove(v.Clone);
                    if (_registeredPrefabs != null) _registeredPrefabs.Remove(v.Clone);
                    v.Clone = null;
                }
                if (_container != null) UnityEngine.Object.Destroy(_container);
            }
            catch (Exception e)
            {
                Log.LogWarning("Unregister failed: " + e.Message);
            }
            _container = null;
            _table = null;

            if (_harmony != null)
            {
                List<MethodBase> patched;
                // Copied into a list first, so the loop does not enumerate Harmony's patch state
                // while Unpatch changes it. If the query itself throws, nothing is unpatched.
                try { patched = new List<MethodBase>(_harmony.GetPatchedMethods()); }
                catch (Exception) { patched = new List<MethodBase>(); }
                foreach (var m in patched)
                {
                    // Each method is unpatched separately, so one failure is logged and the rest
                    // are still attempted.
                    try { _harmony.Unpatch(m, HarmonyPatchType.All, PluginGuid); }
                    catch (Exception e) { Log.LogWarning("Unpatch failed for " + m.Name + ": " + e.Message); }
                }
            }
            Patches.OrigPiece = null;
        }

        /// <summary>
        /// Throws unless GarneRia is loaded at major 1, minor 5, or the Advanced override is on.
        /// For example, 1.5.2 returns silently, while 1.6.0 throws with the override off and only
        /// logs a warning with it on.
        /// </summary>
        private static void CheckGarneRiaVersion()
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(GarneRiaGuid, out info) || info == null)
                throw new InvalidOperationException("GarneRia is not loaded");
            Version v = info.Metadata.Version;
            if (v.Major == TestedMajor && v.Minor == TestedMinor) return;
            if (AllowUntestedVersion.Value)
            {
                Log.LogWarning("GarneRia " + v + " is untested with this add-on (verified with " + TestedMajor + "." + TestedMinor + ".x); continuing because the config allows it.");
                return;
            }
            throw new InvalidOperationException("GarneRia " + v + " is untested with this add-on (verified with " + TestedMajor + "." + TestedMinor + ".x). Set 'Allow untested GarneRia version' to true to try anyway.");
        }

        /// <summary>
        /// The Require helpers turn a failed reflection lookup into an exception, so Setup stops at
        /// the first missing member and Awake's catch handles it.
        /// </summary>
        private static Type RequireType(string name)
        {
            Type t = AccessTools.TypeByName(name);
            if (t == null) throw new InvalidOperationException("GarneRia type not found: " + name);
            return t;
        }

        private static MethodInfo RequireMethod(Type t, string name, Type[] args)
        {
            // With null args the lookup is by name alone; with args it must match that exact
            // parameter list.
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
            // Looks the patch method up by name on the Patches class, so a renamed patch method
            // fails here instead of being skipped silently.
            MethodInfo m = AccessTools.Method(typeof(Patches), name);
            if (m == null) throw new InvalidOperationException("Patch method missing: " + name);
            return new HarmonyMethod(m);
        }

        /// <summary>
        /// All version checks, type lookups and member lookups run before anything in the game is
        /// changed. The Harmony patches are applied only after the Canopy Rune prefab has been
        /// found and validated.
        /// </summary>
        private static void Setup()
        {
            CheckGarneRiaVersion();

            Type mod = RequireType("ValheimMod.ValheimMod");
            MethodInfo awakeGet = RequireMethod(mod, "get_isModAwake", Type.EmptyTypes);
            // Static property getter invoked with no target; a false value means GarneRia's setup
            // has not finished, so its lists and tables cannot be relied on.
            bool awake = (bool)awakeGet.Invoke(null, null);
            if (!awake) throw new InvalidOperationException("GarneRia did not finish initialising (isModAwake is false)");

            Type canopyRune = RequireType("ValheimMod.Monobehaviours.CanopyRune");
            Type projectorType = RequireType("ValheimMod.Monobehaviours.RuneProjector");
            Type unlockManager = RequireType("ValheimMod.UnlockManager");
            Type pieceConfigClass = RequireType("ValheimMod.GarneriaPieceConfig");
            Type setupHandler = RequireType("ValheimMod.CustomContentSetupHandler");

            MethodInfo isUnlockableM = RequireMethod(unlockManager, "isUnlockable", new Type[] { typeof(Piece) });
            MethodInfo isUnlockedM = RequireMethod(unlockManager, "isUnlocked", new Type[] { typeof(Player), typeof(Piece) });
            MethodInfo energyM = RequireMethod(pieceConfigClass, "getEnergyCost", new Type[] { typeof(Piece) });
            MethodInfo registerM = RequireMethod(setupHandler, "RegisterPrefab", new Type[] { typeof(GameObject) });

            FieldInfo runeTextureField = RequireField(projectorType, "runeTexture");
            // Set before any clone receives a FishingRuneController, so these static references
            // are filled in when the controllers need them.
            FishingRuneController.SetIntensityMethod = RequireMethod(projectorType, "setIntensity", new Type[] { typeof(float) });
            FishingRuneController.ProjectorType = projectorType;

            // Looked up with this exact parameter list (Biome, string, string); any other overload
            // gives null and aborts setup.
            ConstructorInfo pieceConfigCtor = pieceConfigClass.GetConstructor(new Type[] { typeof(Heightmap.Biome), typeof(string), typeof(string) });
            if (pieceConfigCtor == null) throw new InvalidOperationException("GarneriaPieceConfig(Biome, string, string) constructor not found");

            FieldInfo itemsField = RequireField(setupHandler, "RegisteredItemPrefabs");
            FieldInfo nonItemsField = RequireField(setupHandler, "RegisteredNonItemPrefabs");
            // Static fields are read with a null target; `as` yields null if GarneRia stores them
            // as another type, which the next check turns into an error.
            var containerItems = itemsField.GetValue(null) as List<GameObject>;
            var containerNonItems = nonItemsField.GetValue(null) as List<GameObject>;
            if (containerItems == null || containerNonItems == null)
                throw new InvalidOperationException("GarneRia's prefab lists have an unexpected type");

            // === Harmony setup ===
            Patches.IsUnlockedOriginal = (Func<Player, Piece, bool>)Delegate.CreateDelegate(typeof(Func<Player, Piece, bool>), isUnlockedM);

            // Find the Rune Focus piece table. Stale entries are removed first.
            PieceTable table = null;
            // The first item prefab whose shared name is the Rune Focus item supplies the table;
            // null entries and prefabs without an ItemDrop are skipped.
            foreach (var o in containerItems)
            {
                ItemDrop drop = o != null ? o.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    && drop.m_itemData.m_shared.m_name == RuneFocusItemName)
                {
                    table = drop.m_itemData.m_shared.m_buildPieces;
                    break;
                }
            }
            if (table == null) throw new InvalidOperationException("Rune Focus piece table not found");

            GameObject canopy = null;
            List<GameObject> stale = new List<GameObject>();
            // Entries whose name is already in ByName are collected, not removed in place, because
            // removing from m_pieces during the foreach would break the enumeration.
            foreach (var o in table.m_pieces)
            {
                if (o != null && ByName.ContainsKey(o.name)) stale.Add(o);
                else if (o != null && o.name == OrigName) canopy = o;
            }
            foreach (var o in stale)
            {
                Log.LogInfo("Replacing a stale Fishing Rune entry.");
                table.m_pieces.Remove(o);
                // Also dropped from GarneRia's registered list so the old object is not registered
                // next to its replacement.
                containerNonItems.Remove(o);
            }

            // The source prefab must keep its Piece and still be a real Canopy Rune, otherwise the
            // components stripped below would not be the expected ones.
            if (canopy == null || canopy.GetComponent<Piece>() == null || canopy.GetComponent(canopyRune) == null)
                throw new InvalidOperationException("Canopy Rune prefab not found in the Rune Focus piece table");
            // Clones inherit this ZNetView, which they need to exist as networked pieces once
            // placed.
            if (canopy.GetComponent<ZNetView>() == null)
                throw new InvalidOperationException("The Canopy Rune prefab has no ZNetView on its root");
            Patches.OrigPiece = canopy.GetComponent<Piece>();

            _harmony = new Harmony(PluginGuid);
            _harmony.Patch(isUnlockableM, postfix: PatchMethod("IsUnlockablePostfix"));
            _harmony.Patch(isUnlockedM, postfix: PatchMethod("IsUnlockedPostfix"));
            _harmony.Patch(energyM, postfix: PatchMethod("EnergyCostPostfix"));

            // Hidden host for the prefab clones.
            _container = new GameObject("GarneRiaFishingRune_Prefabs");
            // Because the container is inactive, clones instantiated under it are inactive in the
            // hierarchy, so their components do not start running while they serve as templates.
            // DontDestroyOnLoad keeps them across scene loads.
            _container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_container);
            _table = table;
            _registeredPrefabs = containerNonItems;

            // Insert right after the Canopy Rune.
            int insertAt = table.m_pieces.IndexOf(canopy) + 1;

            foreach (var v in Variants)
            {
                GameObject o = UnityEngine.Object.Instantiate(canopy, _container.transform);
                o.name = v.PrefabName;
                var cr = o.GetComponent(canopyRune);
                // DestroyImmediate rather than Destroy, because Destroy only takes effect at the
                // end of the frame and the check below would still find the component.
                if (cr != null) UnityEngine.Object.DestroyImmediate(cr);
                var demister = o.GetComponent<Demister>();
                if (demister != null) UnityEngine.Object.DestroyImmediate(demister);
                var force = o.GetComponent<ParticleSystemForceField>();
                if (force != null) UnityEngine.Object.DestroyImmediate(force);
                if (o.GetComponent(canopyRune) != null)
                    throw new InvalidOperationException("Could not remove the CanopyRune component from the clone");

                FishingRuneController ctrl = o.AddComponent<FishingRuneController>();
                // Stores only the index; the controller's variant data can be resolved with
                // VariantAt.
                ctrl.Variant = v.Index;

                // One generated texture serves both as the build-menu icon (centre pivot, 100
                // pixels per unit) and as the projector's rune texture.
                Texture2D glyph = Glyph.Build(v.Emblem);
                Piece piece = o.GetComponent<Piece>();
                piece.m_name = v.DisplayName;
                piece.m_description = v.Description;
                piece.m_icon = Sprite.Create(glyph, new Rect(0f, 0f, glyph.width, glyph.height), new Vector2(0.5f, 0.5f), 100f);
                var proj = o.GetComponent(projectorType);
                if (proj != null) runeTextureField.SetValue(proj, glyph);

                v.Clone = o;

                // config classifies the prefab BEFORE it is registered as a Piece
                pieceConfigCtor.Invoke(new object[] { Heightmap.Biome.BlackForest, v.PrefabName, OrigName });
                // RegisterPrefab is called as a static method, for every variant whether or not it
                // is shown in the menu.
                registerM.Invoke(null, new object[] { o });
                if (v.InMenu.Value) table.m_pieces.Insert(insertAt++, o);
            }
        }
    }

    /// <summary>
    /// Per-variant data shared through FishingRunePlugin.Variants. The fields from Index to InMenu
    /// are filled in by AddVariant.
    /// </summary>
    internal class RuneVariant
    {
        public int Index;
        public Heightmap.Biome Biome;
        public string Label;
        public int Emblem;
        public string PrefabName;
        public string DisplayName;
        public string Description;
        public ConfigEntry<string> Species;
        public ConfigEntry<bool> InMenu;

        /// <summary>
        /// The inactive template clone under the hidden container; null before Setup creates it and
        /// after Teardown.
        /// </summary>
        public GameObject Clone;

        public string ForcedKey;
        public ZNetScene ForcedScene;
        public List<FishKind> ForcedKinds;

        public string WarnedNames;

        public HashSet<int> Counted;
        public List<FishKind> CountedFrom;
    }
}
