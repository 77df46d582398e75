/*
 * Exercises the Haste Spell add-on, which copies the Wind Spell scroll of another mod into a new
 * scroll, area cloud, status effect and recipe. The tests check what is built and what carries
 * into a second ObjectDB, the recipe and how its costs are parsed, and who a cast reaches and what
 * the effect does. They also cover the localized text, settings applied live, and what happens
 * without the Wind Spell or its mod. Every setting change is expected to update the effect, cloud,
 * scroll and recipe in place.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using MagicRevampHaste;
using UnityEngine;
using Xunit;

public class MagicRevampHasteTests : GameTest {
    private const string Guid = "cylevel.MagicRevampHaste", Haste = "1 - Haste", Crafting = "3 - Crafting";
    /// <summary>
    /// The status effect is looked up by the stable hash of its name.
    /// </summary>
    private static readonly int EffectHash = "cylevel_Haste_SE".GetStableHashCode();
    private static ObjectDB Db => ObjectDB.instance;
    private static ItemDrop.ItemData.SharedData Shared(string item) => Db.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;
    private static Recipe HasteRecipe => Db.m_recipes.Single(r => r.name == "Recipe_cylevel_HasteScroll");
    /// <summary>
    /// Renders costs as name:amount entries joined by commas, for compact comparison.
    /// </summary>
    private static string Costs(Recipe r) => string.Join(",", r.m_resources.Select(q => q.m_resItem.name + ":" + q.m_amount));

    private static GameObject Ally<T>(Vector3 at, params System.Type[] more) where T : Character {
        // A bare character with a network view and a collider, plus any extra components asked
        // for.
        var go = new GameObject(typeof(T).Name, new[] { typeof(ZNetView), typeof(CapsuleCollider), typeof(T) }.Concat(more).ToArray());
        go.transform.position = at;
        return go;
    }

    [Fact]
    public void TheHasteSpellIsBuiltFromTheWindSpell() {
        Start("MagicRevampHaste");
        Assert.NotNull(ZNetScene.instance.GetPrefab("cylevel_HasteScroll"));
        GameObject cloud = ZNetScene.instance.GetPrefab("cylevel_haste_aoe");
        Assert.Equal(cloud, Shared("cylevel_HasteScroll").m_attack.m_attackProjectile);
        Assert.Equal("$bmr_scroll_haste", Shared("cylevel_HasteScroll").m_name);
        Assert.IsType<HasteEffect>(Db.GetStatusEffect(EffectHash));
        Assert.Equal(Db.GetStatusEffect(EffectHash), Shared("cylevel_HasteScroll").m_attackStatusEffect);

        ItemDrop.ItemData.SharedData wind = Shared("BMR_SailingScroll");
        // The Wind Spell itself is left as it was: its name, its cloud and 8 eitr.
        Assert.Equal(("$bmr_scroll_sailing", "BMR_SailingAoe", 8f), (wind.m_name, wind.m_attack.m_attackProjectile.name, wind.m_attack.m_attackEitr));
        Assert.Equal("SE_BMR_SailingWind", wind.m_attack.m_attackProjectile.GetComponent<Aoe>().m_statusEffect);

        Sprite icon = Shared("cylevel_HasteScroll").m_icons[0];
        Assert.NotEqual(wind.m_icons[0], icon);
        Color[] px = icon.texture.GetPixels();
        // The alpha is identical in every pixel: the icon keeps the Wind Spell's shape on a new
        // sprite.
        Assert.Equal(wind.m_icons[0].texture.GetPixels().Select(c => c.a), px.Select(c => c.a));
        Color ink = px[4 * 16 + 6];
        Color.RGBToHSV(ink, out float hue, out float sat, out _);
        // The ink pixel is recoloured to a hue of 2/18.
        Assert.Equal(2f / 18f, hue, 2);

        ObjectDB menu = Db, copy = new GameObject("_GameMain2").AddComponent<ObjectDB>();
        // The copy into a second ObjectDB must carry the scroll, the effect and the recipe.
        copy.CopyOtherDB(menu);
        Assert.NotNull(copy.GetItemPrefab("cylevel_HasteScroll"));
        Assert.NotNull(copy.GetStatusEffect(EffectHash));
        Assert.Single(copy.m_recipes, r => r.name == "Recipe_cylevel_HasteScroll");
        // Built only once, despite the second ObjectDB.
        Assert.Equal(1, Count("Haste Spell built from the Wind Spell."));
        Assert.True(Logged("Haste Spell registered."));
        Assert.Empty(Lines(LogLevel.Warning | LogLevel.Error));
    }

    [Fact]
    public void TheRecipeSitsAtTheWindSpellsStation() {
        Start("MagicRevampHaste");
        Recipe recipe = HasteRecipe;
        Assert.Equal(ZNetScene.instance.GetPrefab("BMR_SpellTable").GetComponent<CraftingStation>(), recipe.m_craftingStation);
        Assert.Equal(Db.GetItemPrefab("cylevel_HasteScroll"), recipe.m_item.gameObject);
        Assert.Equal((2, 20, true), (recipe.m_minStationLevel, recipe.m_amount, recipe.m_enabled));
        Assert.Equal("BMR_PaperHigh:20,Feathers:10,Honey:10", Costs(recipe));
        var moved = new GameObject("forge", typeof(CraftingStation)).GetComponent<CraftingStation>();
        // Moves the Wind Spell's recipe to another station.
        Db.m_recipes.Single(r => r.name == "Recipe_BMR_SailingScroll").m_craftingStation = moved; // Magic Revamp's config moved the Wind Spell
        Setting<int>(Guid, Crafting, "Crafting station level").Value = 3;
        // Any setting change reapplies the recipe, which takes the Wind Spell recipe's current
        // station.
        Assert.Equal(moved, HasteRecipe.m_craftingStation);
    }

    [Fact]
    public void CraftingCostsSkipBadEntriesAndDisableTheRecipeWhenNothingIsLeft() {
        Start("MagicRevampHaste");
        var costs = Setting<string>(Guid, Crafting, "Crafting costs");
        costs.Value = "Honey:x, Nope:3,, Wood , Feathers:0, Honey:2:9";
        // Trace: 'Honey:x' and 'Nope:3' are skipped with a log line, the empty entry is dropped,
        // 'Wood' with no amount counts 1, 'Feathers:0' is raised to 1, and 'Honey:2:9' keeps 2.
        Assert.Equal("Wood:1,Feathers:1,Honey:2", Costs(HasteRecipe));
        Assert.True(HasteRecipe.m_enabled);
        Assert.True(Logged("Crafting costs: 'Honey:x' has no valid amount - skipped."));
        Assert.True(Logged("Crafting costs: no item named 'Nope' - skipped."));
        costs.Value = "Nope:1";
        // When no entry survives, the recipe has no costs and is disabled.
        Assert.Empty(HasteRecipe.m_resources);
        Assert.False(HasteRecipe.m_enabled);
    }

    [Fact]
    public void CastingHastesTheCasterAndAlliesInReach() {
        Start("MagicRevampHaste");
        // 0.5 minutes is 30 s.
        Setting<float>(Guid, Haste, "Duration (minutes)").Value = 0.5f;
        Player caster = Player.m_localPlayer;
        Player friend = Ally<Player>(new Vector3(6f, 0f, 0f)).GetComponent<Player>();
        // With the default 10 m radius, the friend at 6 m and the tame at 8 m are in reach and far
        // at 15 m is not; the untamed creature at 3 m is no ally.
        Player far = Ally<Player>(new Vector3(0f, 0f, 15f)).GetComponent<Player>();
        Character tame = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), new Vector3(-8f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
        tame.SetTamed(true);
        Character wild = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), new Vector3(3f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
        caster.SetMaxEitr(100f, false); caster.AddEitr(50f);
        caster.EquipItem(caster.GetInventory().AddItem(ZNetScene.instance.GetPrefab("cylevel_HasteScroll"), 1));

        Assert.True(caster.StartAttack(null, false));
        // 50 − 30 = 20 eitr per cast.
        Assert.Equal(30f, caster.GetEitr());
        caster.UseEitr(15f);
        // The 15 left is below the 20 cost, so the second cast is refused.
        Assert.False(caster.StartAttack(null, false));
        Frames(1);
        Assert.Equal(new[] { true, true, false, true, false }, new Character[] { caster, friend, far, tame, wild }.Select(c => c.GetSEMan().HaveStatusEffect(EffectHash)));
        Assert.NotNull(GameObject.Find("fx_GP_Stone(Clone)"));

        Run(1f); // the cloud is gone
        // Both are moved to the origin and made to walk and spend stamina alike, so only the buff
        // differs.
        caster.transform.position = far.transform.position = Vector3.zero;
        caster.SetMoveDir(Vector3.forward); far.SetMoveDir(Vector3.forward);
        caster.UseStamina(50f); far.UseStamina(50f);
        Run(2f);
        // 25% faster movement gives a distance ratio of 1.25.
        Assert.Equal(1.25f, caster.transform.position.z / far.transform.position.z, 3);
        // 100% faster regeneration gives a ratio of 2 in stamina regained.
        Assert.Equal(2f, (caster.GetStamina() - 50f) / (far.GetStamina() - 50f), 1);
        Run(26f);
        // 1 + 2 + 26 = 29 s, inside the 30 s duration; by 30.5 s the effect has ended.
        Assert.True(caster.GetSEMan().HaveStatusEffect(EffectHash));
        Run(1.5f);
        Assert.False(caster.GetSEMan().HaveStatusEffect(EffectHash));
    }

    [Fact]
    public void TamedCreaturesAreLeftOutWhenTheSettingIsOff() {
        Start("MagicRevampHaste");
        Setting<bool>(Guid, Haste, "Buff tamed creatures").Value = false;
        Character tame = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), new Vector3(2f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
        tame.SetTamed(true);
        // An eitr cost of 0 lets the cast go ahead without eitr.
        Setting<float>(Guid, "2 - Casting", "Eitr cost").Value = 0f;
        Player.m_localPlayer.EquipItem(Player.m_localPlayer.GetInventory().AddItem(ZNetScene.instance.GetPrefab("cylevel_HasteScroll"), 1));
        Assert.True(Player.m_localPlayer.StartAttack(null, false));
        Frames(1);
        Assert.True(Player.m_localPlayer.GetSEMan().HaveStatusEffect(EffectHash));
        Assert.False(tame.GetSEMan().HaveStatusEffect(EffectHash));
    }

    [Fact]
    public void TheWordsFollowTheSettings() {
        Start("MagicRevampHaste");
        Localization loc = Localization.instance;
        Assert.Equal("Haste Spell", loc.Localize("$bmr_scroll_haste"));
        // The defaults are 10 m, 5 minutes, 25% speed and 100% stamina.
        Assert.Equal("A gust of wind gathers at the caster's heels and spreads to every ally within 10 m. For 5 minutes they move 25% faster and regain stamina 100% faster.",
            loc.Localize("$bmr_scroll_haste_description"));
        Assert.Equal("Haste: The wind is at your heels.", loc.Localize("$cylevel_haste: $cylevel_haste_tooltip"));
        Setting<float>(Guid, Haste, "Radius").Value = 12f;
        Setting<float>(Guid, Haste, "Duration (minutes)").Value = 1f;
        Setting<float>(Guid, Haste, "Stamina regeneration bonus (%)").Value = 0f;
        // A 0% stamina bonus drops its clause, and 1 minute is written in the singular.
        string changed = "A gust of wind gathers at the caster's heels and spreads to every ally within 12 m. For 1 minute they move 25% faster.";
        Assert.Equal(changed, loc.Localize("$bmr_scroll_haste_description"));
        // Reloading the language keeps the text the settings produced.
        loc.SetupLanguage("English");
        Assert.Equal(changed, loc.Localize("$bmr_scroll_haste_description"));
    }

    [Fact]
    public void SettingsApplyLive() {
        Start("MagicRevampHaste");
        Setting<float>(Guid, Haste, "Duration (minutes)").Value = 2f;
        Setting<float>(Guid, Haste, "Movement speed bonus (%)").Value = 50f;
        Setting<float>(Guid, Haste, "Stamina regeneration bonus (%)").Value = 200f;
        Setting<float>(Guid, Haste, "Radius").Value = 15f;
        Setting<float>(Guid, "2 - Casting", "Eitr cost").Value = 30f;
        var effect = (HasteEffect)Db.GetStatusEffect(EffectHash);
        // 2 minutes gives 120 s, 50% gives a 0.5 speed modifier, and 200% gives 3× regeneration.
        Assert.Equal((120f, 0.5f, 3f), (effect.m_ttl, effect.m_speedModifier, effect.m_staminaRegenMultiplier));
        Assert.Equal(15f, ZNetScene.instance.GetPrefab("cylevel_haste_aoe").GetComponent<Aoe>().m_radius);
        Assert.Equal(30f, Shared("cylevel_HasteScroll").m_attack.m_attackEitr);
        Setting<int>(Guid, Crafting, "Scrolls per craft").Value = 5;
        Setting<int>(Guid, Crafting, "Crafting station level").Value = 3;
        Setting<string>(Guid, Crafting, "Crafting costs").Value = "Honey:4";
        Assert.Equal((5, 3, "Honey:4"), (HasteRecipe.m_amount, HasteRecipe.m_minStationLevel, Costs(HasteRecipe)));
    }

    [Fact]
    public void WithoutTheWindSpellNothingIsBuilt() {
        GameHost.LoadPlugins("MagicRevampHaste");
        // Removing the other mod's patches leaves no Wind Spell to copy.
        new Harmony("blacks7ar.MagicRevamp").UnpatchSelf(); // a Magic Revamp that no longer adds its Wind Spell
        GameHost.StartGame();
        ObjectDB menu = Db;
        // A second ObjectDB copy still logs the message only once.
        new GameObject("_GameMain2").AddComponent<ObjectDB>().CopyOtherDB(menu);
        Assert.Equal(1, Count("Magic Revamp's Wind Spell (BMR_SailingScroll) was not found - the Haste Spell is unavailable."));
        Assert.Null(ZNetScene.instance.GetPrefab("cylevel_HasteScroll"));
        Assert.Null(Db.GetItemPrefab("cylevel_HasteScroll"));
        Assert.DoesNotContain(Db.m_recipes, r => r.name == "Recipe_cylevel_HasteScroll");
    }

    [Fact]
    public void WithoutMagicRevampTheAddOnIsNotLoadedAndUnloadingUnpatches() {
        // Loading without the required mod skips the add-on for a missing dependency.
        Chainloader.LoadPlugins(new[] { typeof(HastePlugin).Assembly });
        Assert.False(Chainloader.PluginInfos.ContainsKey(Guid));
        Assert.True(Logged("because it has missing dependencies: blacks7ar.MagicRevamp"));
        GameHost.Stop();

        Start("MagicRevampHaste");
        var awake = AccessTools.Method(typeof(ObjectDB), "Awake");
        // The add-on patches ObjectDB.Awake.
        Assert.Contains(Guid, Harmony.GetPatchInfo(awake).Owners);
        Object.Destroy(Chainloader.PluginInfos[Guid].Instance.gameObject);
        Frames(1);
        // After the plugin is destroyed its patch is gone, while the other mod's patch on the same
        // method stays.
        Assert.DoesNotContain(Guid, Harmony.GetPatchInfo(awake).Owners);
        Assert.Contains("blacks7ar.MagicRevamp", Harmony.GetPatchInfo(awake).Owners);
    }
}
