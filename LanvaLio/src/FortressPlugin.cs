/*
 * Adds a fortress-raising rune to the Rune Focus build menu of the required mod (GarneRiaGuid),
 * built as a BepInEx plugin with Harmony patches. Awake binds the config and runs Setup, which
 * checks the dependency's version and reflected members, builds the four Blueprint layouts,
 * applies the patches and creates an inactive prefab container. The prefabs themselves are built
 * later in OnZNetSceneAwake, from the vanilla rocks found in the scene's prefab list, and
 * TryFinishPieceSetup then slots the rune in after the Capstone. All of this lives in static
 * fields, and Teardown clears them after a failed Setup or on destroy. Config change handlers
 * restyle the prefabs and refresh their text and rock values while the game runs.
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

namespace LanvaLio
{
    /// <summary>
    /// Stone Fortress is an add-on for the mod "GarneRia": one more rune that raises a
    /// large fortress of living rock at the aimed ground.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(GarneRiaGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class FortressPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// PluginGuid is also the Harmony id, and Teardown passes it as the owner to Unpatch so
        /// that only this instance's patches are removed.
        /// </summary>
        public const string PluginGuid = "cylevel.LanvaLio";
        public const string PluginName = "GarneRia - Stone Fortress";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// The key into Chainloader.PluginInfos for the version check, and the hard dependency on
        /// the class attribute.
        /// </summary>
        internal const string GarneRiaGuid = "hyleanlegend.GarneRia";

        /// <summary>
        /// Vanilla prefab names are matched exactly against the scene's prefab list. The _frac
        /// prefab supplies the MineRock5 component and the materials; when it is missing, the
        /// Capstone's Destructible.m_spawnWhenDestroyed is used instead.
        /// </summary>
        internal const string CapstonePrefab = "widestone";
        internal const string CapstoneFracPrefab = "widestone_frac";

        /// <summary>
        /// These rocks only provide materials and menu icons for the Megalith and Arch styles;
        /// mining still follows the Capstone's MineRock5.
        /// </summary>
        internal const string MegalithPrefab = "HeathRockPillar";
        internal const string MegalithFracPrefab = "HeathRockPillar_frac";
        internal const string ArchPrefab = "cliff_ashlands3_Arch_1";

        /// <summary>
        /// Passed with RuneName to the reflected GarneriaPieceConfig constructor at the end of
        /// Setup.
        /// </summary>
        internal const string CapstoneConfigName = "garneria_stone_capstone";
        internal const string RuneName = "garneria_stone_fortress";
        internal const string RuneCloneName = "garneria_stone_fortress(Clone)";
        /// <summary>
        /// Compared with each registered item's shared m_name to find the Rune Focus, whose
        /// m_buildPieces is the table the rune joins.
        /// </summary>
        private const string RuneFocusItemName = "$item_garneria_runefocus";

        // The GarneRia release this add-on was verified against (1.5.x).
        private const int TestedMajor = 1;
        /// <summary>
        /// Only Major and Minor are compared, so 1.5.3 passes while 1.6.0 or 2.5.0 throws unless
        /// AllowUntestedVersion is true.
        /// </summary>
        private const int TestedMinor = 5;

        /// <summary>
        /// Ends with a space because CostSentence is appended directly after it.
        /// </summary>
        internal const string DescriptionBody =
            "Engrave the ground where the gate should stand and a fortress of living rock " +
            "rises: walls two metres thick and ten high around a twelve by eight metre hall, " +
            "an arched gateway facing you and a roof of stone. Like the Capstone, it can only " +
            "be undone piece by piece with a pickaxe. ";

        // ---- configuration ----
        public enum ArchSide { Long, Short }
        /// <summary>
        /// Only changes materials and icon; health and drops always come from the Capstone's rock.
        /// </summary>
        public enum RockStyle { Megalith, Capstone, Arch }

        /// <summary>
        /// Assigned first in Awake, because Setup, Teardown and the config handlers all log through
        /// it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;              // RESTART
        internal static ConfigEntry<ArchSide> GateSide;         // per-placement
        internal static ConfigEntry<bool> Roof;                 // per-placement
        internal static ConfigEntry<RockStyle> Style;           // reload live, per client
        internal static ConfigEntry<bool> AlignToView;          // per-placement
        internal static ConfigEntry<bool> Settle;               // per-placement
        internal static ConfigEntry<float> RiseSeconds;         // per-placement
        internal static ConfigEntry<float> EnergyCost;          // reload live
        internal static ConfigEntry<float> BlockHealth;         // reload live
        internal static ConfigEntry<bool> DropStone;            // reload live
        internal static ConfigEntry<bool> AllowUntestedVersion; // pre-flight only

        /// <summary>
        /// Null until OnZNetSceneAwake builds it, and it stays null when the asset-bundle lookup
        /// finds no dust cloud.
        /// </summary>
        internal static GameObject DustTemplate;
        // The vanilla Capstone's rock component; RefreshRockSettings uses it when the health and
        // drops settings change.
        internal static MineRock5 CapstoneRock;

        /// <summary>
        /// Index order matches VariantIndex: bit 0 means the gateway is in the short wall and bit 1
        /// means a roof, so index 3 is "garneria_fortress_short_roof".
        /// </summary>
        internal static readonly string[] FortressNames = new string[]
        {
            "garneria_fortress_long",
            "garneria_fortress_short",
            "garneria_fortress_long_roof",
            "garneria_fortress_short_roof"
        };
        /// <summary>
        /// Filled in Setup in the same index order as FortressNames, one Geo.Build per variant.
        /// </summary>
        internal static readonly Blueprint[] Plans = new Blueprint[4];

        // ---- runtime state ----
        private static Harmony _harmony;
        /// <summary>
        /// Kept inactive and across scene loads so that the prefabs parented under it exist only as
        /// templates; Teardown destroys it along with its children.
        /// </summary>
        private static GameObject _container;
        private static GameObject _runePrefab;               // our "garneria_stone_fortress" piece
        /// <summary>
        /// Set only together with _runePrefab, after all four fortresses and the rune were built
        /// without an exception.
        /// </summary>
        private static readonly GameObject[] _fortressPrefabs = new GameObject[4]; // the four fortress variants
        private static GameObject _capstone;                // GarneRia's capstone piece
        private static Material[] _capstoneMaterials;       // the material slots of the vanilla rock
        private static PieceTable _table;                    // GarneRia's Rune Focus piece table
        /// <summary>
        /// ConfigurePiece runs once per setup; RefreshStyle and RefreshDescription change the piece
        /// only after this is true, and Teardown resets it.
        /// </summary>
        private static bool _pieceConfigured;                // our Piece component has been filled in once
        /// <summary>
        /// Null when the AssetLoader type or its method is missing; BuildDust receives it either
        /// way.
        /// </summary>
        private static MethodInfo _getBundlePrefab;          // GarneRia's AssetLoader, for the vfx_DustCloud
        // The ZNetScene.Awake list that currently owns the fortress prefabs (ZNetScene.m_prefabs);
        // FindPrefab searches it.
        private static List<GameObject> _scenePrefabs;

        /// <summary>Runic-energy sentence for the rune's description.</summary>
        internal static string CostSentence()
        {
            // An unbound EnergyCost counts as free. The cost is rounded up, so 150.2 gives "Costs
            // 151 runic energy." and 0 gives "Costs no runic energy."
            float cost = EnergyCost != null ? EnergyCost.Value : 0f;
            return cost > 0f ? "Costs " + Mathf.CeilToInt(cost) + " runic energy." : "Costs no runic energy.";
        }

        internal static int VariantIndex(ArchSide side, bool roof)
        {
            // Roof adds 2 and Short adds 1: Long without roof is 0, Short with roof is 3.
            return (roof ? 2 : 0) + (side == ArchSide.Short ? 1 : 0);
        }

        internal static int CurrentVariant()
        {
            // With the config not yet bound, the defaults are a Long gateway and a roof, which is
            // variant 2.
            ArchSide side = GateSide != null ? GateSide.Value : ArchSide.Long;
            bool roof = Roof == null || Roof.Value;
            return VariantIndex(side, roof);
        }

        internal static Blueprint Plan(int variant)
        {
            // Out-of-range variants return null instead of throwing.
            if (variant < 0 || variant >= Plans.Length) return null;
            return Plans[variant];
        }

        // ---------------------------------------------------------------- life

        private void Awake()
        {
            Log = Logger;

            // Read only once, below, so a change needs a restart.
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. When false the plugin does nothing at all (restart required). " +
                "Multiplayer: the host AND every player need this add-on, in the same version (the rock's chunk layout must match). " +
                "A host without it permanently deletes raised fortresses when their area loads (unknown prefab); a player without it sees nothing there, " +
                "and while the game hands them the fortress (they are nearest) nobody's pickaxe hits on it count.");
            GateSide = Config.Bind("General", "Gateway in the", ArchSide.Long,
                "Long: the gateway is in one of the 12 m walls, so the hall is 12 m wide and 8 m deep. " +
                "Short: the gateway is in one of the 8 m walls, so the hall is 8 m wide and 12 m deep. " +
                "Applies to the next placement.");
            Roof = Config.Bind("General", "Roof", true,
                "Raise the fortress with a rock roof (about 1.6 m thick, slightly domed) over the walls. " +
                "Off: an open courtyard. Applies to the next placement.");
            Style = Config.Bind("General", "Rock style", RockStyle.Megalith,
                "Which natural rock the fortress looks like: Megalith (the Plains heath rock of the Megalith rune), " +
                "Capstone (grey mountain rock) or Arch (the dark Ashlands rock of the Arch rune). " +
                "Only the look changes - mining and drops stay the Capstone's - and each player sees their own choice. " +
                "Applies to fortresses that load after the change.");
            AlignToView = Config.Bind("General", "Align to your view", true,
                "Each time you select the rune, the gateway faces you and the fortress stretches away along your view; " +
                "the scroll wheel turns it in steps from there. Off: the piece keeps Valheim's fixed world orientation " +
                "and only the scroll wheel turns it.");
            Settle = Config.Bind("General", "Settle to the lowest ground", true,
                "The walls start at the lowest ground under them, but never more than 1 m below the gate threshold (the point you aim at), so the gateway stays open; " +
                "a 4 m footing buried under the walls reaches lower ground on slopes, and uphill the walls are partly buried. " +
                "Off: they start exactly at the height of the point you aim at.");
            RiseSeconds = Config.Bind("General", "Rise seconds", 8f,
                new ConfigDescription("How long the fortress takes to rise out of the ground. Everyone nearby sees the same rise.",
                    new AcceptableValueRange<float>(1f, 30f)));
            EnergyCost = Config.Bind("General", "Energy cost", 200f,
                new ConfigDescription("Runic energy needed to raise the fortress (a Rune Focus holds 100 per quality level). 0 = free.",
                    new AcceptableValueRange<float>(0f, 400f)));
            BlockHealth = Config.Bind("Stone", "Block health", 0f,
                new ConfigDescription(
                    "Health of each rock chunk. 0 = the same as a Capstone piece (30, raised by world level like any rock). " +
                    "Hits are settled by whichever machine currently owns the fortress (usually the player nearest it, or the host), so keep this the same for everyone. " +
                    "The first hit stores every chunk's health with the fortress, so a change only affects fortresses nobody has mined yet.",
                    new AcceptableValueRange<float>(0f, 1000f)));
            DropStone = Config.Bind("Stone", "Drop stone when mined", true,
                "Each mined chunk drops stone like a Capstone piece (2-3). Off: mining a fortress yields nothing. " +
                "Settled by whichever machine owns the fortress at the time, so keep it the same for everyone.");
            AllowUntestedVersion = Config.Bind("Advanced", "Allow untested GarneRia version", false,
                "This add-on was verified against GarneRia 1.5.x. With any other version it stays off unless this is true.");

            // When disabled, no handlers are attached, no patches are applied and nothing is
            // registered; OnDestroy's Teardown then has nothing to undo.
            if (!Enabled.Value)
            {
                Log.LogWarning("Stone Fortress is OFF on this game instance. If this instance is the host or server, " +
                    "raised fortresses are permanently deleted when their area loads.");
                return;
            }

            // Live config changes: menu text, rock settings and rock style.
            EnergyCost.SettingChanged += RefreshDescription;
            BlockHealth.SettingChanged += RefreshRockSettings;
            DropStone.SettingChanged += RefreshRockSettings;
            Style.SettingChanged += RefreshStyle;

            try
            {
                // Real time rather than game time, so that Setup's duration in milliseconds is
                // measured even before a world is running.
                float built = UnityEngine.Time.realtimeSinceStartup;
                Setup();
                // Plans is fully built once Setup returns, so all four chunk counts exist; the
                // eight-hex-digit checksum over the layouts lets players compare them, since every
                // machine needs the same chunk layout.
                Log.LogInfo("Stone Fortress registered (" + Plans[0].Blocks.Count + " / " + Plans[1].Blocks.Count +
                    " / " + Plans[2].Blocks.Count + " / " + Plans[3].Blocks.Count +
                    " chunks, layout checksum " + Geo.Checksum(Plans).ToString("X8") + ", built in " +
                    Mathf.RoundToInt((UnityEngine.Time.realtimeSinceStartup - built) * 1000f) +
                    " ms); the piece appears after the Capstone once a world is loaded. The host and every player need this add-on.");
            }
            catch (Exception e)
            {
                // Teardown undoes whatever Setup() got to, so the normal Capstone flow is untouched.
                Log.LogError("Setup failed - the Stone Fortress rune will not be available. Nothing else is affected. " + e);
                // Undoes patches, registrations and static state up to the point where Setup
                // threw.
                Teardown();
                // Self-disabled on this client: make that safety hazard visible, regardless of log level.
                Log.LogWarning("If this instance is the host or server, raised fortresses are permanently deleted when their area loads.");
            }
        }

        private void OnDestroy()
        {
            // Teardown is written to run more than once and on partial state, so it is also used
            // when the plugin object is destroyed.
            Teardown();
        }

        private static void Teardown()
        {
            // Each config entry is null-checked because Teardown can run before Awake has bound
            // every entry.
            if (EnergyCost != null) EnergyCost.SettingChanged -= RefreshDescription;
            if (BlockHealth != null) BlockHealth.SettingChanged -= RefreshRockSettings;
            if (DropStone != null) DropStone.SettingChanged -= RefreshRockSettings;
            if (Style != null) Style.SettingChanged -= RefreshStyle;
            // A failure while unregistering is only logged; the static fields below are cleared
            // regardless.
            try
            {
                // Removes the rune from the Rune Focus table and the prefabs from the live scene
                // list; destroying the container also destroys the prefabs parented under it.
                if (_table != null && _runePrefab != null) _table.m_pieces.Remove(_runePrefab);
                if (ZNetScene.instance != null)
                {
                    foreach (GameObject prefab in AllPrefabs()) ZNetScene.instance.m_prefabs.Remove(prefab);
                }
                if (_container != null) Destroy(_container);
            }
            catch (Exception e)
            {
                Log.LogWarning("Unregister failed: " + e.Message);
            }
            // With _container null, a later OnZNetSceneAwake returns at once, and with _runePrefab
            // null the config handlers do nothing.
            _runePrefab = null;
            for (int i = 0; i < _fortressPrefabs.Length; i++) _fortressPrefabs[i] = null;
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
                // Only the patches this instance applied.
                List<MethodBase> patched;
                // The patched methods are copied into a list before unpatching begins; if the
                // query itself fails, the list stays empty and nothing is unpatched.
                try { patched = new List<MethodBase>(_harmony.GetPatchedMethods()); }
                catch (Exception) { patched = new List<MethodBase>(); }
                foreach (MethodBase method in patched)
                {
                    // Each method is unpatched in its own try, so one failure does not keep the
                    // rest patched.
                    try { _harmony.Unpatch(method, HarmonyPatchType.All, PluginGuid); }
                    catch (Exception e) { Log.LogWarning("Unpatch failed for " + method.Name + ": " + e.Message); }
                }
            }
            Patches.Reset();
        }

        private static List<GameObject> AllPrefabs()
        {
            // The rune comes first, then each fortress variant that is not null; before the
            // prefabs are built, the list is empty.
            List<GameObject> all = new List<GameObject>();
            if (_runePrefab != null) all.Add(_runePrefab);
            for (int i = 0; i < _fortressPrefabs.Length; i++) if (_fortressPrefabs[i] != null) all.Add(_fortressPrefabs[i]);
            return all;
        }

        // -------------------------------------------------------------- setup

        private static void CheckGarneRiaVersion()
        {
            PluginInfo info;
            // A missing or null entry means the required mod is not loaded, which aborts Setup.
            if (!Chainloader.PluginInfos.TryGetValue(GarneRiaGuid, out info) || info == null)
            {
                throw new InvalidOperationException("GarneRia is not loaded");
            }
            Version version = info.Metadata.Version;
            if (version.Major == TestedMajor && version.Minor == TestedMinor) return;
            if (AllowUntestedVersion.Value)
            {
                Log.LogWarning("GarneRia " + version + " is untested with this add-on (verified with " +
                    TestedMajor + "." + TestedMinor + ".x); continuing because the config allows it.");
                return;
            }
            throw new InvalidOperationException("GarneRia " + version + " is untested with this add-on (verified with " +
                TestedMajor + "." + TestedMinor + ".x). Set 'Allow untested GarneRia version' to true to try anyway.");
        }

        /// <summary>
        /// Like RequireMethod, RequireField and PatchMethod, this turns a missing reflection target
        /// into an InvalidOperationException that names it, and Awake's catch logs that exception.
        /// </summary>
        private static Type RequireType(string name)
        {
            Type t = AccessTools.TypeByName(name);
            if (t == null) throw new InvalidOperationException("GarneRia type not found: " + name);
            return t;
        }

        private static MethodInfo RequireMethod(Type t, string name, Type[] args)
        {
            // With null args the method is found by name alone; otherwise the parameter types must
            // match exactly.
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
            // Setup runs in this order: checks without side effects first, then geometry, then
            // patches, and only then the container and the piece config, so that an early failure
            // leaves little for Teardown to undo.
            CheckGarneRiaVersion();

            // ------------------------------------------------------- checks
            Type garneRia = RequireType("ValheimMod.ValheimMod");
            MethodInfo isModAwake = RequireMethod(garneRia, "get_isModAwake", Type.EmptyTypes);
            // The static property getter is invoked with a null target.
            if (!(bool)isModAwake.Invoke(null, null))
            {
                throw new InvalidOperationException("GarneRia did not finish initialising (isModAwake is false)");
            }

            Type unlockManager = RequireType("ValheimMod.UnlockManager");
            Type pieceConfig = RequireType("ValheimMod.GarneriaPieceConfig");
            Type csHandler = RequireType("ValheimMod.CustomContentSetupHandler");
            Type boulderSetup = RequireType("ValheimMod.BoulderSetupHandler");
            Type playerPatchType = RequireType("ValheimMod.PlayerPatch");

            MethodInfo isUnlockable = RequireMethod(unlockManager, "isUnlockable", new[] { typeof(Piece) });
            MethodInfo isUnlockedOriginal = RequireMethod(unlockManager, "isUnlocked", new[] { typeof(Player), typeof(Piece) });
            MethodInfo energyCost = RequireMethod(pieceConfig, "getEnergyCost", new[] { typeof(Piece) });
            MethodInfo boulderSetupMethod = RequireMethod(boulderSetup, "SetUpCustomBoulderFeatures", Type.EmptyTypes);
            FieldInfo playerPlacing = RequireField(playerPatchType, "PlayerPlacing");
            // The field is handed to Patches and used through reflection, so a wrong type or an
            // instance field would otherwise only fail later, while the game is being played.
            if (playerPlacing.FieldType != typeof(bool) || !playerPlacing.IsStatic)
            {
                throw new InvalidOperationException("PlayerPatch.PlayerPlacing has an unexpected shape");
            }
            MethodInfo zNetSceneAwake = RequireMethod(typeof(ZNetScene), "Awake", Type.EmptyTypes);
            MethodInfo updatePlacementGhost = RequireMethod(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
            MethodInfo setupPlacementGhost = RequireMethod(typeof(Player), "SetupPlacementGhost", Type.EmptyTypes);
            MethodInfo mineRockDamage = RequireMethod(typeof(MineRock5), "RPC_Damage", new[] { typeof(long), typeof(HitData), typeof(int) });
            // GetConstructor finds only public constructors with exactly the parameters Biome,
            // string, string.
            ConstructorInfo pieceCtor = pieceConfig.GetConstructor(new[] { typeof(Heightmap.Biome), typeof(string), typeof(string) });
            if (pieceCtor == null) throw new InvalidOperationException("GarneriaPieceConfig(Biome, string, string) constructor not found");

            // A static field, read with a null target; an unexpected type gives null through the
            // as cast, which then throws.
            List<GameObject> itemPrefabs = RequireField(csHandler, "RegisteredItemPrefabs").GetValue(null) as List<GameObject>;
            if (itemPrefabs == null) throw new InvalidOperationException("GarneRia's item prefab list has an unexpected type");
            Type assetLoader = AccessTools.TypeByName("ValheimMod.AssetLoader");
            // Optional: unlike the members above, a missing AssetLoader only means there is no
            // dust effect.
            _getBundlePrefab = assetLoader != null ? AccessTools.Method(assetLoader, "GetPrefabFromAssetBundle", new[] { typeof(string) }) : null;

            PieceTable table = null;
            // The first matching item wins; null entries and items without an ItemDrop are
            // skipped.
            foreach (GameObject obj in itemPrefabs)
            {
                ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null &&
                    drop.m_itemData.m_shared.m_name == RuneFocusItemName)
                {
                    table = drop.m_itemData.m_shared.m_buildPieces;
                    break;
                }
            }
            if (table == null) throw new InvalidOperationException("Rune Focus piece table not found");

            // ------------------------------------------------------- geometry
            for (int v = 0; v < 4; v++) Plans[v] = Geo.Build(((v & 1) == 1) ? ArchSide.Short : ArchSide.Long, v >= 2);

            // ------------------------------------------------------- harmony
            // All patches are applied before the container exists and ZNetScene sees the prefabs;
            // a failure throws out to Awake, whose Teardown undoes what was applied.
            Patches.IsUnlockedOriginal = (Func<Player, Piece, bool>)Delegate.CreateDelegate(typeof(Func<Player, Piece, bool>), isUnlockedOriginal);
            Patches.PlayerPlacingField = playerPlacing;
            _harmony = new Harmony(PluginGuid);
            _harmony.Patch(isUnlockable,
                postfix: PatchMethod("IsUnlockablePostfix"));
            _harmony.Patch(isUnlockedOriginal,
                postfix: PatchMethod("IsUnlockedPostfix"));
            _harmony.Patch(energyCost,
                postfix: PatchMethod("EnergyCostPostfix"));
            _harmony.Patch(boulderSetupMethod,
                postfix: PatchMethod("BoulderSetupPostfix"));
            _harmony.Patch(updatePlacementGhost,
                postfix: PatchMethod("PlacementGhostPostfix"));
            _harmony.Patch(setupPlacementGhost,
                prefix: PatchMethod("SetupPlacementGhostPrefix"), postfix: PatchMethod("SetupPlacementGhostPostfix"));
            _harmony.Patch(mineRockDamage,
                prefix: PatchMethod("MineRockDamagePrefix"));
            HarmonyMethod awakePrefix = PatchMethod("ZNetSceneAwakePrefix");
            awakePrefix.priority = Priority.First; // before the other prefixes on ZNetScene.Awake
            _harmony.Patch(zNetSceneAwake, prefix: awakePrefix);

            // Everything above is armed: create the inactive container and build the prefabs.
            _container = new GameObject("LanvaLio_Prefabs");
            _container.SetActive(false);
            DontDestroyOnLoad(_container);

            _table = table;
            // The constructed GarneriaPieceConfig is not stored here; its return value is
            // discarded.
            pieceCtor.Invoke(new object[] { Heightmap.Biome.BlackForest, RuneName, CapstoneConfigName });
        }

        // ------------------------------------------------------- prefab building

        internal static GameObject FindPrefab(string name)
        {
            // Searches by exact name in the list from the last ZNetScene.Awake; it returns null
            // before the first Awake or after Teardown.
            List<GameObject> list = _scenePrefabs;
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && list[i].name == name) return list[i];
            }
            return null;
        }

        internal static void OnZNetSceneAwake(ZNetScene scene)
        {
            // A _container of null means Setup never finished or Teardown ran, so nothing is
            // registered.
            if (scene == null || scene.m_prefabs == null || _container == null) return;
            // Each new ZNetScene brings its own list, so the reference is refreshed every time.
            _scenePrefabs = scene.m_prefabs;

            // The prefabs are built once per setup; later scenes only re-add the existing objects.
            if (_runePrefab == null)
            {
                GameObject capstone = FindPrefab(CapstonePrefab);
                GameObject capstoneFrac = FindPrefab(CapstoneFracPrefab);
                if (capstoneFrac == null && capstone != null)
                {
                    Destructible d = capstone.GetComponent<Destructible>();
                    capstoneFrac = d != null ? d.m_spawnWhenDestroyed : null;
                }
                MineRock5 rock = capstoneFrac != null ? capstoneFrac.GetComponent<MineRock5>() : null;
                // Needs all three: the Capstone piece, a MineRock5 on its fractured form, and
                // materials on that form.
                if (capstone == null || rock == null || Prefabs.RendererMaterials(capstoneFrac) == null)
                {
                    // GarneRia registers widestone before Awake, so this should not happen; degrade
                    // quietly (no rune) if the mod layout ever changes.
                    Log.LogWarning("The vanilla Capstone (widestone / widestone_frac) was not found in this scene; the Stone Fortress rune is unavailable.");
                    return;
                }

                _capstone = capstone;
                CapstoneRock = rock;
                _capstoneMaterials = Prefabs.RendererMaterials(capstoneFrac);
                // _capstoneMaterials must be set before this, because StyleMaterials falls back to
                // it and returns null without it.
                Material[] mats = StyleMaterials(Style.Value);
                if (mats == null)
                {
                    Log.LogWarning("The Capstone's materials were not found; the Stone Fortress rune is unavailable.");
                    _capstone = null;
                    CapstoneRock = null;
                    return;
                }

                // Built into locals, so the static fields stay null unless all five objects
                // succeed.
                GameObject[] built = new GameObject[4];
                GameObject runeBuilt = null;
                try
                {
                    for (int v = 0; v < 4; v++)
                    {
                        built[v] = Prefabs.BuildFortress(FortressNames[v], Plans[v], v, mats, rock, capstoneFrac.layer, _container.transform);
                    }
                    runeBuilt = Prefabs.BuildRune(mats, _container.transform);
                }
                catch (Exception)
                {
                    // All-or-nothing: throw everything away instead of registering half-built pieces.
                    foreach (GameObject b in built) if (b != null) Destroy(b);
                    if (runeBuilt != null) Destroy(runeBuilt);
                    _capstone = null;
                    CapstoneRock = null;
                    // The state is reset before rethrowing, so the next Awake can retry from
                    // scratch.
                    throw;
                }
                // Commits only after all five builds succeeded.
                for (int v = 0; v < 4; v++) _fortressPrefabs[v] = built[v];
                _runePrefab = runeBuilt;
                // Built after the commit; a null result only removes the dust effect.
                DustTemplate = Prefabs.BuildDust(_getBundlePrefab, _container.transform);
                Log.LogInfo("Stone Fortress prefabs built (" + Style.Value + " rock)" +
                    (DustTemplate == null ? "; no dust effect: GarneRia's vfx_DustCloud not found." : "."));
            }

            // Runs on every Awake; the Contains check keeps each prefab in the list only once.
            foreach (GameObject prefab in AllPrefabs())
            {
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            }

            TryFinishPieceSetup();
        }

        internal static void TryFinishPieceSetup()
        {
            // Returns quietly until the rune, the Capstone and the table are all present; it can
            // be called repeatedly.
            if (_runePrefab == null || _capstone == null || _table == null) return;
            Piece capstonePiece = _capstone.GetComponent<Piece>();
            if (capstonePiece == null) return;
            Piece runePiece = _runePrefab.GetComponent<Piece>();
            if (runePiece == null) return;

            if (!_pieceConfigured)
            {
                // The icon is composed from the chosen rock's piece icon and falls back to the
                // Capstone's icon.
                Prefabs.ConfigurePiece(runePiece, capstonePiece, StyleIcon(Style.Value, capstonePiece.m_icon));
                _pieceConfigured = true;
            }

            // The rune goes right after the Capstone in the Rune Focus menu; stale copies of it are dropped.
            List<GameObject> pieces = _table.m_pieces;
            int index = pieces.IndexOf(_capstone);
            // Without the Capstone in the table, the rune is not added at all.
            if (index < 0) return;
            // Walks backwards so that RemoveAt does not skip entries; other objects named RuneName
            // are removed, but the current _runePrefab is kept.
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                GameObject piece = pieces[i];
                if (piece != null && piece != _runePrefab && piece.name == RuneName) pieces.RemoveAt(i);
            }
            if (!pieces.Contains(_runePrefab))
            {
                // The index is looked up again because the removals above can move the Capstone
                // forward.
                index = pieces.IndexOf(_capstone);
                // For example, with the Capstone at index 7 the rune is inserted at 8, directly
                // after it in the menu.
                pieces.Insert(index + 1, _runePrefab);
                Log.LogInfo("Stone Fortress added to the Rune Focus menu after the Capstone.");
            }
        }

        internal static GameObject FortressPrefab(int variant)
        {
            if (variant < 0 || variant >= _fortressPrefabs.Length) return null;
            return _fortressPrefabs[variant];
        }

        /// <summary>
        /// One material pair per style per setup; Teardown clears the cache so that materials from
        /// a destroyed scene are not reused.
        /// </summary>
        private static readonly Dictionary<RockStyle, Material[]> _styleMaterials = new Dictionary<RockStyle, Material[]>();

        /// <summary>Cached "(Stone Fortress)" material pair for the chosen rock style, or null when the Capstone's materials are not loaded.</summary>
        internal static Material[] StyleMaterials(RockStyle style)
        {
            Material[] cached;
            // A cached pair is returned even if it was built as the Capstone fallback for a
            // missing rock.
            if (_styleMaterials.TryGetValue(style, out cached)) return cached;
            Material[] vanilla = _capstoneMaterials;
            if (vanilla == null) return null;

            Material source = null;
            // The chosen rock's texture scale is multiplied by 10 / density, so its grain suits the
            // size of the fortress.
            float density = 11f;
            // The second slot takes the vanilla rock's second material, or its first when it has
            // only one.
            Material second = vanilla.Length > 1 ? vanilla[1] : vanilla[0];
            Material[] rockMaterials;
            if (style == RockStyle.Megalith)
            {
                // The fractured pillar's materials are tried first, then those of the whole
                // pillar.
                rockMaterials = Prefabs.RendererMaterials(FindPrefab(MegalithFracPrefab));
                if (rockMaterials == null) rockMaterials = Prefabs.RendererMaterials(FindPrefab(MegalithPrefab));
                // The scale is 10 / density: 59 gives about 0.17 for the heath and Ashlands rocks,
                // and the Capstone's 11 gives about 0.91.
                if (rockMaterials != null) { source = rockMaterials[0]; density = 59f; }
            }
            else if (style == RockStyle.Arch)
            {
                rockMaterials = Prefabs.RendererMaterials(FindPrefab(ArchPrefab));
                if (rockMaterials != null) { source = rockMaterials[0]; density = 59f; }
            }
            if (source == null)
            {
                // A missing Megalith or Arch rock falls back to the Capstone's look with its
                // density.
                if (style != RockStyle.Capstone) Log.LogWarning("The " + style + " rock was not found; using the Capstone's look.");
                source = vanilla[0];
                density = 11f;
            }

            // A copy is made so the scaled tiling does not change the vanilla rock's own material.
            Material top = new Material(source);
            top.name = source.name + " (Stone Fortress)";
            float scale = 10f / density;
            // For example, a texture tiled (1, 1) on the Megalith becomes about (0.17, 0.17) on
            // the fortress.
            foreach (string property in source.GetTexturePropertyNames())
            {
                if (source.HasProperty(property)) top.SetTextureScale(property, source.GetTextureScale(property) * scale);
            }
            {
                // Arch uses the scaled material in both slots; the other styles keep the
                // Capstone's second material.
                Material[] mats = new Material[] { top, style == RockStyle.Arch ? top : second };
                _styleMaterials[style] = mats;
                return mats;
            }
        }

        private static Sprite StyleIcon(RockStyle style, Sprite fallback)
        {
            // Takes the icon of the rock the style copies, the fallback when that piece or icon is
            // missing, and passes the result to Icon.Compose.
            string pieceName = style == RockStyle.Arch ? ArchPrefab
                : style == RockStyle.Megalith ? MegalithPrefab
                : CapstonePrefab;
            GameObject prefab = FindPrefab(pieceName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            Sprite background = piece != null && piece.m_icon != null ? piece.m_icon : fallback;
            return Icon.Compose(background);
        }

        // ------------------------------------------------------- config live

        private static void RefreshStyle(object sender, EventArgs eventArgs)
        {
            // Runs from the config change event, so an exception is caught and logged here instead
            // of reaching the caller.
            try
            {
                // Before the prefabs exist there is nothing to restyle; OnZNetSceneAwake reads
                // Style.Value when it builds them.
                if (_runePrefab == null) return;
                Material[] mats = StyleMaterials(Style.Value);
                if (mats == null) return;
                foreach (GameObject prefab in AllPrefabs())
                {
                    // Inactive children are included; only the prefabs change, so fortresses
                    // already spawned keep their look until they load again.
                    foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true)) r.sharedMaterials = mats;
                }
                Piece runePiece = _runePrefab.GetComponent<Piece>();
                // The icon is replaced only after ConfigurePiece has set the piece up once.
                if (runePiece != null && _pieceConfigured && _capstone != null)
                {
                    Piece capstonePiece = _capstone.GetComponent<Piece>();
                    runePiece.m_icon = StyleIcon(Style.Value, capstonePiece != null ? capstonePiece.m_icon : runePiece.m_icon);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not switch the rock style: " + e.Message);
            }
        }

        private static void RefreshDescription(object sender, EventArgs eventArgs)
        {
            // Before the piece has been configured nothing is changed, so the text stays as
            // ConfigurePiece leaves it.
            if (_runePrefab == null) return;
            Piece p = _runePrefab.GetComponent<Piece>();
            if (p != null && _pieceConfigured) p.m_description = DescriptionBody + CostSentence();
        }

        // Applies the health and drops settings to the fortress prefabs, so fortresses that load
        // afterwards use them.
        private static void RefreshRockSettings(object sender, EventArgs eventArgs)
        {
            // Only the prefab components change, so fortresses that load afterwards get the new
            // values; without CapstoneRock nothing is applied.
            foreach (GameObject prefab in _fortressPrefabs)
            {
                MineRock5 r = prefab != null ? prefab.GetComponent<MineRock5>() : null;
                if (r != null && CapstoneRock != null) ApplyRockSettings(r, CapstoneRock);
            }
        }

        /// <summary>The synced settings for the fortress's rock chunks: health (0 = the Capstone's) and drops (off = none).</summary>
        internal static void ApplyRockSettings(MineRock5 target, MineRock5 capstone)
        {
            // A health of 0, or an unbound entry, takes the Capstone's m_health, while 250 gives
            // each chunk 250.
            float health = BlockHealth != null ? BlockHealth.Value : 0f;
            target.m_health = health > 0f ? health : capstone.m_health;
            // An unbound DropStone counts as on; when it is off, the chunks get the empty NoDrops
            // table.
            target.m_dropItems = DropStone == null || DropStone.Value ? capstone.m_dropItems : NoDrops;
        }

        /// <summary>
        /// One shared table whose minimum and maximum drop counts are both 0.
        /// </summary>
        private static readonly DropTable NoDrops = new DropTable { m_dropMin = 0, m_dropMax = 0 };
    }
}
