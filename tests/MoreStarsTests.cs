/*
 * Drives the MoreStars plugin through a running game host. Each test starts it, sets its config
 * entries, and calls the game's spawners, drop, level-effect and HUD code, then checks levels,
 * loot counts, HUD children and log lines. Spawner<T> builds a bare GameObject for each component,
 * and Level reads a spawned character's level. The game's level-up rate or the star-chance
 * multiplier is raised so that every roll wins and results are fixed. The network tests use a
 * client session whose m_remote routed RPC acts as the server, either observing what the client
 * sends or delivering config payloads to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

public class MoreStarsTests : GameTest {
    private const string Guid = "cylevel.MoreStars", Gameplay = "Gameplay (host decides)";
    private static GameObject Greydwarf => ZNetScene.instance.GetPrefab("Greydwarf");
    private static int Level(GameObject go) => go.GetComponent<Character>().GetLevel();
    private static T Spawner<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

    [Fact]
    public void EverySpawnPathLiftsOnlyTheVanillaCapAndPutsItBack() {
        Start("MoreStars");
        Game.m_enemyLevelUpRate = 10f; // every level-up roll wins
        var system = Spawner<SpawnSystem>();
        var critter = new SpawnSystem.SpawnData { m_prefab = Greydwarf, m_maxLevel = 3 };
        // With every roll winning, a spawn entry at the vanilla cap of 3 comes out at level 5. The
        // entry's m_maxLevel reads 3 again afterwards, so the cap is lifted only for the spawn
        // itself.
        Assert.Equal(5, Level(system.Spawn(critter, Vector3.zero, false)));
        Assert.Equal(3, critter.m_maxLevel);
        // An entry below the vanilla cap is left alone: max 2 gives level 2 even though all rolls
        // win.
        var own = new SpawnSystem.SpawnData { m_prefab = Greydwarf, m_maxLevel = 2 };
        Assert.Equal(2, Level(system.Spawn(own, Vector3.zero, false)));

        var area = Spawner<SpawnArea>();
        area.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = Greydwarf, m_maxLevel = 3 });
        Assert.True(area.SpawnOne());
        // SpawnOne returns no character, so the test looks for a level 5 one away from the origin,
        // which tells it apart from the one spawned at Vector3.zero above.
        Assert.Contains(Character.GetAllCharacters(), c => c.GetLevel() == 5 && c.transform.position != Vector3.zero);
        Assert.Equal(3, area.m_prefabs[0].m_maxLevel);

        var creature = Spawner<CreatureSpawner>();
        creature.m_creaturePrefab = Greydwarf; creature.m_maxLevel = 3;
        Assert.Equal(5, Level(creature.Spawn().gameObject));
        Assert.Equal(3, creature.m_maxLevel);

        var trigger = Spawner<TriggerSpawner>();
        trigger.m_creaturePrefabs = new[] { Greydwarf }; trigger.m_maxLevel = 3;
        trigger.Spawn();
        // The trigger's Spawn call returns nothing, so the newest character is taken as its spawn.
        Assert.Equal(5, Character.GetAllCharacters().Last().GetLevel());
        Assert.Equal(3, trigger.m_maxLevel);
    }

    [Fact]
    public void ThrowingSpawnsStillRestoreTheCap() {
        Start("MoreStars");
        // A null prefab makes each spawner throw partway through, and the cap must still be back
        // afterwards, so the restore has to run on the failure path too.
        var critter = new SpawnSystem.SpawnData { m_prefab = null, m_maxLevel = 3 };
        Assert.ThrowsAny<Exception>(() => Spawner<SpawnSystem>().Spawn(critter, Vector3.zero, false));
        Assert.Equal(3, critter.m_maxLevel);
        var area = Spawner<SpawnArea>();
        area.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = null, m_maxLevel = 3 });
        // Two entries with different caps check that each gets its own value back, not the first
        // one's.
        area.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = null, m_maxLevel = 1 });
        Assert.ThrowsAny<Exception>(() => area.SpawnOne());
        Assert.Equal(new[] { 3, 1 }, area.m_prefabs.Select(d => d.m_maxLevel));
        var trigger = Spawner<TriggerSpawner>();
        // For TriggerSpawner the level-up chance is checked along with the cap.
        trigger.m_maxLevel = 3; trigger.m_levelupChance = 10f;
        Assert.ThrowsAny<Exception>(() => trigger.Spawn());
        Assert.Equal((3, 10f), (trigger.m_maxLevel, trigger.m_levelupChance));
    }

    [Fact]
    public void StarChanceIsScaledByTheMultiplier() {
        Start("MoreStars");
        Setting<float>(Guid, Gameplay, "Star chance multiplier").Value = 2.5f;
        // A result of 37.5 at multiplier 2.5 means the SpawnArea's unscaled chance is 15.
        Assert.Equal(37.5f, Spawner<SpawnArea>().GetLevelUpChance(), 3);
        Setting<float>(Guid, Gameplay, "Star chance multiplier").Value = 10f; // 10 % rolls become 100 %
        var creature = Spawner<CreatureSpawner>();
        creature.m_creaturePrefab = Greydwarf; creature.m_maxLevel = 3;
        // Three spawns in a row all reach level 5, so the multiplied chance holds on repeated
        // calls and not only the first.
        for (int i = 0; i < 3; i++) Assert.Equal(5, Level(creature.Spawn().gameObject));
        var trigger = Spawner<TriggerSpawner>();
        trigger.m_creaturePrefabs = new[] { Greydwarf }; trigger.m_maxLevel = 3;
        trigger.Spawn();
        Assert.Equal(5, Character.GetAllCharacters().Last().GetLevel());
        // The trigger's stored chance stays 10 after spawning, so the scaling applies to the roll
        // without leaving the field changed.
        Assert.Equal(10f, trigger.m_levelupChance);
    }

    [Fact]
    public void LootMultiplierIsCapped() {
        Start("MoreStars");
        GameObject dwarf = UnityEngine.Object.Instantiate(Greydwarf);
        dwarf.GetComponent<Character>().SetLevel(5);
        int Resin() => dwarf.GetComponent<CharacterDrop>().GenerateDropList().Single().Value;
        // With no cap, a level 5 Greydwarf drops 16 of its single item; a max loot multiplier of 4
        // brings that down to 4.
        Assert.Equal(16, Resin());
        Setting<int>(Guid, Gameplay, "Max loot multiplier").Value = 4;
        Assert.Equal(4, Resin());
        // No warning or error is logged while drop lists are built or the setting changes.
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void LevelsPastTheSetupsUseTheLastLook() {
        Start("MoreStars");
        GameObject dwarf = UnityEngine.Object.Instantiate(Greydwarf);
        dwarf.GetComponent<Character>().SetLevel(5);
        // Level 5 is beyond the available look setups, and the expected x scale of 1.2 is the one
        // taken from the last setup.
        Assert.Equal(1.2f, dwarf.GetComponentInChildren<LevelEffects>().transform.localScale.x, 3);
    }

    [Fact]
    public void HealthBarsGetARowOfExtraStars() {
        Start("MoreStars");
        GameObject dwarf = UnityEngine.Object.Instantiate(Greydwarf);
        dwarf.GetComponent<Character>().SetLevel(4);
        EnemyHud.instance.ShowHud(dwarf.GetComponent<Character>(), false);
        // A frame has to pass for the HUD to build its stars.
        Frames(1);
        Transform level3 = EnemyHud.instance.m_hudRoot.transform.GetChild(0).Find("level_3");
        // Level 4 shows as a row named MoreStars_row_3 next to level_3, holding 3 stars; at level
        // 5 it is replaced by MoreStars_row_4 with 4.
        Transform row = level3.parent.Find("MoreStars_row_3");
        Assert.True(row != null && row.gameObject.activeSelf);
        Assert.Equal(3, row.childCount);
        dwarf.GetComponent<Character>().SetLevel(5);
        Frames(2);
        Assert.Null(level3.parent.Find("MoreStars_row_3"));
        Assert.Equal(4, level3.parent.Find("MoreStars_row_4").childCount);
        // Turning off this per-player display setting removes the row after two frames.
        Setting<bool>(Guid, "Display (each player)", "Show extra stars on health bars").Value = false;
        Frames(2);
        Assert.Null(level3.parent.Find("MoreStars_row_4"));
    }

    [Fact]
    public void TheHostsSettingsReachClients() {
        StartClient("MoreStars");
        // m_remote is the session's server side; registering a handler on it records who asks for
        // the config.
        ZRoutedRpc server = ZRoutedRpc.instance.m_remote;
        var asked = new List<long>();
        server.Register("MoreStars_Request", new Action<long>(asked.Add));
        // Spawning the local player sends exactly one request, carrying the client's own id.
        Player.m_localPlayer.OnSpawned();
        Assert.Equal(new[] { ZRoutedRpc.instance.m_id }, asked);

        // Payload fields are max stars, chance multiplier and loot cap, so 6 stars lifts a cap-3
        // entry to level 7.
        server.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, "MoreStars_Config", "6;10;0");
        Assert.True(Logged("Using the host's settings: max 6 stars"));
        var critter = new SpawnSystem.SpawnData { m_prefab = Greydwarf, m_maxLevel = 3 };
        Assert.Equal(7, Level(Spawner<SpawnSystem>().Spawn(critter, Vector3.zero, false)));
    }

    [Fact]
    public void ClientsRejectPayloadsNotFromTheServerOrMalformed() {
        StartClient("MoreStars");
        ZRoutedRpc client = ZRoutedRpc.instance, server = client.m_remote;
        // The first payload is ignored because the client sends it to itself rather than receiving
        // it from the server. The next three fail on a missing field and on non-numbers.
        client.InvokeRoutedRPC(client.m_id, "MoreStars_Config", "9;1;0");
        server.InvokeRoutedRPC(client.m_id, "MoreStars_Config", "9;1");
        server.InvokeRoutedRPC(client.m_id, "MoreStars_Config", "nine;1;0");
        server.InvokeRoutedRPC(client.m_id, "MoreStars_Config", "9;x;0");
        Assert.False(Logged("Using the host's settings"));
        // Out-of-range values are clamped: 50 stars becomes 9, chance 99 becomes 10, and a loot
        // cap of -3 means vanilla.
        server.InvokeRoutedRPC(client.m_id, "MoreStars_Config", "50;99;-3");
        Assert.True(Logged("Using the host's settings: max 9 stars, chance x10, loot cap vanilla."));
    }

    [Fact]
    public void TheServerBroadcastsAfterAChange() {
        Start("MoreStars");
        var got = new List<string>();
        ZRoutedRpc.instance.m_remote.Register<string>("MoreStars_Config", new Action<long, string>((s, p) => got.Add(p)));
        // Changing Max stars on the host sends one broadcast carrying the new value and the other
        // two settings, here 1 and 0.
        Setting<int>(Guid, Gameplay, "Max stars").Value = 5;
        Assert.Equal(new[] { "5;1;0" }, got);
    }
}
