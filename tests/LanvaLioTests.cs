using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMod;
using Xunit;

public class LanvaLioTests : GameTest {
    private const string Guid = "cylevel.LanvaLio", Rune = "garneria_stone_fortress";
    private static List<GameObject> Table => CustomContentSetupHandler.RegisteredItemPrefabs.Single(p => p.name == "RuneFocus").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
    private static Piece RunePiece => Table.Single(p => p.name == Rune).GetComponent<Piece>();
    private static GameObject Ghost => Traverse.Create(Player.m_localPlayer).Field<GameObject>("m_placementGhost").Value;
    private static Player.PlacementStatus Status => Traverse.Create(Player.m_localPlayer).Field<Player.PlacementStatus>("m_placementStatus").Value;
    private static GameObject Fortress(string variant = "long_roof") => UnityEngine.Object.FindObjectsOfType<MineRock5>().Select(r => r.gameObject).LastOrDefault(g => g.name == "garneria_fortress_" + variant + "(Clone)");
    private static int Named(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

    /// <summary>A Rune Focus with energy for the fortress, the Capstone learned, the rune selected and aimed at the spot.</summary>
    private static void Prepare(Vector3 at) {
        RuneFocus(2);
        Unlock("widestone");
        Player.m_localPlayer.SetSelectedPiece(RunePiece);
        Aim(at);
        Frames(1);
    }

    /// <summary>Terrain of a height: a box on the "terrain" layer whose top is at y, over x0..x1, z0..z1.</summary>
    private static void Ground(float y, float x0, float x1, float z0, float z1) {
        var go = new GameObject("Ground", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = new Vector3((x0 + x1) / 2f, y - 5f, (z0 + z1) / 2f);
        go.GetComponent<BoxCollider>().size = new Vector3(x1 - x0, 10f, z1 - z0);
    }

    [Fact]
    public void TheFortressRuneIsEngravedAfterTheCapstone() {
        Start("LanvaLio");
        Assert.True(Logged("Stone Fortress registered (138 / 138 / 173 / 173 chunks"));
        Assert.Equal(1, Count("Stone Fortress added to the Rune Focus menu after the Capstone."));
        Assert.Equal(Rune, Table[Table.FindIndex(p => p.name == "widestone") + 1].name);
        Piece piece = RunePiece, capstone = ZNetScene.instance.GetPrefab("widestone").GetComponent<Piece>();
        Assert.Equal((128, 0f), (piece.m_icon.texture.width, piece.m_icon.texture.GetPixel(0, 127).a));
        Assert.EndsWith("with a pickaxe. Costs 200 runic energy.", piece.m_description);

        Player player = Player.m_localPlayer;
        Assert.True(UnlockManager.isUnlockable(piece));
        Assert.False(UnlockManager.isUnlocked(player, piece));
        RuneFocus(2);
        Assert.Null(Engrave(Rune, new Vector3(10f, 0f, 10f)));
        Unlock("widestone");
        Assert.True(UnlockManager.isUnlocked(player, piece));
        Assert.NotNull(Engrave(Rune, new Vector3(10f, 0f, 10f)));
        Assert.Equal(0f, RuneFocus().m_durability);

        Setting<float>(Guid, "General", "Energy cost").Value = 150.2f;
        Assert.EndsWith("Costs 151 runic energy.", piece.m_description);
        RuneFocus().m_durability = 160f;
        Assert.NotNull(Engrave(Rune, new Vector3(40f, 0f, 10f)));
        Assert.Equal(9.8f, RuneFocus().m_durability, 3);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }
}
