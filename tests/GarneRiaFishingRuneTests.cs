using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMod;
using ValheimMod.Monobehaviours;
using Xunit;

public class GarneRiaFishingRuneTests : GameTest {
    private const string Guid = "cylevel.GarneRiaFishingRune", General = "General", Rune = "garneria_FishingRune";
    private static readonly string[] Biomes = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Ocean", "Mistlands", "AshLands", "DeepNorth" };
    private static readonly int LastRelease = "cylevel_FishingRune_lastRelease".GetStableHashCode();
    private static readonly Vector3 Spot = new Vector3(10f, 0f, 10f);

    private static List<Fish> FishNear(Vector3 at, float r = 21f) => Fish.Instances.OfType<Fish>().Where(f => Utils.DistanceXZ(f.transform.position, at) <= r).ToList();
    private static string Kind(Fish f) => f.GetComponent<ZNetView>().GetPrefabName();
    private static int Splashes => Object.FindObjectsOfType<Transform>().Count(t => t.name == "fx_fish_jump(Clone)");

    /// <summary>The Fishing Rune loaded with a fish at each interval, the Canopy Rune learned and a Rune Focus of quality 4 (400 energy) held.</summary>
    private void Begin(float interval, int kept) {
        Start("GarneRiaFishingRune");
        Setting<float>(Guid, General, "Seconds between fish").Value = interval;
        Setting<int>(Guid, General, "Fish kept").Value = kept;
        RuneFocus(4);
        Unlock("garneria_CanopyRune");
    }

    [Fact]
    public void TenFishingRunesAreEngravedFromTheRuneFocus() {
        Start("GarneRiaFishingRune");
        Assert.True(Logged("Fishing Runes registered (10 runes)"));
        List<string> table = RuneFocus(4).m_shared.m_buildPieces.m_pieces.Select(p => p.name).ToList();
        Assert.Equal(new[] { Rune }.Concat(Biomes.Select(b => Rune + "_" + b)), table.Skip(table.IndexOf("garneria_CanopyRune") + 1).Take(10));
        Piece swamp = ZNetScene.instance.GetPrefab(Rune + "_Swamp").GetComponent<Piece>();
        Assert.Equal("Swamp Fishing Rune", swamp.m_name);
        Assert.EndsWith("stocked with the fish of the Swamp: Giant herring.", swamp.m_description);
        Texture2D glyph = swamp.GetComponent<RuneProjector>().runeTexture;
        Assert.Equal((512, 512, "FishingRuneGlyph2"), (glyph.width, glyph.height, glyph.name));
        Assert.Same(glyph, swamp.m_icon.texture);

        Assert.True(UnlockManager.isUnlockable(swamp));
        Assert.False(UnlockManager.isUnlocked(Player.m_localPlayer, swamp));
        Assert.Null(Engrave(Rune, Spot));
        Unlock("garneria_CanopyRune");
        Assert.True(UnlockManager.isUnlocked(Player.m_localPlayer, swamp));
        Assert.NotNull(Engrave(Rune, Spot));
        Assert.Equal(300f, RuneFocus().m_durability);
        Assert.NotNull(Engrave(Rune + "_Swamp", Spot + Vector3.right * 5f));
        Assert.Equal(150f, RuneFocus().m_durability);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void ARuneKeepsTheWaterStockedAndResumesItsIntervalAfterAReload() {
        Begin(60f, 3);
        GameObject rune = Engrave(Rune, Spot);
        Run(10f);
        Fish first = FishNear(Spot).Single();
        Assert.Contains(Kind(first), new[] { "Fish1", "Fish2" }); // the Meadows' fish, from the spawn lists
        Assert.InRange(ZoneSystem.instance.m_waterLevel - first.transform.position.y, first.m_minDepth, first.m_maxDepth);
        Assert.True(Logged("A Fishing Rune at 10, 10 released " + Kind(first) + " (quality "));
        Assert.True(rune.GetComponent<ZNetView>().GetZDO().GetLong(LastRelease) > 0L);

        rune = ZNetScene.instance.Reload(rune);
        Run(40f);
        Assert.Single(FishNear(Spot));
        Run(25f);
        Assert.Equal(2, FishNear(Spot).Count);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void EachReleaseSplashesAndFlaresTheGlyph() {
        Begin(5f, 3);
        RuneProjector glyph = Engrave(Rune, Spot).GetComponent<RuneProjector>();
        for (int i = 0; i < 1000 && FishNear(Spot).Count == 0; i++) Frames(1);
        Vector3 fish = FishNear(Spot).Single().transform.position;
        Assert.Equal(new Vector3(fish.x, ZoneSystem.instance.m_waterLevel, fish.z), GameObject.Find("fx_fish_jump(Clone)").transform.position);
        Assert.Equal(3.4f, glyph.intensity, 3);
        Run(1.5f);
        Assert.Equal(1.4f, glyph.intensity, 3);

        Setting<bool>(Guid, General, "Splash").Value = false;
        Setting<float>(Guid, General, "Glow").Value = 2f;
        Run(8f);
        Assert.Equal((2, 1), (FishNear(Spot).Count, Splashes));
        Assert.Equal(2f, glyph.intensity, 3);
    }
}
