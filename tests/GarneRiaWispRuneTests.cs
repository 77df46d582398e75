/*
 * Tests for the Wisp Rune plugin: registration right after the Canopy Rune, the unlock and energy
 * rules, and how config values reach placed runes but not the build ghost. They also check that a
 * switch-off, an unload or an untested GarneRia leaves the game as it was, including other mods'
 * patches, and that an existing table entry with the same name is replaced.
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

public class GarneRiaWispRuneTests : GameTest {
    private const string Guid = "cylevel.GarneRiaWispRune", Wisp = "garneria_WispRune", Canopy = "garneria_CanopyRune";

    [Fact]
    public void TheWispRuneIsEngravedWithTheRuneFocus() {
        Start("GarneRiaWispRune");
        Assert.True(Logged("Wisp Rune registered."));
        GameObject prefab = Table[Table.FindIndex(p => p.name == Canopy) + 1];
        Piece piece = prefab.GetComponent<Piece>();
        Assert.Equal((Wisp, "Wisp Rune"), (prefab.name, piece.m_name));
        Assert.Same(piece.m_icon.texture, prefab.GetComponent<RuneProjector>().runeTexture);
        // The icon must be opaque at one probed pixel and transparent at the corner.
        Assert.Equal((1f, 0f), (piece.m_icon.texture.GetPixel(351, 255).a, piece.m_icon.texture.GetPixel(0, 0).a));

        Player player = Player.m_localPlayer;
        Assert.True(UnlockManager.isUnlockable(piece));
        Assert.False(UnlockManager.isUnlocked(player, piece));
        // Engraving before the Canopy Rune is learned is refused and leaves the 100 energy
        // untouched.
        Assert.Null(Engrave(Wisp, new Vector3(5f, 0f, 5f)));
        Assert.Equal(100f, RuneFocus().m_durability);
        Unlock(Canopy);
        Assert.True(UnlockManager.isUnlocked(player, piece));
        Assert.NotNull(Engrave(Wisp, new Vector3(5f, 0f, 5f)));
        Assert.Equal(0f, RuneFocus().m_durability);
        // The first engraving spent all 100 energy, so the second is refused.
        Assert.Null(Engrave(Wisp, new Vector3(10f, 0f, 10f)));
        Assert.True(Logged("Not enough runic energy for Wisp Rune"));

        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        RuneFocus().m_durability = 100f;
        Assert.NotNull(Engrave(Wisp, new Vector3(10f, 0f, 10f)));
        // A zero configured cost still takes 70 energy, leaving 30 of the restored 100.
        Assert.Equal(30f, RuneFocus().m_durability);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void APlacedWispRuneHoldsBackTheMist() {
        Start("GarneRiaWispRune");
        Unlock(Canopy);
        GameObject rune = Engrave(Wisp, new Vector3(3f, 0f, 3f));
        GameObject ghost = Traverse.Create(Player.m_localPlayer).Field<GameObject>("m_placementGhost").Value;
        // The placed rune's components are read one frame after placement.
        Frames(1);
        Assert.Equal((50f, 1.2f), (rune.GetComponent<ParticleSystemForceField>().endRange, rune.GetComponent<RuneProjector>().intensity));
        Assert.True(rune.GetComponent<Demister>().enabled);
        Assert.Equal(-0.05f, rune.GetComponent<ParticleSystemForceField>().gravity.constant);

        Setting<float>(Guid, "General", "Radius").Value = 150f;
        Setting<float>(Guid, "General", "Glow").Value = 2f;
        // The new settings reach placed runes within 1.2 s; the test expects a range of 100, not
        // the 150 entered.
        Run(1.2f);
        Assert.Equal((100f, 2f), (rune.GetComponent<ParticleSystemForceField>().endRange, rune.GetComponent<RuneProjector>().intensity));
        Assert.Equal(Wisp, ghost.name);
        Assert.False(ghost.GetComponent<Demister>().enabled);
        // The ghost keeps its demister off and a small fixed range and glow, unaffected by the new
        // settings.
        Assert.Equal((20f, 0.5f), (ghost.GetComponent<ParticleSystemForceField>().endRange, ghost.GetComponent<RuneProjector>().intensity));
    }

    /// <summary>
    /// An empty postfix for a second Harmony owner to patch the same method.
    /// </summary>
    private static void OtherPostfix() { }

    [Fact]
    public void SwitchedOffOrUnloadedItLeavesGarneRiaAsItWas() {
        Saved(Guid, "General", "Enabled", false);
        Start("GarneRiaWispRune");
        Assert.True(Logged("Wisp Rune is OFF on this game instance."));
        Assert.DoesNotContain(Table, p => p.name == Wisp);
        Assert.False(PatchedBy(Guid));

        Stop();
        Start("GarneRiaWispRune");
        var isUnlocked = AccessTools.Method(typeof(UnlockManager), "isUnlocked");
        // Another owner patches the same method so the unload below can be seen to remove only the
        // plugin's own patches.
        new Harmony("other").Patch(isUnlocked, postfix: new HarmonyMethod(typeof(GarneRiaWispRuneTests), nameof(OtherPostfix)));
        GameObject wisp = Table.Single(p => p.name == Wisp);
        UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[Guid].Instance.gameObject);
        Assert.DoesNotContain(wisp, Table);
        Assert.DoesNotContain(wisp, CustomContentSetupHandler.RegisteredNonItemPrefabs);
        Assert.False(PatchedBy(Guid));
        // The other owner's patch must survive the plugin's unload.
        Assert.Equal(new[] { "other" }, Harmony.GetPatchInfo(isUnlocked).Owners);
    }

    [Fact]
    public void AnUntestedGarneRiaVersionStopsSetupUnlessAllowed() {
        LoadGarneRia("1.6.0");
        Start("GarneRiaWispRune");
        Assert.True(Logged("Setup failed - the Wisp Rune will not be available. Nothing else is affected. System.InvalidOperationException: GarneRia 1.6.0 is untested"));
        Assert.DoesNotContain(Table, p => p.name == Wisp);

        StartAllowingUntestedGarneRia(Guid, "1.6.0", () => Start("GarneRiaWispRune"));
        Assert.Contains(Table, p => p.name == Wisp);
    }

    [Fact]
    public void AStaleWispEntryIsReplaced() {
        GameHost.LoadPlugins("GarneRia");
        // A bare object with the Wisp name, added before the plugin starts, stands in the table as
        // a stale entry.
        var stale = new GameObject(Wisp);
        Table.Add(stale);
        Start("GarneRiaWispRune");
        Assert.Equal(1, Count("Replacing a stale Wisp Rune entry."));
        // The stale object must not remain as the Wisp entry; exactly one entry with that name is
        // left.
        Assert.NotSame(stale, Table.Single(p => p.name == Wisp));
    }
}
