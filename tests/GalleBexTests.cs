/*
 * Checks a mod that adds a Stone Ramp rune to the GarneRia Rune Focus menu. Engraving the rune
 * spends energy and raises a rock ramp of 10, 15 or 20 metres out of the ground over a set time;
 * the ramp can then be mined chunk by chunk like a rock. The helpers find the rune's piece and
 * find the raised ramp by the clone name for its height. They also set up a focus with the
 * Capstone learned and the rune aimed, decode the ramp's saved chunk health, and strike one chunk.
 * The cases cover the menu entry and its cost, the preview and its refusals, the synced rise,
 * mining, the rock style, unloading and the repeatability of the chunk layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMod;
using Xunit;
using RampStyle = GalleBex.RampPlugin.RockStyle;

public class GalleBexTests : GameTest {
    private const string Guid = "cylevel.GalleBex", Rune = "garneria_stone_ramp";
    /// <summary>
    /// Single throws when the rune is missing or listed twice, so every use also checks that there
    /// is exactly one entry.
    /// </summary>
    private static Piece RunePiece => Table.Single(p => p.name == Rune).GetComponent<Piece>();
    /// <summary>
    /// SingleOrDefault gives null when no ramp of that height was raised, and throws if two were.
    /// </summary>
    private static GameObject Ramp(int height) => UnityEngine.Object.FindObjectsOfType<MineRock5>().Select(r => r.gameObject).SingleOrDefault(g => g.name == "garneria_ramp_" + height + "(Clone)");
    private static ParticleSystem[] Dust() => UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Where(p => p.name == "StoneRamp_Dust(Clone)").ToArray();
    private static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.001f;

    /// <summary>A Rune Focus with energy for the ramp, the Capstone learned, the rune selected and aimed at the spot.</summary>
    private static void Prepare(Vector3 at) {
        // 200 energy covers the default ramp, which costs 150 at 15 metres.
        RuneFocus(2).m_durability = 200f;
        Unlock("widestone");
        Player.m_localPlayer.SetSelectedPiece(RunePiece);
        Aim(at);
        Frames(1);
    }

    /// <summary>
    /// The health is Base64 text of a ZPackage holding a count and then one float per chunk. An
    /// empty string means no chunk has been damaged yet, and gives an empty array.
    /// </summary>
    private static float[] Health(GameObject rock) {
        string saved = rock.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_health);
        if (saved.Length == 0) return new float[0];
        var pkg = new ZPackage(Convert.FromBase64String(saved));
        return Enumerable.Range(0, pkg.ReadInt()).Select(_ => pkg.ReadSingle()).ToArray();
    }

    private static void Hit(GameObject rock, int chunk, float pickaxe, short tier = 2) {
        // Chunk children are named with three digits, so chunk 7 is Rock_007. The hit lands at the
        // centre of that chunk's collider.
        Collider c = rock.transform.Find("Rock_" + chunk.ToString("D3")).GetComponent<Collider>();
        rock.GetComponent<MineRock5>().Damage(new HitData { m_damage = { m_pickaxe = pickaxe }, m_toolTier = tier, m_hitCollider = c, m_point = c.bounds.center, m_dir = Vector3.forward });
    }

    [Fact]
    public void TheRampRuneIsEngravedAfterTheFortressOrTheCapstone() {
        Start("GalleBex");
        Assert.Equal(1, Count("Stone Ramp added to the Rune Focus menu."));
        // The rune sits directly after the Capstone, widestone, in the menu table.
        Assert.Equal(Rune, Table[Table.FindIndex(p => p.name == "widestone") + 1].name);
        Piece piece = RunePiece;
        Assert.Equal(128, piece.m_icon.texture.width);
        Assert.Contains("a flat top about 15 metres up", piece.m_description);
        Assert.EndsWith("Costs 150 runic energy.", piece.m_description);

        Player player = Player.m_localPlayer;
        // The rune can be unlocked but is not learned at start, so engraving it fails until the
        // Capstone is learned.
        Assert.True(UnlockManager.isUnlockable(piece));
        Assert.False(UnlockManager.isUnlocked(player, piece));
        RuneFocus(2);
        Assert.Null(Engrave(Rune, new Vector3(10f, 0f, 10f)));
        Unlock("widestone");
        Assert.True(UnlockManager.isUnlocked(player, piece));
        Assert.NotNull(Engrave(Rune, new Vector3(10f, 0f, 10f)));
        // A focus of 200 energy is left with 50 after the 150 cost.
        Assert.Equal(50f, RuneFocus().m_durability);

        // The cost is the height times the energy per metre: 20 × 2.5 = 50, which spends the 50
        // left.
        Setting<int>(Guid, "General", "Height").Value = 20;
        Setting<float>(Guid, "General", "Energy cost per metre").Value = 2.5f;
        Assert.Contains("about 20 metres up", piece.m_description);
        Assert.EndsWith("Costs 50 runic energy.", piece.m_description);
        Assert.NotNull(Engrave(Rune, new Vector3(40f, 0f, 10f)));
        Assert.Equal(0f, RuneFocus().m_durability);
        Setting<int>(Guid, "General", "Height").Value = 12;   // not a height the ramp has: 10
        // A setting of 12 is shown as 10 metres and costs 10 × 2.5 = 25.
        Assert.Contains("about 10 metres up", piece.m_description);
        Assert.EndsWith("Costs 25 runic energy.", piece.m_description);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));

        Stop();
        Start("LanvaLio", "GalleBex");
        // With LanvaLio loaded, the Fortress piece follows the Capstone and the rune goes after
        // the Fortress.
        Assert.Equal(new[] { "widestone", "garneria_stone_fortress", Rune }, Table.SkipWhile(p => p.name != "widestone").Take(3).Select(p => p.name));
    }

    [Fact]
    public void ThePreviewShowsTheHeightAndRefusesBlockedGround() {
        Start("GalleBex");
        var at = new Vector3(20f, 0f, 20f);
        Prepare(at);
        // Ghost_0, Ghost_1 and Ghost_2 are the previews for the three heights. Only the one for
        // the set height is shown, which is 15 at start.
        Transform[] previews = Enumerable.Range(0, 3).Select(i => Ghost.transform.Find("Ghost_" + i)).ToArray();
        Assert.Equal(new[] { false, true, false }, previews.Select(p => p.GetComponent<MeshRenderer>().enabled));
        // The preview stands 0.3 metres below the aimed point, the same depth at which the
        // finished ramp comes to rest.
        Assert.True(Near(at - new Vector3(0f, 0.3f, 0f), previews[1].position));
        Assert.Equal(Player.PlacementStatus.Valid, Status);

        Setting<int>(Guid, "General", "Height").Value = 10;
        GameCamera.instance.transform.rotation = Quaternion.Euler(45f, 90f, 0f);   // now looking east
        Frames(1);
        // At 10 metres only Ghost_0 shows, turned to the camera's yaw of 90 degrees.
        Assert.Equal(new[] { true, false, false }, previews.Select(p => p.GetComponent<MeshRenderer>().enabled));
        Assert.Equal(90f, previews[0].rotation.eulerAngles.y, 2);

        // The 10 m ramp reaches 21.3 m east of the foot: a no-build area there, a ward of someone else's, a creature.
        var location = new GameObject("Ruin", typeof(Location)).GetComponent<Location>();
        location.m_exteriorRadius = 1f;
        // A location of radius 1 placed 22 metres out covers 21 to 23, which overlaps the 21.3
        // metre reach, so placement is refused. Moved to 22.5, it starts at 21.5, past the reach,
        // and placement is allowed again.
        location.transform.position = Ghost.transform.position + new Vector3(22f, 0f, 0f);
        Frames(1);
        Assert.Equal(Player.PlacementStatus.NoBuildZone, Status);
        Assert.True(Ghost.GetComponent<Piece>().IsInvalidPlacementHeightlight());
        location.transform.position += new Vector3(0.5f, 0f, 0f);
        Frames(1);
        Assert.Equal(Player.PlacementStatus.Valid, Status);
        var ward = new GameObject("guard_stone", typeof(ZNetView), typeof(PrivateArea));
        // A ward switched on through its ZDO, 10 metres along and 3.5 to the side with radius 2,
        // gives PrivateZone.
        ward.transform.position = Ghost.transform.position + new Vector3(10f, 0f, 3.5f);
        ward.GetComponent<PrivateArea>().m_radius = 2f;
        ward.GetComponent<ZNetView>().GetZDO().Set("enabled", true);
        Frames(1);
        Assert.Equal(Player.PlacementStatus.PrivateZone, Status);
        UnityEngine.Object.DestroyImmediate(ward);
        // A live creature on the path blocks placement and makes UpdatePlacement return false.
        // Once its health is 0 it no longer blocks.
        GameObject dwarf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), Ghost.transform.position + new Vector3(6f, 0f, 2f), Quaternion.identity);
        Frames(1);
        Assert.Equal(Player.PlacementStatus.BlockedbyPlayer, Status);
        Assert.False(Player.m_localPlayer.UpdatePlacement());
        dwarf.GetComponent<Character>().SetHealth(0f);
        Frames(1);
        Assert.Equal(Player.PlacementStatus.Valid, Status);
    }

    [Fact]
    public void PlacingTheRuneRaisesTheRampForEveryone() {
        Start("GalleBex");
        var at = new Vector3(20f, 0f, 20f);
        Prepare(at);
        Setting<float>(Guid, "General", "Rise seconds").Value = 6f;
        // The rise start is saved in the ZDO as whole milliseconds of network time, placedAt ×
        // 1000 cast to long, with the rise length beside it.
        double placedAt = ZNet.instance.GetTimeSeconds();
        Player.m_localPlayer.AddPlaceRotation(2);   // the wheel turns the ghost an eighth, to face north-east
        GameObject rune = Engrave(Rune, at);
        GameObject ramp = Ramp(15);
        // Two wheel steps give 45 degrees of yaw.
        Assert.Equal(45f, ramp.transform.rotation.eulerAngles.y, 2);
        ZDO zdo = ramp.GetComponent<ZNetView>().GetZDO();
        Assert.Equal(((long)(placedAt * 1000.0), 6f), (zdo.GetLong("cylevel_ramp_rise_ms"), zdo.GetFloat("cylevel_ramp_rise_len")));
        // The 15 metre ramp starts more than 15 metres under the ground, at the aimed x and z.
        Assert.True(ramp.transform.position.y < -15f);
        Assert.Equal(new Vector2(20f, 20f), new Vector2(ramp.transform.position.x, ramp.transform.position.z));
        // Placing the rune plays five rock-breaking effects and starts more than ten dust
        // emitters, and the rune itself is gone one frame later.
        Assert.Equal(5, UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == "vfx_RockDestroyed(Clone)"));
        int dust = Dust().Length;
        Assert.True(dust > 10);
        Frames(1);
        Assert.True(rune == null);

        Run(3f);
        float y = ramp.transform.position.y;
        // Halfway through the 6 second rise, the ramp is between 8 and 1 metres down.
        Assert.InRange(y, -8f, -1f);
        ramp = ZNetScene.instance.Reload(ramp);   // another client sees it at the same height
        // The reloaded copy takes its height from the saved start time and length, so it matches
        // within 0.1 metres and adds no extra dust.
        Assert.Equal(y, ramp.transform.position.y, 1);
        Frames(1);
        Assert.Equal(dust, Dust().Length);
        Assert.All(Dust(), p => Assert.True(p.isEmitting));
        Run(1.6f);
        // The dust stops by 4.6 seconds, before the rise ends at 6.
        Assert.All(Dust(), p => Assert.False(p.isEmitting));   // the dust stops before the end
        Run(1.5f);
        // After 6.1 seconds the ramp rests at -0.3 with no Rigidbody, and a copy loaded after the
        // rise starts there at once.
        Assert.Equal(-0.3f, ramp.transform.position.y, 4);
        Assert.True(ramp.GetComponent<Rigidbody>() == null);
        ramp = ZNetScene.instance.Reload(ramp);   // loaded after its rise: it stands in place
        Assert.Equal(-0.3f, ramp.transform.position.y, 4);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void MiningWearsChunksDownAndBreaksThem() {
        Start("GalleBex");
        Game.m_worldLevel = 1;   // the Capstone's 30 becomes 30 + 1 x 30 x 2 = 90
        Prepare(new Vector3(20f, 0f, 20f));
        Engrave(Rune, new Vector3(20f, 0f, 20f));
        GameObject ramp = Ramp(15);
        MineRock5 rock = ramp.GetComponent<MineRock5>(), capstone = ZNetScene.instance.GetPrefab("widestone_frac").GetComponent<MineRock5>();
        // The ramp takes the Capstone rock's minimum tool tier and chop modifier, so a tier 0 hit
        // saves no health.
        Assert.Equal((capstone.m_minToolTier, capstone.m_damageModifiers.m_chop), (rock.m_minToolTier, rock.m_damageModifiers.m_chop));
        Hit(ramp, 7, 100f, tier: 0);
        Assert.Empty(Health(ramp));
        Hit(ramp, 7, 60f);
        float[] health = Health(ramp);
        // There are 128 chunks at 90 each. 60 damage leaves chunk 7 at 30, and chunk 8 stays
        // untouched at 90.
        Assert.Equal((128, 30f, 90f), (health.Length, health[7], health[8]));
        Hit(ramp, 7, 60f);
        // The second 60 breaks chunk 7, which hides its mesh and drops two or three stones.
        Assert.False(ramp.transform.Find("Rock_007").GetComponent<MeshRenderer>().enabled);
        int stones = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(i => i.name == "Stone(Clone)");
        Assert.InRange(stones, 2, 3);

        // A block health of 40 at world level 1 gives 40 + 1 × 40 × 2 = 120 per chunk. So 119
        // damage leaves 1, 10 more breaks the chunk, and no stone drops with dropping switched
        // off.
        Setting<float>(Guid, "Stone", "Block health").Value = 40f;
        Setting<bool>(Guid, "Stone", "Drop stone when mined").Value = false;
        Setting<int>(Guid, "General", "Height").Value = 10;
        Prepare(new Vector3(60f, 0f, 20f));
        Engrave(Rune, new Vector3(60f, 0f, 20f));
        GameObject low = Ramp(10);
        Hit(low, 0, 119f);
        Assert.Equal(1f, Health(low)[0]);
        Hit(low, 0, 10f);
        Assert.False(low.transform.Find("Rock_000").GetComponent<MeshRenderer>().enabled);
        Assert.Equal(stones, UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(i => i.name == "Stone(Clone)"));

        // A ramp saved with another chunk layout is put back whole by its owner.
        var old = new ZPackage();
        old.Write(5); for (int i = 0; i < 5; i++) old.Write(3f);
        ramp.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, Convert.ToBase64String(old.GetArray()));
        ramp = ZNetScene.instance.Reload(ramp);
        // Five saved values do not fit the 128 chunks, so loading logs the restore once and resets
        // every chunk.
        Assert.Equal(1, Count("A ramp raised by an older version of the add-on was restored whole in the new rock shape."));
        Assert.Equal(Enumerable.Repeat(120f, 128), Health(ramp));   // whole at the block health set now
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void TheRockStyleGivesTheRampAndItsIconThatRocksLook() {
        Start("GalleBex");
        // Look reads the materials of the first chunk of the 10 metre ramp, and IconColour samples
        // one pixel of the menu icon.
        Material[] Look() => ZNetScene.instance.GetPrefab("garneria_ramp_10").transform.Find("Rock_000").GetComponent<MeshRenderer>().sharedMaterials;
        Color IconColour() => RunePiece.m_icon.texture.GetPixel(50, 35);
        Assert.Equal(("rock_heath (Stone Ramp)", "rock_moss"), (Look()[0].name, Look()[1].name));
        Assert.Equal(4f * 10f / 59f, Look()[0].GetTextureScale("_MainTex").x, 4);
        Color megalith = IconColour();
        Assert.True(megalith.r > megalith.b + 0.2f);   // the heath rock's warm sand

        Setting<RampStyle>(Guid, "General", "Rock style").Value = RampStyle.Arch;
        // The Arch style puts the Ashlands material in both slots and darkens the icon.
        Assert.Equal(("rock_ashlands (Stone Ramp)", "rock_ashlands (Stone Ramp)"), (Look()[0].name, Look()[1].name));
        Assert.True(IconColour().r < megalith.r - 0.2f);   // the dark Ashlands rock
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));

        Stop();
        Start("GalleBex");
        // With the Arch rock prefab removed, choosing Arch logs a single warning and falls back to
        // the Capstone's look.
        ZNetScene.instance.m_prefabs.RemoveAll(p => p.name == "cliff_ashlands3_Arch_1");
        Setting<RampStyle>(Guid, "General", "Rock style").Value = RampStyle.Arch;
        Assert.Equal(new[] { "The Arch rock was not found; using the Capstone's look." }, Lines(LogLevel.Warning | LogLevel.Error));
        Assert.Equal(("rock_mountain (Stone Ramp)", "rock_mountain (Stone Ramp)"), (Look()[0].name, Look()[1].name));
        Assert.Equal(2f * 10f / 11f, Look()[0].GetTextureScale("_MainTex").x, 4);
    }

    [Fact]
    public void SwitchedOffOrUnloadedItLeavesTheGameAsItWas() {
        OffThenUntestedRegistersNothing(Guid, "GalleBex", Rune, "Stone Ramp is OFF on this game instance.", "1.4.9",
            "Setup failed - the Stone Ramp rune will not be available. Nothing else is affected. System.InvalidOperationException: GarneRia 1.4.9 is untested");

        StartAllowingUntestedGarneRia(Guid, "1.4.9", () => Start("GalleBex"));
        GameObject rune = Table.Single(p => p.name == Rune);
        UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[Guid].Instance.gameObject);
        Assert.DoesNotContain(rune, Table);
        // Unloading takes the rune out of the menu, takes the rune and ramp prefabs out of the
        // scene and removes the mod's patches, leaving only GarneRia's patch on ZNetScene.Awake.
        Assert.DoesNotContain(ZNetScene.instance.m_prefabs, p => p != null && (p.name == Rune || p.name.StartsWith("garneria_ramp_")));
        Assert.False(PatchedBy(Guid));
        Assert.Equal(new[] { "hyleanlegend.GarneRia" }, Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetScene), "Awake")).Owners);
    }

    [Fact]
    public void TheThreeRampsAreBuiltAlikeEachRun() {
        Start("GalleBex");
        string registered = Lines(LogLevel.Info).Single(l => l.StartsWith("Stone Ramp registered"));
        // Layout keeps the line up to ", built in", so two runs are compared on the chunk counts
        // and the checksum alone.
        string Layout(string line) => line.Substring(0, line.IndexOf(", built in"));
        Assert.StartsWith("Stone Ramp registered (chunks 10 m: 82, 15 m: 128, 20 m: 206; layout checksum ", registered);
        // The chunk counts in the log match the child counts of the three ramp prefabs.
        Assert.Equal(new[] { 82, 128, 206 }, new[] { 10, 15, 20 }.Select(h => ZNetScene.instance.GetPrefab("garneria_ramp_" + h).transform.childCount));
        Stop();
        Start("GalleBex");
        Assert.Equal(Layout(registered), Layout(Lines(LogLevel.Info).Last(l => l.StartsWith("Stone Ramp registered"))));
    }

    [Fact]
    public void AStaleMenuEntryIsDroppedAndARuneNotEngravedRaisesNothing() {
        GameHost.LoadPlugins("GarneRia");
        var stale = new GameObject(Rune);
        // A leftover entry with the rune's name, added before the mod starts, is dropped, so the
        // menu holds only the mod's own rune.
        Table.Add(stale);
        Start("GalleBex");
        Assert.DoesNotContain(stale, Table);
        Assert.Single(Table, p => p.name == Rune);
        // A rune spawned without being engraved lasts between 1.5 and 2.5 seconds and raises no
        // ramp.
        GameObject rune = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(Rune), new Vector3(5f, 0f, 5f), Quaternion.identity);
        Run(1.5f);
        Assert.True(rune != null);
        Run(1f);
        Assert.True(rune == null);
        Assert.Null(Ramp(15));
    }
}
