/*
 * Exercises the Stone Fortress add-on end to end inside a started game. It covers the rune's entry
 * in the Rune Focus menu, the placement preview and its refusal rules, the timed rise of a placed
 * fortress, mining its chunks, its rock styles and unloading. Each test starts the add-on afresh,
 * drives the local player through the GameTest helpers, and reads results back from the piece
 * table, ZDOs, scene objects and the log. Prepare has to run before a placement check or an
 * engraving, so that the focus has energy, the Capstone is learned and the ghost exists. Most
 * tests end by asserting that nothing was logged at warning or error level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMod;
using FortressSide = LanvaLio.FortressPlugin.ArchSide;
using FortressStyle = LanvaLio.FortressPlugin.RockStyle;
using Xunit;

public class LanvaLioTests : GameTest {
    private const string Guid = "cylevel.LanvaLio", Rune = "garneria_stone_fortress";
    /// <summary>
    /// The rune's piece, looked up by prefab name in the menu table; Single throws if the table
    /// holds no entry or more than one.
    /// </summary>
    private static Piece RunePiece => Table.Single(p => p.name == Rune).GetComponent<Piece>();
    /// <summary>The fortress raised from the gate at that spot.</summary>
    private static GameObject Fortress(Vector3 gate, string variant = "long_roof") => UnityEngine.Object.FindObjectsOfType<MineRock5>().Select(r => r.gameObject)
        .SingleOrDefault(g => g.name == "garneria_fortress_" + variant + "(Clone)" && (new Vector2(g.transform.position.x - gate.x, g.transform.position.z - gate.z)).magnitude < 10f);
    /// <summary>
    /// Compares positions to within 1 mm, so rounding from rotations does not fail a comparison.
    /// </summary>
    private static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.001f;
    /// <summary>
    /// Dust emitters spawned around the footprint during a rise, found by their clone name anywhere
    /// in the scene.
    /// </summary>
    private static ParticleSystem[] Dust() => UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Where(p => p.name == "StoneFortress_Dust(Clone)").ToArray();
    /// <summary>
    /// Counts scene transforms with exactly this name; used for spawned effects and dropped stones.
    /// </summary>
    private static int Named(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

    /// <summary>A Rune Focus with energy for the fortress, the Capstone learned, the rune selected and aimed at the spot.</summary>
    private static void Prepare(Vector3 at) {
        // 200 is the default energy cost, so one engraving at that cost empties the focus exactly.
        RuneFocus(2).m_durability = 200f;
        // The rune unlocks with the Capstone, whose prefab is widestone, so that piece is learned
        // first.
        Unlock("widestone");
        Player.m_localPlayer.SetSelectedPiece(RunePiece);
        Aim(at);
        // One frame lets the placement update build the ghost and compute its status.
        Frames(1);
    }

    /// <summary>Terrain of a height: a box on the "terrain" layer whose top is at y, over x0..x1, z0..z1.</summary>
    private static void Ground(float y, float x0, float x1, float z0, float z1) {
        var go = new GameObject("Ground", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        // The box is 10 m tall and centred 5 m below y, so its top face sits at y; in x and z it
        // is centred on the given ranges.
        go.transform.position = new Vector3((x0 + x1) / 2f, y - 5f, (z0 + z1) / 2f);
        go.GetComponent<BoxCollider>().size = new Vector3(x1 - x0, 10f, z1 - z0);
    }

    [Fact]
    public void TheFortressRuneIsEngravedAfterTheCapstone() {
        Start("LanvaLio");
        // The four counts are the chunk children of the long, short, long_roof and short_roof
        // variants, in that order, as the layout test checks.
        Assert.True(Logged("Stone Fortress registered (138 / 138 / 173 / 173 chunks"));
        Assert.Equal(1, Count("Stone Fortress added to the Rune Focus menu after the Capstone."));
        // The rune must sit directly after the Capstone in the menu table.
        Assert.Equal(Rune, Table[Table.FindIndex(p => p.name == "widestone") + 1].name);
        Piece piece = RunePiece, capstone = ZNetScene.instance.GetPrefab("widestone").GetComponent<Piece>();
        // The icon is 128 px wide, and the corner pixel at (0, 127) is expected to be fully
        // transparent.
        Assert.Equal((128, 0f), (piece.m_icon.texture.width, piece.m_icon.texture.GetPixel(0, 127).a));
        Assert.EndsWith("with a pickaxe. Costs 200 runic energy.", piece.m_description);

        Player player = Player.m_localPlayer;
        Assert.True(UnlockManager.isUnlockable(piece));
        Assert.False(UnlockManager.isUnlocked(player, piece));
        RuneFocus(2);
        // Before the Capstone is learned, the engraving is refused and returns null.
        Assert.Null(Engrave(Rune, new Vector3(10f, 0f, 10f)));
        Unlock("widestone");
        Assert.True(UnlockManager.isUnlocked(player, piece));
        Assert.NotNull(Engrave(Rune, new Vector3(10f, 0f, 10f)));
        // The default cost of 200, taken from a focus holding 200, leaves 0.
        Assert.Equal(0f, RuneFocus().m_durability);

        Setting<float>(Guid, "General", "Energy cost").Value = 150.2f;
        // The cost is shown rounded up, so 150.2 reads as 151.
        Assert.EndsWith("Costs 151 runic energy.", piece.m_description);
        RuneFocus().m_durability = 160f;
        Assert.NotNull(Engrave(Rune, new Vector3(40f, 0f, 10f)));
        // The deduction uses the exact setting: 160 − 150.2 = 9.8.
        Assert.Equal(9.8f, RuneFocus().m_durability, 3);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void ThePreviewShowsTheVariantSettledAndRefusesBlockedGround() {
        Start("LanvaLio");
        var at = new Vector3(20f, 0f, 20f);
        // The rise's top is at 0 under the gate only (x 17–23, z 18–22); the wide box's top at
        // −0.6 covers everything else.
        Ground(0f, 17f, 23f, 18f, 22f);     // the gate stands on a rise
        Ground(-0.6f, 0f, 40f, 0f, 40f);   // the rest lies lower
        Prepare(at);
        // There is one preview per variant, in the order long, short, long_roof, short_roof; only
        // the one matching the settings is rendered.
        Transform[] previews = Enumerable.Range(0, 4).Select(i => Ghost.transform.Find("Ghost_" + i)).ToArray();
        // By default the gateway is in the long side and there is a roof, so index 2 (long_roof)
        // is shown.
        Assert.Equal(new[] { false, false, true, false }, previews.Select(p => p.GetComponent<MeshRenderer>().enabled));
        // With the gate in the long side, the outer depth is the 8 m hall plus two 2 m walls, 12
        // m, so the centre lies 6 m from the gate at z 26. Settling puts it at −0.6, not at the 0
        // of the rise under the gate.
        Assert.True(Near(new Vector3(20f, -0.6f, 26f), previews[2].position));   // centre 6 m beyond the gate, on the lowest ground
        Assert.Equal(Player.PlacementStatus.Valid, Status);

        Setting<FortressSide>(Guid, "General", "Gateway in the").Value = FortressSide.Short;
        Setting<bool>(Guid, "General", "Roof").Value = false;
        Setting<bool>(Guid, "General", "Settle to the lowest ground").Value = false;
        GameCamera.instance.transform.rotation = Quaternion.Euler(45f, 90f, 0f);   // now looking east
        Frames(1);
        // Short side and no roof select index 1.
        Assert.Equal(new[] { false, true, false, false }, previews.Select(p => p.GetComponent<MeshRenderer>().enabled));
        Assert.Equal(90f, previews[1].rotation.eulerAngles.y, 2);
        // With the gate in the short side, the depth is the 12 m hall plus 4 m of walls, 16 m, so
        // the centre lies 8 m along the view, now +x. With settling off, the preview keeps the
        // ghost's height.
        Assert.True(Near(Ghost.transform.position + new Vector3(8f, 0f, 0f), previews[1].position));

        // A no-build area touching the far wall, then a ward of someone else's over the court (only a roof covers it).
        var location = new GameObject("Ruin", typeof(Location));
        location.GetComponent<Location>().m_exteriorRadius = 1f;
        // Centred 16.5 m east with a 1 m radius, the area reaches to 15.5 m, inside the far wall's
        // outer face at 16 m.
        location.transform.position = Ghost.transform.position + new Vector3(16.5f, 0f, 0f);
        Frames(1);
        Assert.Equal(Player.PlacementStatus.NoBuildZone, Status);
        Assert.True(Ghost.GetComponent<Piece>().IsInvalidPlacementHeightlight());
        UnityEngine.Object.DestroyImmediate(location);
        // A 2 m ward at the court's centre touches no wall, so the roofless variant stays valid
        // until the roof is switched on.
        GameObject ward = Ward(Ghost.transform.position + new Vector3(8f, 0f, 0f), 2f);
        Frames(1);
        Assert.Equal(Player.PlacementStatus.Valid, Status);
        Setting<bool>(Guid, "General", "Roof").Value = true;
        Frames(1);
        Assert.Equal(Player.PlacementStatus.PrivateZone, Status);
        // While the roofed fortress overlaps a foreign ward, UpdatePlacement is expected to return
        // false.
        Assert.False(Player.m_localPlayer.UpdatePlacement());
        // Making the local player the ward's creator turns it into an own ward, which no longer
        // blocks.
        ward.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
        Frames(1);
        Assert.Equal(Player.PlacementStatus.Valid, Status);
    }

    [Fact]
    public void PlacingTheRuneRaisesTheFortressForEveryone() {
        Start("LanvaLio");
        Prepare(new Vector3(20f, 0f, 20f));
        // A six-second rise; the trace below checks it at 3 s, 4.6 s and 6.1 s.
        Setting<float>(Guid, "General", "Rise seconds").Value = 6f;
        double placedAt = ZNet.instance.GetTimeSeconds();
        // Four rotation steps turn the placement a quarter, so the fortress is expected at 90°
        // yaw.
        Player.m_localPlayer.AddPlaceRotation(4);   // the wheel turns the ghost a quarter, to face east
        GameObject rune = Engrave(Rune, new Vector3(20f, 0f, 20f));
        GameObject fortress = Fortress(new Vector3(20f, 0f, 20f));
        ZDO zdo = fortress.GetComponent<ZNetView>().GetZDO();
        // The ZDO stores the network time of the start in milliseconds and the rise length, so any
        // client can work out the current height.
        Assert.Equal(((long)(placedAt * 1000.0), 6f), (zdo.GetLong("cylevel_fortress_rise_ms"), zdo.GetFloat("cylevel_fortress_rise_len")));
        Assert.Equal(5, Named("vfx_RockDestroyed(Clone)"));   // at the gate and the four corners
        // The fortress starts buried more than 10 m down and rises to ground level.
        Assert.True(fortress.transform.position.y < -10f);
        // Its centre is 6 m east of the gate: the default long-side gate, turned to face east.
        Assert.Equal(new Vector3(26f, 0f, 20f), new Vector3(fortress.transform.position.x, 0f, fortress.transform.position.z));
        Assert.Equal(90f, fortress.transform.rotation.eulerAngles.y, 2);
        Assert.Equal(14, Dust().Length);   // 4 + 3 + 4 + 3 around the footprint
        Frames(1);
        // The rune object is gone one frame after placing.
        Assert.True(rune == null);

        // Halfway through the 6 s rise, the fortress is between −5 and −1.
        Run(3f);
        float y = fortress.transform.position.y;
        Assert.InRange(y, -5f, -1f);
        // The reload rebuilds the object from its ZDO, so its height comes from the stored start
        // and length, not from the old object.
        fortress = ZNetScene.instance.Reload(fortress);   // another client sees it at the same height
        Assert.Equal(y, fortress.transform.position.y, 1);
        // A Rigidbody is present while the fortress rises and is removed once the rise ends.
        Assert.True(fortress.GetComponent<Rigidbody>() != null);
        Frames(1);
        ParticleSystem[] dust = Dust();
        Assert.Equal(14, dust.Length);
        Assert.All(dust, p => Assert.True(p.isEmitting));
        // At 4.6 s the dust has already stopped, before the rise is over.
        Run(1.6f);
        Assert.All(dust, p => Assert.False(p.isEmitting));
        // After 6.1 s in total the rise is done and the fortress stands at ground level.
        Run(1.5f);
        Assert.Equal(0f, fortress.transform.position.y, 4);
        Assert.True(fortress.GetComponent<Rigidbody>() == null);
        // A fortress loaded after its rise is placed at its final height straight away.
        fortress = ZNetScene.instance.Reload(fortress);   // loaded after its rise: it stands in place
        Assert.Equal(0f, fortress.transform.position.y, 4);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    /// <summary>
    /// Reads the chunk health saved in the ZDO: a base64 ZPackage holding a count, then one float
    /// per chunk. An unwritten value gives an empty array, which the tests read as no chunk damaged
    /// yet.
    /// </summary>
    private static float[] Health(GameObject rock) {
        string saved = rock.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_health);
        if (saved.Length == 0) return new float[0];
        var pkg = new ZPackage(Convert.FromBase64String(saved));
        return Enumerable.Range(0, pkg.ReadInt()).Select(_ => pkg.ReadSingle()).ToArray();
    }

    private static void Hit(GameObject rock, int chunk, float pickaxe, short tier = 2, float chop = 0f) {
        // Chunks are children named Rock_ plus three digits, e.g. Rock_003; the hit lands on the
        // centre of the chunk collider's bounds.
        Collider c = rock.transform.Find("Rock_" + chunk.ToString("D3")).GetComponent<Collider>();
        // The tier defaults to 2, which the tests expect to pass the tier check, while tier 0
        // fails it.
        rock.GetComponent<MineRock5>().Damage(new HitData { m_damage = { m_pickaxe = pickaxe, m_chop = chop }, m_toolTier = tier, m_hitCollider = c, m_point = c.bounds.center, m_dir = Vector3.forward });
    }

    [Fact]
    public void MiningWearsChunksDownAndBreaksThem() {
        Start("LanvaLio");
        Game.m_worldLevel = 1;   // the Capstone's 30 becomes 30 + 1 x 30 x 2 = 90
        Prepare(new Vector3(20f, 0f, 20f));
        Engrave(Rune, new Vector3(20f, 0f, 20f));
        GameObject fortress = Fortress(new Vector3(20f, 0f, 20f));
        MineRock5 rock = fortress.GetComponent<MineRock5>(), capstone = ZNetScene.instance.GetPrefab("widestone_frac").GetComponent<MineRock5>();
        // The tool tier and the chop modifier are copied from the Capstone's fractured rock.
        Assert.Equal((capstone.m_minToolTier, capstone.m_damageModifiers.m_chop), (rock.m_minToolTier, rock.m_damageModifiers.m_chop));
        // Tier 0 is below the minimum, and a chop-only hit deals no mining damage, so nothing is
        // saved.
        Hit(fortress, 3, 100f, tier: 0);
        Hit(fortress, 3, 0f, chop: 100f);
        Assert.Empty(Health(fortress));
        Hit(fortress, 3, 60f);
        float[] health = Health(fortress);
        // The default long_roof variant has 173 chunks; chunk 3 is at 90 − 60 = 30, and the others
        // are untouched at 90.
        Assert.Equal((173, 30f, 90f), (health.Length, health[3], health[4]));
        Hit(fortress, 3, 60f);
        // The second 60 exceeds the remaining 30, so the chunk breaks and its mesh is hidden.
        Assert.False(fortress.transform.Find("Rock_003").GetComponent<MeshRenderer>().enabled);
        Assert.InRange(Named("Stone(Clone)"), 2, 3);

        // Block health 40 scales the same way: 40 + 1 × 40 × 2 = 120.
        Setting<float>(Guid, "Stone", "Block health").Value = 40f;
        Setting<bool>(Guid, "Stone", "Drop stone when mined").Value = false;
        Prepare(new Vector3(60f, 0f, 20f));
        Engrave(Rune, new Vector3(60f, 0f, 20f));
        GameObject second = Fortress(new Vector3(60f, 0f, 20f));
        Hit(second, 0, 119f);
        // 120 − 119 leaves 1 in chunk 0.
        Assert.Equal(1f, Health(second)[0]);
        int stones = Named("Stone(Clone)");
        Hit(second, 0, 10f);
        Assert.False(second.transform.Find("Rock_000").GetComponent<MeshRenderer>().enabled);
        // With stone drops off, breaking a chunk adds no Stone clones.
        Assert.Equal(stones, Named("Stone(Clone)"));
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));

        // A fortress saved with another chunk layout is put back whole by its owner.
        var old = new ZPackage();
        // A five-chunk save, which matches none of the current variants.
        old.Write(5); for (int i = 0; i < 5; i++) old.Write(3f);
        fortress.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, Convert.ToBase64String(old.GetArray()));
        fortress = ZNetScene.instance.Reload(fortress);
        Assert.Equal(1, Count("A fortress raised by an older version of the add-on was restored whole in the new rock shape."));
        // The fortress is restored to 173 chunks of 120, the block health in force now, not the
        // value it was raised with.
        Assert.Equal(Enumerable.Repeat(120f, 173), Health(fortress));   // whole at the block health set now
        Assert.True(fortress.transform.Find("Rock_003").GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void TheRockStyleGivesTheFortressAndItsIconThatRocksLook() {
        Start("LanvaLio");
        // The materials of the short variant's first chunk; the prefab is expected to change in
        // place when the style setting changes.
        Material[] Look() => ZNetScene.instance.GetPrefab("garneria_fortress_short").transform.Find("Rock_000").GetComponent<MeshRenderer>().sharedMaterials;
        Color IconColour() => RunePiece.m_icon.texture.GetPixel(30, 40);
        Assert.Equal(("rock_heath (Stone Fortress)", "rock_moss"), (Look()[0].name, Look()[1].name));
        Assert.Equal(4f * 10f / 59f, Look()[0].GetTextureScale("_MainTex").x, 4);
        Color megalith = IconColour();
        Assert.True(megalith.r > megalith.b + 0.2f);   // the heath rock's warm sand

        Setting<FortressStyle>(Guid, "General", "Rock style").Value = FortressStyle.Arch;
        // The Arch style uses the dark Ashlands rock for both material slots.
        Assert.Equal(("rock_ashlands (Stone Fortress)", "rock_ashlands (Stone Fortress)"), (Look()[0].name, Look()[1].name));
        Assert.True(IconColour().r < megalith.r - 0.2f);   // the dark Ashlands rock

        Setting<FortressStyle>(Guid, "General", "Rock style").Value = FortressStyle.Capstone;
        Assert.Equal(("rock_mountain (Stone Fortress)", "rock_moss"), (Look()[0].name, Look()[1].name));
        Assert.Equal(2f * 10f / 11f, Look()[0].GetTextureScale("_MainTex").x, 4);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));

        // The restart lets the Arch style be chosen while the scene's prefab list lacks the Arch
        // rock.
        Stop();
        Start("LanvaLio");
        ZNetScene.instance.m_prefabs.RemoveAll(p => p.name == "cliff_ashlands3_Arch_1");
        Setting<FortressStyle>(Guid, "General", "Rock style").Value = FortressStyle.Arch;
        Assert.Equal(new[] { "The Arch rock was not found; using the Capstone's look." }, Lines(LogLevel.Warning | LogLevel.Error));
        // The fallback gives the Capstone's mountain rock in both slots.
        Assert.Equal(("rock_mountain (Stone Fortress)", "rock_mountain (Stone Fortress)"), (Look()[0].name, Look()[1].name));
    }

    [Fact]
    public void SwitchedOffOrUnloadedItLeavesTheGameAsItWas() {
        // Checks that nothing is registered, with these log lines, both when the add-on is
        // switched off and when the host reports an untested version.
        OffThenUntestedRegistersNothing(Guid, "LanvaLio", Rune, "Stone Fortress is OFF on this game instance.", "1.6.0",
            "Setup failed - the Stone Fortress rune will not be available. Nothing else is affected. System.InvalidOperationException: GarneRia 1.6.0 is untested");

        // With the untested version explicitly allowed, the add-on starts normally.
        StartAllowingUntestedGarneRia(Guid, "1.6.0", () => Start("LanvaLio"));
        GameObject rune = Table.Single(p => p.name == Rune);
        // Destroying the plugin's GameObject triggers its teardown.
        UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[Guid].Instance.gameObject);
        Assert.DoesNotContain(rune, Table);
        // The rune and all four fortress prefabs must leave the scene's prefab list.
        Assert.DoesNotContain(ZNetScene.instance.m_prefabs, p => p != null && (p.name == Rune || p.name.StartsWith("garneria_fortress_")));
        Assert.False(PatchedBy(Guid));
    }

    [Fact]
    public void TheFourFortressesAreBuiltAlikeEachRunWithTheirWallsTwoMetresThick() {
        Start("LanvaLio");
        string registered = Lines(LogLevel.Info).Single(l => l.StartsWith("Stone Fortress registered"));
        // Cuts the line at ", built in", so the timing part is left out when runs are compared.
        string Layout(string line) => line.Substring(0, line.IndexOf(", built in"));
        Assert.StartsWith("Stone Fortress registered (138 / 138 / 173 / 173 chunks, layout checksum ", registered);
        string[] names = { "long", "short", "long_roof", "short_roof" };
        // A variant's chunk count is its prefab's child count.
        Assert.Equal(new[] { 138, 138, 173, 173 }, names.Select(n => ZNetScene.instance.GetPrefab("garneria_fortress_" + n).transform.childCount));

        // Each variant's outer wall faces stand 2 m beyond the 12 x 8 m hall: a no-build area reaching 10 cm past the
        // far wall's outer face refuses the spot, one stopping 10 cm short of it does not.
        Prepare(new Vector3(20f, 0f, 20f));
        var location = new GameObject("Ruin", typeof(Location)).GetComponent<Location>();
        location.m_exteriorRadius = 1f;
        // The depth is the outer length from the gate: the long-side gate gives 8 + 4 = 12 m, the
        // short-side gate 12 + 4 = 16 m. Both roof states are checked for each side.
        foreach ((FortressSide side, float depth) in new[] { (FortressSide.Long, 12f), (FortressSide.Short, 16f) })
            foreach (bool roof in new[] { false, true }) {
                Setting<FortressSide>(Guid, "General", "Gateway in the").Value = side;
                Setting<bool>(Guid, "General", "Roof").Value = roof;
                // A 1 m radius centred at depth + 0.9 reaches depth − 0.1, 10 cm into the far
                // wall.
                location.transform.position = new Vector3(20f, 0f, 20f + depth + 0.9f);
                Frames(1);
                Assert.Equal(Player.PlacementStatus.NoBuildZone, Status);
                // At depth + 1.1 the near edge lies at depth + 0.1, clear of the wall.
                location.transform.position = new Vector3(20f, 0f, 20f + depth + 1.1f);
                Frames(1);
                Assert.Equal(Player.PlacementStatus.Valid, Status);
            }

        Stop();
        Start("LanvaLio");
        // The layout and its checksum match after a restart, so the chunk layout is built the same
        // way on each run.
        Assert.Equal(Layout(registered), Layout(Lines(LogLevel.Info).Last(l => l.StartsWith("Stone Fortress registered"))));
    }

    private static GameObject Ward(Vector3 at, float radius) {
        var ward = new GameObject("guard_stone", typeof(ZNetView), typeof(PrivateArea));
        ward.transform.position = at;
        ward.GetComponent<PrivateArea>().m_radius = radius;
        ZDO zdo = ward.GetComponent<ZNetView>().GetZDO();
        // The ward is switched on, and its creator 777 differs from the local player, so it counts
        // as foreign.
        zdo.Set("enabled", true); zdo.Set(ZDOVars.s_creator, 777L);
        return ward;
    }

    [Fact]
    public void AStaleMenuEntryIsDroppedAndARuneNotEngravedRaisesNothing() {
        GameHost.LoadPlugins("GarneRia");
        var stale = new GameObject(Rune);
        // An object with the rune's name is put in the menu before the add-on starts.
        Table.Add(stale);
        Start("LanvaLio");
        Assert.DoesNotContain(stale, Table);
        // After start exactly one rune entry remains, the add-on's own.
        Assert.Single(Table, p => p.name == Rune);
        // The rune is instantiated directly, not engraved through placement.
        GameObject rune = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(Rune), new Vector3(5f, 0f, 5f), Quaternion.identity);
        Run(1.5f);
        // The unplaced rune still exists after 1.5 s, is gone by 2.5 s, and raises no fortress.
        Assert.True(rune != null);
        Run(1f);
        Assert.True(rune == null);
        Assert.Null(Fortress(new Vector3(5f, 0f, 5f)));
    }
}
