/*
 * Adds a three-waystone build piece to GarneRia's Rune Focus menu in Valheim, loaded through
 * BepInEx. Awake binds the settings, and Setup then checks GarneRia's version and readiness by
 * reflection, resolves its types and members, installs Harmony postfixes and a first-priority
 * prefix on ZNetScene.Awake, and invokes a piece-config constructor. When a scene wakes,
 * OnZNetSceneAwake builds the prefab once from the vanilla waystone and adds it to the scene's
 * prefab list. TryFinishPieceSetup then configures the piece and inserts it after the waystone in
 * the menu. Static fields keep the built objects between scenes, and Teardown clears them and the
 * patches on failure or destruction.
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

namespace LorleLix
{
    /// <summary>
    /// A hard dependency means BepInEx loads GarneRia first, so the Chainloader lookup in
    /// CheckGarneRiaVersion can find it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(GarneRiaGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class WaystoneTrioPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cylevel.LorleLix";
        public const string PluginName = "GarneRia - Three Waystones";
        public const string PluginVersion = "1.1.2";

        /// <summary>
        /// The same key serves the dependency attribute and the Chainloader.PluginInfos lookup, so
        /// both must equal GarneRia's GUID.
        /// </summary>
        internal const string GarneRiaGuid = "hyleanlegend.GarneRia";

        /// <summary>
        /// Matched against GameObject.name in the scene's prefab list. The first match becomes both
        /// the template and the anchor for the menu slot.
        /// </summary>
        internal const string WaystonePrefab = "MountainGraveStone01";
        internal const string WaystoneConfigName = "garneria_stone_waystone";
        /// <summary>
        /// Passed to GarneriaPieceConfig in Setup. It is also the name TryFinishPieceSetup uses to
        /// purge stale menu entries.
        /// </summary>
        internal const string RuneName = "garneria_stone_waystone3";
        internal const string RuneCloneName = "garneria_stone_waystone3(Clone)"; // as logged by Valheim
        private const string RuneFocusItemName = "$item_garneria_runefocus";

        /// <summary>
        /// Only the major and minor numbers are compared, so any GarneRia 1.5.x release passes
        /// the version gate without the override.
        /// </summary>
        private const int TestedMajor = 1;
        /// <summary>
        /// With these values, 1.5.0 and 1.5.9 pass, while 1.4.9 and 1.6.0 throw unless
        /// AllowUntestedVersion is true.
        /// </summary>
        private const int TestedMinor = 5;

        // The piece's description: its body, then the cost sentence of the moment.
        internal const string DescriptionBody =
            "Engrave the ground and three waystones rise at once, side by side " +
            "in a gentle arc (or a row, or a triangle) around the point you choose. ";

        public enum Formation
        {
            Arc = 0,
            Row = 1,
            Triangle = 2,
        }

        /// <summary>
        /// Assigned first in Awake. Teardown logs through it, so Teardown is only reached after
        /// Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The settings are static and internal so they can be read without a plugin instance.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<Formation> Shape;
        internal static ConfigEntry<float> ArcBend;
        internal static ConfigEntry<bool> AlignToView;
        internal static ConfigEntry<float> StoneTurn;
        internal static ConfigEntry<float> Spacing;
        internal static ConfigEntry<float> YawVariation;
        internal static ConfigEntry<bool> MatchGround;
        internal static ConfigEntry<float> EnergyCost;
        internal static ConfigEntry<bool> AllowUntestedVersion;

        /// <summary>
        /// Starts at 2.0 metres. The log line after the prefab is built reports whatever value it
        /// holds at that moment.
        /// </summary>
        internal static float AutoSpacing = 2.0f;

        private static Harmony _harmony;
        /// <summary>
        /// An inactive holder kept across scene loads. It is passed as the parent transform to
        /// Prefabs.Build and destroyed in Teardown.
        /// </summary>
        private static GameObject _container;
        /// <summary>
        /// The built prefab. It is null until the first scene wake that finds the waystone, so
        /// later wakes only re-add it instead of building again.
        /// </summary>
        private static GameObject _prefab;
        private static GameObject _waystone;
        private static PieceTable _table;
        /// <summary>
        /// Makes Prefabs.ConfigurePiece run once per built prefab. Teardown resets it together with
        /// the prefab.
        /// </summary>
        private static bool _pieceConfigured;

        /// <summary>
        /// A positive cost is rounded up, so 120.2 gives "Costs 121 runic energy.". A cost of 0, or
        /// a call before the entry is bound, gives the fallback sentence.
        /// </summary>
        internal static string CostSentence()
        {
            float cost = EnergyCost != null ? EnergyCost.Value : 0f;
            if (cost > 0f)
                return "Costs " + Mathf.CeilToInt(cost) + " runic energy.";
            return "Costs three times a single waystone.";
        }

        /// <summary>
        /// Handler for EnergyCost.SettingChanged. It rewrites the prefab's description so the menu
        /// text follows the new cost, and does nothing before the prefab exists.
        /// </summary>
        private static void RefreshDescription(object sender, EventArgs e)
        {
            if (_prefab == null)
                return;
            Piece piece = _prefab.GetComponent<Piece>();
            if (piece != null)
                piece.m_description = DescriptionBody + CostSentence();
        }


        /// <summary>
        /// Every entry is bound even when the plugin is disabled, so the config file lists all
        /// settings. A disabled plugin returns before subscribing or patching anything.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. When false the plugin does nothing at all (restart required). " +
                "Only the player who places the rune needs this add-on: what it leaves in the " +
                "world are three ordinary Waystones.");
            Shape = Config.Bind("General", "Formation", Formation.Arc,
                "Arc: three stones side by side on a gentle curve, the middle one at the point " +
                "you aim at. Row: side by side in a straight line. Triangle: three stones around " +
                "the point you aim at. Applies to the next placement; the menu icon is drawn for " +
                "the formation set at startup.");
            ArcBend = Config.Bind("General", "Arc bend", 30.0f,
                new ConfigDescription(
                    "Arc only: degrees between neighbouring stones along the curve, and how far " +
                    "each outer stone turns to follow it. Positive bends the ends towards you, " +
                    "negative away from you, 0 is a straight row.",
                    new AcceptableValueRange<float>(-90f, 90f)));
            AlignToView = Config.Bind("General", "Align to your view", true,
                "The formation opens side by side across the direction you look each time you " +
                "select it; the scroll wheel turns it in steps from there. Off: the piece keeps " +
                "Valheim's fixed world orientation and only the scroll wheel turns it.");
            StoneTurn = Config.Bind("General", "Stone turn", 0.0f,
                new ConfigDescription(
                    "Extra turn in degrees applied to every stone. By default each stone's long " +
                    "side is laid along the formation, end to end like a wall; 90 stands them " +
                    "face-on to the curve instead.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            Spacing = Config.Bind("General", "Spacing", 0.0f,
                new ConfigDescription(
                    "Distance in metres between neighbouring stones (centre to centre). 0 = " +
                    "automatic: the stone's own footprint plus 35 %.",
                    new AcceptableValueRange<float>(0f, 10f)));
            YawVariation = Config.Bind("General", "Yaw variation", 0.0f,
                new ConfigDescription(
                    "Each stone is turned by a random angle up to this many degrees either way, " +
                    "for a less uniform look. 0 = all three face the same way.",
                    new AcceptableValueRange<float>(0f, 180f)));
            MatchGround = Config.Bind("General", "Follow the ground", true,
                "Each stone rises from the ground height at its own spot. Off: all three use the " +
                "height of the point you aim at.");
            EnergyCost = Config.Bind("General", "Energy cost", 0.0f,
                new ConfigDescription(
                    "Runic energy to raise all three. 0 = three times the Waystone's cost " +
                    "(energyCost_garneria_stone_waystone, 60 by default, so 180).",
                    new AcceptableValueRange<float>(0f, 400f)));
            AllowUntestedVersion = Config.Bind("Advanced", "Allow untested GarneRia version", false,
                "This add-on was verified against GarneRia 1.5.x. With any other version it " +
                "stays off unless this is true.");

            if (!Enabled.Value)
            {
                Log.LogInfo("Three Waystones is OFF.");
                return;
            }

            // Subscribed before Setup, so a failing Setup's Teardown unsubscribes it again.
            EnergyCost.SettingChanged += RefreshDescription;
            try
            {
                // Any throw from Setup is caught below, whether from the version gate or a missing
                // reflection target. Teardown then undoes the patches already applied, so a
                // partial setup does not stay active.
                Setup();
                Log.LogInfo("Three Waystones registered; the piece appears after the Waystone once a world is loaded.");
            }
            catch (Exception ex)
            {
                Log.LogError("Setup failed - the Three Waystones rune will not be available. Nothing else is affected. " + ex);
                Teardown();
            }
        }

        private void OnDestroy()
        {
            Teardown();
        }

        // ---------------- teardown ----------------

        // Removes whatever this add-on created and undoes its patches. Safe to call
        // when nothing was built - it only touches its own entries, never anything
        // else in a piece table, a scene or another add-on's patches.
        private static void Teardown()
        {
            // Removing a handler that was never added has no effect, so this is fine after an
            // early return in Awake.
            if (EnergyCost != null)
                EnergyCost.SettingChanged -= RefreshDescription;

            // The removals share one try. A throw skips the remaining removals, but the fields
            // below are still cleared.
            try
            {
                if (_table != null && _prefab != null)
                    _table.m_pieces.Remove(_prefab);
                if (ZNetScene.instance != null && _prefab != null)
                    ZNetScene.instance.m_prefabs.Remove(_prefab);
                if (_container != null)
                    UnityEngine.Object.Destroy(_container);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Unregister failed: " + ex.Message);
            }

            // The references are cleared unconditionally so a later Setup starts from nothing.
            _prefab = null;
            _waystone = null;
            _container = null;
            _table = null;
            _pieceConfigured = false;

            if (_harmony != null)
            {
                List<MethodBase> patched;
                try
                {
                    // Copied into a list so unpatching does not alter the sequence being iterated.
                    // If reading the list throws, nothing is unpatched.
                    patched = new List<MethodBase>(_harmony.GetPatchedMethods());
                }
                catch (Exception)
                {
                    patched = new List<MethodBase>();
                }
                foreach (MethodBase method in patched)
                {
                    try
                    {
                        // Passing PluginGuid as owner removes only patches made under this Harmony
                        // id, leaving other add-ons' patches on the same methods. Each failure is
                        // logged and the loop continues.
                        _harmony.Unpatch(method, HarmonyPatchType.All, PluginGuid);
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning("Unpatch failed for " + method.Name + ": " + ex.Message);
                    }
                }
            }

            // Runs even when no Harmony instance was ever created.
            Patches.Reset();
        }

        // ---------------- version gate ----------------

        private static void CheckGarneRiaVersion()
        {
            // Aborts Setup by throwing. It returns normally only on a matching major.minor or when
            // the override is set.
            PluginInfo info;
            // TryGetValue can succeed with a null entry, so both cases count as GarneRia not
            // being loaded.
            if (!Chainloader.PluginInfos.TryGetValue(GarneRiaGuid, out info) || info == null)
                throw new InvalidOperationException("GarneRia is not loaded");

            // Build and revision numbers are ignored.
            Version v = info.Metadata.Version;
            if (v.Major == TestedMajor && v.Minor == TestedMinor)
                return;

            if (AllowUntestedVersion.Value)
            {
                Log.LogWarning("GarneRia " + v + " is untested with this add-on (verified with " +
                    TestedMajor + "." + TestedMinor + ".x); continuing because the config allows it.");
                return;
            }
            throw new InvalidOperationException("GarneRia " + v + " is untested with this add-on " +
                "(verified with " + TestedMajor + "." + TestedMinor +
                ".x). Set 'Allow untested GarneRia version' to true to try anyway.");
        }

        // ---------------- resolution ----------------

        private static Type RequireType(string name)
        {
            // A null lookup becomes an exception naming the type, so the Awake log shows exactly
            // which lookup failed.
            Type t = AccessTools.TypeByName(name);
            if (t == null)
                throw new InvalidOperationException("GarneRia type not found: " + name);
            return t;
        }

        private static MethodInfo RequireMethod(Type t, string name, Type[] args)
        {
            // A null args array matches by name only. Every caller here passes an array, with
            // Type.EmptyTypes for none, so the exact overload is always pinned.
            MethodInfo m = args == null
                ? AccessTools.Method(t, name)
                : AccessTools.Method(t, name, args);
            if (m == null)
                throw new InvalidOperationException(
                    "Method not found: " + t.FullName + "." + name);
            return m;
        }

        private static FieldInfo RequireField(Type t, string name)
        {
            FieldInfo f = AccessTools.Field(t, name);
            if (f == null)
                throw new InvalidOperationException("Field not found: " + t.FullName + "." + name);
            return f;
        }

        private static HarmonyMethod PatchMethod(string name)
        {
            // Patch methods are resolved by name on Patches, so a missing one fails here, before
            // the Harmony.Patch call.
            MethodInfo m = AccessTools.Method(typeof(Patches), name);
            if (m == null)
                throw new InvalidOperationException("Patch method missing: " + name);
            return new HarmonyMethod(m);
        }

        // ---------------- setup ----------------

        private static void Setup()
        {
            // The version is checked first, so nothing is patched against an untested GarneRia.
            CheckGarneRiaVersion();

            Type modType = RequireType("ValheimMod.ValheimMod");
            MethodInfo getAwake = RequireMethod(modType, "get_isModAwake", Type.EmptyTypes);
            // A static property getter is invoked with a null target. A false result aborts setup
            // through the catch in Awake.
            if (!(bool)getAwake.Invoke(null, null))
                throw new InvalidOperationException("GarneRia did not finish initialising (isModAwake is false)");

            Type unlockType = RequireType("ValheimMod.UnlockManager");
            Type configType = RequireType("ValheimMod.GarneriaPieceConfig");
            Type runeSetup = RequireType("ValheimMod.CustomContentSetupHandler");
            Type boulderType = RequireType("ValheimMod.BoulderSetupHandler");
            Type playerPatch = RequireType("ValheimMod.PlayerPatch");

            MethodInfo isUnlockable = RequireMethod(unlockType, "isUnlockable", new[] { typeof(Piece) });
            MethodInfo isUnlocked = RequireMethod(unlockType, "isUnlocked", new[] { typeof(Player), typeof(Piece) });
            MethodInfo energyCost = RequireMethod(configType, "getEnergyCost", new[] { typeof(Piece) });
            MethodInfo boulderSetup = RequireMethod(boulderType, "SetUpCustomBoulderFeatures", Type.EmptyTypes);
            MethodInfo addRuneCircle = RequireMethod(boulderType, "addRuneCircle", new[] { typeof(GameObject) });
            FieldInfo playerPlacing = RequireField(playerPatch, "PlayerPlacing");
            // The field is handed to Patches below. Checking its type and staticness here turns a
            // changed shape into a setup error rather than a failure when the field is used.
            if (playerPlacing.FieldType != typeof(bool) || !playerPlacing.IsStatic)
                throw new InvalidOperationException("PlayerPatch.PlayerPlacing has an unexpected shape");

            MethodInfo zneAwake = RequireMethod(typeof(ZNetScene), "Awake", Type.EmptyTypes);
            MethodInfo updateGhost = RequireMethod(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
            MethodInfo setupGhost = RequireMethod(typeof(Player), "SetupPlacementGhost", Type.EmptyTypes);

            ConstructorInfo configCtor = configType.GetConstructor(new[] { typeof(Heightmap.Biome), typeof(string), typeof(string) });
            if (configCtor == null)
                throw new InvalidOperationException("GarneriaPieceConfig(Biome, string, string) constructor not found");

            // GetValue(null) reads a static field. The "as" cast yields null on any other type,
            // which the next check reports.
            List<GameObject> registered = RequireField(runeSetup, "RegisteredItemPrefabs").GetValue(null) as List<GameObject>;
            if (registered == null)
                throw new InvalidOperationException("GarneRia's item prefab list has an unexpected type");

            // The Rune Focus item's build table is the table to extend, so the piece
            // shows up in GarneRia's own menu.
            PieceTable table = null;
            // The first item whose shared name matches wins. Null entries and objects without
            // ItemDrop are skipped.
            foreach (GameObject go in registered)
            {
                ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
                if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                    && item.m_itemData.m_shared.m_name == RuneFocusItemName)
                {
                    table = item.m_itemData.m_shared.m_buildPieces;
                    break;
                }
            }
            if (table == null)
                throw new InvalidOperationException("Rune Focus piece table not found");

            // CreateDelegate throws unless isUnlocked is static with exactly this signature. That
            // throw is caught like any other setup failure.
            Patches.IsUnlockedOriginal = (Func<Player, Piece, bool>)
                Delegate.CreateDelegate(typeof(Func<Player, Piece, bool>), isUnlocked);
            Patches.PlayerPlacingField = playerPlacing;
            Patches.AddRuneCircle = addRuneCircle;

            // This id is the owner that Teardown passes to Unpatch.
            _harmony = new Harmony(PluginGuid);

            _harmony.Patch(isUnlockable, postfix: PatchMethod("IsUnlockablePostfix"));
            _harmony.Patch(isUnlocked, postfix: PatchMethod("IsUnlockedPostfix"));
            _harmony.Patch(energyCost, postfix: PatchMethod("EnergyCostPostfix"));
            _harmony.Patch(boulderSetup, postfix: PatchMethod("BoulderSetupPostfix"));
            _harmony.Patch(updateGhost, postfix: PatchMethod("PlacementGhostPostfix"));
            _harmony.Patch(setupGhost, postfix: PatchMethod("SetupPlacementGhostPostfix"));

            // The prefab has to be in the scene before anyone can ask for it by name.
            HarmonyMethod zneAwakePrefix = PatchMethod("ZNetSceneAwakePrefix");
            // Priority.First places this prefix ahead of other prefixes on ZNetScene.Awake.
            zneAwakePrefix.priority = Priority.First;
            _harmony.Patch(zneAwake, prefix: zneAwakePrefix);

            _container = new GameObject("LorleLix_Prefabs");
            // The holder is made inactive before anything is built under it, and DontDestroyOnLoad
            // keeps it when scenes change.
            _container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_container);

            _table = table;
            // Runs last, after patching and container creation. The returned object is not kept,
            // so only the constructor's own effects matter.
            configCtor.Invoke(new object[] { Heightmap.Biome.Meadows, RuneName, WaystoneConfigName });
        }

        /// <summary>
        /// Runs on each ZNetScene.Awake. It builds the prefab only on the first wake that finds the
        /// waystone, and adds it to the current scene's list every time.
        /// </summary>
        internal static void OnZNetSceneAwake(ZNetScene scene)
        {
            // A null container means Setup did not complete or Teardown has run, so nothing is
            // built.
            if (scene == null || scene.m_prefabs == null || _container == null)
                return;

            if (_prefab == null)
            {
                GameObject waystone = null;
                List<GameObject> prefabs = scene.m_prefabs;
                for (int i = 0; i < prefabs.Count; i++)
                {
                    if (prefabs[i] != null && prefabs[i].name == WaystonePrefab)
                    {
                        waystone = prefabs[i];
                        break;
                    }
                }
                // The method returns before building, so _prefab stays null and the next scene
                // wake searches again.
                if (waystone == null)
                {
                    // The add-on stays registered but the menu entry never appears.
                    Log.LogWarning("Vanilla prefab " + WaystonePrefab +
                        " not found in this scene; the Three Waystones rune is unavailable.");
                    return;
                }
                _waystone = waystone;
                _prefab = Prefabs.Build(waystone, _container.transform);
                Log.LogInfo("Three Waystones prefab built (stone footprint " +
                            Prefabs.Footprint.ToString("F2") + " m, automatic spacing " +
                            AutoSpacing.ToString("F2") + " m).");
            }

            // The Contains check keeps the prefab from being listed twice when the same list is
            // seen again.
            if (!scene.m_prefabs.Contains(_prefab))
                scene.m_prefabs.Add(_prefab);

            TryFinishPieceSetup();
        }

        /// <summary>
        /// Returns quietly until the prefab, waystone and table all exist and both objects carry a
        /// Piece. This makes it safe to call repeatedly.
        /// </summary>
        internal static void TryFinishPieceSetup()
        {
            if (_prefab == null || _waystone == null || _table == null)
                return;

            Piece source = _waystone.GetComponent<Piece>();
            if (source == null)
                return;
            Piece prefabPiece = _prefab.GetComponent<Piece>();
            if (prefabPiece == null)
                return;

            if (!_pieceConfigured)
            {
                Prefabs.ConfigurePiece(prefabPiece, source);
                _pieceConfigured = true;
            }

            // One slot in the menu: stale entries of the same name out,
            // ours in right after the waystone.
            List<GameObject> pieces = _table.m_pieces;
            int anchor = pieces.IndexOf(_waystone);
            // If the waystone is not in the table yet, nothing changes and a later call can finish
            // the job.
            if (anchor < 0)
                return;

            // The loop walks backwards so RemoveAt does not shift indices still to be visited. It
            // drops any other object named RuneName, keeping only the current prefab.
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                GameObject go = pieces[i];
                if (go != null && go != _prefab && go.name == RuneName)
                    pieces.RemoveAt(i);
            }

            if (!pieces.Contains(_prefab))
            {
                // The index is recomputed because removals before the waystone shift it. For
                // example, a waystone at 7 with a stale entry at 3 moves to 6, so the prefab goes
                // in at 7.
                anchor = pieces.IndexOf(_waystone);
                pieces.Insert(anchor + 1, _prefab);
                Log.LogInfo("Three Waystones added to the Rune Focus menu after the Waystone.");
            }
        }
    }
}
