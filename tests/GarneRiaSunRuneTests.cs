using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMod;
using ValheimMod.Monobehaviours;
using Xunit;

public class GarneRiaSunRuneTests : GameTest {
    private const string Guid = "cylevel.GarneRiaSunRune", Sun = "garneria_SunRune", Canopy = "garneria_CanopyRune";
    private static List<GameObject> Table => CustomContentSetupHandler.RegisteredItemPrefabs.Single(p => p.name == "RuneFocus").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

    [Fact]
    public void TheSunRuneIsEngravedWithTheRuneFocus() {
        Start("GarneRiaSunRune");
        Assert.True(Logged("Sun Rune registered."));
        GameObject prefab = Table[Table.FindIndex(p => p.name == Canopy) + 1];
        Piece piece = prefab.GetComponent<Piece>();
        Assert.Equal((Sun, "Sun Rune"), (prefab.name, piece.m_name));
        Assert.Same(piece.m_icon.texture, prefab.GetComponent<RuneProjector>().runeTexture);
        Assert.Equal((1f, 0f), (piece.m_icon.texture.GetPixel(289, 255).a, piece.m_icon.texture.GetPixel(255, 255).a));

        Assert.True(UnlockManager.isUnlockable(piece));
        RuneFocus(2);
        Assert.Null(Engrave(Sun, new Vector3(5f, 0f, 5f)));
        Unlock(Canopy);
        Assert.NotNull(Engrave(Sun, new Vector3(5f, 0f, 5f)));
        Assert.Equal(50f, RuneFocus().m_durability);
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        Assert.Null(Engrave(Sun, new Vector3(10f, 0f, 10f)));
        Assert.True(Logged("Not enough runic energy for Sun Rune: 70 needed, 50 held."));
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }
}
