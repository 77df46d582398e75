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
    private static GameObject Ground(Vector3 centreTop, float size = 400f) {
        var go = new GameObject("Ground", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = centreTop + Vector3.down;
        go.GetComponent<BoxCollider>().size = new Vector3(size, 2f, size);
        return go;
    }
    private static Piece PortalPiece => ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();
    private static Piece RunePiece => RuneFocus().m_shared.m_buildPieces.m_pieces.Find(p => p.name == Rune)?.GetComponent<Piece>();
    private static List<GameObject> Instances(string prefab) => ZNetScene.instance.GetInstances().Select(v => v.gameObject).Where(g => g.name == prefab + "(Clone)").ToList();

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
}
