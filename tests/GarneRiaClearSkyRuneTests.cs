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

public class GarneRiaClearSkyRuneTests : GameTest {
    private const string Guid = "cylevel.GarneRiaClearSkyRune", Rune = "garneria_ClearSkyRune", Canopy = "garneria_CanopyRune";
    private static List<GameObject> Table => CustomContentSetupHandler.RegisteredItemPrefabs.Single(p => p.name == "RuneFocus").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

    [Fact]
    public void TheClearSkyRuneIsEngravedWithTheRuneFocus() {
        Start("GarneRiaClearSkyRune");
        Assert.True(Logged("Clear Sky Rune registered."));
        GameObject prefab = Table[Table.FindIndex(p => p.name == Canopy) + 1];
        Piece piece = prefab.GetComponent<Piece>();
        Assert.Equal((Rune, "Clear Sky Rune"), (prefab.name, piece.m_name));
        Assert.Same(piece.m_icon.texture, prefab.GetComponent<RuneProjector>().runeTexture);
        Assert.Equal((1f, 0f), (piece.m_icon.texture.GetPixel(297, 160).a, piece.m_icon.texture.GetPixel(255, 255).a));

        Assert.True(UnlockManager.isUnlockable(piece));
        RuneFocus(2);
        Assert.Null(Engrave(Rune, new Vector3(5f, 0f, 5f)));
        Unlock(Canopy);
        Assert.NotNull(Engrave(Rune, new Vector3(5f, 0f, 5f)));
        Assert.Equal(80f, RuneFocus().m_durability);
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        Assert.NotNull(Engrave(Rune, new Vector3(10f, 0f, 10f)));
        Assert.Equal(10f, RuneFocus().m_durability);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }
}
