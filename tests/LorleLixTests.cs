/*
 * Exercises the Three Waystones rune. It covers the rune's menu entry after the Waystone, the
 * ghost that previews three stones in an arc, row or triangle, the placement checks on the outer
 * stones, the stones actually placed, and unloading. Preview selects the rune, aims and runs a
 * frame, then returns each stone's offset from the ghost. The tests compare those offsets with
 * positions worked out from the spacing and bend settings. Settings are changed live and take
 * effect on the next frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMod;
using Xunit;

public class LorleLixTests : GameTest {
    private const string Guid = "cylevel.LorleLix", Trio = "garneria_stone_waystone3", Waystone = "MountainGraveStone01";
    /// <summary>
    /// The common aim point for most tests.
    /// </summary>
    private static readonly Vector3 Spot = new Vector3(10f, 0f, 10f);
    private static Piece TrioPiece => Table.Single(p => p.name == Trio).GetComponent<Piece>();

    /// <summary>Selects the rune with the Rune Focus, aims at the spot and runs a frame: the ghost's stones, relative to the ghost.</summary>
    private static Vector3[] Preview(Vector3 at) {
        RuneFocus(2);
        // The rune is only reselected when the ghost is missing or belongs to another piece, so
        // repeated calls keep the current ghost.
        if (Ghost == null || Ghost.GetComponent<LorleLix.WaystoneTrio>() == null) Player.m_localPlayer.SetSelectedPiece(TrioPiece);
        Aim(at);
        Frames(1);
        // Offsets are taken relative to the ghost, so they do not depend on the spot.
        return Enumerable.Range(0, 3).Select(i => Ghost.transform.Find("Waystone_" + i).position - Ghost.transform.position).ToArray();
    }
    /// <summary>
    /// Yaws are rounded to whole degrees so they can be compared exactly.
    /// </summary>
    private static float[] Yaws() => Enumerable.Range(0, 3).Select(i => Mathf.Round(Ghost.transform.Find("Waystone_" + i).eulerAngles.y)).ToArray();
    private static void Near(Vector3[] expected, Vector3[] actual) {
        // Each stone is allowed a 1 cm tolerance; the message names the stone and both vectors.
        for (int i = 0; i < 3; i++) Assert.True((expected[i] - actual[i]).magnitude < 0.01f, "stone " + i + ": " + actual[i] + " not " + expected[i]);
    }
    private static GameObject Ward(Vector3 at, long creator) {
        var go = new GameObject("guard_stone");
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        // A 1 m radius covers only the stone at the ward's centre.
        go.AddComponent<PrivateArea>().m_radius = 1f;
        go.GetComponent<ZNetView>().GetZDO().Set("enabled", true);
        go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
        return go;
    }

    [Fact]
    public void TheRuneIsEngravedRightAfterTheWaystoneForThreeTimesItsCost() {
        Start("LorleLix");
        Assert.True(Logged("Three Waystones added to the Rune Focus menu after the Waystone."));
        int at = Table.FindIndex(p => p.name == Waystone);
        // The rune must sit directly after the Waystone in the menu table.
        Assert.Equal(Trio, Table[at + 1].name);
        Piece piece = TrioPiece;
        Assert.Equal("Rune of the Stonecaller: Three Waystones", piece.m_name);
        Assert.EndsWith("Costs three times a single waystone.", piece.m_description);
        Texture2D icon = piece.m_icon.texture;
        // The icon is 128 px wide, with opaque points at x 32, 64 and 96 on the middle row and
        // transparency near the bottom.
        Assert.Equal((128, 1f, 1f, 1f, 0f), (icon.width, icon.GetPixel(32, 64).a, icon.GetPixel(64, 64).a, icon.GetPixel(96, 64).a, icon.GetPixel(64, 120).a));

        Player player = Player.m_localPlayer;
        Assert.True(UnlockManager.isUnlockable(piece));
        Assert.False(UnlockManager.isUnlocked(player, piece));
        RuneFocus(2);
        // Before the Waystone is learned, the engraving is refused.
        Assert.Null(Engrave(Trio, Spot));
        Unlock(Waystone);
        Assert.True(UnlockManager.isUnlocked(player, piece));
        Assert.NotNull(Engrave(Trio, Spot));
        Assert.Equal(20f, RuneFocus().m_durability);

        Setting<float>(Guid, "General", "Energy cost").Value = 150.2f;
        // The cost is shown rounded up, so 150.2 reads as 151.
        Assert.EndsWith("Costs 151 runic energy.", piece.m_description);
        RuneFocus().m_durability = 200f;
        Assert.NotNull(Engrave(Trio, Spot + new Vector3(20f, 0f, 0f)));
        // 200 − 150.2 leaves 49.8.
        Assert.Equal(49.8f, RuneFocus().m_durability, 3);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void TheGhostShowsThreeStonesFollowingTheGroundAndTheView() {
        Start("LorleLix");
        var block = new GameObject("rock", typeof(BoxCollider));
        // The 0.5 m tall box's top is at 0.5, right under the third stone's spot.
        block.transform.position = Spot + new Vector3(2.09f, 0.25f, -0.56f);
        block.GetComponent<BoxCollider>().size = new Vector3(1f, 0.5f, 1f);
        // Arc, 30 degrees, automatic spacing: the Waystone's 1.6 m plus 35 %.
        Near(new[] { new Vector3(-2.086f, 0f, -0.559f), Vector3.zero, new Vector3(2.086f, 0.5f, -0.559f) }, Preview(Spot));
        // The middle stone faces 90°; the outer stones are turned 30° either way.
        Assert.Equal(new[] { 60f, 90f, 120f }, Yaws());
        Assert.NotNull(Ghost.transform.Find("Waystone_2/RuneCircle(Clone)"));

        Player.m_localPlayer.AddPlaceRotation(4);
        Player.m_localPlayer.SetSelectedPiece(TrioPiece);
        // While aligned to the view, reselecting the piece resets the rotation to 0.
        Assert.Equal(0, Traverse.Create(Player.m_localPlayer).Field<int>("m_placeRotation").Value);
        Setting<float>(Guid, "General", "Spacing").Value = 3f;
        Setting<LorleLix.WaystoneTrioPlugin.Formation>(Guid, "General", "Formation").Value = LorleLix.WaystoneTrioPlugin.Formation.Row;
        GameCamera.instance.transform.rotation = Quaternion.Euler(30f, 90f, 0f); // looking east
        Frames(1);
        // Looking east, the row runs across the view along z, at ±3 m.
        Near(new[] { new Vector3(0f, 0f, 3f), Vector3.zero, new Vector3(0f, 0f, -3f) }, Enumerable.Range(0, 3).Select(i => Ghost.transform.Find("Waystone_" + i).position - Ghost.transform.position).ToArray());

        Setting<bool>(Guid, "General", "Align to your view").Value = false;
        Player.m_localPlayer.AddPlaceRotation(4); // 90 degrees
        Player.m_localPlayer.SetSelectedPiece(TrioPiece);
        // With view alignment off, the four rotation steps survive reselection.
        Assert.Equal(4, Traverse.Create(Player.m_localPlayer).Field<int>("m_placeRotation").Value);
        // The 90° rotation gives the same layout as looking east.
        Near(new[] { new Vector3(0f, 0f, 3f), Vector3.zero, new Vector3(0f, 0f, -3f) }, Preview(Spot));
    }

    [Fact]
    public void FormationsFollowTheirSettings() {
        Start("LorleLix");
        Setting<float>(Guid, "General", "Spacing").Value = 3f;
        // 3 × cos 15° ≈ 2.898 and 3 × sin 15° ≈ 0.776.
        Near(new[] { new Vector3(-2.898f, 0f, -0.776f), Vector3.zero, new Vector3(2.898f, 0f, -0.776f) }, Preview(Spot));
        Setting<float>(Guid, "General", "Arc bend").Value = -30f;
        // A negative bend mirrors the arc forward and swaps the outer yaws.
        Near(new[] { new Vector3(-2.898f, 0f, 0.776f), Vector3.zero, new Vector3(2.898f, 0f, 0.776f) }, Preview(Spot));
        Assert.Equal(new[] { 120f, 90f, 60f }, Yaws());
        Setting<float>(Guid, "General", "Arc bend").Value = 0.5f;
        // A bend of 0.5° is expected to give a straight row at ±3.
        Near(new[] { new Vector3(-3f, 0f, 0f), Vector3.zero, new Vector3(3f, 0f, 0f) }, Preview(Spot));

        var formation = Setting<LorleLix.WaystoneTrioPlugin.Formation>(Guid, "General", "Formation");
        formation.Value = LorleLix.WaystoneTrioPlugin.Formation.Row;
        Setting<float>(Guid, "General", "Stone turn").Value = 90f;
        Near(new[] { new Vector3(-3f, 0f, 0f), Vector3.zero, new Vector3(3f, 0f, 0f) }, Preview(Spot));
        // In a row, the 90° stone turn brings every stone to 180°.
        Assert.Equal(new[] { 180f, 180f, 180f }, Yaws());
        formation.Value = LorleLix.WaystoneTrioPlugin.Formation.Triangle;
        // An equilateral triangle with 3 m sides: the apex is 3/√3 ≈ 1.732 from the centre, and
        // the base corners are at x ±1.5, z −0.866.
        Near(new[] { new Vector3(0f, 0f, 1.732f), new Vector3(-1.5f, 0f, -0.866f), new Vector3(1.5f, 0f, -0.866f) }, Preview(Spot));
    }

    [Fact]
    public void AnOuterStoneInANoBuildAreaOrAForeignWardMakesTheSpotInvalid() {
        Start("LorleLix");
        Setting<LorleLix.WaystoneTrioPlugin.Formation>(Guid, "General", "Formation").Value = LorleLix.WaystoneTrioPlugin.Formation.Row;
        Setting<float>(Guid, "General", "Spacing").Value = 3f;
        Preview(Spot);
        Assert.Equal(Player.PlacementStatus.Valid, Status);

        var ruins = new GameObject("ruins");
        // Only the outer stone at +3 m lies in the no-build area; the middle stone is clear.
        ruins.transform.position = Spot + new Vector3(3f, 0f, 0f);
        ruins.AddComponent<Location>().m_exteriorRadius = 1f;
        Frames(1);
        Assert.Equal((Player.PlacementStatus.NoBuildZone, true), (Status, Ghost.GetComponent<Piece>().IsInvalidPlacementHeightlight()));
        UnityEngine.Object.DestroyImmediate(ruins);
        Frames(1);
        Assert.Equal((Player.PlacementStatus.Valid, false), (Status, Ghost.GetComponent<Piece>().IsInvalidPlacementHeightlight()));

        // A foreign ward over the other outer stone.
        GameObject ward = Ward(Spot + new Vector3(-3f, 0f, 0f), 999L);
        Frames(1);
        Assert.Equal((Player.PlacementStatus.PrivateZone, true), (Status, Ghost.GetComponent<Piece>().IsInvalidPlacementHeightlight()));
        ward.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
        Frames(1);
        Assert.Equal(Player.PlacementStatus.Valid, Status);
    }

    [Fact]
    public void PlacingTheRuneRaisesThreeWaystonesWhereTheGhostShowedThem() {
        Start("LorleLix");
        RuneFocus(2);
        Unlock(Waystone);
        Vector3[] shown = Preview(Spot);
        GameObject carrier = Engrave(Trio, Spot);
        var near = new List<Piece>();
        Piece.GetAllPiecesInRadius(Spot, 5f, near);
        Piece[] stones = near.Where(p => p.name == Waystone + "(Clone)").ToArray();
        // The placed stones stand at the offsets the ghost showed.
        Near(shown, stones.Select(s => s.transform.position - Spot).ToArray());
        // Each stone is credited to the player who placed it.
        Assert.All(stones, s => Assert.Equal(Player.m_localPlayer.GetPlayerID(), s.GetCreator()));
        Frames(1);
        // The carrier object is removed one frame later.
        Assert.True(carrier == null);

        // A ward comes up over one outer spot and a no-build area over the other between the preview and the placing: those stones stay down.
        Vector3 there = Spot + new Vector3(20f, 0f, 0f);
        RuneFocus().m_durability = 200f;
        Vector3[] next = Preview(there);
        // The ward over stone 0 and the no-build area over stone 2 appear after the preview and
        // before the placing.
        Ward(there + next[0], 999L);
        var ruins = new GameObject("ruins");
        ruins.transform.position = there + next[2];
        ruins.AddComponent<Location>().m_exteriorRadius = 1f;
        // PlacePiece still reports success; only the blocked stones are skipped.
        Assert.True(Traverse.Create(Player.m_localPlayer).Method("PlacePiece", new[] { typeof(Piece) }).GetValue<bool>(TrioPiece));
        near.Clear();
        Piece.GetAllPiecesInRadius(there, 5f, near);
        Assert.Equal(1, near.Count(p => p.name == Waystone + "(Clone)"));
        // The message counts the stones that stayed down.
        Assert.Equal("2 waystones could not rise there (ward or no-build area)", MessageHud.instance.m_messageCenterText.text);
    }

    [Fact]
    public void SwitchedOffOrOnAnUntestedGarneRiaNothingIsRegistered() {
        OffThenUntestedRegistersNothing(Guid, "LorleLix", Trio, "Three Waystones is OFF.", "1.6.0",
            "Setup failed - the Three Waystones rune will not be available. Nothing else is affected. System.InvalidOperationException: GarneRia 1.6.0 is untested");

        StartAllowingUntestedGarneRia(Guid, "1.6.0", () => Start("LorleLix"));
        // With the untested version allowed, the rune is registered.
        Assert.Contains(Table, p => p.name == Trio);
    }

    [Fact]
    public void UnloadingRemovesThePieceAndOnlyThisPluginsPatches() {
        Start("LorleLix");
        GameObject trio = Table.Single(p => p.name == Trio);
        UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[Guid].Instance.gameObject);
        Assert.DoesNotContain(trio, Table);
        Assert.DoesNotContain(trio, ZNetScene.instance.m_prefabs);
        Assert.False(PatchedBy(Guid));
        // The host's own patch on PlacePiece stays in place.
        Assert.Contains("hyleanlegend.GarneRia", Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "PlacePiece")).Owners);
    }
}
