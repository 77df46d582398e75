/*
 * Adds a rune to the required mod's Rune Focus build menu that raises a standard portal, with an
 * optional workbench beside it. Awake binds the config and, when enabled, Setup checks the
 * dependency's version, finds its types and the Rune Focus piece table by reflection, and installs
 * Harmony patches whose methods live in Patches. If any step fails, Teardown undoes whatever was
 * done. When a ZNetScene wakes, OnZNetSceneAwake finds the vanilla portal and workbench, builds
 * the rune prefab once inside an inactive container, and registers it with the scene, and
 * TryFinishPieceSetup keeps it last in the table. Static fields hold this shared state, and Update
 * refreshes the description and ticks Crumbler only while the patches are in place.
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

namespace GarneRiaWaygate
{
    /// <summary>
    /// The hard dependency makes BepInEx skip this plugin when GarneRiaGuid is not loaded and
    /// otherwise load it after that plugin. The soft one only sets the load order when
    /// XPortalBridge.Guid's plugin is installed.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(GarneRiaGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(XPortalBridge.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class WaygatePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Values of the BenchSide setting.
        /// </summary>
        public enum Side { Right, Left }

        /// <summary>
        /// Also the Harmony instance id and the owner passed to Unpatch in Teardown, so only
        /// patches made under this id are removed.
        /// </summary>
        public const string PluginGuid = "cylevel.GarneRiaWaygate";
        public const string PluginName = "GarneRia - Waygate";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Used both in the dependency attribute and as the key looked up in
        /// Chainloader.PluginInfos by CheckGarneRiaVersion.
        /// </summary>
        internal const string GarneRiaGuid = "hyleanlegend.GarneRia";

        // All of these are standard Valheim pieces, found by name, so the result is a
        // perfectly ordinary portal: it links with XPortal and works for everyone.
        internal const string PortalPrefab = "portal_wood";
        internal const string BenchPrefab = "piece_workbench";

        // The rune's own prefab name.
        internal const string RuneName = "garneria_waygate";
        /// <summary>
        /// Unity appends "(Clone)" to the name of an instantiated copy, so this is the name a copy
        /// of an object named RuneName carries.
        /// </summary>
        internal const string RuneCloneName = RuneName + "(Clone)";

        // Portals store at most 10 characters in their name (Portal.m_tag maxLength = 10).
        internal const int MaxTagLength = 10;

        // The Rune Focus item's name token.
        const string RuneFocusItemName = "$item_garneria_runefocus";

        /// <summary>
        /// Only these two parts of the GarneRia version are checked.
        /// </summary>
        const int TestedMajor = 1;
        /// <summary>
        /// Major and minor must both match exactly and build or revision is ignored: 1.5.3 passes,
        /// while 1.6.0 or 2.5.0 pass only with AllowUntestedVersion.
        /// </summary>
        const int TestedMinor = 5;

        /// <summary>
        /// Internal constants, so other classes in the assembly read and write the same key
        /// strings.
        /// </summary>
        internal const string KeyCreator = "cylevel_waygate_creator";
        internal const string KeyTime = "cylevel_waygate_time";
        internal const string KeyCamp = "cylevel_waygate_camp";
        internal const string KeyTag = "cylevel_waygate_tag";
        internal const string KeyReleased = "cylevel_waygate_released";

        /// <summary>
        /// Set first thing in Awake. Every static method here logs through it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so other classes can read the settings. They are null until Awake binds them,
        /// which is why Description and TagFor treat null as the default.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> PortalTag;
        internal static ConfigEntry<bool> ReplacePrevious;
        internal static ConfigEntry<bool> Workbench;
        internal static ConfigEntry<Side> BenchSide;
        internal static ConfigEntry<float> BenchGap;
        internal static ConfigEntry<float> BenchTurn;
        internal static ConfigEntry<bool> NoRoof;
        internal static ConfigEntry<bool> AlignToView;
        internal static ConfigEntry<bool> AimHome;
        internal static ConfigEntry<bool> NeedPortalRecipe;
        internal static ConfigEntry<float> EnergyCost;
        internal static ConfigEntry<bool> AllowUntestedVersion;

        /// <summary>
        /// Non-null only after Setup has got as far as creating it and until Teardown runs. Update
        /// uses it as the sign that the plugin is active.
        /// </summary>
        static Harmony _harmony;
        /// <summary>
        /// Inactive parent of the rune prefab. It is created only at the very end of a successful
        /// Setup, so OnZNetSceneAwake does nothing without it.
        /// </summary>
        static GameObject _container;
        /// <summary>
        /// Built once, on the first scene that holds both standard pieces, and reused for every
        /// later scene.
        /// </summary>
        static GameObject _prefab;

        // The standard pieces the rune copies, found when the scene wakes.
        static GameObject _portal;
        static GameObject _bench;

        // Rune Focus's piece table; the rune is added to it.
        static PieceTable _table;

        // Whether the copied Piece settings have been applied.
        static bool _pieceConfigured;

        /// <summary>
        /// Makes the over-length name warning appear once per process. Teardown does not reset it.
        /// </summary>
        static bool _tagWarned;
        /// <summary>
        /// The local player the description was last built for. It starts null, and Teardown sets
        /// it back to null.
        /// </summary>
        static Player _describedFor;

        /// <summary>
        /// Every entry is bound before the Enabled check, so the config file lists all settings
        /// even while the plugin is off.
        /// </summary>
        void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. When false the plugin does nothing at all (restart required). The player who " +
                "places the rune needs this add-on; replacing the previous Waygate is done by the host (or " +
                "dedicated server), so it needs the add-on too. What the rune leaves in the world is an " +
                "ordinary portal and workbench that everyone can use. Conjured pieces give back no materials " +
                "when removed; a player without this add-on who happens to be in charge of one (the one nearby " +
                "after its raiser has left) gets a third back.");

            PortalTag = Config.Bind("General", "Portal name", "Waygate",
                "The name the raised portal gets. With XPortal it is the name shown in the portal list. " +
                "Without XPortal portals link by name, whoever built them: the Waygate links with the portal " +
                "of the same name at home (build one there and give it this name), and in multiplayer each " +
                "player should use their own name ({player} is replaced by your character's name). At most 10 " +
                "characters, the most a portal's own name box accepts. Empty = the portal is left unnamed.");

            AimHome = Config.Bind("General", "Aim home at the new Waygate", true,
                "XPortal only: the Waygate leads to your XPortal default portal, and this also aims that " +
                "default portal back at the new Waygate, so stepping through it at home brings you straight " +
                "back. Off: pick the Waygate in the default portal's list yourself.");

            ReplacePrevious = Config.Bind("General", "Replace previous Waygate", true,
                "Raising a new Waygate lets your previous one crumble (its portal and workbench). With XPortal, " +
                "portals that led to the old one are re-aimed at the new one first. Without XPortal your " +
                "home portal of that name then links with the new one; your home is a portal of that name the " +
                "rune did not raise that you built or named yourself - if there is none, the first Waygate you " +
                "raised is the home and stays, and it crumbles too once you build or name a home. Rename a " +
                "Waygate (to a new name, not an empty one) to keep it for good. " +
                "Carried out by the host or dedicated server, which needs this add-on.");

            Workbench = Config.Bind("General", "Workbench", true,
                "Also raise a workbench beside the portal.");

            BenchSide = Config.Bind("General", "Workbench side", Side.Right,
                "Which side of the portal the workbench stands on, seen from where you stand.");

            BenchGap = Config.Bind("General", "Workbench gap", 1.0f,
                new ConfigDescription("Metres of space between the portal and the workbench.",
                    new AcceptableValueRange<float>(0f, 10f)));

            BenchTurn = Config.Bind("General", "Workbench turn", 0f,
                new ConfigDescription("Extra turn of the workbench in degrees. At 0 it faces you like the portal.",
                    new AcceptableValueRange<float>(-180f, 180f)));

            NoRoof = Config.Bind("General", "Workbench needs no roof", true,
                "A Waygate workbench works in the open. Applies for every player who has this add-on; players " +
                "without it see a normal workbench that wants a roof.");

            AlignToView = Config.Bind("General", "Align to your view", true,
                "The portal faces you and the workbench stands beside it each time you select the rune; the " +
                "scroll wheel turns them in steps from there. Off: Valheim's fixed world orientation, turned " +
                "only by the scroll wheel.");

            NeedPortalRecipe = Config.Bind("General", "Requires portal recipe", true,
                "The rune appears in the Rune Focus menu once you know how to build a portal. Off: always available.");

            // AcceptableValueRange keeps the cost between 0 and 1000.
            EnergyCost = Config.Bind("General", "Energy cost", 200f,
                new ConfigDescription("Runic energy to raise a Waygate.",
                    new AcceptableValueRange<float>(0f, 1000f)));

            AllowUntestedVersion = Config.Bind("Advanced", "Allow untested GarneRia version", false,
                "This add-on was verified against GarneRia 1.5.x. With any other version it stays off unless " +
                "this is true.");

            // Read only once, here. Nothing subscribes to its changes, so switching it takes
            // effect only after a restart.
            if (!Enabled.Value)
            {
                Log.LogInfo("Waygate is OFF.");
                return;
            }

            // These four settings change the description text. The handlers are attached only when
            // the plugin is enabled, and Teardown detaches them.
            PortalTag.SettingChanged += RefreshDescription;
            ReplacePrevious.SettingChanged += RefreshDescription;
            Workbench.SettingChanged += RefreshDescription;
            AimHome.SettingChanged += RefreshDescription;

            // A throw partway through Setup can leave some patches or fields in place, so Teardown
            // runs to remove them.
            try
            {
                Setup();
                Log.LogInfo("Waygate registered; the rune appears in the Rune Focus menu once a world is loaded.");
            }
            catch (Exception ex)
            {
                Log.LogError("Setup failed - the Waygate rune will not be available. Nothing else is affected. " + ex);
                Teardown();
            }
        }

        void Update()
        {
            // Returns when the plugin is disabled or Setup failed, so neither the description
            // refresh nor Crumbler runs.
            if (_harmony == null) return;

            // The description names the local player's portal; refresh it when the local player changes.
            if (Player.m_localPlayer != _describedFor)
            {
                // Moving from a character to the main menu sets this to null. The refresh then
                // falls back to the wording that has no name in it.
                _describedFor = Player.m_localPlayer;
                RefreshDescription(null, EventArgs.Empty);
            }

            // Called every frame, but only while the patches are installed.
            Crumbler.Tick();
        }

        void OnDestroy()
        {
            Teardown();
        }

        /// <summary>
        /// Called from the Setup failure path and from OnDestroy. Each step checks for null first,
        /// so it handles a partial Setup and can run twice.
        /// </summary>
        static void Teardown()
        {
            // A non-null PortalTag means Awake got past binding. Removing a handler that was never
            // added leaves a C# event unchanged.
            if (PortalTag != null)
            {
                PortalTag.SettingChanged -= RefreshDescription;
                ReplacePrevious.SettingChanged -= RefreshDescription;
                Workbench.SettingChanged -= RefreshDescription;
                AimHome.SettingChanged -= RefreshDescription;
            }

            // Removes the prefab from the table and the scene list before destroying the container
            // that holds it. A failure here is only logged, so the fields below are still cleared.
            try
            {
                if (_table != null && _prefab != null) _table.m_pieces.Remove(_prefab);
                if (ZNetScene.instance != null && _prefab != null) ZNetScene.instance.m_prefabs.Remove(_prefab);
                if (_container != null) UnityEngine.Object.Destroy(_container);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Unregister failed: " + ex.Message);
            }

            // With _container null, any later OnZNetSceneAwake call returns at once.
            _prefab = null;
            _portal = null;
            _bench = null;
            _container = null;
            _table = null;
            _pieceConfigured = false;
            _describedFor = null;

            if (_harmony != null)
            {
                List<MethodBase> patched;
                // Copies the patched methods into a list before unpatching, so the loop does not
                // walk a set it is changing. If that lookup fails, nothing is unpatched.
                try { patched = new List<MethodBase>(_harmony.GetPatchedMethods()); }
                catch (Exception) { patched = new List<MethodBase>(); }

                foreach (MethodBase method in patched)
                {
                    // Passing PluginGuid as the owner removes only this plugin's prefixes and
                    // postfixes and leaves other mods' patches on the same method.
                    try { _harmony.Unpatch(method, HarmonyPatchType.All, PluginGuid); }
                    catch (Exception ex) { Log.LogWarning("Unpatch failed for " + method.Name + ": " + ex.Message); }
                }

                _harmony = null;
            }

            Patches.Reset();
        }

        // ------------------------------------------------------------------ setup

        static void CheckGarneRiaVersion()
        {
            PluginInfo info;
            // A missing entry and a null entry are both treated as GarneRia absent.
            if (!Chainloader.PluginInfos.TryGetValue(GarneRiaGuid, out info) || info == null)
                throw new InvalidOperationException("GarneRia is not loaded");

            // Taken from the BepInPlugin metadata of the loaded dependency.
            Version version = info.Metadata.Version;
            if (version.Major == TestedMajor && version.Minor == TestedMinor) return;

            if (AllowUntestedVersion.Value)
            {
                Log.LogWarning("GarneRia " + version + " is untested with this add-on (verified with 1.5.x); " +
                    "continuing because the config allows it.");
                return;
            }

            throw new InvalidOperationException("GarneRia " + version + " is untested with this add-on " +
                "(verified with 1.5.x). Set 'Allow untested GarneRia version' to true to try anyway.");
        }

        /// <summary>
        /// Throws so that Setup stops during its lookup phase, before any patch is installed.
        /// </summary>
        static Type RequireType(string name)
        {
            Type t = AccessTools.TypeByName(name);
            if (t == null) throw new InvalidOperationException("GarneRia type not found: " + name);
            return t;
        }

        static MethodInfo RequireMethod(Type t, string name, Type[] args)
        {
            // Null args means a lookup by name alone. Every call in this file passes an array,
            // Type.EmptyTypes included, so the overload is matched by its parameter types.
            MethodInfo m = args == null ? AccessTools.Method(t, name) : AccessTools.Method(t, name, args);
            if (m == null) throw new InvalidOperationException("Method not found: " + t.FullName + "." + name);
            return m;
        }

        static FieldInfo RequireField(Type t, string name)
        {
            FieldInfo f = AccessTools.Field(t, name);
            if (f == null) throw new InvalidOperationException("Field not found: " + t.FullName + "." + name);
            return f;
        }

        /// <summary>
        /// Patch methods are named by string, so a misspelt name throws here instead of being
        /// skipped.
        /// </summary>
        static HarmonyMethod PatchMethod(string name)
        {
            MethodInfo m = AccessTools.Method(typeof(Patches), name);
            if (m == null) throw new InvalidOperationException("Patch method missing: " + name);
            return new HarmonyMethod(m);
        }

        static void Setup()
        {
            // Every check and lookup comes before the first Harmony.Patch call, so a missing
            // member ends Setup with nothing patched.
            CheckGarneRiaVersion();

            Type valheimMod = RequireType("ValheimMod.ValheimMod");
            MethodInfo isModAwake = RequireMethod(valheimMod, "get_isModAwake", Type.EmptyTypes);
            // The getter is static, so it is invoked with a null target. A false result means the
            // dependency did not finish its own start-up.
            if (!(bool)isModAwake.Invoke(null, null))
                throw new InvalidOperationException("GarneRia did not finish initialising (isModAwake is false)");

            Type unlockManager = RequireType("ValheimMod.UnlockManager");
            Type runePieceConfig = RequireType("ValheimMod.GarneriaPieceConfig");
            Type customContent = RequireType("ValheimMod.CustomContentSetupHandler");
            Type boulderSetup = RequireType("ValheimMod.BoulderSetupHandler");
            Type playerPatch = RequireType("ValheimMod.PlayerPatch");

            MethodInfo isUnlockable = RequireMethod(unlockManager, "isUnlockable", new Type[] { typeof(Piece) });
            MethodInfo isUnlocked = RequireMethod(unlockManager, "isUnlocked", new Type[] { typeof(Player), typeof(Piece) });
            MethodInfo energyCost = RequireMethod(runePieceConfig, "getEnergyCost", new Type[] { typeof(Piece) });
            MethodInfo boulderSetupCustom = RequireMethod(boulderSetup, "SetUpCustomBoulderFeatures", Type.EmptyTypes);
            FieldInfo placingField = RequireField(playerPatch, "PlayerPlacing");

            // Patches later receives this field, so a change in its type or to an instance field
            // stops Setup here, before any patch is installed.
            if (placingField.FieldType != typeof(bool) || !placingField.IsStatic)
                throw new InvalidOperationException("PlayerPatch.PlayerPlacing has an unexpected shape");

            MethodInfo sceneAwake = RequireMethod(typeof(ZNetScene), "Awake", Type.EmptyTypes);
            MethodInfo ghostUpdate = RequireMethod(typeof(Player), "UpdatePlacementGhost", new Type[] { typeof(bool) });
            MethodInfo ghostSetup = RequireMethod(typeof(Player), "SetupPlacementGhost", Type.EmptyTypes);
            MethodInfo dropResources = RequireMethod(typeof(Piece), "DropResources", new Type[] { typeof(HitData) });
            MethodInfo stationStart = RequireMethod(typeof(CraftingStation), "Start", Type.EmptyTypes);

            // The field is static, so it is read with a null target. "as" yields null for any
            // other type, which is what the check below catches.
            List<GameObject> itemPrefabs = RequireField(customContent, "RegisteredItemPrefabs").GetValue(null) as List<GameObject>;
            if (itemPrefabs == null)
                throw new InvalidOperationException("GarneRia's item prefab list has an unexpected type");

            // Rune Focus is recognised by its item name token.
            PieceTable runeFocusTable = null;
            // Takes the piece table of the first prefab whose ItemDrop shared name equals
            // RuneFocusItemName. Null prefabs and incomplete ItemDrop data are skipped.
            foreach (GameObject p in itemPrefabs)
            {
                ItemDrop drop = p != null ? p.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;

                if (drop.m_itemData.m_shared.m_name != RuneFocusItemName) continue;

                runeFocusTable = drop.m_itemData.m_shared.m_buildPieces;
                break;
            }

            if (runeFocusTable == null)
                throw new InvalidOperationException("Rune Focus piece table not found");

            // Assigned before any patch is installed.
            Patches.PlayerPlacingField = placingField;

            XPortalBridge.Init();

            // Patches are owned by PluginGuid, which Teardown relies on to remove them.
            _harmony = new Harmony(PluginGuid);
            _harmony.Patch(isUnlockable, postfix: PatchMethod("IsUnlockablePostfix"));
            _harmony.Patch(isUnlocked, postfix: PatchMethod("IsUnlockedPostfix"));
            _harmony.Patch(energyCost, postfix: PatchMethod("EnergyCostPostfix"));
            _harmony.Patch(boulderSetupCustom, postfix: PatchMethod("BoulderSetupPostfix"));
            _harmony.Patch(ghostUpdate, postfix: PatchMethod("PlacementGhostPostfix"));
            // The second positional argument is the prefix, so this method gets both a prefix and
            // a postfix.
            _harmony.Patch(ghostSetup, PatchMethod("SetupPlacementGhostPrefix"),
                postfix: PatchMethod("SetupPlacementGhostPostfix"));
            // Nobody gets materials (or energy) back for the rune's conjured parts - the cost was
            // paid when the rune was raised.
            _harmony.Patch(dropResources, PatchMethod("DropResourcesPrefix"));
            // A Waygate workbench works without a roof.
            _harmony.Patch(stationStart, postfix: PatchMethod("StationStartPostfix"));

            HarmonyMethod sceneAwakePrefix = PatchMethod("ZNetSceneAwakePrefix");
            sceneAwakePrefix.priority = Priority.First; // our ConfigurePiece must run before PiecePatch.Awake
            _harmony.Patch(sceneAwake, sceneAwakePrefix);

            // Reached only once every patch above is installed, so a failed Setup never leaves a
            // container behind.
            _container = new GameObject("GarneRiaWaygate_Prefabs");
            _container.SetActive(false); // keep the template inert in-world
            // Keeps the container, and the prefab under it, across scene loads, so _prefab stays
            // valid for later worlds.
            UnityEngine.Object.DontDestroyOnLoad(_container);
            // Set last. Until then TryFinishPieceSetup returns early and Teardown has no table
            // entry to remove.
            _table = runeFocusTable;
        }

        /// <summary>
        /// Builds the prefab on the first call whose scene holds both standard pieces. Every call
        /// then makes sure the given scene's prefab list holds it.
        /// </summary>
        internal static void OnZNetSceneAwake(ZNetScene scene)
        {
            // A null _container means Setup did not finish or Teardown has run.
            if (scene == null || scene.m_prefabs == null || _container == null) return;

            if (_prefab == null)
            {
                // The standard pieces - the same in every world, so the clone links everywhere.
                GameObject portal = null;
                GameObject bench = null;
                List<GameObject> prefabs = scene.m_prefabs;
                // Matches on exact prefab names. If a name appears twice, the last match wins.
                for (int i = 0; i < prefabs.Count; i++)
                {
                    GameObject p = prefabs[i];
                    if (p == null) continue;

                    if (p.name == PortalPrefab) portal = p;
                    else if (p.name == BenchPrefab) bench = p;
                }

                // The portal must also carry TeleportWorld, the component that makes it a working
                // portal.
                if (portal == null || bench == null ||
                    portal.GetComponent<Piece>() == null || bench.GetComponent<Piece>() == null ||
                    portal.GetComponent<TeleportWorld>() == null)
                {
                    Log.LogWarning("The vanilla portal (" + PortalPrefab + ") or workbench (" + BenchPrefab +
                        ") was not found in this scene; the Waygate rune is unavailable.");
                    // Nothing is cached on this path, so the next scene to wake tries again.
                    return;
                }

                _portal = portal;
                _bench = bench;
                // Stored for other classes. It stays empty until the first successful build.
                PortalPieceName = portal.GetComponent<Piece>().m_name;
                _prefab = Prefabs.Build(portal, bench, _container.transform);
            }

            // Added only when missing, so a list that already holds the prefab does not get a
            // second entry.
            if (!scene.m_prefabs.Contains(_prefab)) scene.m_prefabs.Add(_prefab);

            TryFinishPieceSetup();
        }

        // The rune goes last in Rune Focus's piece table.
        internal static void TryFinishPieceSetup()
        {
            // Returns until the scene has supplied both pieces and Setup has supplied the table.
            // Both OnZNetSceneAwake and other callers may try again later.
            if (_prefab == null || _portal == null || _bench == null || _table == null) return;

            Piece p = _prefab.GetComponent<Piece>();
            if (p == null) return;

            // ConfigurePiece runs once per prefab. Teardown clears the flag together with the
            // prefab.
            if (!_pieceConfigured)
            {
                Prefabs.ConfigurePiece(p, _portal.GetComponent<Piece>(), _bench.GetComponent<Piece>(), _table);
                _pieceConfigured = true;
            }

            // Exactly one at the end: any other Waygate entry is not ours and is removed.
            List<GameObject> list = _table.m_pieces;
            // Walking backwards keeps RemoveAt from skipping the entry that slides into the
            // removed index.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                GameObject e = list[i];
                if (e != null && e != _prefab && e.name == RuneName) list.RemoveAt(i);
            }

            // When the prefab is already last, nothing changes. Otherwise it is removed wherever
            // it sits and appended, so it ends up last exactly once.
            if (list.Count == 0 || list[list.Count - 1] != _prefab)
            {
                // The log line appears only for a first insertion, not when the entry is just
                // moved.
                bool hadEntry = list.Contains(_prefab);
                list.Remove(_prefab);
                list.Add(_prefab);
                if (!hadEntry) Log.LogInfo("Waygate added to the Rune Focus menu.");
            }
        }

        // The vanilla portal piece's display name.
        internal static string PortalPieceName = "";

        // The portal name for a player: the config with {player} replaced by their name.
        internal static string TagFor(Player player)
        {
            // Example: setting "{player} WG" with the name "Adventurer" gives "Adventurer WG", 13
            // characters. That is cut to "Adventurer", and TrimEnd leaves it as is.
            string tag = PortalTag != null && PortalTag.Value != null ? PortalTag.Value : "";

            // The case-insensitive search means "{Player}" or "{PLAYER}" is replaced too.
            if (tag.IndexOf("{player}", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A null player gives an empty name, so a setting of just "{player}" becomes ""
                // and the portal is left unnamed.
                string playerName = player != null ? player.GetPlayerName() : "";
                tag = ReplaceIgnoreCase(tag, "{player}", playerName);
            }

            // Trimming after the replacement removes edge spaces left by an empty name, and a
            // blank result counts as no name.
            tag = tag.Trim();

            if (tag.Length > MaxTagLength)
            {
                // A long name triggers this warning only once per process, even though TagFor is
                // called again on each description refresh.
                if (!_tagWarned)
                {
                    _tagWarned = true;
                    Log.LogWarning("Portal name '" + tag + "' is longer than the " + MaxTagLength +
                        " characters a portal's name box accepts; using '" + tag.Substring(0, MaxTagLength) +
                        "'. Name your home portal the same.");
                }

                // TrimEnd drops a space left at the cut. For example, a 10-character cut of "Hero
                // WG Home" ends at "Hero WG Ho", while one ending in a space loses that space.
                tag = tag.Substring(0, MaxTagLength).TrimEnd();
            }

            return tag;
        }

        /// <summary>
        /// Replaces every match regardless of case. Example: "{player}{PLAYER}" with "A" gives
        /// "A{PLAYER}" and then "AA", after which the search from index 2 finds nothing.
        /// </summary>
        static string ReplaceIgnoreCase(string s, string what, string with)
        {
            int i = s.IndexOf(what, StringComparison.OrdinalIgnoreCase);
            while (i >= 0)
            {
                s = s.Substring(0, i) + with + s.Substring(i + what.Length);
                // Searching again from just after the inserted text means a replacement that
                // itself contains "{player}" is not replaced again, so the loop always ends.
                i = s.IndexOf(what, i + with.Length, StringComparison.OrdinalIgnoreCase);
            }

            return s;
        }

        internal static string Description()
        {
            // A null setting reads as its default of true, which gives sensible text before Awake
            // binds the config.
            string what = Workbench == null || Workbench.Value ? "a portal with a workbench beside it" : "a portal";

            string s = "Raises " + what + ". ";

            string replaces = ReplacePrevious == null || ReplacePrevious.Value ? " Your previous Waygate crumbles." : "";

            // With the bridge present, the text describes linking through the default portal and
            // leaves out the portal name.
            if (XPortalBridge.Present)
            {
                s += "It leads to your XPortal default portal";
                s += AimHome == null || AimHome.Value ? ", which is aimed back at it." : "; pick it there to come back.";

                return s + replaces;
            }

            string setting = PortalTag != null && PortalTag.Value != null ? PortalTag.Value : "";
            // Can log the one-time length warning as a side effect.
            string tag = TagFor(Player.m_localPlayer);

            // Without a local player (main menu) '{player}' cannot be shown.
            if (Player.m_localPlayer == null && setting.IndexOf("{player}", StringComparison.OrdinalIgnoreCase) >= 0)
                s += "The portal is named after your character and links with your portal of that name at home." + replaces;
            else if (tag.Length > 0)
                s += "The portal is named \"" + tag + "\" and links with your portal of that name at home." + replaces;
            else
                s += "Name the portal yourself to link it.";

            return s;
        }

        /// <summary>
        /// The signature matches SettingChanged's handler. Update also calls it directly with a
        /// null sender.
        /// </summary>
        static void RefreshDescription(object sender, EventArgs e)
        {
            // Before the first successful build there is no piece to update. The next refresh
            // after the build fills the text in.
            if (_prefab == null) return;

            Piece p = _prefab.GetComponent<Piece>();
            if (p != null) p.m_description = Description();
        }
    }
}
