/*
 * Tests for the Waygate plugin, which adds a rune to the Rune Focus build menu that raises a
 * portal, and optionally a workbench, at the aimed spot. The helpers build flat terrain,
 * hand-built portals and XPortal registrations, and step time to the plugin's next server upkeep.
 * Tests cover the menu entry and its description, ghost placement and the checks that make a spot
 * invalid, and the ZDO values written on placement. They also cover how the portal name is built,
 * linking with and without XPortal, and how an older Waygate crumbles. Placement uses the Spot,
 * raised 32 units, on ground from Ground.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using XPortal;
using XPortal.RPC;
using Xunit;
using Object = UnityEngine.Object;

public class GarneRiaWaygateTests : GameTest {
    private const string Guid = "cylevel.GarneRiaWaygate", Rune = "garneria_waygate";
    private static readonly Vector3 Spot = new Vector3(0f, 32f, 0f);

    /// <summary>Dry land: terrain whose top lies at the given height, above the water level.</summary>
    private static GameObject Ground(Vector3 centreTop, float width = 400f) {
        // A box collider on the terrain layer stands in for ground; its width runs along x and its
        // depth is fixed at 400 along z.
        var go = new GameObject("Ground", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        // The box is 2 units tall, so lowering its centre by one unit puts its top face exactly at
        // centreTop.
        go.transform.position = centreTop + Vector3.down;
        go.GetComponent<BoxCollider>().size = new Vector3(width, 2f, 400f);
        return go;
    }
    private static Piece PortalPiece => ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();
    /// <summary>
    /// Returns null while the rune is missing from the menu, which the switch-off tests rely on.
    /// </summary>
    private static Piece RunePiece => RuneFocus().m_shared.m_buildPieces.m_pieces.Find(p => p.name == Rune)?.GetComponent<Piece>();
    private static List<GameObject> Instances(string prefab) => ZNetScene.instance.GetInstances().Select(v => v.gameObject).Where(g => g.name == prefab + "(Clone)").ToList();
    private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + ", got " + actual);
    /// <summary>
    /// Compares yaws with wrap-around: for an expected 0 and an actual 359.95, Repeat(359.95 + 180,
    /// 360) - 180 gives -0.05, inside the 0.1 tolerance.
    /// </summary>
    private static void Turned(float yaw, Quaternion actual) => Assert.True(Mathf.Abs(Mathf.Repeat(actual.eulerAngles.y - yaw + 180f, 360f) - 180f) < 0.1f, "expected yaw " + yaw + ", got " + actual.eulerAngles);
    private static ZDOID Id(GameObject go) => Zdo(go).m_uid;
    private static string Message => MessageHud.instance.m_messageCenterText.text;
    private static GameObject Built(string prefab, Vector3 at) {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        // Setting the local player as creator makes the piece count as built by hand rather than
        // conjured.
        go.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        return go;
    }
    /// <summary>A portal built by hand far away and known to XPortal under the name given.</summary>
    private static GameObject KnownPortal(string name, Vector3 at, ZDOID target = default) {
        GameObject go = Built("portal_wood", at);
        // Registers the portal with XPortal through its server request, optionally already aimed
        // at a target portal.
        SendToServer.AddOrUpdateRequest(new KnownPortal(Id(go), at) { Name = name, Target = target });
        return go;
    }
    private static KnownPortal Known(ZDOID id) => KnownPortalsManager.Instance.GetKnownPortalById(id);
    /// <summary>Runs the frames up to the Waygate's next upkeep on the server (every 5 s).</summary>
    private static void Upkeep() => Run((float)AccessTools.Field(AccessTools.TypeByName("GarneRiaWaygate.Crumbler"), "_next").GetValue(null) - Time.time + 0.05f);
    /// <summary>
    /// One frame after engraving, the portal spawned at exactly this position is returned; Single
    /// throws if none or several stand there.
    /// </summary>
    private static GameObject Raise(Vector3 at) { Engrave(Rune, at); Frames(1); return Instances("portal_wood").Single(g => g.transform.position == at); }

    /// <summary>Starts with the Waygate (and the plugins named), on dry land, with a Rune Focus of 200 energy and the portal's recipe known.</summary>
    private static void StartOnLand(params string[] plugins) {
        Start(plugins.Length > 0 ? plugins : new[] { "GarneRiaWaygate" });
        Ground(Spot);
        RuneFocus(quality: 2);
        Player.m_localPlayer.AddKnownPiece(PortalPiece);
    }

    [Fact]
    public void TheWaygateRuneIsInTheRuneFocusMenuAndTakesItsEnergy() {
        Start("GarneRiaWaygate");
        Ground(Spot);
        Assert.True(Logged("Waygate added to the Rune Focus menu."));
        RuneFocus(quality: 2);
        Piece rune = RunePiece;
        // The Waygate entry must be appended after every existing build piece.
        Assert.Equal(rune.gameObject, RuneFocus().m_shared.m_buildPieces.m_pieces.Last());
        Texture2D icon = rune.m_icon.texture; // the portal's icon with the workbench's in front of its lower right
        // The icon is 128 pixels wide; one probe lands on the portal and one on the workbench
        // drawn over it.
        Assert.Equal((128, new Color(0.45f, 0.3f, 0.15f), new Color(0.6f, 0.45f, 0.25f)), (icon.width, icon.GetPixel(30, 100), icon.GetPixel(100, 20)));
        Assert.Equal("Raises a portal with a workbench beside it. The portal is named \"Waygate\" and links with your portal of that name at home. Your previous Waygate crumbles.", rune.m_description);
        Setting<bool>(Guid, "General", "Workbench").Value = false;
        Setting<string>(Guid, "General", "Portal name").Value = "";
        // The description follows the settings: with no workbench and an empty portal name both
        // halves change.
        Assert.Equal("Raises a portal. Name the portal yourself to link it.", rune.m_description);

        Assert.Null(Engrave(Rune, Spot));
        Assert.True(Logged("Rune of the Wayfarer: Waygate is not unlocked yet."));
        Player.m_localPlayer.AddKnownPiece(PortalPiece);
        Assert.NotNull(Engrave(Rune, Spot));
        // The 200 energy held is all spent on one Waygate.
        Assert.Equal(0f, RuneFocus().m_durability);

        Setting<bool>(Guid, "General", "Requires portal recipe").Value = false;
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        // The new player has no portal recipe, which is allowed only because the recipe check was
        // just switched off.
        GameHost.SpawnLocalPlayer(Spot); // a player who does not know the portal's recipe
        Assert.NotNull(Engrave(Rune, Spot + new Vector3(20f, 0f, 0f)));
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void TheGhostShowsPortalAndBenchAsSetAndRefusesSpotsWhereTheyCannotStand() {
        StartOnLand();
        Player.m_localPlayer.SetSelectedPiece(RunePiece);
        Aim(Spot); Frames(1);
        Near(Spot, Ghost.transform.Find("Portal").position);
        Turned(180f, Ghost.transform.Find("Portal").rotation);
        // The ghost places the portal at the aimed point facing yaw 180 and the bench along +x at
        // default settings.
        Near(Spot + new Vector3(4.1f, 0f, 0f), Ghost.transform.Find("Bench").position); // half portal 1.8 + gap 1 + half bench 1.3
        Assert.Equal(Player.PlacementStatus.Valid, Status);

        Setting<GarneRiaWaygate.WaygatePlugin.Side>(Guid, "General", "Workbench side").Value = GarneRiaWaygate.WaygatePlugin.Side.Left;
        Setting<float>(Guid, "General", "Workbench gap").Value = 2f;
        Setting<float>(Guid, "General", "Workbench turn").Value = 90f;
        Player.m_localPlayer.transform.position = Spot + new Vector3(-2f, 0f, 0f); // looking east
        GameCamera.instance.transform.position = Spot + new Vector3(-2f, 2f, 0f);
        GameCamera.instance.transform.LookAt(Spot);
        Frames(1);
        // Seen from the west the portal turns to yaw 270, facing the player.
        Turned(270f, Ghost.transform.Find("Portal").rotation);
        // With a 90 degree turn the bench's half extent along the row drops from 1.3 to 0.65, so
        // it stands 1.8 + 2 + 0.65 from the portal's centre.
        Near(Spot + new Vector3(0f, 0f, 1.8f + 2f + 0.65f), Ghost.transform.Find("Bench").position); // left of the view is north
        // The bench yaw is the portal's 270 plus the 90 degree turn, wrapped to 0.
        Turned(0f, Ghost.transform.Find("Bench").rotation);
        Assert.Equal(Player.PlacementStatus.Valid, Status);
        Renderer[] bench = Ghost.transform.Find("Bench").GetComponentsInChildren<Renderer>(true);
        Assert.True(bench.Length > 0 && bench.All(r => r.enabled));
        Setting<bool>(Guid, "General", "Workbench").Value = false;
        Frames(1);
        // Switching the workbench off hides its renderers on the existing ghost instead of
        // rebuilding it.
        Assert.True(bench.All(r => !r.enabled));   // the ghost shows the portal alone
    }

    [Fact]
    public void ClippingCharactersSlopesWaterNoBuildAreasAndForeignWardsMakeTheSpotInvalid() {
        StartOnLand();
        Player.m_localPlayer.SetSelectedPiece(RunePiece);
        Aim(Spot);
        Vector3 bench = Spot + new Vector3(4.1f, 0f, 0f);
        // Each obstacle lives for one frame: the status is read, then the object is destroyed so
        // the next check starts clean.
        Player.PlacementStatus With(GameObject thing) { Frames(1); Player.PlacementStatus status = Status; Object.DestroyImmediate(thing); return status; }
        // An 8-unit-tall collider on the Default layer, lifted by half its height so it stands on
        // the ground.
        GameObject Tree(Vector3 at) { var go = new GameObject("Tree", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("Default") }; go.transform.position = at + Vector3.up * 4f; go.GetComponent<BoxCollider>().size = new Vector3(1f, 8f, 1f); return go; }
        Assert.Equal(Player.PlacementStatus.Invalid, With(Tree(Spot)));
        Assert.Equal(Player.PlacementStatus.Invalid, With(Tree(bench)));
        GameObject Someone(Vector3 at) { var go = new GameObject("Boar", typeof(CapsuleCollider), typeof(Character)) { layer = LayerMask.NameToLayer("character") }; go.transform.position = at; return go; }
        // Characters report BlockedbyPlayer rather than Invalid, at the portal spot and at the
        // bench alike.
        Assert.Equal(Player.PlacementStatus.BlockedbyPlayer, With(Someone(Spot + new Vector3(1f, 0f, 0f))));
        Assert.Equal(Player.PlacementStatus.BlockedbyPlayer, With(Someone(bench)));
        var noBuild = new GameObject("Dungeon").AddComponent<Location>();
        noBuild.m_exteriorRadius = 2f; noBuild.transform.position = bench;
        Assert.Equal(Player.PlacementStatus.NoBuildZone, With(noBuild.gameObject));
        var ward = new GameObject("Ward", typeof(ZNetView), typeof(PrivateArea));
        ward.transform.position = bench + new Vector3(1.5f, 0f, 0f);
        ward.GetComponent<PrivateArea>().m_radius = 2f;
        // An enabled ward whose creator is another player id; its 2-unit radius reaches the bench
        // 1.5 units away.
        Zdo(ward).Set("enabled", true); Zdo(ward).Set(ZDOVars.s_creator, 999L);
        Assert.Equal(Player.PlacementStatus.PrivateZone, With(ward));
        GameObject slope = Ground(bench + new Vector3(0f, 0.5f, 0f), 4f); // a bank, 40 degrees steep, where the bench goes
        slope.transform.rotation = Quaternion.Euler(40f, 0f, 0f);
        Assert.Equal(Player.PlacementStatus.Invalid, With(slope));
        Object.DestroyImmediate(GameObject.Find("Ground"));
        // The narrow strip is 6 wide, so its edge at x = 3 leaves the bench, centred at 4.1, over
        // the lower ground.
        Ground(Spot, 6f); Ground(Spot + new Vector3(0f, -4f, 0f)); // a ridge, its side under water where the bench goes
        Frames(1);
        Assert.Equal(Player.PlacementStatus.Invalid, Status);
        Setting<bool>(Guid, "General", "Workbench").Value = false;
        Frames(1);
        // Without the bench only the portal's footprint is checked, and that stays on the strip.
        Assert.Equal(Player.PlacementStatus.Valid, Status);
    }

    [Fact]
    public void PlacingTheRuneRaisesANamedPortalAndAWorkbenchAndTellsWhereItLinks() {
        StartOnLand();
        Player player = Player.m_localPlayer;
        GameObject rune = Engrave(Rune, Spot);
        Assert.NotNull(rune);
        GameObject portal = Instances("portal_wood").Single(), bench = Instances("piece_workbench").Single();
        Near(Spot, portal.transform.position);
        Near(Spot + new Vector3(4.1f, 0f, 0f), bench.transform.position);
        ZDO p = Zdo(portal), b = Zdo(bench);
        // The name is written both to the portal's own tag and to the plugin's key, with the tag
        // author set.
        Assert.Equal(("Waygate", "Waygate", "Steam_76561190000000001"), (p.GetString(ZDOVars.s_tag), p.GetString("cylevel_waygate_tag"), p.GetString(ZDOVars.s_tagauthor)));
        Assert.Equal((player.GetPlayerID(), player.GetPlayerID()), (p.GetLong("cylevel_waygate_creator"), b.GetLong("cylevel_waygate_creator")));
        Assert.NotEqual(0L, p.GetLong("cylevel_waygate_camp"));
        // Portal and bench share one nonzero camp id, and the portal records the network time of
        // placement in ticks.
        Assert.Equal((p.GetLong("cylevel_waygate_camp"), ZNet.instance.GetTime().Ticks), (b.GetLong("cylevel_waygate_camp"), p.GetLong("cylevel_waygate_time")));
        // Placing the bench also registers it as a station the player knows.
        Assert.True(Traverse.Create(player).Field<Dictionary<string, int>>("m_knownStations").Value.ContainsKey("$piece_workbench"));
        Assert.Equal("Waygate raised: it links with your portal named \"Waygate\"", MessageHud.instance.m_messageCenterText.text);
        Frames(1);
        // The rune object itself is destroyed one frame later, leaving only the portal and the
        // bench as pieces.
        Assert.True(rune == null);
        Assert.Equal(2, ZNetScene.instance.GetInstances().Count(v => v.GetComponent<Piece>() != null));
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void ThePortalNameTakesThePlayersNameIsCutToTenCharactersWithOneWarningAndMayStayEmpty() {
        StartOnLand();
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        Player.m_localPlayer.SetPlayerName("Bo");
        string Raised(string setting, float z) {
            Setting<string>(Guid, "General", "Portal name").Value = setting;
            return Zdo(Raise(Spot + new Vector3(0f, 0f, z))).GetString(ZDOVars.s_tag);
        }
        // Surrounding spaces are trimmed and the placeholder is replaced by the player's name.
        Assert.Equal("Bo gate", Raised(" {Player} gate ", 0f));
        // The placeholder is matched regardless of case; the 13-character result is cut to its
        // first 10 characters.
        Assert.Equal("Bo's far g", Raised("{player}'s far gate", 10f));
        // Cutting Home Town Gate to 10 characters leaves a trailing space, which is trimmed
        // afterwards.
        Assert.Equal("Home Town", Raised("Home Town Gate", 20f));
        // Two long names were cut, yet the warning is logged only once.
        Assert.Equal(1, Count("is longer than the 10 characters"));
        Assert.Equal("", Raised("", 30f));
        // An empty name is kept as empty, not replaced by a default.
        Assert.Equal("", Zdo(Instances("portal_wood").Single(g => g.transform.position.z == 30f)).GetString("cylevel_waygate_tag"));
        Assert.Equal("Waygate raised: name the portal to link it", MessageHud.instance.m_messageCenterText.text);
    }

    [Fact]
    public void WithXPortalTheGateIsAnnouncedLeadsToTheDefaultPortalAndHomeIsAimedAtIt() {
        StartOnLand("XPortal", "GarneRiaWaygate");
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        Assert.True(Logged("XPortal found: Waygates lead to your XPortal default portal and are kept in its portal list."));
        Assert.Equal("Raises a portal with a workbench beside it. It leads to your XPortal default portal, which is aimed back at it. Your previous Waygate crumbles.", RunePiece.m_description);
        GameObject home = KnownPortal("Home", new Vector3(100f, 32f, 100f));
        Setting<string>("yay.spikehimself.xportal", "General", "Default portal").Value = "Home";
        ZDOID gate = Id(Raise(Spot));
        Assert.Equal(("Waygate", "Waygate"), (Known(gate).Name, ZDOMan.instance.GetZDO(gate).GetString(ZDOVars.s_tag)));
        // Home is aimed at the new gate while the gate leads to Home.
        Assert.Equal(gate, Known(Id(home)).Target);
        Assert.Equal("Waygate raised: it leads to Home, and Home now leads here", Message);

        Setting<bool>(Guid, "General", "Aim home at the new Waygate").Value = false;
        Raise(Spot + new Vector3(0f, 0f, 20f));
        // With aiming off, Home keeps pointing at the first gate.
        Assert.Equal(gate, Known(Id(home)).Target);
        Assert.Equal("Waygate raised: it leads to Home; pick it at Home to come back", Message);
        Setting<string>("yay.spikehimself.xportal", "General", "Default portal").Value = "";
        Raise(Spot + new Vector3(0f, 0f, 40f));
        // With no default portal the gate gets no target and the message says so.
        Assert.Equal("Waygate raised: choose where it leads in its portal list (you have no XPortal default portal)", Message);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void WithoutXPortalTheGateLinksWithThePortalOfItsName() {
        StartOnLand();
        GameObject home = Built("portal_wood", new Vector3(100f, 32f, 100f));
        Zdo(home).Set(ZDOVars.s_tag, "Waygate");
        GameObject gate = Raise(Spot);
        Assert.Equal((Id(gate), Id(home)), (Zdo(home).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal), Zdo(gate).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)));
    }

    [Fact]
    public void OnlyTheNewestWaygateStandsAndXPortalsPortalsFollowIt() {
        StartOnLand("XPortal", "GarneRiaWaygate");
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        Setting<string>("yay.spikehimself.xportal", "General", "Default portal").Value = "Home";
        GameObject home = KnownPortal("Home", new Vector3(100f, 32f, 100f));
        ZDOID first = Id(Raise(Spot));
        GameObject shed = KnownPortal("Shed", new Vector3(-100f, 32f, 100f), first);
        Upkeep();
        // A single Waygate is never removed by upkeep.
        Assert.NotNull(ZDOMan.instance.GetZDO(first)); // a lone Waygate stays
        ZDOID second = Id(Raise(Spot + new Vector3(0f, 0f, 20f)));
        Upkeep();
        // The second Waygate makes the first crumble at the next upkeep, together with its
        // workbench.
        Assert.Null(ZDOMan.instance.GetZDO(first));
        Assert.Single(Instances("piece_workbench"));
        Assert.True(Logged("A previous Waygate at (0, 0) crumbled; its name is free for the newest one."));
        Assert.False(KnownPortalsManager.Instance.ContainsId(first));
        // Portals aimed at the crumbled gate, the default one and any other, are moved to the
        // newest.
        Assert.Equal((second, second), (Known(Id(home)).Target, Known(Id(shed)).Target));

        Known(second).Name = "Camp"; SendToServer.AddOrUpdateRequest(Known(second)); // renamed by hand: kept for good
        ZDOID third = Id(Raise(Spot + new Vector3(0f, 0f, 40f)));
        Upkeep();
        // A Waygate renamed by hand is marked released instead of crumbling.
        Assert.Equal(1L, ZDOMan.instance.GetZDO(second).GetLong("cylevel_waygate_released"));
        Known(third).Name = ""; SendToServer.AddOrUpdateRequest(Known(third)); // XPortal cleared its name
        Upkeep();
        // Upkeep restores an emptied name on the newest Waygate, both in XPortal's list and in its
        // tag.
        Assert.Equal(("Waygate", "Waygate"), (Known(third).Name, ZDOMan.instance.GetZDO(third).GetString(ZDOVars.s_tag)));
        Assert.Equal(4, Instances("portal_wood").Count); // home, shed, the renamed one and the newest
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void WithoutXPortalTheFirstWaygateStaysUntilAHomeHoldsItsNameAndOnlyTheServerReplaces() {
        StartOnLand();
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        GameObject first = Raise(Spot), second = Raise(Spot + new Vector3(0f, 0f, 20f));
        Upkeep();
        // Without XPortal no home holds the name yet, so both Waygates are kept.
        Assert.Equal(2, Instances("portal_wood").Count);
        GameObject home = Built("portal_wood", new Vector3(100f, 32f, 100f));
        Zdo(home).Set(ZDOVars.s_tag, "Waygate");
        Upkeep();
        Assert.True(first == null);
        Assert.Equal(2, Instances("portal_wood").Count);
        Frames(1);
        // The link to the newest gate forms one frame after the older one is gone.
        Assert.Equal(Id(second), Zdo(home).GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));

        Setting<bool>(Guid, "General", "Replace previous Waygate").Value = false;
        Raise(Spot + new Vector3(0f, 0f, 40f));
        Upkeep();
        // With replacement off, every Waygate is kept.
        Assert.Equal(3, Instances("portal_wood").Count);
        Stop();
        StartClient("GarneRiaWaygate");
        Ground(Spot); RuneFocus(quality: 2); Player.m_localPlayer.AddKnownPiece(PortalPiece);
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        Raise(Spot); Raise(Spot + new Vector3(0f, 0f, 20f));
        Built("portal_wood", new Vector3(100f, 32f, 100f)).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, "Waygate");
        Upkeep();
        // On a client, upkeep replaces nothing: both raised gates and the home stand.
        Assert.Equal(3, Instances("portal_wood").Count);
    }

    [Fact]
    public void ConjuredPiecesGiveNothingBackAndTheirWorkbenchNeedsNoRoof() {
        StartOnLand();
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        GameObject gate = Raise(Spot), bench = Instances("piece_workbench").Single();
        GameObject ownPortal = Built("portal_wood", Spot + new Vector3(0f, 0f, 20f)), ownBench = Built("piece_workbench", Spot + new Vector3(5f, 0f, 20f));
        Frames(1);
        // Only the conjured bench drops the roof requirement; the hand-built one keeps it.
        Assert.Equal((false, true), (bench.GetComponent<CraftingStation>().m_craftRequireRoof, ownBench.GetComponent<CraftingStation>().m_craftRequireRoof));
        gate.GetComponent<WearNTear>().Remove(); bench.GetComponent<WearNTear>().Remove();
        // Removing conjured pieces drops nothing, while the hand-built pair below drops its build
        // resources.
        Assert.Empty(Object.FindObjectsOfType<ItemDrop>());
        ownPortal.GetComponent<WearNTear>().Remove(); ownBench.GetComponent<WearNTear>().Remove();
        var drops = Object.FindObjectsOfType<ItemDrop>().ToDictionary(d => d.name, d => d.m_itemData.m_stack);
        Assert.Equal(new Dictionary<string, int> { { "FineWood(Clone)", 20 }, { "GreydwarfEye(Clone)", 10 }, { "SurtlingCore(Clone)", 2 }, { "Wood(Clone)", 10 } }, drops);

        Setting<bool>(Guid, "General", "Workbench needs no roof").Value = false;
        Raise(Spot + new Vector3(0f, 0f, 40f));
        Frames(1);
        Assert.True(Instances("piece_workbench").Single().GetComponent<CraftingStation>().m_craftRequireRoof);
    }

    [Fact]
    public void SwitchedOffWrongGarneRiaOrUnloadedTheRuneIsGone() {
        Saved(Guid, "General", "Enabled", false);
        Start("GarneRiaWaygate");
        Assert.True(Logged("Waygate is OFF."));
        Assert.Null(RunePiece);
        Assert.False(PatchedBy(Guid));

        Stop();
        LoadGarneRia("1.6.0");
        Start("GarneRiaWaygate");
        // An untested GarneRia stops setup and leaves neither rune nor patches.
        Assert.True(Logged("Setup failed - the Waygate rune will not be available. Nothing else is affected. System.InvalidOperationException: GarneRia 1.6.0 is untested"));
        Assert.Null(RunePiece);
        Assert.False(PatchedBy(Guid));

        StartAllowingUntestedGarneRia(Guid, "1.6.0", () => StartOnLand());
        Assert.NotNull(RunePiece);
        Object.DestroyImmediate(Chainloader.PluginInfos[Guid].Instance.gameObject);
        Assert.Null(RunePiece);
        Assert.False(PatchedBy(Guid));
        // Unloading also removes the rune prefab from the scene's prefab list.
        Assert.Null(ZNetScene.instance.m_prefabs.Find(p => p.name == Rune));
    }
}
