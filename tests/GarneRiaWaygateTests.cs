using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class GarneRiaWaygateTests : GameTest {
    private const string Guid = "cylevel.GarneRiaWaygate", Rune = "garneria_waygate";
    private static readonly Vector3 Spot = new Vector3(0f, 32f, 0f);

    /// <summary>Dry land: terrain whose top lies at the given height, above the water level.</summary>
    private static GameObject Ground(Vector3 centreTop, float width = 400f) {
        var go = new GameObject("Ground", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = centreTop + Vector3.down;
        go.GetComponent<BoxCollider>().size = new Vector3(width, 2f, 400f);
        return go;
    }
    private static Piece PortalPiece => ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();
    private static Piece RunePiece => RuneFocus().m_shared.m_buildPieces.m_pieces.Find(p => p.name == Rune)?.GetComponent<Piece>();
    private static List<GameObject> Instances(string prefab) => ZNetScene.instance.GetInstances().Select(v => v.gameObject).Where(g => g.name == prefab + "(Clone)").ToList();
    private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
    private static GameObject Ghost => Traverse.Create(Player.m_localPlayer).Field<GameObject>("m_placementGhost").Value;
    private static Player.PlacementStatus Status => Traverse.Create(Player.m_localPlayer).Field<Player.PlacementStatus>("m_placementStatus").Value;
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + ", got " + actual);
    private static void Turned(float yaw, Quaternion actual) => Assert.True(Mathf.Abs(Mathf.Repeat(actual.eulerAngles.y - yaw + 180f, 360f) - 180f) < 0.1f, "expected yaw " + yaw + ", got " + actual.eulerAngles);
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
        Assert.Equal(rune.gameObject, RuneFocus().m_shared.m_buildPieces.m_pieces.Last());
        Assert.NotNull(rune.m_icon);
        Assert.Equal("Raises a portal with a workbench beside it. The portal is named \"Waygate\" and links with your portal of that name at home. Your previous Waygate crumbles.", rune.m_description);
        Setting<bool>(Guid, "General", "Workbench").Value = false;
        Setting<string>(Guid, "General", "Portal name").Value = "";
        Assert.Equal("Raises a portal. Name the portal yourself to link it.", rune.m_description);

        Assert.Null(Engrave(Rune, Spot));
        Assert.True(Logged("Rune of the Wayfarer: Waygate is not unlocked yet."));
        Player.m_localPlayer.AddKnownPiece(PortalPiece);
        Assert.NotNull(Engrave(Rune, Spot));
        Assert.Equal(0f, RuneFocus().m_durability);

        Setting<bool>(Guid, "General", "Requires portal recipe").Value = false;
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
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
        Near(Spot + new Vector3(4.1f, 0f, 0f), Ghost.transform.Find("Bench").position); // half portal 1.8 + gap 1 + half bench 1.3
        Assert.Equal(Player.PlacementStatus.Valid, Status);

        Setting<GarneRiaWaygate.WaygatePlugin.Side>(Guid, "General", "Workbench side").Value = GarneRiaWaygate.WaygatePlugin.Side.Left;
        Setting<float>(Guid, "General", "Workbench gap").Value = 2f;
        Setting<float>(Guid, "General", "Workbench turn").Value = 90f;
        Player.m_localPlayer.transform.position = Spot + new Vector3(-2f, 0f, 0f); // looking east
        GameCamera.instance.transform.position = Spot + new Vector3(-2f, 2f, 0f);
        GameCamera.instance.transform.LookAt(Spot);
        Frames(1);
        Turned(270f, Ghost.transform.Find("Portal").rotation);
        Near(Spot + new Vector3(0f, 0f, 1.8f + 2f + 0.65f), Ghost.transform.Find("Bench").position); // left of the view is north
        Turned(0f, Ghost.transform.Find("Bench").rotation);
        Assert.Equal(Player.PlacementStatus.Valid, Status);
    }

    [Fact]
    public void ClippingCharactersWaterNoBuildAreasAndForeignWardsMakeTheSpotInvalid() {
        StartOnLand();
        Player.m_localPlayer.SetSelectedPiece(RunePiece);
        Aim(Spot);
        Vector3 bench = Spot + new Vector3(4.1f, 0f, 0f);
        Player.PlacementStatus With(GameObject thing) { Frames(1); Player.PlacementStatus status = Status; Object.DestroyImmediate(thing); return status; }
        GameObject Tree(Vector3 at) { var go = new GameObject("Tree", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("Default") }; go.transform.position = at + Vector3.up * 4f; go.GetComponent<BoxCollider>().size = new Vector3(1f, 8f, 1f); return go; }
        Assert.Equal(Player.PlacementStatus.Invalid, With(Tree(Spot)));
        Assert.Equal(Player.PlacementStatus.Invalid, With(Tree(bench)));
        GameObject Someone(Vector3 at) { var go = new GameObject("Boar", typeof(CapsuleCollider), typeof(Character)) { layer = LayerMask.NameToLayer("character") }; go.transform.position = at; return go; }
        Assert.Equal(Player.PlacementStatus.BlockedbyPlayer, With(Someone(Spot + new Vector3(1f, 0f, 0f))));
        Assert.Equal(Player.PlacementStatus.BlockedbyPlayer, With(Someone(bench)));
        var noBuild = new GameObject("Dungeon").AddComponent<Location>();
        noBuild.m_exteriorRadius = 2f; noBuild.transform.position = bench;
        Assert.Equal(Player.PlacementStatus.NoBuildZone, With(noBuild.gameObject));
        var ward = new GameObject("Ward", typeof(ZNetView), typeof(PrivateArea));
        ward.transform.position = bench + new Vector3(1.5f, 0f, 0f);
        ward.GetComponent<PrivateArea>().m_radius = 2f;
        Zdo(ward).Set("enabled", true); Zdo(ward).Set(ZDOVars.s_creator, 999L);
        Assert.Equal(Player.PlacementStatus.PrivateZone, With(ward));
        Object.DestroyImmediate(GameObject.Find("Ground"));
        Ground(Spot, 6f); Ground(Spot + new Vector3(0f, -4f, 0f)); // a ridge, its side under water where the bench goes
        Frames(1);
        Assert.Equal(Player.PlacementStatus.Invalid, Status);
        Setting<bool>(Guid, "General", "Workbench").Value = false;
        Frames(1);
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
        Assert.Equal(("Waygate", "Waygate", "Steam_76561190000000001"), (p.GetString(ZDOVars.s_tag), p.GetString("cylevel_waygate_tag"), p.GetString(ZDOVars.s_tagauthor)));
        Assert.Equal((player.GetPlayerID(), player.GetPlayerID()), (p.GetLong("cylevel_waygate_creator"), b.GetLong("cylevel_waygate_creator")));
        Assert.NotEqual(0L, p.GetLong("cylevel_waygate_camp"));
        Assert.Equal((p.GetLong("cylevel_waygate_camp"), ZNet.instance.GetTime().Ticks), (b.GetLong("cylevel_waygate_camp"), p.GetLong("cylevel_waygate_time")));
        Assert.True(Traverse.Create(player).Field<Dictionary<string, int>>("m_knownStations").Value.ContainsKey("$piece_workbench"));
        Assert.Equal("Waygate raised: it links with your portal named \"Waygate\"", MessageHud.instance.m_messageCenterText.text);
        Frames(1);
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
            Engrave(Rune, Spot + new Vector3(0f, 0f, z));
            return Zdo(Instances("portal_wood").Last()).GetString(ZDOVars.s_tag);
        }
        Assert.Equal("Bo gate", Raised(" {Player} gate ", 0f));
        Assert.Equal("Bo's far g", Raised("{player}'s far gate", 10f));
        Assert.Equal("Home Town", Raised("Home Town Gate", 20f));
        Assert.Equal(1, Count("is longer than the 10 characters"));
        Assert.Equal("", Raised("", 30f));
        Assert.Equal("", Zdo(Instances("portal_wood").Last()).GetString("cylevel_waygate_tag"));
        Assert.Equal("Waygate raised: name the portal to link it", MessageHud.instance.m_messageCenterText.text);
    }
}
