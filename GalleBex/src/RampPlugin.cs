/*
 * Registers a GarneRia add-on rune that raises a stone ramp, finding GarneRia's types and members
 * by name through reflection and hooking them with Harmony. Awake binds the configuration and,
 * when enabled, runs Setup. Setup checks GarneRia's version and members, builds one Blueprint per
 * entry of Geo.Heights and applies the patches; any exception there runs Teardown, which unpatches
 * and unregisters everything. When a ZNetScene wakes, OnZNetSceneAwake finds the vanilla Capstone,
 * builds the ramp and rune prefabs from it, adds them to the scene's prefab list and calls
 * TryFinishPieceSetup to insert the rune into the Rune Focus piece table. Static fields hold the
 * shared state, and config change handlers restyle or reconfigure prefabs that are already built.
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

namespace GalleBex
{
    /// <summary>
    /// A hard dependency means BepInEx loads this plugin only when GarneRia is present, and only
    /// after GarneRia has loaded.
    /// </summary>
    [BepInDependency(GarneRiaGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class RampPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// PluginGuid is also the Harmony instance id, which Teardown passes to Unpatch so that
        /// only patches made under this id are removed.
        /// </summary>
        public const string PluginGuid = "cylevel.GalleBex";
        public const string PluginName = "GarneRia - Stone Ramp";
        public const string PluginVersion = "1.0.1";

        // GarneRia is addressed by name only (through reflection), never
        // through its assembly's types.
        internal const string GarneRiaGuid = "hyleanlegend.GarneRia";
        /// <summary>
        /// The vanilla Capstone prefab and its fractured counterpart, looked up by exact name in
        /// the scene's prefab list; the frac piece supplies the MineRock5 and the materials the
        /// ramp is built from.
        /// </summary>
        internal const string CapstonePrefab = "widestone";
        internal const string CapstoneFracPrefab = "widestone_frac";
        // The Megalith rune's rock (Plains heath rock) and its Frac piece.
        internal const string MegalithPrefab = "HeathRockPillar";
        internal const string MegalithFracPrefab = "HeathRockPillar_frac";
        // The Arch rune's rock: Ashlands Arch_1.
        internal const string ArchPrefab = "cliff_ashlands3_Arch_1";

        // The Capstone's GarneRia piece config name, handed to
        // GarneriaPieceConfig together with the rune's name.
        internal const string CapstoneConfigName = "garneria_stone_capstone";

        // GarneRia's Stone Fortress rune: the menu entry the ramp is
        // inserted after.
        internal const string FortressRuneName = "garneria_stone_fortress";

        // The rune's prefab name and the name its placed clones get.
        internal const string RuneName = "garneria_stone_ramp";
        /// <summary>
        /// Unity names instantiated objects after their prefab with "(Clone)" appended, so placed
        /// instances can be matched by this name.
        /// </summary>
        internal const string RuneCloneName = RuneName + "(Clone)";

        // The Rune Focus item's name token; its build piece table holds
        // the runes.
        private const string RuneFocusItemName = "$item_garneria_runefocus";

        // The GarneRia release this add-on was verified against.
        private const int TestedMajor = 1, TestedMinor = 5;

        /// <summary>
        /// Chooses only the ramp's look; StyleMaterials and StyleIcon map each value to a rock
        /// prefab, and Capstone is also what they fall back to when the chosen rock is missing.
        /// </summary>
        public enum RockStyle
        {
            Megalith = 0, // heath rock (Plains), as the Megalith rune's
            Capstone = 1, // grey mountain rock, the Capstone's own
            Arch = 2,     // dark Ashlands rock, the Arch rune's
        }

        /// <summary>
        /// Set from the plugin's logger at the start of Awake; every static method below logs
        /// through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The config entries are static so the static helpers and handlers can read them; they
        /// stay null until Awake binds them, which is why Cost, CurrentVariant and
        /// ApplyRockSettings check for null.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> Height;
        internal static ConfigEntry<RockStyle> Style;
        internal static ConfigEntry<bool> AlignToView;
        internal static ConfigEntry<float> RiseSeconds;
        internal static ConfigEntry<float> EnergyCost;
        internal static ConfigEntry<float> BlockHealth;
        internal static ConfigEntry<bool> DropStone;
        internal static ConfigEntry<bool> AllowUntestedVersion;

        // The geometries, one per height.
        internal static readonly Blueprint[] Plans = new Blueprint[Geo.Heights.Length];

        // Dust effect template (null if GarneRia's dust cloud was not
        // found: the ramp then rises without dust).
        internal static GameObject DustTemplate;

        /// <summary>
        /// Created in Setup only after every reflected member has been found; Teardown unpatches
        /// through it.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Parent of every built prefab; Setup makes it inactive and keeps it across scene loads,
        /// and Teardown destroys it.
        /// </summary>
        private static GameObject _container;
        private static GameObject _runePrefab;
        /// <summary>
        /// Parallel to Plans and Geo.Heights: entry v is the ramp prefab for Geo.Heights[v], filled
        /// in only after every height has built.
        /// </summary>
        private static readonly GameObject[] _rampPrefabs = new GameObject[Geo.Heights.Length];

        // Used instead of the Capstone's drops when dropping stone is off.
        private static readonly DropTable NoDrops = new DropTable { m_dropMin = 0, m_dropMax = 0 };

        /// <summary>
        /// The vanilla Capstone prefab; its Piece supplies the rune's piece settings, and its
        /// position in the piece table anchors where the rune is inserted.
        /// </summary>
        private static GameObject _capstone;
        /// <summary>
        /// Materials of the Capstone's frac piece; StyleMaterials reads slot 0 as the surface and
        /// slot 1, when present, as the side material.
        /// </summary>
        private static Material[] _capstoneMaterials;
        // The rune's rock materials, built on demand (one copy per style).
        private static readonly Dictionary<RockStyle, Material[]> _styleMaterials =
            new Dictionary<RockStyle, Material[]>();
        /// <summary>
        /// The Capstone frac piece's MineRock5, the source of health and drops for
        /// ApplyRockSettings.
        /// </summary>
        internal static MineRock5 CapstoneRock;
        private static PieceTable _table;
        /// <summary>
        /// Set once ConfigurePiece has run on the rune's Piece; the refresh handlers change the
        /// description and the icon only after that.
        /// </summary>
        private static bool _pieceConfigured;
        /// <summary>
        /// AssetLoader.GetPrefabFromAssetBundle when GarneRia has it, otherwise null; it is handed
        /// to Prefabs.BuildDust.
        /// </summary>
        private static MethodInfo _getBundlePrefab;
        /// <summary>
        /// The live ZNetScene prefab list (the same list object, not a copy), set on scene awake;
        /// FindPrefab returns null until then.
        /// </summary>
        private static List<GameObject> _scenePrefabs;

        // The prefab name of the ramp for one height.
        internal static string RampName(int variant)
        {
            // Example: if Geo.Heights[1] is 15, this gives garneria_ramp_15.
            return "garneria_ramp_" + Geo.Heights[variant];
        }

        // Runic energy for a ramp of the configured height.
        internal static float Cost()
        {
            // A negative per-metre value, or an unbound config, counts as 0, so the cost is never
            // negative. Example: 10 per metre at height 15 gives 150.
            float perMetre = EnergyCost != null ? Mathf.Max(0f, EnergyCost.Value) : 0f;
            return perMetre * Geo.Heights[CurrentVariant()];
        }

        internal static string Description()
        {
            // Uses the same height index as Cost, so the text matches the energy that is charged;
            // the cost is rounded up, so 150.2 would show as 151.
            int height = Geo.Heights[CurrentVariant()];
            float cost = Cost();
            return "Engrave the ground where the ramp should begin and a ramp of living rock rises, climbing at an easy slope to a flat top about " +
                   height + " metres up. It is four metres wide, and like the Capstone it can only be undone piece by piece with a pickaxe. " +
                   (cost > 0f ? "Costs " + Mathf.CeilToInt(cost) + " runic energy." : "Costs no runic energy.");
        }

        // Index of the configured height in Geo.Heights.
        internal static int CurrentVariant()
        {
            // Before the config is bound, height 15 is looked up.
            int height = Height != null ? Height.Value : 15;
            int index = Array.IndexOf(Geo.Heights, height);
            // A value that is not in Geo.Heights falls back to index 1 rather than failing.
            if (index < 0) return 1;
            return index;
        }

        internal static Blueprint Plan(int variant)
        {
            // An out-of-range variant gives null, and so does any entry before Setup fills Plans.
            if (variant < 0 || variant >= Plans.Length) return null;
            return Plans[variant];
        }

        void Awake()
        {
            // Assigned first, because everything below, including Teardown on the failure path,
            // logs through Log.
            Log = Logger;

            // Read only in Awake, so a change takes effect on the next start.
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. When false the plugin does nothing at all (restart required). " +
                "Multiplayer: the host AND every player need this add-on, in the same version (the rock's chunk " +
                "layout must match). A host without it permanently deletes raised ramps when their area loads " +
                "(unknown prefab); a player without it sees nothing there, and while the game hands them the " +
                "ramp (they are nearest) nobody's pickaxe hits on it count.");
            // The acceptable list is Geo.Heights itself, so the allowed values and the built
            // variants stay in step.
            Height = Config.Bind("General", "Height", 15, new ConfigDescription(
                "How high the ramp climbs, in metres: 10 (about 21 m long), 15 (30 m long) or 20 (39 m long), " +
                "each at a 30 degree slope ending in a flat top. Measured from its foot, which starts 0.3 m " +
                "into the ground where you aim. Any other value counts as 10. Applies to the next placement.",
                new AcceptableValueList<int>(Geo.Heights)));
            Style = Config.Bind("General", "Rock style", RockStyle.Megalith,
                "Which natural rock the ramp looks like: Megalith (the Plains heath rock of the Megalith rune), " +
                "Capstone (grey mountain rock) or Arch (the dark Ashlands rock of the Arch rune). Only the look " +
                "changes - mining and drops stay the Capstone's - and each player sees their own choice. Applies " +
                "to ramps that load after the change.");
            AlignToView = Config.Bind("General", "Align to your view", true,
                "Each time you select the rune, the ramp climbs straight away from you along your view; the " +
                "scroll wheel turns it in steps from there. Off: the piece keeps Valheim's fixed world " +
                "orientation and only the scroll wheel turns it.");
            RiseSeconds = Config.Bind("General", "Rise seconds", 8f, new ConfigDescription(
                "How long the ramp takes to rise out of the ground. Everyone nearby sees the same rise.",
                new AcceptableValueRange<float>(1f, 30f)));
            EnergyCost = Config.Bind("General", "Energy cost per metre", 10f, new ConfigDescription(
                "Runic energy per metre of height: the default 10 makes the 10 / 15 / 20 m ramps cost " +
                "100 / 150 / 200. 0 = free.",
                new AcceptableValueRange<float>(0f, 100f)));
            // Range 0 to 1000; ApplyRockSettings reads 0 as "use the Capstone's health".
            BlockHealth = Config.Bind("Stone", "Block health", 0f, new ConfigDescription(
                "Health of each rock chunk. 0 = the same as a Capstone piece (30, raised by world level like any " +
                "rock). Hits are settled by whichever machine currently owns the ramp (usually the player nearest it, or the host), so keep " +
                "this the same for everyone. The first hit stores every chunk's health with the ramp, so a change only affects ramps nobody has mined yet.",
                new AcceptableValueRange<float>(0f, 1000f)));
            DropStone = Config.Bind("Stone", "Drop stone when mined", true,
                "Each mined chunk drops stone like a Capstone piece (2-3). Off: mining a ramp yields nothing. " +
                "Settled by whichever machine owns the ramp at the time, so keep it the same for everyone.");
            // Consulted by CheckGarneRiaVersion only when GarneRia's major.minor differs from the
            // tested one.
            AllowUntestedVersion = Config.Bind("Advanced", "Allow untested GarneRia version", false,
                "This add-on was verified against GarneRia 1.5.x. With any other version it stays off " +
                "unless this is true.");

            // When disabled, Awake returns before subscribing handlers or patching anything, so
            // the game is left untouched.
            if (!Enabled.Value)
            {
                Log.LogWarning("Stone Ramp is OFF on this game instance. If this instance is the host or server, raised ramps are permanently deleted when their area loads.");
                return;
            }

            // Handlers are attached before Setup; on failure, the Teardown in the catch block
            // removes them again.
            EnergyCost.SettingChanged += RefreshDescription;
            Height.SettingChanged += RefreshDescription;
            BlockHealth.SettingChanged += RefreshRockSettings;
            DropStone.SettingChanged += RefreshRockSettings;
            Style.SettingChanged += RefreshStyle;

            try
            {
                // Real time since startup, used to report how long Setup took, in milliseconds.
                var sw = Time.realtimeSinceStartup;
                Setup();
                var sizes = new List<string>();
                // Puts each height's chunk count and the layout checksum into the log; the Enabled
                // description requires every machine's chunk layout to match.
                for (int v = 0; v < Plans.Length; v++) sizes.Add(Geo.Heights[v] + " m: " + Plans[v].Blocks.Count);
                Log.LogInfo("Stone Ramp registered (chunks " + string.Join(", ", sizes.ToArray()) + "; layout checksum " +
                            Geo.Checksum(Plans).ToString("X8") + ", built in " +
                            Mathf.RoundToInt((Time.realtimeSinceStartup - sw) * 1000f) +
                            " ms); the piece appears after the Capstone (or the Stone Fortress) once a world is loaded. " +
                            "The host and every player need this add-on.");
            }
            catch (Exception e)
            {
                Log.LogError("Setup failed - the Stone Ramp rune will not be available. Nothing else is affected. " + e);
                // Undoes whatever Setup got through before it threw, including applied patches,
                // the prefab container and the handlers attached above.
                Teardown();
                Log.LogWarning("If this instance is the host or server, raised ramps are permanently deleted when their area loads.");
            }
        }

        void OnDestroy()
        {
            // Destroying the plugin runs the same cleanup as a failed Setup.
            Teardown();
        }

        private static void Teardown()
        {
            // Removing a handler that was never added is harmless, so this also works when Awake
            // returned early because the plugin is disabled.
            if (EnergyCost != null) EnergyCost.SettingChanged -= RefreshDescription;
            if (Height != null) Height.SettingChanged -= RefreshDescription;
            if (BlockHealth != null) BlockHealth.SettingChanged -= RefreshRockSettings;
            if (DropStone != null) DropStone.SettingChanged -= RefreshRockSettings;
            if (Style != null) Style.SettingChanged -= RefreshStyle;

            try
            {
                // Takes the rune out of the Rune Focus piece table it was inserted into.
                if (_table != null && _runePrefab != null)
                    _table.m_pieces.Remove(_runePrefab);

                // With no live scene there is no prefab list to clean up; otherwise the prefabs
                // are removed before the container that holds them is destroyed.
                if (ZNetScene.instance != null)
                    foreach (GameObject g in AllPrefabs())
                        ZNetScene.instance.m_prefabs.Remove(g);

                // Destroying the container also destroys every prefab parented to it.
                if (_container != null) UnityEngine.Object.Destroy(_container);
            }
            catch (Exception e)
            {
                Log.LogWarning("Unregister failed: " + e.Message);
            }

            // Fields are cleared even if unregistering threw; with _container null,
            // OnZNetSceneAwake returns at once, and clearing _styleMaterials makes materials be
            // rebuilt.
            _runePrefab = null;
            for (int v = 0; v < _rampPrefabs.Length; v++) _rampPrefabs[v] = null;
            _capstone = null;
            _container = null;
            _table = null;
            _pieceConfigured = false;
            _styleMaterials.Clear();
            _scenePrefabs = null;
            _capstoneMaterials = null;
            DustTemplate = null;
            CapstoneRock = null;

            if (_harmony != null)
            {
                List<MethodBase> methods;
                // The patched-method list is copied first; if reading it fails, the list is empty
                // and nothing is unpatched.
                try { methods = new List<MethodBase>(_harmony.GetPatchedMethods()); }
                catch (Exception) { methods = new List<MethodBase>(); }

                foreach (MethodBase m in methods)
                {
                    // Passing PluginGuid removes only this instance's patches and leaves other
                    // mods' patches on the same methods; a failure is logged and the loop moves
                    // on.
                    try { _harmony.Unpatch(m, HarmonyPatchType.All, PluginGuid); }
                    catch (Exception e) { Log.LogWarning("Unpatch failed for " + m.Name + ": " + e.Message); }
                }
            }
            Patches.Reset();
        }

        // Every prefab this plugin created (the rune and one ramp per height).
        private static List<GameObject> AllPrefabs()
        {
            // Holds only prefabs that exist, the rune first and then the heights in Geo.Heights
            // order; before anything is built it is empty.
            var list = new List<GameObject>();
            if (_runePrefab != null) list.Add(_runePrefab);
            for (int v = 0; v < _rampPrefabs.Length; v++)
                if (_rampPrefabs[v] != null) list.Add(_rampPrefabs[v]);
            return list;
        }

        // ---- startup: verify integration points, then patch ----

        private static void CheckGarneRiaVersion()
        {
            PluginInfo info;
            // GarneRia must appear in BepInEx's loaded plugin table under its GUID.
            if (!Chainloader.PluginInfos.TryGetValue(GarneRiaGuid, out info) || info == null)
                throw new InvalidOperationException("GarneRia is not loaded");

            Version v = info.Metadata.Version;
            // Only major and minor are compared: 1.5.0 and 1.5.9 pass, while 1.6.0 or 2.5.0 do
            // not.
            if (v.Major == TestedMajor && v.Minor == TestedMinor) return;

            // An untested version either logs a warning and continues, or throws, which stops
            // Setup before anything is patched.
            if (AllowUntestedVersion.Value)
                Log.LogWarning("GarneRia " + v + " is untested with this add-on (verified with " + TestedMajor + "." + TestedMinor + ".x); continuing because the config allows it.");
            else
                throw new InvalidOperationException("GarneRia " + v + " is untested with this add-on (verified with " + TestedMajor + "." + TestedMinor + ".x). Set 'Allow untested GarneRia version' to true to try anyway.");
        }

        private static Type RequireType(string name)
        {
            // A type that cannot be found becomes an exception, so Setup stops before its first
            // patch.
            Type t = AccessTools.TypeByName(name);
            if (t == null) throw new InvalidOperationException("GarneRia type not found: " + name);
            return t;
        }

        private static MethodInfo RequireMethod(Type t, string name, Type[] args)
        {
            // With null args the method is matched by name alone; with a type array the parameter
            // types must match, and Type.EmptyTypes asks for the parameterless overload.
            MethodInfo m = args == null
                ? AccessTools.Method(t, name)
                : AccessTools.Method(t, name, args);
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
            // Handlers are looked up by name on the Patches class, so a missing handler fails at
            // startup rather than leaving a method unpatched.
            MethodInfo m = AccessTools.Method(typeof(Patches), name);
            if (m == null) throw new InvalidOperationException("Patch method missing: " + name);
            return new HarmonyMethod(m);
        }

        private static void Setup()
        {
            // Every check and lookup below throws before the first Harmony.Patch call, so a
            // mismatch leaves the game unpatched.
            CheckGarneRiaVersion();

            Type vmType = RequireType("ValheimMod.ValheimMod");
            // GarneRia's static isModAwake property getter is invoked directly, and Setup
            // continues only if it returns true.
            MethodInfo isModAwake = RequireMethod(vmType, "get_isModAwake", Type.EmptyTypes);
            if (!(bool)isModAwake.Invoke(null, null))
                throw new InvalidOperationException("GarneRia did not finish initialising (isModAwake is false)");

            Type unlockType = RequireType("ValheimMod.UnlockManager");
            Type pieceConfigType = RequireType("ValheimMod.GarneriaPieceConfig");
            Type customContentType = RequireType("ValheimMod.CustomContentSetupHandler");
            Type boulderType = RequireType("ValheimMod.BoulderSetupHandler");
            Type playerPatchType = RequireType("ValheimMod.PlayerPatch");

            MethodInfo isUnlockable = RequireMethod(unlockType, "isUnlockable", new[] { typeof(Piece) });
            MethodInfo isUnlockedOriginal = RequireMethod(unlockType, "isUnlocked", new[] { typeof(Player), typeof(Piece) });
            MethodInfo energyCostGetter = RequireMethod(pieceConfigType, "getEnergyCost", new[] { typeof(Piece) });
            MethodInfo boulderSetup = RequireMethod(boulderType, "SetUpCustomBoulderFeatures", Type.EmptyTypes);
            FieldInfo playerPlacing = RequireField(playerPatchType, "PlayerPlacing");
            // This FieldInfo is handed to Patches; its type and staticness are checked here so
            // that a changed declaration fails at startup.
            if (playerPlacing.FieldType != typeof(bool) || !playerPlacing.IsStatic)
                throw new InvalidOperationException("PlayerPatch.PlayerPlacing has an unexpected shape");

            MethodInfo znetAwake = RequireMethod(typeof(ZNetScene), "Awake", Type.EmptyTypes);
            MethodInfo updateGhost = RequireMethod(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
            MethodInfo setupGhost = RequireMethod(typeof(Player), "SetupPlacementGhost", Type.EmptyTypes);
            MethodInfo mineDamage = RequireMethod(typeof(MineRock5), "RPC_Damage",
                new[] { typeof(long), typeof(HitData), typeof(int) });

            // The constructor is looked up before any patching, so a changed signature fails
            // early; it is invoked at the very end of Setup.
            ConstructorInfo ctor = pieceConfigType.GetConstructor(new[] { typeof(Heightmap.Biome), typeof(string), typeof(string) });
            if (ctor == null)
                throw new InvalidOperationException("GarneriaPieceConfig(Biome, string, string) constructor not found");

            // GarneRia's registered item prefabs: the Rune Focus among them
            // carries the piece table the rune goes into.
            FieldInfo registeredField = RequireField(customContentType, "RegisteredItemPrefabs");
            // "as" gives null for a value of another type, which is turned into a clear error.
            var registered = registeredField.GetValue(null) as List<GameObject>;
            if (registered == null) throw new InvalidOperationException("GarneRia's item prefab list has an unexpected type");

            // AssetLoader.GetPrefabFromAssetBundle (optional): passed on to
            // build the dust effect.
            Type assetLoaderType = AccessTools.TypeByName("ValheimMod.AssetLoader");
            _getBundlePrefab = assetLoaderType != null
                ? AccessTools.Method(assetLoaderType, "GetPrefabFromAssetBundle", new[] { typeof(string) }) : null;

            PieceTable tableRef = null;
            // Takes the first registered item whose shared name token is the Rune Focus's; its
            // m_buildPieces is the table the rune joins.
            foreach (GameObject g in registered)
            {
                var item = (g != null) ? g.GetComponent<ItemDrop>() : null;
                if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null &&
                    item.m_itemData.m_shared.m_name == RuneFocusItemName)
                {
                    tableRef = item.m_itemData.m_shared.m_buildPieces;
                    break;
                }
            }
            if (tableRef == null) throw new InvalidOperationException("Rune Focus piece table not found");

            // Each Plans entry is built from its height, index for index with Geo.Heights.
            for (int v = 0; v < Plans.Length; v++)
                Plans[v] = Geo.Build(Geo.Heights[v]);

            // A static delegate to GarneRia's UnlockManager.isUnlocked, created before that method
            // is patched and handed to Patches along with the PlayerPlacing field.
            Patches.IsUnlockedOriginal = (Func<Player, Piece, bool>)Delegate.CreateDelegate(
                typeof(Func<Player, Piece, bool>), isUnlockedOriginal);
            Patches.PlayerPlacingField = playerPlacing;

            // From here on, a throw can leave some patches applied; the caller's Teardown removes
            // them by this id.
            _harmony = new Harmony(PluginGuid);
            _harmony.Patch(isUnlockable, postfix: PatchMethod("IsUnlockablePostfix"));
            _harmony.Patch(isUnlockedOriginal, postfix: PatchMethod("IsUnlockedPostfix"));
            _harmony.Patch(energyCostGetter, postfix: PatchMethod("EnergyCostPostfix"));
            _harmony.Patch(boulderSetup, postfix: PatchMethod("BoulderSetupPostfix"));
            _harmony.Patch(updateGhost, postfix: PatchMethod("PlacementGhostPostfix"));
            _harmony.Patch(setupGhost, prefix: PatchMethod("SetupPlacementGhostPrefix"), postfix: PatchMethod("SetupPlacementGhostPostfix"));
            _harmony.Patch(mineDamage, prefix: PatchMethod("MineRockDamagePrefix"));

            // Register our prefabs with the scene before vanilla scans.
            HarmonyMethod awakePrefix = PatchMethod("ZNetSceneAwakePrefix");
            // Priority.First: this prefix runs ahead of other
            // prefixes on ZNetScene.Awake, and the ramp prefabs are in m_prefabs before the scene
            // indexes them.
            awakePrefix.priority = Priority.First;
            _harmony.Patch(znetAwake, prefix: awakePrefix);

            // Inactive and kept across scene loads, so the prefabs parented here stay inactive in
            // the scene while serving as templates.
            _container = new GameObject("GalleBex_Prefabs");
            _container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_container);

            // The table is published near the end; TryFinishPieceSetup returns early while it is
            // null.
            _table = tableRef;

            // The constructed object is not stored; the call passes the BlackForest biome, the
            // rune's name and the Capstone's config name.
            ctor.Invoke(new object[] { Heightmap.Biome.BlackForest, RuneName, CapstoneConfigName });
        }

        // ---- prefab wiring ----

        internal static GameObject FindPrefab(string name)
        {
            // Linear search by exact name; null entries are skipped, and the first match wins.
            List<GameObject> list = _scenePrefabs;
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].name == name) return list[i];
            return null;
        }

        internal static void OnZNetSceneAwake(ZNetScene scene)
        {
            // Returns immediately after a failed or torn-down Setup, when _container is null.
            if (scene == null || scene.m_prefabs == null || _container == null) return;
            // Stored on every call, so FindPrefab searches the current scene's list.
            _scenePrefabs = scene.m_prefabs;

            // Prefabs are built only once; later scene awakes only register them again.
            if (_runePrefab == null)
            {
                GameObject capstone = FindPrefab(CapstonePrefab);
                GameObject frac = FindPrefab(CapstoneFracPrefab);

                // When no frac prefab exists under that name, the object the Capstone's
                // Destructible spawns on destruction is used instead.
                if (frac == null && capstone != null)
                {
                    var destructible = capstone.GetComponent<Destructible>();
                    frac = (destructible != null) ? destructible.m_spawnWhenDestroyed : null;
                }

                var fracRock = (frac != null) ? frac.GetComponent<MineRock5>() : null;
                // All three are required: the Capstone for its Piece, the frac rock for mining
                // settings, and the frac materials for the look.
                if (capstone == null || fracRock == null || Prefabs.RendererMaterials(frac) == null)
                {
                    Log.LogWarning("The vanilla Capstone (widestone / widestone_frac) was not found in this scene; the Stone Ramp rune is unavailable.");
                    return;
                }

                _capstone = capstone;
                CapstoneRock = fracRock;
                _capstoneMaterials = Prefabs.RendererMaterials(frac);
                // StyleMaterials reads _capstoneMaterials, so it must run after that field is set.
                Material[] styled = StyleMaterials(Style.Value);
                if (styled == null)
                {
                    Log.LogWarning("The Capstone's materials were not found; the Stone Ramp rune is unavailable.");
                    // Reset so that the next scene awake retries from the start.
                    _capstone = null; CapstoneRock = null;
                    return;
                }

                // Build into locals and publish only once everything exists,
                // so a failed build cannot leave a half-made set registered.
                var built = new GameObject[Plans.Length];
                GameObject rune = null;
                try
                {
                    for (int v = 0; v < Plans.Length; v++)
                        built[v] = Prefabs.BuildRamp(RampName(v), Plans[v], v, styled, fracRock, frac.layer, _container.transform);
                    rune = Prefabs.BuildRune(styled, _container.transform);
                }
                catch (Exception)
                {
                    // Destroys the partly built objects and rethrows; the published fields stay
                    // unset, so a later scene awake tries again.
                    foreach (GameObject g in built) if (g != null) UnityEngine.Object.Destroy(g);
                    if (rune != null) UnityEngine.Object.Destroy(rune);
                    _capstone = null; CapstoneRock = null;
                    throw;
                }
                for (int v = 0; v < Plans.Length; v++) _rampPrefabs[v] = built[v];
                _runePrefab = rune;

                // Built after the ramps; a null result only means the ramp rises without dust.
                DustTemplate = Prefabs.BuildDust(_getBundlePrefab, _container.transform);

                Log.LogInfo("Stone Ramp prefabs built (" + Style.Value + " rock)" +
                            (DustTemplate == null ? "; no dust effect: GarneRia's vfx_DustCloud not found." : "."));
            }

            // Each prefab is added only if it is absent, so repeated scene awakes add no
            // duplicates.
            foreach (GameObject g in AllPrefabs())
                if (!scene.m_prefabs.Contains(g))
                    scene.m_prefabs.Add(g);

            // Attempted on every scene awake; it returns quietly until the Capstone is in the
            // table.
            TryFinishPieceSetup();
        }

        internal static void TryFinishPieceSetup()
        {
            // Needs the built rune, the Capstone and the piece table; if any is missing, the work
            // waits for a later call.
            if (_runePrefab == null || _capstone == null || _table == null) return;

            var capstonePiece = _capstone.GetComponent<Piece>();
            if (capstonePiece == null) return;

            var ourPiece = _runePrefab.GetComponent<Piece>();
            if (ourPiece == null) return;

            // Piece settings are copied from the Capstone once; the flag keeps later calls from
            // configuring the piece again.
            if (!_pieceConfigured)
            {
                Prefabs.ConfigurePiece(ourPiece, capstonePiece, StyleIcon(Style.Value, capstonePiece.m_icon));
                _pieceConfigured = true;
            }

            var list = _table.m_pieces;
            // The rune is placed relative to GarneRia's entries, so nothing is inserted until the
            // Capstone is in the table.
            if (list.IndexOf(_capstone) < 0) return;

            // Drop any stale registration of the rune, at any index.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so that RemoveAt does not shift entries not yet
                // visited; it drops other objects named like the rune and keeps the current
                // prefab.
                GameObject g = list[i];
                if (g != null && g != _runePrefab && g.name == RuneName)
                    list.RemoveAt(i);
            }

            // Skipped when the rune is already present, so repeated calls leave a single entry.
            if (!list.Contains(_runePrefab))
            {
                // After the Stone Fortress; falls back to right after the
                // Capstone if the Stone Fortress is missing.
                int fort = -1;
                // The loop keeps the last Stone Fortress index. Example: Capstone at 4 and Stone
                // Fortress at 7 put the rune at 8; without the Fortress it goes to 5.
                for (int i = 0; i < list.Count; i++)
                    if (list[i] != null && list[i].name == FortressRuneName) fort = i;
                if (fort < 0) fort = list.IndexOf(_capstone);

                list.Insert(fort + 1, _runePrefab);
                Log.LogInfo("Stone Ramp added to the Rune Focus menu.");
            }
        }

        // ---- placement ----

        // The prefab for one height (null if unknown).
        internal static GameObject RampPrefab(int variant)
        {
            // An out-of-range height and a prefab that is not built yet both give null.
            if (variant < 0 || variant >= _rampPrefabs.Length) return null;
            return _rampPrefabs[variant];
        }

        // ---- appearance ----

        // The rock materials to dress the ramp with, for one style: a copy
        // of the chosen rock's surface material with its texture scale
        // adjusted, plus the Capstone's side material (the Arch uses its
        // surface for both). Falls back to the Capstone's look when the
        // chosen rock is missing. Built once per style.
        internal static Material[] StyleMaterials(RockStyle style)
        {
            Material[] styled;
            // Cached per style, so the material copy is made once per style until Teardown clears
            // the cache.
            if (_styleMaterials.TryGetValue(style, out styled)) return styled;
            Material[] capstone = _capstoneMaterials;
            // Before the Capstone's materials are known nothing can be built, and nothing is
            // cached.
            if (capstone == null) return null;

            Material surface = null;
            float density = 11f;
            // The side material is the Capstone's second slot, or its only slot.
            Material body = capstone.Length > 1 ? capstone[1] : capstone[0];

            Material[] rockMaterials = null;
            if (style == RockStyle.Megalith)
            {
                rockMaterials = Prefabs.RendererMaterials(FindPrefab(MegalithFracPrefab));
                if (rockMaterials == null) // no Frac piece: use the full rock
                    rockMaterials = Prefabs.RendererMaterials(FindPrefab(MegalithPrefab));
                if (rockMaterials != null) { surface = rockMaterials[0]; density = 59f; }
            }
            else if (style == RockStyle.Arch)
            {
                rockMaterials = Prefabs.RendererMaterials(FindPrefab(ArchPrefab));
                if (rockMaterials != null) { surface = rockMaterials[0]; density = 59f; }
            }
            // A rock that was not found, and the Capstone style itself, end up with the Capstone's
            // surface and density 11; only the non-Capstone styles log a warning.
            if (surface == null)
            {
                if (style != RockStyle.Capstone)
                    Log.LogWarning("The " + style + " rock was not found; using the Capstone's look.");
                surface = capstone[0];
                density = 11f;
            }
            // A copy, so rescaling its textures leaves the source rock's material unchanged.
            var top = new Material(surface);
            top.name = surface.name + " (Stone Ramp)";
            // Example: density 59 gives a scale of 10/59, about 0.17, so a tiling of 1 becomes
            // about 0.17; density 11 gives about 0.91.
            float scale = 10f / density;
            string[] props = surface.GetTexturePropertyNames();
            for (int k = 0; k < props.Length; k++)
                if (surface.HasProperty(props[k]))
                    top.SetTextureScale(props[k], surface.GetTextureScale(props[k]) * scale);
            // Slot 0 is the rescaled surface; slot 1 is the Capstone's side, except for Arch,
            // which repeats the surface.
            styled = new[] { top, style == RockStyle.Arch ? top : body };
            _styleMaterials[style] = styled;
            return styled;
        }

        // The Rune Focus select-menu icon for a style: the chosen rock's
        // own icon (or the fallback), composed by Icon.Compose.
        private static Sprite StyleIcon(RockStyle style, Sprite fallback)
        {
            // The Capstone style uses the Capstone prefab's icon.
            string name = style == RockStyle.Megalith ? MegalithPrefab
                        : style == RockStyle.Arch ? ArchPrefab
                        : CapstonePrefab;
            GameObject prefab = FindPrefab(name);
            var piece = (prefab != null) ? prefab.GetComponent<Piece>() : null;
            // Falls back to the given icon when the prefab, its Piece or that Piece's icon is
            // missing.
            Sprite source = (piece != null && piece.m_icon != null) ? piece.m_icon : fallback;
            return Icon.Compose(source);
        }

        private static void RefreshStyle(object sender, EventArgs e)
        {
            try
            {
                // Before the prefabs exist there is nothing to restyle; OnZNetSceneAwake reads the
                // current style when it builds.
                if (_runePrefab == null) return;
                Material[] styled = StyleMaterials(Style.Value);
                if (styled == null) return;
                // Includes inactive children; only the prefabs are changed, and objects already in
                // the world are not touched here.
                foreach (GameObject g in AllPrefabs())
                    foreach (var r in g.GetComponentsInChildren<MeshRenderer>(true))
                        r.sharedMaterials = styled;
                var piece = _runePrefab.GetComponent<Piece>();
                // The icon is replaced only after ConfigurePiece has run; before that,
                // TryFinishPieceSetup builds it from the current style.
                if (piece != null && _pieceConfigured && _capstone != null)
                {
                    var capPiece = _capstone.GetComponent<Piece>();
                    piece.m_icon = StyleIcon(Style.Value, capPiece != null ? capPiece.m_icon : piece.m_icon);
                }
            }
            catch (Exception x)
            {
                // Failures are logged and swallowed, so the config change event does not throw.
                Log.LogWarning("Could not switch the rock style: " + x.Message);
            }
        }

        // ---- config handling ----

        private static void RefreshDescription(object sender, EventArgs e)
        {
            // The text depends on Height and EnergyCost, and it is rewritten only once the piece
            // has been configured.
            if (_runePrefab == null) return;
            var piece = _runePrefab.GetComponent<Piece>();
            if (piece != null && _pieceConfigured) piece.m_description = Description();
        }

        // Push block health / dropping to the ramp chunks.
        private static void RefreshRockSettings(object sender, EventArgs e)
        {
            // Every height's blocks take the same settings.
            foreach (GameObject rp in _rampPrefabs)
            {
                // The MineRock5 is read from each ramp prefab's root; heights not built yet are
                // skipped, and nothing changes before the Capstone rock is known.
                var mr = (rp != null) ? rp.GetComponent<MineRock5>() : null;
                if (mr != null && CapstoneRock != null) ApplyRockSettings(mr, CapstoneRock);
            }
        }

        internal static void ApplyRockSettings(MineRock5 target, MineRock5 capstone)
        {
            float hp = BlockHealth != null ? BlockHealth.Value : 0f;
            // An unbound config counts as 0, which means the Capstone's own health. Example: 0
            // gives the Capstone's value, and 50 gives 50.
            target.m_health = hp > 0f ? hp : capstone.m_health;
            // When the option is off, the shared NoDrops table is assigned, whose min and max are
            // both 0; an unbound entry keeps the Capstone's drops.
            target.m_dropItems = (DropStone == null || DropStone.Value) ? capstone.m_dropItems : NoDrops;
        }

    }
}
