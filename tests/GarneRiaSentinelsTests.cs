/*
 * Tests for the Sentinel Stones add-on. It offers five elemental sentinel pieces in the Rune Focus
 * menu, charges runic energy to engrave them, and fires at the nearest visible hostile. Its shots
 * pass through friends, and it chooses targets by behaviour. Each test starts a game, and
 * sometimes a client, changes config entries, steps frames and asserts on the build table, on
 * creature health, on logs and on the routed RPCs that carry the host's settings to clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class GarneRiaSentinelsTests : GameTest {
    private const string Guid = "cylevel.GarneRiaSentinels";
    private static readonly string[] Sentinels = { "garneria_sentinel_fire", "garneria_sentinel_frost", "garneria_sentinel_lightning", "garneria_sentinel_poison", "garneria_sentinel_spirit" };
    /// <summary>
    /// Every read of Table asks for a quality-2 focus through RuneFocus(2), then lists its build
    /// pieces.
    /// </summary>
    private new static List<GameObject> Table => RuneFocus(2).m_shared.m_buildPieces.m_pieces;

    // The add-on keeps its tuning in statics, as a plugin loaded once per game does; each test is a new game in this process.
    public GarneRiaSentinelsTests() => typeof(GarneRiaSentinels.SentinelsPlugin).Assembly.GetType("GarneRiaSentinels.Tuning").GetField("_local", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);

    /// <summary>
    /// Instantiates a creature prefab and returns its Character.
    /// </summary>
    private static Character Spawn(string creature, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(creature), at, Quaternion.identity).GetComponent<Character>();

    [Fact]
    public void TheSentinelsAreEngravedFromTheRuneFocus() {
        Start("GarneRiaSentinels");
        Frames(1);
        // The five sentinels are the last five pieces in the table, in the order of the Sentinels
        // array.
        Assert.Equal(Sentinels, Table.Skip(Table.Count - 5).Select(p => p.name));
        Piece fire = Table.Find(p => p.name == Sentinels[0]).GetComponent<Piece>();
        Assert.Equal("Rune of the Sentinel: Fire", fire.m_name);
        Assert.StartsWith("Raises a sentinel stone that hurls fireballs", fire.m_description);
        Assert.Equal(128, fire.m_icon.texture.width);
        Sprite staff = ObjectDB.instance.GetItemPrefab("StaffFireball").GetComponent<ItemDrop>().m_itemData.GetIcon();
        // Pixel (92, 38) of the sentinel icon matches pixel (0, 0) of the StaffFireball icon, so
        // the staff image is drawn into the 128-wide icon at that offset.
        Assert.Equal(staff.texture.GetPixel(0, 0), fire.m_icon.texture.GetPixel(92, 38));

        ItemDrop.ItemData focus = RuneFocus(2);
        Assert.NotNull(Engrave(Sentinels[0], new Vector3(0f, 0f, 5f)));
        // The default cost takes the focus down to 50. With the cost set to 20, the next sentinel
        // takes it to 30.
        Assert.Equal(50f, focus.m_durability);
        Setting<float>(Guid, "General", "Energy cost").Value = 20f;
        Assert.NotNull(Engrave(Sentinels[1], new Vector3(3f, 0f, 5f)));
        Assert.Equal(30f, focus.m_durability);

        // Turning one element off removes its piece from the table on the next frame.
        Setting<bool>(Guid, "Poison sentinel", "Enabled").Value = false;
        Frames(1);
        Assert.DoesNotContain(Table, p => p.name == Sentinels[3]);
    }

    [Fact]
    public void ASentinelOfferedAgainGoesBeforeTheWaygate() {
        // The waygate add-on loads too. After the fire sentinel is turned off and then on again,
        // it comes back just before garneria_waygate and after the spirit sentinel, not at the end
        // of the table.
        Start("GarneRiaSentinels", "GarneRiaWaygate");
        Frames(1);
        Setting<bool>(Guid, "Fire sentinel", "Enabled").Value = false;
        Frames(1);
        Setting<bool>(Guid, "Fire sentinel", "Enabled").Value = true;
        Frames(1);
        List<string> names = Table.Select(p => p.name).ToList();
        Assert.Equal(names.IndexOf("garneria_waygate") - 1, names.IndexOf(Sentinels[0]));
        Assert.True(names.IndexOf(Sentinels[4]) < names.IndexOf(Sentinels[0]));
    }

    [Fact]
    public void ASentinelShootsTheNearestHostileInRange() {
        Start("GarneRiaSentinels");
        // One fire shot does 15 damage, 10 fire plus 5 physical. A volley of two therefore takes
        // 30.
        Setting<float>(Guid, "Fire sentinel", "Fire damage").Value = 10f;
        Setting<float>(Guid, "Fire sentinel", "Physical damage").Value = 5f;
        Setting<int>(Guid, "Fire sentinel", "Projectiles per volley").Value = 2;
        Frames(1);
        RuneFocus(2);
        GameObject sentinel = Engrave(Sentinels[0], new Vector3(0f, 0f, 5f));
        var told = new List<ZDOID>();   // what the other clients hear
        // Every target the sentinel announces over the cylevel_Sentinel_Target RPC is recorded in
        // told.
        sentinel.GetComponent<ZNetView>().Register<ZDOID>("cylevel_Sentinel_Target", (sender, id) => told.Add(id));
        // Measured from the sentinel at (0, 0, 5), near is 15 away and far is 32.
        Character near = Spawn("Greydwarf", new Vector3(0f, 0f, 20f)), far = Spawn("Greydwarf", new Vector3(0f, 0f, 37f));
        // Nearer, but behind a rock.
        Character hidden = Spawn("Greydwarf", new Vector3(8f, 0f, 11f));
        var rock = new GameObject("rock", typeof(BoxCollider));
        rock.transform.position = new Vector3(4f, 0f, 8f);
        rock.GetComponent<BoxCollider>().size = new Vector3(1f, 6f, 1f);
        Projectile[] volley;
        // Frames are stepped one at a time until the first volley's projectiles exist.
        do Frames(1); while ((volley = Object.FindObjectsOfType<Projectile>()).Length == 0);
        float angle = (float)Math.Acos(Mathf.Clamp(Vector3.Dot(volley[0].GetVelocity().normalized, volley[1].GetVelocity().normalized), -1f, 1f)) * Mathf.Rad2Deg; // each shot within 1 degree (the default spread) of the aim, both ways
        Assert.True(angle > 0.01f && angle < 2.83f, "volley spread " + angle);
        Run(1f);
        // near falls from 40 to 10 after the first volley: 40 − 2 × 15.
        Assert.Equal(10f, near.GetHealth());
        Transform pivot = sentinel.transform.Find("OrbPivot");
        // The orb pivot now faces near's center point.
        Assert.True(Vector3.Dot(pivot.forward, (near.GetCenterPoint() - pivot.position).normalized) > 0.999f);
        Assert.Equal(new[] { near.GetZDOID() }, told);
        // The time of the attack is stored on the sentinel's ZDO under ZDOVars.s_lastAttack.
        Assert.True(sentinel.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_lastAttack) > 0f);
        Run(4f);
        Assert.True(near.IsDead());
        // far and hidden are never hit, so both keep the full 40.
        Assert.Equal((40f, 40f), (far.GetHealth(), hidden.GetHealth()));
    }

    /// <summary>
    /// Sets fire to 10 and physical to 5, lets the setting apply, gives a quality-2 focus and
    /// engraves a fire sentinel at (0, 0, 5).
    /// </summary>
    private static GameObject FireSentinel() {
        Setting<float>(Guid, "Fire sentinel", "Fire damage").Value = 10f;
        Setting<float>(Guid, "Fire sentinel", "Physical damage").Value = 5f;
        Frames(1);
        RuneFocus(2);
        return Engrave(Sentinels[0], new Vector3(0f, 0f, 5f));
    }

    [Fact]
    public void SentinelShotsPassThroughFriendsAndOtherShotsAreUntouched() {
        Start("GarneRiaSentinels");
        GameObject sentinel = FireSentinel();
        Player player = Player.m_localPlayer;
        // The player at z 12, the sapling at z 14 and the wall at z 16 all lie between the
        // sentinel and the dwarf at z 20.
        player.transform.position = new Vector3(0f, 0f, 12f);
        var wall = new GameObject("wall", typeof(ZNetView), typeof(BoxCollider), typeof(WearNTear));
        wall.layer = LayerMask.NameToLayer("piece");
        wall.transform.position = new Vector3(0f, 0f, 16f);
        wall.GetComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.3f);
        var shield = new GameObject("shield", typeof(ShieldGenerator)).GetComponent<ShieldGenerator>();
        shield.transform.position = sentinel.transform.position;
        shield.m_radius = 8f;
        var sapling = new GameObject("sapling", typeof(BoxCollider), typeof(Destructible), typeof(Plant));
        sapling.transform.position = new Vector3(0f, 0f, 14f);
        sapling.GetComponent<BoxCollider>().size = new Vector3(1f, 6f, 0.3f);
        Character dwarf = Spawn("Greydwarf", new Vector3(0f, 0f, 20f));
        Run(1.8f);
        // One 15-damage hit reaches the dwarf, 40 to 25, while the player, the wall and the
        // sapling keep 10, 100 and 1.
        Assert.Equal(25f, dwarf.GetHealth());
        Assert.Equal((10f, 100f, 1f), (player.GetHealth(), wall.GetComponent<WearNTear>().GetHealth(), sapling.GetComponent<Destructible>().m_health));

        void Fireball() {
            // An imp fireball with no owner starts 5 units east of the player and flies west at 20
            // units per second.
            GameObject shot = Object.Instantiate(ZNetScene.instance.GetPrefab("Imp_fireball_projectile"), new Vector3(5f, 1f, 12f), Quaternion.identity);
            shot.GetComponent<Projectile>().Setup(null, new Vector3(-20f, 0f, 0f), 0f, new HitData { m_damage = new HitData.DamageTypes { m_fire = 4f } }, null, null);
            Run(0.5f);
        }
        // While the shield of radius 8 around the sentinel still stands, the player, 7 units away,
        // keeps 10. Once it is gone, the 4 fire damage lands and takes the player to 6.
        Fireball();
        Assert.Equal(10f, player.GetHealth());
        Object.Destroy(shield.gameObject);
        Fireball();
        Assert.Equal(6f, player.GetHealth());
        // A plain 30 blunt hit takes the wall from 100 to 70. Hits that carry hit type 150 change
        // neither the wall nor the player.
        wall.GetComponent<WearNTear>().Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 30f } });
        wall.GetComponent<WearNTear>().Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 30f }, m_hitType = (HitData.HitType)150 });
        player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_fire = 3f }, m_hitType = (HitData.HitType)150 });
        Assert.Equal((6f, 70f), (player.GetHealth(), wall.GetComponent<WearNTear>().GetHealth()));
    }

    [Fact]
    public void OnlyCreaturesThatFightBackAndAreNotBeingTamedAreTargets() {
        Start("GarneRiaSentinels");
        FireSentinel();
        Character deer = Spawn("Deer", new Vector3(0f, 0f, 12f)), tamed = Spawn("Boar", new Vector3(2f, 0f, 14f)), taming = Spawn("Boar", new Vector3(-2f, 0f, 16f));
        Character dverger = Spawn("Boar", new Vector3(4f, 0f, 18f)), sleeper = Spawn("Boar", new Vector3(-4f, 0f, 20f));
        dverger.m_faction = Character.Faction.Dverger;
        // m_sleeping is a private field of the AI, so it is set through Traverse.
        HarmonyLib.Traverse.Create(sleeper.GetBaseAI()).Field("m_sleeping").SetValue(true);
        // With a taming time of 0.1, one feeding finishes the taming. The second boar is fed once
        // at the default time and is still being tamed.
        tamed.GetComponent<Tameable>().m_tamingTime = 0.1f;
        tamed.GetComponent<Tameable>().OnConsumedItem(null);
        taming.GetComponent<Tameable>().OnConsumedItem(null);
        Run(3f);
        Assert.True(tamed.IsTamed());
        // With the default settings, none of these five is hit in 3 s, and each keeps 10.
        Assert.Equal(new[] { 10f, 10f, 10f, 10f, 10f }, new[] { deer, tamed, taming, dverger, sleeper }.Select(c => c.GetHealth()));
        // Once wildlife may be shot, the deer dies, but the boar being tamed is still spared.
        Setting<bool>(Guid, "General", "Shoot wildlife").Value = true;
        Run(3f);
        Assert.True(deer.IsDead());
        Assert.Equal(10f, taming.GetHealth());
        Setting<bool>(Guid, "General", "Spare creatures being tamed").Value = false;
        Run(3f);
        Assert.True(taming.IsDead());
        dverger.GetBaseAI().SetAggravated(true); // an angered dverger, and the sleeper once awake, are fair game
        HarmonyLib.Traverse.Create(sleeper.GetBaseAI()).Field("m_sleeping").SetValue(false);
        Run(6f);
        Assert.True(dverger.IsDead() && sleeper.IsDead());
        // The tamed boar and the player are never targeted.
        Assert.Equal(10f, tamed.GetHealth());
        Assert.Equal(10f, Player.m_localPlayer.GetHealth());
    }

    /// <summary>The host's settings as it sends them: version, element count, switch, range, wildlife, taming, cost, then per element.</summary>
    private static ZPackage HostSettings(int version, int count, bool armed, float cost, bool offerPoison) {
        var pkg = new ZPackage();
        // The range is fixed at 30, wildlife off and taming spared. Each element then gets five
        // numbers and its enabled flag, which is false only for index 3, poison, when offerPoison
        // is false.
        pkg.Write(version); pkg.Write(count); pkg.Write(armed); pkg.Write(30f); pkg.Write(false); pkg.Write(true); pkg.Write(cost);
        for (int i = 0; i < count; i++) { pkg.Write(10f); pkg.Write(5f); pkg.Write(2f); pkg.Write(1); pkg.Write(1f); pkg.Write(i != 3 || offerPoison); }
        return pkg;
    }

    [Fact]
    public void ClientsUseTheHostsSettingsFromTheServerOnly() {
        StartClient("GarneRiaSentinels");
        // server is the client's remote side. On its first frame the client asks it once for the
        // settings.
        ZRoutedRpc client = ZRoutedRpc.instance, server = client.m_remote;
        var asked = new List<long>();
        server.Register("cylevel_Sentinels_ConfigRequest", new Action<long>(asked.Add));
        Frames(1);
        Assert.Equal(new[] { client.m_id }, asked);

        // Three packages are ignored: one sent by the client itself, one with version 1 and one
        // with a count of 4. None is applied, and no sentinel is offered.
        client.InvokeRoutedRPC(client.m_id, "cylevel_Sentinels_Config", HostSettings(2, 5, true, 5000f, false));
        server.InvokeRoutedRPC(client.m_id, "cylevel_Sentinels_Config", HostSettings(1, 5, true, 5000f, false));
        server.InvokeRoutedRPC(client.m_id, "cylevel_Sentinels_Config", HostSettings(2, 4, true, 5000f, false));
        Frames(1);
        Assert.False(Logged("host's sentinel settings"));
        Assert.DoesNotContain(Table, p => p.name.StartsWith("garneria_sentinel_"));

        // A package from the server with version 2 and five elements is applied. The poison
        // sentinel stays out, and the high cost makes engraving fail for lack of energy.
        server.InvokeRoutedRPC(client.m_id, "cylevel_Sentinels_Config", HostSettings(2, 5, true, 5000f, false));
        Frames(1);
        Assert.True(Logged("Using the host's sentinel settings."));
        Assert.Equal(Sentinels.Where(n => n != Sentinels[3]), Table.Select(p => p.name).Where(n => n.StartsWith("garneria_sentinel_")));
        Assert.Null(Engrave(Sentinels[0], new Vector3(0f, 0f, 5f)));
        Assert.True(Logged("Not enough runic energy for Rune of the Sentinel: Fire: 1000 needed"));

        // armed set to false takes every sentinel out of the table.
        server.InvokeRoutedRPC(client.m_id, "cylevel_Sentinels_Config", HostSettings(2, 5, false, 100f, true));
        Frames(1);
        Assert.True(Logged("The host has Sentinel Stones switched off or unavailable: sentinels here stay inert."));
        Assert.DoesNotContain(Table, p => p.name.StartsWith("garneria_sentinel_"));
    }

    [Fact]
    public void TheHostBroadcastsAChangedSetting() {
        Start("GarneRiaSentinels");
        var got = new List<ZPackage>();
        // Packages the host sends to the remote side are collected.
        ZRoutedRpc.instance.m_remote.Register<ZPackage>("cylevel_Sentinels_Config", new Action<long, ZPackage>((s, p) => got.Add(p)));
        Frames(1);
        // Anything sent on the first frame is dropped, so only the message caused by the change is
        // counted.
        got.Clear();
        Setting<float>(Guid, "General", "Range").Value = 45f;
        Frames(1);
        ZPackage pkg = got.Single();
        // The single package starts with version 2, five elements, armed, and the new range of 45.
        Assert.Equal((2, 5, true, 45f), (pkg.ReadInt(), pkg.ReadInt(), pkg.ReadBool(), pkg.ReadSingle()));
    }

    [Fact]
    public void PlacedSentinelsAreKeptWithTheAddOnOff() {
        Saved(Guid, "General", "Enabled", false);
        Start("GarneRiaSentinels");
        Frames(1);
        Assert.True(Logged("Sentinel Stones is OFF: placed sentinels are kept but inert."));
        Assert.DoesNotContain(Table, p => p.name.StartsWith("garneria_sentinel_"));
        // The scene makes a saved sentinel again from its prefab: it stands, and stays still.
        Object.Instantiate(ZNetScene.instance.GetPrefab(Sentinels[0]), new Vector3(0f, 0f, 5f), Quaternion.identity);
        Character dwarf = Spawn("Greydwarf", new Vector3(0f, 0f, 15f));
        Run(3f);
        Assert.Equal(40f, dwarf.GetHealth());
    }

    /// <summary>
    /// Loads the given GarneRia version and the plugin, starts the game and steps one frame.
    /// </summary>
    private static void StartWithGarneRia(Version version) {
        LoadGarneRia(version.ToString());
        GameHost.LoadPlugins("GarneRiaSentinels");
        GameHost.StartGame();
        Frames(1);
    }

    [Fact]
    public void AnUntestedGarneRiaStopsSetupUnlessAllowedAndUnloadingCleansUp() {
        StartWithGarneRia(new Version(1, 6, 0));
        Assert.True(Logged("Setup failed - sentinels stay inert and are not offered in the menu (placed ones are kept). System.InvalidOperationException: GarneRia 1.6.0 is untested"));
        // The prefab stays in ZNetScene after setup fails, so placed sentinels still load.
        Assert.NotNull(ZNetScene.instance.GetPrefab(Sentinels[0]));
        Assert.DoesNotContain(Table, p => p.name.StartsWith("garneria_sentinel_"));

        Stop();
        Saved(Guid, "Advanced", "Allow untested GarneRia version", true);
        StartWithGarneRia(new Version(1, 6, 0));
        Assert.True(Logged("GarneRia 1.6.0 is untested with this add-on (verified with 1.5.x); continuing because the config allows it."));
        Assert.Equal(5, Table.Count(p => p.name.StartsWith("garneria_sentinel_")));
        var damage = typeof(Character).GetMethod("Damage");
        // With the allow flag saved, setup goes on, and Character.Damage is patched under this
        // Guid.
        Assert.Contains(Guid, HarmonyLib.Harmony.GetPatchInfo(damage).Owners);

        // Here the plugin component itself is destroyed. This removes the pieces from the table
        // and from ZNetScene's prefabs and takes the Damage patch away.
        Object.DestroyImmediate(BepInEx.Bootstrap.Chainloader.PluginInfos[Guid].Instance);
        Assert.DoesNotContain(Table, p => p.name.StartsWith("garneria_sentinel_"));
        Assert.DoesNotContain(ZNetScene.instance.m_prefabs, p => p.name.StartsWith("garneria_sentinel_"));
        Assert.True(HarmonyLib.Harmony.GetPatchInfo(damage) == null || !HarmonyLib.Harmony.GetPatchInfo(damage).Owners.Contains(Guid));
    }
}
