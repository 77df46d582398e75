/*
 * Tests for the Sun Rune plugin, run against a live game session. They check that the rune is
 * registered right after the Canopy Rune and costs focus energy, that the sky near a placed rune
 * blends to a set time and back while game time keeps the real clock, and that another mod's debug
 * time is left alone. They also check that unloading, a config switch-off or an error in the
 * daylight hook hands the sky back. Each test starts a fresh session, and settings changed
 * mid-test take effect within a frame or two.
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

public class GarneRiaSunRuneTests : GameTest {
    // Each test is a new game session: the plugin's session-long switch-off starts clear, as after a restart.
    public GarneRiaSunRuneTests() => AccessTools.Field(typeof(GarneRiaSunRune.Patches), "_failed").SetValue(null, false);

    private const string Guid = "cylevel.GarneRiaSunRune", Sun = "garneria_SunRune", Canopy = "garneria_CanopyRune";
    private static EnvMan Env => EnvMan.instance;
    private static string Centre => MessageHud.instance.m_messageCenterText.text;

    [Fact]
    public void TheSunRuneIsEngravedWithTheRuneFocus() {
        Start("GarneRiaSunRune");
        Assert.True(Logged("Sun Rune registered."));
        // The Sun prefab must sit directly after the Canopy Rune in the table; a different slot
        // makes this lookup pick another prefab.
        GameObject prefab = Table[Table.FindIndex(p => p.name == Canopy) + 1];
        Piece piece = prefab.GetComponent<Piece>();
        Assert.Equal((Sun, "Sun Rune"), (prefab.name, piece.m_name));
        Assert.Same(piece.m_icon.texture, prefab.GetComponent<RuneProjector>().runeTexture);
        // The icon must be opaque at one probed pixel and transparent at the other, so neither a
        // blank nor a solid texture passes.
        Assert.Equal((1f, 0f), (piece.m_icon.texture.GetPixel(289, 255).a, piece.m_icon.texture.GetPixel(255, 255).a));

        Assert.True(UnlockManager.isUnlockable(piece));
        RuneFocus(2);
        // Engraving is refused until the Canopy Rune is learned, even with a charged focus.
        Assert.Null(Engrave(Sun, new Vector3(5f, 0f, 5f)));
        Unlock(Canopy);
        Assert.NotNull(Engrave(Sun, new Vector3(5f, 0f, 5f)));
        Assert.Equal(50f, RuneFocus().m_durability);
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        // A configured cost of zero still leaves a floor: the log below expects 70 needed against
        // the 50 left, so this second engraving is refused.
        Assert.Null(Engrave(Sun, new Vector3(10f, 0f, 10f)));
        Assert.True(Logged("Not enough runic energy for Sun Rune: 70 needed, 50 held."));
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    /// <summary>Starts at night (real day fraction 0.05, the sky's 0.083), the Canopy Rune learned and a focus of 200 energy held.</summary>
    private static void StartAtNight(params string[] plugins) {
        Start(plugins);
        ZNet.instance.SetNetTime(3660.0);
        RuneFocus(2);
        Unlock(Canopy);
    }

    [Fact]
    public void AtNightTheSkyNearTheRuneBlendsToNoonAndBack() {
        StartAtNight("GarneRiaSunRune");
        Engrave(Sun, new Vector3(5f, 0f, 5f));
        // Halfway through the blend the sky time sits near the middle of 0.083 and 0.5, about
        // 0.29, hence the 0.27 to 0.31 range.
        Run(2f);
        Assert.True(Env.m_debugTimeOfDay);
        Assert.InRange(Env.m_debugTime, 0.27f, 0.31f);
        Run(2.1f);
        Assert.Equal(0.5f, Env.m_debugTime);
        // This point is 55 units from the rune, far enough that the sky blends back from noon.
        Player.m_localPlayer.transform.position = new Vector3(5f, 0f, 60f);
        Run(2f);
        Assert.InRange(Env.m_debugTime, 0.27f, 0.31f);
        Run(2.1f);
        Assert.False(Env.m_debugTimeOfDay);
        // Once the blend ends the debug flag is released, and the real clock, a few seconds past
        // 0.05, shows again.
        Assert.InRange(Env.GetDayFraction(), 0.08f, 0.1f);
    }

    [Fact]
    public void GameplayKeepsTheRealClockUnlessItFollowsTheRune() {
        StartAtNight("GarneRiaSunRune");
        Engrave(Sun, new Vector3(5f, 0f, 5f));
        Run(4.2f);
        Assert.Equal(0.5f, Env.m_debugTime);
        // The sky shows noon while the day fraction used by gameplay stays at the real night
        // value.
        Assert.InRange(Env.GetDayFraction(), 0.08f, 0.1f);
        Assert.NotEqual("$msg_newday", Centre);
        ZNet.instance.SetNetTime(3778.01); // real morning comes in 2 s
        Run(3f);
        Assert.Equal("$msg_newday", Centre);
        Assert.Equal(0.5f, Env.m_debugTime);

        Setting<float>(Guid, "General", "Time of day inside").Value = 0.35f;
        Run(0.1f);
        Assert.Equal(0.35f, Env.m_debugTime);
        // The new inside time applies within a tenth of a second, while the real clock has reached
        // morning.
        Assert.InRange(Env.GetDayFraction(), 0.25f, 0.26f);
        Setting<bool>(Guid, "General", "Gameplay follows the rune").Value = true;
        Run(0.1f);
        Assert.Equal((0.5f, 0.5f), (Env.m_debugTime, Env.GetDayFraction()));
    }

    [Fact]
    public void ADebugTimeSetByAnotherIsNeverTakenOver() {
        StartAtNight("GarneRiaSunRune");
        // Another mod's debug time is already active before the rune is placed.
        Env.m_debugTimeOfDay = true; Env.m_debugTime = 0.1f;
        Engrave(Sun, new Vector3(5f, 0f, 5f));
        Run(1f);
        Assert.Equal(0.1f, Env.m_debugTime);
        Env.m_debugTimeOfDay = false;
        Run(4.2f);
        Assert.Equal(0.5f, Env.m_debugTime);
        // Overwriting the value while the rune holds the sky marks it as someone else's, so
        // leaving the area must not clear it.
        Env.m_debugTime = 0.9f;
        Run(1f);
        Player.m_localPlayer.transform.position = new Vector3(5f, 0f, 60f);
        Run(5f);
        Assert.Equal((true, 0.9f), (Env.m_debugTimeOfDay, Env.m_debugTime));
    }

    [Fact]
    public void SwitchedOffWrongGarneRiaOrUnloadedItLetsTheSkyGo() {
        OffThenUntestedRegistersNothing(Guid, "GarneRiaSunRune", Sun, "Sun Rune is OFF on this game instance.", "1.6.0",
            "Setup failed - the Sun Rune will not be available. Nothing else is affected. System.InvalidOperationException: GarneRia 1.6.0 is untested");

        StartAllowingUntestedGarneRia(Guid, "1.6.0", () => StartAtNight("GarneRiaSunRune"));
        GameObject sun = Table.Single(p => p.name == Sun);
        Engrave(Sun, new Vector3(5f, 0f, 5f));
        Run(4.2f);
        Assert.True(Env.m_debugTimeOfDay);
        // Destroying the plugin object must release the sky at once and remove the prefab and
        // every patch.
        UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[Guid].Instance.gameObject);
        Assert.False(Env.m_debugTimeOfDay);
        Assert.DoesNotContain(sun, Table);
        Assert.DoesNotContain(sun, CustomContentSetupHandler.RegisteredNonItemPrefabs);
        Assert.False(PatchedBy(Guid));
    }

    [Fact]
    public void AnErrorInTheDaylightHookSwitchesItOffForTheSession() {
        StartAtNight("GarneRiaSunRune");
        Engrave(Sun, new Vector3(5f, 0f, 5f));
        Run(4.2f);
        Player player = Player.m_localPlayer;
        // A player object without a body makes the hook throw a NullReferenceException on the next
        // frame.
        Player.m_localPlayer = new Player(); // a local player left without a body
        Frames(1);
        Assert.Equal(1, Count("Sun Rune daylight disabled for this session after an error: System.NullReferenceException"));
        Assert.False(Env.m_debugTimeOfDay);
        Player.m_localPlayer = player;
        // The switch-off lasts for the session: a valid player again does not restart the hook,
        // and the error is logged only once.
        Run(2f);
        Assert.False(Env.m_debugTimeOfDay);
        Assert.Equal(1, Count("Sun Rune daylight disabled"));
    }
}
