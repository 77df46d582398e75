/*
 * Checks a mod that adds a Clear Sky Rune to the GarneRia Rune Focus menu. Near an engraved rune,
 * the mod sets EnvMan's debug environment to the calmest weather of the biome underfoot, or to a
 * preferred environment. StartInTheSwamp gives a focus of 400 energy, the Canopy Rune learned and
 * a place in the Swamp's rain. StandAt moves the player and waits a frame for the weather to
 * follow. The cases check registration and cost, the rune's reach, the choice of weather, giving
 * way to the console and to events, and that unloading or an error hands the weather back.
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

public class GarneRiaClearSkyRuneTests : GameTest {
    // Each test is a new game session: the plugin's session-long switch-off starts clear, as after a restart.
    public GarneRiaClearSkyRuneTests() => AccessTools.Field(typeof(GarneRiaClearSkyRune.Patches), "_failed").SetValue(null, false);

    private const string Guid = "cylevel.GarneRiaClearSkyRune", Rune = "garneria_ClearSkyRune", Canopy = "garneria_CanopyRune";
    private static readonly Vector3 Swamp = new Vector3(-2000f, 0f, 0f);
    private static EnvMan Env => EnvMan.instance;
    private static string Weather => Env.GetCurrentEnvironment().m_name;
    private static void StandAt(Vector3 at) { Player.m_localPlayer.transform.position = at; Frames(1); }

    [Fact]
    public void TheClearSkyRuneIsEngravedWithTheRuneFocus() {
        Start("GarneRiaClearSkyRune");
        Assert.True(Logged("Clear Sky Rune registered."));
        GameObject prefab = Table[Table.FindIndex(p => p.name == Canopy) + 1];
        Piece piece = prefab.GetComponent<Piece>();
        Assert.Equal((Rune, "Clear Sky Rune"), (prefab.name, piece.m_name));
        // The icon texture is the same object that the projector draws on the ground.
        Assert.Same(piece.m_icon.texture, prefab.GetComponent<RuneProjector>().runeTexture);
        Assert.Equal((1f, 0f), (piece.m_icon.texture.GetPixel(297, 160).a, piece.m_icon.texture.GetPixel(255, 255).a));

        Assert.True(UnlockManager.isUnlockable(piece));
        RuneFocus(2);
        // Engraving fails until the Canopy Rune is learned.
        Assert.Null(Engrave(Rune, new Vector3(5f, 0f, 5f)));
        Unlock(Canopy);
        Assert.NotNull(Engrave(Rune, new Vector3(5f, 0f, 5f)));
        // 200 energy falls to 80, a cost of 120. With the setting at 0 the next rune still costs
        // 70 (80 to 10), so 50 of the default cost comes from this setting.
        Assert.Equal(80f, RuneFocus().m_durability);
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        Assert.NotNull(Engrave(Rune, new Vector3(10f, 0f, 10f)));
        Assert.Equal(10f, RuneFocus().m_durability);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    /// <summary>Starts with the Canopy Rune learned and a focus of 400 energy held, standing in the Swamp's rain.</summary>
    private static void StartInTheSwamp(params string[] plugins) {
        Start(plugins);
        RuneFocus(4);
        Unlock(Canopy);
        StandAt(Swamp);
    }

    [Fact]
    public void NearTheRuneTheWeatherTurnsFair() {
        StartInTheSwamp("GarneRiaClearSkyRune");
        Assert.Equal("SwampRain", Weather);
        Assert.True(Env.GetEnv("SwampRain").m_psystems[0].activeSelf);
        Engrave(Rune, Swamp);
        Frames(1);
        // The mod works through m_debugEnv, so both values read Clear, and the rain particles are
        // switched off.
        Assert.Equal(("Clear", "Clear"), (Weather, Env.m_debugEnv));
        Assert.False(Env.GetEnv("SwampRain").m_psystems[0].activeSelf);
        // 50 metres away across the ground and 100 up, the weather stays clear, so the climb does
        // not count against the reach. 60 metres away it rains again, and m_debugEnv is cleared.
        StandAt(Swamp + new Vector3(30f, 100f, 40f));
        Assert.Equal("Clear", Weather);
        StandAt(Swamp + new Vector3(0f, 0f, 60f));
        Assert.Equal(("SwampRain", ""), (Weather, Env.m_debugEnv));
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void TheCalmestWeatherOfTheBiomeUnderfootOrThePreferredOne() {
        StartInTheSwamp("GarneRiaClearSkyRune");
        // With a cost of 0, the focus can pay for three runes far apart, each at the edge of
        // different biomes.
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        Engrave(Rune, new Vector3(3000f, 0f, 0f));
        Engrave(Rune, new Vector3(-3000f, 0f, 0f));
        Engrave(Rune, new Vector3(0f, 0f, 8000f));
        var calmest = new[] { 2990f, 3010f, -2990f, -3010f }.Select(x => { StandAt(new Vector3(x, 0f, 0f)); return Weather; }).ToList();
        // Standing 10 metres to either side of each rune gives each biome's own calmest weather.
        // Far north in the Deep North it is Clear.
        Assert.Equal(new[] { "DeepForest Mist", "Snow", "Clear", "Heath clear" }, calmest);
        StandAt(new Vector3(0f, 0f, 8010f));
        Assert.Equal((Heightmap.Biome.DeepNorth, "Clear"), (Player.m_localPlayer.GetCurrentBiomeData().Biome, Weather));

        // The name is trimmed and matched without regard to case, so " misty " selects Misty.
        Setting<string>(Guid, "General", "Preferred environment").Value = " misty ";
        StandAt(new Vector3(3010f, 0f, 0f));
        Assert.Equal("Misty", Weather);
        Setting<string>(Guid, "General", "Preferred environment").Value = "Sunshine";
        Frames(5);
        Assert.Equal("Snow", Weather);
        // An unknown name falls back to the biome's calmest weather, and the warning is logged
        // only once across five frames.
        Assert.Equal(new[] { "Preferred environment 'Sunshine' does not exist - using the biome's calmest environment instead." }, Lines(LogLevel.Warning));
    }

    [Fact]
    public void TheRuneStepsAsideForTheConsoleAndForEvents() {
        StartInTheSwamp("GarneRiaClearSkyRune");
        // A debug environment set before the rune is engraved is left alone. Once it is cleared,
        // the rune takes over.
        Env.m_debugEnv = "Misty";
        Engrave(Rune, Swamp);
        Frames(2);
        Assert.Equal("Misty", Weather);
        Env.m_debugEnv = "";
        Frames(1);
        Assert.Equal("Clear", Weather);

        // A console change while the rune holds the weather makes the rune let go, even after the
        // console clears it. Walking out of reach and back lets the rune take over again.
        Env.m_debugEnv = "Rain";
        Frames(1);
        Env.m_debugEnv = "";
        Frames(2);
        Assert.Equal("SwampRain", Weather);
        StandAt(Swamp + new Vector3(0f, 0f, 60f));
        StandAt(Swamp);
        Assert.Equal("Clear", Weather);

        // During a random event the event's weather wins and m_debugEnv is cleared. The rune takes
        // over again when the event ends.
        RandEventSystem.instance.SetRandomEventByName("army_eikthyr", Swamp);
        Frames(1);
        Assert.Equal(("Eikthyr", ""), (Weather, Env.m_debugEnv));
        RandEventSystem.instance.ResetRandomEvent();
        Frames(1);
        Assert.Equal("Clear", Weather);
    }

    [Fact]
    public void SwitchedOffWrongGarneRiaOrUnloadedItGivesTheWeatherBack() {
        OffThenUntestedRegistersNothing(Guid, "GarneRiaClearSkyRune", Rune, "Clear Sky Rune is OFF on this game instance.", "1.6.0",
            "Setup failed - the Clear Sky Rune will not be available. Nothing else is affected. System.InvalidOperationException: GarneRia 1.6.0 is untested");

        StartAllowingUntestedGarneRia(Guid, "1.6.0", () => StartInTheSwamp("GarneRiaClearSkyRune"));
        GameObject prefab = Table.Single(p => p.name == Rune);
        Engrave(Rune, Swamp);
        Frames(1);
        Assert.Equal("Clear", Weather);
        // Destroying the plugin clears m_debugEnv at once, and the rain returns on the next frame.
        UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[Guid].Instance.gameObject);
        Assert.Equal("", Env.m_debugEnv);
        Frames(1);
        Assert.Equal("SwampRain", Weather);
        Assert.DoesNotContain(prefab, Table);
        Assert.DoesNotContain(prefab, CustomContentSetupHandler.RegisteredNonItemPrefabs);
        Assert.False(PatchedBy(Guid));
    }

    [Fact]
    public void AnErrorInTheWeatherHookSwitchesItOffForTheSession() {
        StartInTheSwamp("GarneRiaClearSkyRune");
        Engrave(Rune, Swamp);
        Frames(1);
        Player player = Player.m_localPlayer;
        // A Player created without a game object makes the weather hook throw a
        // NullReferenceException. The error is logged once, m_debugEnv is cleared, and the hook
        // stays off even after the real player is back.
        Player.m_localPlayer = new Player(); // a local player left without a body
        Frames(1);
        Assert.Equal(1, Count("Clear Sky Rune weather disabled for this session after an error: System.NullReferenceException"));
        Assert.Equal("", Env.m_debugEnv);
        Player.m_localPlayer = player;
        Frames(2);
        Assert.Equal(("SwampRain", 1), (Weather, Count("Clear Sky Rune weather disabled")));
    }
}
