/*
 * Checks the RuneFocusCapacity plugin, which sets GarneRia's Rune Focus maximum and per-quality
 * durability, used as runic energy, from its config. Amounts reads both fields from the ObjectDB
 * prefab's shared data, so each assertion sees whatever the plugin last wrote there. The tests
 * cover applying the amounts, logging the per-quality totals, and reapplying after the item
 * database is copied. They also cover handing GarneRia's own amounts back when the plugin is
 * switched off, unloaded or fails to start.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class RuneFocusCapacityTests : GameTest {
    private const string Guid = "cylevel.RuneFocusCapacity";
    private static ItemDrop.ItemData.SharedData Focus => ObjectDB.instance.GetItemPrefab("RuneFocus").GetComponent<ItemDrop>().m_itemData.m_shared;
    private static (float, float) Amounts => (Focus.m_maxDurability, Focus.m_durabilityPerLevel);

    [Fact]
    public void TheRuneFocusHoldsMoreRunicEnergy() {
        Start("RuneFocusCapacity");
        Assert.Equal((250f, 250f), Amounts);
        // The count of exactly 1 shows the totals line is logged once at start.
        Assert.Equal(1, Count("Rune Focus holds 250 / 500 / 750 / 1000 runic energy at quality 1-4."));

        Setting<float>("hyleanlegend.GarneRia", "Energy", "energyCost_garneria_CanopyRune").Value = 180f;
        Unlock("garneria_CanopyRune");
        Assert.NotNull(Engrave("garneria_CanopyRune", new Vector3(10f, 0f, 10f)));
        // Engraving a rune that costs 180 leaves 250 - 180 = 70 energy.
        Assert.Equal(70f, RuneFocus().m_durability);

        Setting<float>(Guid, "General", "Energy per quality level").Value = 100f;
        Setting<float>(Guid, "General", "Energy at quality 1").Value = 300f;
        Assert.Equal((300f, 100f), Amounts);
        // Changing the capacity leaves the focus's current energy at 70.
        Assert.Equal(70f, RuneFocus().m_durability);
        // 300 at quality 1 plus 100 per level gives 300 / 400 / 500 / 600.
        Assert.True(Logged("Rune Focus holds 300 / 400 / 500 / 600 runic energy at quality 1-4."));

        Focus.m_maxDurability = 100f; // a world load copies the item database anew
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        // Copying the database resets the amounts, and the plugin writes 300 and 100 back.
        Assert.Equal((300f, 100f), Amounts);
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void SwitchingOffOrUnloadingPutsBackGarneRiasAmounts() {
        Start("RuneFocusCapacity");
        Setting<bool>(Guid, "General", "Enabled").Value = false;
        Setting<float>(Guid, "General", "Energy at quality 1").Value = 400f;
        // While the plugin is disabled, the new quality-1 value is stored but not applied, so
        // GarneRia's 100 and 100 stay.
        Assert.Equal((100f, 100f), Amounts);
        Assert.Equal(1, Count("Rune Focus capacity back to GarneRia's own amounts."));
        Setting<bool>(Guid, "General", "Enabled").Value = true;
        // Re-enabling applies the stored 400 together with the default 250 per level.
        Assert.Equal((400f, 250f), Amounts);
        // Destroying the plugin's GameObject restores GarneRia's amounts and logs the restore a
        // second time.
        Object.DestroyImmediate(BepInEx.Bootstrap.Chainloader.PluginInfos[Guid].Instance.gameObject);
        Assert.Equal((100f, 100f), Amounts);
        Assert.Equal(2, Count("Rune Focus capacity back to GarneRia's own amounts."));

        Stop(); // a new session, where another mod's broken patch on ObjectDB.Awake makes the start fail
        GameHost.LoadPlugins("GarneRia");
        var other = new Harmony("other");
        other.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), transpiler: new HarmonyMethod(typeof(RuneFocusCapacityTests), nameof(Broken)));
        s_broken = true;
        // _lastReport is reset to null before the second start in this process.
        AccessTools.Field(typeof(RuneFocusCapacity.RuneFocusCapacityPlugin), "_lastReport").SetValue(null, null);
        // The finally block turns the throwing transpiler off and removes it even when Start
        // throws, so later sessions start without it.
        try { Start("RuneFocusCapacity"); } finally { s_broken = false; other.UnpatchSelf(); }
        Assert.True(Logged("Rune Focus Capacity failed to start; the Rune Focus keeps GarneRia's amounts."));
        Assert.Equal((100f, 100f), Amounts);
        Assert.Equal(3, Count("Rune Focus capacity back to GarneRia's own amounts."));
    }

    /// <summary>
    /// Broken throws only while s_broken is set, so the patch fails only during that one start.
    /// </summary>
    private static bool s_broken;
    private static IEnumerable<CodeInstruction> Broken(IEnumerable<CodeInstruction> instructions) =>
        s_broken ? throw new System.InvalidOperationException("broken patch") : instructions;
}
