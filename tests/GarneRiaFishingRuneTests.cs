/*
 * Tests for the Fishing Rune add-on. Each test starts a game with the plugin, sets config entries,
 * engraves runes with a Rune Focus and moves the clock forward with Run or Frames. It then checks
 * the fish found near a point, the log lines, the build table and the Harmony patches. Begin must
 * run before any engraving, because it writes the interval and the kept count and then gives the
 * player the focus and the Canopy Rune that the runes need.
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
using ValheimMod.Monobehaviours;
using Xunit;
using Object = UnityEngine.Object;

public class GarneRiaFishingRuneTests : GameTest {
    /// <summary>
    /// Guid is the key for the plugin's config entries and for PatchedBy. Each biome rune's name is
    /// Rune plus "_" plus the biome name, as in "garneria_FishingRune_Swamp".
    /// </summary>
    private const string Guid = "cylevel.GarneRiaFishingRune", General = "General", Rune = "garneria_FishingRune";
    /// <summary>
    /// The order matters: the first test expects the biome runes in the build table in exactly this
    /// order, with Ocean left out.
    /// </summary>
    private static readonly string[] Biomes = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Ocean", "Mistlands", "AshLands", "DeepNorth" };
    /// <summary>
    /// The hashed ZDO key where a rune stores a long; a later test expects it to be above 0 once a
    /// fish has been released.
    /// </summary>
    private static readonly int LastRelease = "cylevel_FishingRune_lastRelease".GetStableHashCode();
    private static readonly Vector3 Spot = new Vector3(10f, 0f, 10f);

    /// <summary>
    /// Fish are matched on horizontal distance only, so a fish high above or deep below still
    /// counts. The default reach is 21.
    /// </summary>
    private static List<Fish> FishNear(Vector3 at, float r = 21f) => Fish.Instances.OfType<Fish>().Where(f => Utils.DistanceXZ(f.transform.position, at) <= r).ToList();
    private static string Kind(Fish f) => f.GetComponent<ZNetView>().GetPrefabName();
    /// <summary>
    /// Splash effects are counted by their clone name among all the Transforms in the scene at the
    /// moment of the call.
    /// </summary>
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
        // Saving this entry before the start keeps the Ocean rune out of the build menu. The
        // checks that follow show that it is still registered as a prefab and can still be found
        // in ZNetScene.
        Saved(Guid, "Ocean Fishing Rune", "In build menu", false);
        Start("GarneRiaFishingRune");
        Assert.True(Logged("Fishing Runes registered (10 runes)"));
        RuneFocus(4);
        List<string> table = Table.Select(p => p.name).ToList();
        // Nine names are expected right after the Canopy Rune: the plain rune, then the eight
        // biomes other than Ocean.
        Assert.Equal(new[] { Rune }.Concat(Biomes.Where(b => b != "Ocean").Select(b => Rune + "_" + b)), table.Skip(table.IndexOf("garneria_CanopyRune") + 1).Take(9));
        Assert.DoesNotContain(Rune + "_Ocean", table);
        Assert.Contains(CustomContentSetupHandler.RegisteredNonItemPrefabs, p => p.name == Rune + "_Ocean");
        Assert.NotNull(ZNetScene.instance.GetPrefab(Rune + "_Ocean"));
        Piece swamp = ZNetScene.instance.GetPrefab(Rune + "_Swamp").GetComponent<Piece>();
        Assert.Equal("Swamp Fishing Rune", swamp.m_name);
        Assert.EndsWith("stocked with the fish of the Swamp: Giant herring.", swamp.m_description);
        Texture2D glyph = swamp.GetComponent<RuneProjector>().runeTexture;
        Assert.Equal((512, 512, "FishingRuneGlyph2"), (glyph.width, glyph.height, glyph.name));
        Assert.Same(glyph, swamp.m_icon.texture);

        Assert.True(UnlockManager.isUnlockable(swamp));
        Assert.False(UnlockManager.isUnlocked(Player.m_localPlayer, swamp));
        // Without the Canopy Rune the rune is unlockable but not unlocked, so Engrave gives null.
        Assert.Null(Engrave(Rune, Spot));
        Unlock("garneria_CanopyRune");
        Assert.True(UnlockManager.isUnlocked(Player.m_localPlayer, swamp));
        Assert.NotNull(Engrave(Rune, Spot));
        // The focus drops from 400 to 300 for the plain rune and then from 300 to 150 for the
        // Swamp rune, so the two runes cost 100 and 150.
        Assert.Equal(300f, RuneFocus().m_durability);
        Assert.NotNull(Engrave(Rune + "_Swamp", Spot + Vector3.right * 5f));
        Assert.Equal(150f, RuneFocus().m_durability);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void ARuneKeepsTheWaterStockedAndResumesItsIntervalAfterAReload() {
        Begin(60f, 3);
        // These three fish stand 40 units away, beyond the 21-unit reach, so they must not stop
        // the rune from releasing its own fish.
        foreach (float x in new[] { -3f, 0f, 3f }) Object.Instantiate(ZNetScene.instance.GetPrefab("Fish1"), Spot + new Vector3(40f + x, 25f, 0f), Quaternion.identity); // out of reach: not counted
        GameObject rune = Engrave(Rune, Spot);
        Run(10f);
        // The interval is 60 s, yet one fish exists within 10 s, so the first release comes before
        // a full interval has passed.
        Fish first = FishNear(Spot).Single();
        Assert.Contains(Kind(first), new[] { "Fish1", "Fish2" }); // the Meadows' fish, from the spawn lists
        // The fish's depth below the water surface falls within its own minimum and maximum depth.
        Assert.InRange(ZoneSystem.instance.m_waterLevel - first.transform.position.y, first.m_minDepth, first.m_maxDepth);
        Assert.True(Logged("A Fishing Rune at 10, 10 released " + Kind(first) + " (quality "));
        Assert.True(rune.GetComponent<ZNetView>().GetZDO().GetLong(LastRelease) > 0L);

        // The rune is reloaded from its ZDO. At 50 s there is still one fish, so the reload does
        // not release at once. The first release came within the first 10 s, so the next falls due
        // by 70 s, and the count is 2 at 75 s.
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
        // Stepping one frame at a time, for at most 1000 frames, stops on the frame of the first
        // release, so the splash and the flare can be checked while they are fresh.
        for (int i = 0; i < 1000 && FishNear(Spot).Count == 0; i++) Frames(1);
        Vector3 fish = FishNear(Spot).Single().transform.position;
        // The splash appears at the fish's x and z, on the water surface.
        Assert.Equal(new Vector3(fish.x, ZoneSystem.instance.m_waterLevel, fish.z), GameObject.Find("fx_fish_jump(Clone)").transform.position);
        // At release the glyph flares to 3.4 and is back to 1.4 within 1.5 s.
        Assert.Equal(3.4f, glyph.intensity, 3);
        Run(1.5f);
        Assert.Equal(1.4f, glyph.intensity, 3);

        // With Splash off and Glow at 2, the 5 s interval brings a second fish within 8 s. Only
        // one splash object exists, so this release made none, and the glyph rests at the Glow
        // value.
        Setting<bool>(Guid, General, "Splash").Value = false;
        Setting<float>(Guid, General, "Glow").Value = 2f;
        Run(8f);
        Assert.Equal((2, 1), (FishNear(Spot).Count, Splashes));
        Assert.Equal(2f, glyph.intensity, 3);
    }

    [Fact]
    public void SwitchedOffOrOnAnUntestedGarneRiaNothingIsRegisteredAndUnloadingTakesTheRunesAway() {
        // Saved before the start, the Enabled switch stops everything: no pieces in the table and
        // no Harmony patches.
        Saved(Guid, General, "Enabled", false);
        Start("GarneRiaFishingRune");
        Assert.True(Logged("Fishing Runes are OFF on this game instance."));
        Assert.DoesNotContain(Table, p => p.name.StartsWith(Rune));
        Assert.False(PatchedBy(Guid));

        Stop();
        // An untested GarneRia version makes setup throw. The error is logged, and nothing is
        // registered or patched.
        LoadGarneRia("1.6.0");
        Start("GarneRiaFishingRune");
        Assert.True(Logged("Setup failed - the Fishing Runes will not be available. Nothing else is affected. System.InvalidOperationException: GarneRia 1.6.0 is untested"));
        Assert.DoesNotContain(Table, p => p.name.StartsWith(Rune));
        Assert.False(PatchedBy(Guid));

        // When untested versions are allowed, all ten runes are in the table, Ocean included,
        // because here it is not kept out of the build menu.
        StartAllowingUntestedGarneRia(Guid, "1.6.0", () => Start("GarneRiaFishingRune"));
        Assert.Equal(10, Table.Count(p => p.name.StartsWith(Rune)));
        Assert.True(PatchedBy(Guid));

        // Destroying the plugin's game object unloads it: its pieces leave the table and the
        // registered prefabs, and its patches are removed.
        Object.DestroyImmediate(Chainloader.PluginInfos[Guid].Instance.gameObject);
        Assert.DoesNotContain(Table, p => p.name.StartsWith(Rune));
        Assert.DoesNotContain(CustomContentSetupHandler.RegisteredNonItemPrefabs, p => p.name.StartsWith(Rune));
        Assert.False(PatchedBy(Guid));
    }

    [Fact]
    public void SpeciesFallBackFromTheListToTheBiomeToTheCaveFish() {
        Begin(5f, 6);
        // Fish3 is valid; Salmon is not a fish prefab and is skipped, so the plain rune releases
        // only Fish3.
        Setting<string>(Guid, "Fishing Rune", "Species").Value = "Fish3, Salmon";
        // The Swamp rune has no valid species left, so it falls back to its biome's fish, Fish6.
        // The Mountain rune has no species set and releases Fish4_cave.
        Setting<string>(Guid, "Swamp Fishing Rune", "Species").Value = "Salmon";
        Vector3 swamp = Spot + new Vector3(50f, 0f, 0f), mountain = Spot + new Vector3(100f, 0f, 0f);
        Engrave(Rune, Spot);
        Engrave(Rune + "_Swamp", swamp);
        Engrave(Rune + "_Mountain", mountain);
        Run(20f);
        Assert.Equal(new[] { "Fish3" }, FishNear(Spot).Select(Kind).Distinct());
        Assert.Equal(new[] { "Fish6" }, FishNear(swamp).Select(Kind).Distinct());
        Assert.Equal(new[] { "Fish4_cave" }, FishNear(mountain).Select(Kind).Distinct());
        // Each rune logs its warning only once, even though it releases several times in 20 s.
        Assert.Equal(1, Count("Fishing Rune Species: Salmon is not a fish prefab and is ignored."));
        Assert.Equal(1, Count("Swamp Fishing Rune Species: Salmon is not a fish prefab and is ignored; releasing the rune's usual fish instead."));
    }

    [Fact]
    public void ARuneCountsOnlyItsOwnKindsInReachEvenWhenTheyRoam() {
        Begin(5f, 2);
        Vector3 swamp = Spot + new Vector3(50f, 0f, 0f), under = new Vector3(0f, 25f, 0f);
        GameObject perch = ZNetScene.instance.GetPrefab("Fish1");
        // Two Fish1 are placed at each rune's spot, 3 units to either side, 25 units up.
        foreach (Vector3 at in new[] { Spot, swamp }) foreach (float x in new[] { -3f, 3f }) Object.Instantiate(perch, at + under + new Vector3(x, 0f, 0f), Quaternion.identity);
        // Moving the fish 30 units west puts it 27 or 33 units from Spot, beyond the 21-unit
        // reach.
        FishNear(Spot).First().transform.position += new Vector3(-30f, 0f, 0f); // roams off, at home in the plain rune's reach
        Engrave(Rune, Spot);
        Engrave(Rune + "_Swamp", swamp);
        Run(30f);
        // At the end the world holds four Fish1 and two Fish6. The plain rune released nothing,
        // because the fish that roamed off still counts toward its 2. The Swamp rune ignored the
        // two Fish1 in its reach and added two Fish6 of its own.
        Assert.Equal(new[] { "Fish1", "Fish1", "Fish1", "Fish1", "Fish6", "Fish6" }, Fish.Instances.OfType<Fish>().Select(Kind).OrderBy(k => k));
    }

    [Fact]
    public void WaterTooShallowForTheKindWarnsOnce() {
        Begin(5f, 6);
        Setting<string>(Guid, "Fishing Rune", "Species").Value = "Fish3";
        // With the water level at 3 and the ground at 0, the water is 3 deep.
        ZoneSystem.instance.m_waterLevel = 3f; // deep enough for Perch and Pike, not for Tuna
        Vector3 meadows = Spot + new Vector3(50f, 0f, 0f);
        Engrave(Rune, Spot);
        Engrave(Rune + "_Meadows", meadows);
        Run(40f);
        // Fish3 is never released at Spot, while the Meadows rune still stocks its fish at 1.5 to
        // 2.7 below the surface.
        Assert.Empty(FishNear(Spot).Where(f => Kind(f) == "Fish3"));
        Assert.NotEmpty(FishNear(meadows));
        Assert.All(FishNear(meadows), f => Assert.InRange(3f - f.transform.position.y, 1.5f, 2.7f));
        // The no-deep-water message appears once, even though the rune retries every 5 s for 40 s.
        Assert.Equal(1, Count("A Fishing Rune at 10, 10 found no open water deep enough for its fish"));
    }
}
