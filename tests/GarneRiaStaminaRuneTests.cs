/*
 * Tests for the Stamina Rune add-on. It is engraved from the Rune Focus after the Canopy Rune and
 * gives a status effect to a living player near it, which makes stamina come back about ten times
 * faster. Each test starts the plugin, engraves with Engraved, moves the player and steps the
 * clock, then reads the status effect, stamina, logs and patches. The constructor resets two
 * statics so that each test starts with a fresh check schedule and the hook enabled.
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

public class GarneRiaStaminaRuneTests : GameTest {
    private const string Guid = "cylevel.GarneRiaStaminaRune", Rune = "garneria_StaminaRune";
    /// <summary>
    /// The stable hash of the status effect's name, used to look it up in ObjectDB and on the
    /// player.
    /// </summary>
    private static readonly int Effect = "SE_cylevel_StaminaRune".GetStableHashCode();
    private static readonly Vector3 Spot = new Vector3(10f, 0f, 10f);
    /// <summary>
    /// Every read of Table asks for a quality-2 focus first.
    /// </summary>
    private new static List<GameObject> Table => RuneFocus(2).m_shared.m_buildPieces.m_pieces;
    private static Player Me => Player.m_localPlayer;
    private static bool Boosted => Me.GetSEMan().HaveStatusEffect(Effect);
    /// <summary>Each test is a new session whose clock starts at 0 again: so does the plugin's check schedule, and a
    /// hook switched off by an error is on again.</summary>
    public GarneRiaStaminaRuneTests() {
        Type plugin = typeof(GarneRiaStaminaRune.Patches);
        // Boost is reached by name from the plugin's assembly, and both statics are set through
        // AccessTools.
        AccessTools.Field(plugin.Assembly.GetType("GarneRiaStaminaRune.Boost"), "_nextCheck").SetValue(null, 0f);
        AccessTools.Field(plugin, "_failed").SetValue(null, false);
    }


    /// <summary>Engraves the Stamina Rune (with a quality 2 focus, after learning the Canopy Rune) and lets a check pass.</summary>
    private static GameObject Engraved() {
        RuneFocus(2);
        Unlock("garneria_CanopyRune");
        GameObject rune = Engrave(Rune, Spot);
        Run(0.3f);
        return rune;
    }

    /// <summary>Stamina regained in 0.2 s once the regen delay after spending down to 10 is over.</summary>
    private static float Regen() {
        // Spends down to 10, waits out the regen delay, then measures what comes back in 0.2 s.
        Me.UseStamina(Me.GetStamina() - 10f);
        Run(1.2f);
        float before = Me.GetStamina();
        Run(0.2f);
        return Me.GetStamina() - before;
    }

    [Fact]
    public void TheStaminaRuneIsEngravedAfterTheCanopyRune() {
        Start("GarneRiaStaminaRune");
        // The Stamina Rune is the piece right after the Canopy Rune.
        int canopy = Table.FindIndex(p => p.name == "garneria_CanopyRune");
        Piece piece = Table[canopy + 1].GetComponent<Piece>();
        Assert.Equal((Rune, "Stamina Rune", "StaminaRuneGlyph"), (piece.name, piece.m_name, piece.m_icon.texture.name));
        // The glyph is opaque at (420, 255) and transparent in the corner.
        Assert.Equal((1f, 0f), (piece.m_icon.texture.GetPixel(420, 255).a, piece.m_icon.texture.GetPixel(0, 0).a));
        Assert.True(UnlockManager.isUnlockable(piece));
        // Until the Canopy Rune is learned, Engrave gives null and logs that the rune is locked.
        Assert.Null(Engrave(Rune, Spot));
        Assert.True(Logged("Stamina Rune is not unlocked yet."));

        Unlock("garneria_CanopyRune");
        GameObject placed = Engrave(Rune, Spot);
        Assert.Equal(80f, RuneFocus().m_durability);
        Frames(1);
        // One frame after placing, the projector shows the glyph at intensity 1.4.
        Assert.Equal(("StaminaRuneGlyph", 1.4f), (placed.GetComponent<RuneProjector>().runeTexture.name, placed.GetComponent<RuneProjector>().intensity));
        Setting<float>(Guid, "General", "Energy cost").Value = 0f;
        Engrave(Rune, Spot + Vector3.right * 3f);
        Assert.Equal(10f, RuneFocus().m_durability);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
        Assert.True(Logged("Stamina Rune registered."));
    }

    [Fact]
    public void StaminaComesBackFasterNearTheRune() {
        Start("GarneRiaStaminaRune");
        Assert.NotNull(ObjectDB.instance.GetStatusEffect(Effect));
        ObjectDB menu = ObjectDB.instance;
        // The status effects of the first ObjectDB are cleared, and a new ObjectDB copies it. The
        // effect is found again, so the plugin also adds it to a copied database.
        menu.m_StatusEffects.Clear();
        new GameObject("_GameMain2").AddComponent<ObjectDB>().CopyOtherDB(menu);
        Assert.NotNull(ObjectDB.instance.GetStatusEffect(Effect));

        Setting<bool>(Guid, "General", "Regenerate while using stamina").Value = false;
        GameObject rune = Engraved();
        Assert.True(Boosted);
        float inside = Regen();
        // The boost is lost 31 units away, whether sideways or straight up, but kept at the (20,
        // 20, 0) offset, about 28.3 away. So the reach is measured in 3D and lies between 28.3 and
        // 31.
        Me.transform.position = Spot + new Vector3(0f, 0f, -31f);
        Run(0.3f);
        Assert.False(Boosted);
        // Regen inside the reach is ten times the regen outside, to one decimal.
        Assert.Equal(10f, inside / Regen(), 1);
        Me.transform.position = Spot + new Vector3(0f, 31f, 0f);
        Run(0.3f);
        Assert.False(Boosted);
        Me.transform.position = Spot + new Vector3(20f, 20f, 0f);
        Run(0.3f);
        Assert.True(Boosted);
        rune.transform.position += Vector3.up * 5000f; Me.transform.position += Vector3.up * 5000f; // both in a dungeon
        Run(0.3f);
        Assert.False(Boosted);
        rune.transform.position = Me.transform.position = Spot;
        // A dead player loses the boost, even though the rune and the player share the same spot.
        Me.SetHealth(0f);
        Run(0.3f);
        Assert.False(Boosted);
    }

    [Fact]
    public void InsideTheRuneStaminaReturnsRightAfterItIsSpent() {
        Start("GarneRiaStaminaRune");
        Engraved();
        // With the default setting, stamina comes back within 0.3 s of spending 50.
        Me.UseStamina(50f);
        Run(0.3f);
        Assert.True(Me.GetStamina() > 60f);
        Setting<bool>(Guid, "General", "Regenerate while using stamina").Value = false;
        // With regeneration while using turned off, stamina spent down to 50 stays at exactly 50
        // for the next 0.3 s.
        Me.UseStamina(Me.GetStamina() - 50f);
        Run(0.3f);
        Assert.Equal(50f, Me.GetStamina());
    }

    [Fact]
    public void SwitchedOffOrOnAnUntestedGarneRiaNothingIsRegistered() {
        Saved(Guid, "General", "Enabled", false);
        Start("GarneRiaStaminaRune");
        Assert.True(Logged("Stamina Rune is OFF on this game instance."));
        Assert.DoesNotContain(Table, p => p.name == Rune);
        // With the add-on off, the status effect is not registered either.
        Assert.Null(ObjectDB.instance.GetStatusEffect(Effect));

        Stop();
        LoadGarneRia("1.6.0");
        Start("GarneRiaStaminaRune");
        // An untested GarneRia version stops setup and leaves nothing patched. Once untested
        // versions are allowed, the rune is offered again.
        Assert.True(Logged("Setup failed - the Stamina Rune will not be available. Nothing else is affected. System.InvalidOperationException: GarneRia 1.6.0 is untested"));
        Assert.DoesNotContain(Table, p => p.name == Rune);
        Assert.False(PatchedBy(Guid));

        Stop();
        Saved(Guid, "Advanced", "Allow untested GarneRia version", true);
        LoadGarneRia("1.6.0");
        Start("GarneRiaStaminaRune");
        Assert.Contains(Table, p => p.name == Rune);
    }

    [Fact]
    public void AnErrorInTheStaminaHookSwitchesTheEffectOffForTheSession() {
        Start("GarneRiaStaminaRune");
        ObjectDB.instance.GetStatusEffect(Effect).m_startEffects = null; // another mod broke the effect
        Engraved();
        // The error is logged once, and the effect is not applied for the rest of the session.
        Assert.Equal(1, Count("Stamina Rune disabled for this session after an error: System.NullReferenceException"));
        Assert.False(Boosted);
    }

    [Fact]
    public void UnloadingTakesTheRuneAndTheEffectAway() {
        Start("GarneRiaStaminaRune");
        Engraved();
        Assert.True(Boosted);
        GameObject rune = Table.Single(p => p.name == Rune);
        // Destroying the plugin's game object removes the effect from the player, the rune from
        // the table and the registered prefabs, and the patches.
        UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[Guid].Instance.gameObject);
        Assert.False(Boosted);
        Assert.DoesNotContain(rune, Table);
        Assert.DoesNotContain(rune, CustomContentSetupHandler.RegisteredNonItemPrefabs);
        Assert.False(PatchedBy(Guid));
    }
}
