/*
 * Checks a mod that puts a health number label, named EHN_HealthText, on each enemy hud bar and on
 * the mount panel. Enemy spawns a Greydwarf clone with its health set. Show displays its bar and
 * returns the label from the last child of the hud root, or null when no label was added. Format
 * switches the format setting by enum name. The cases follow one label through health changes,
 * setting changes and a destroyed character, and through a run of drawing errors that must switch
 * the mod off.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Xunit;

public class EnemyHealthNumbersTests : GameTest {
    private const string Guid = "cylevel.EnemyHealthNumbers";

    // The mod's error count and switch-off last for the process (the game's session): each test is a new session.
    public EnemyHealthNumbersTests() {
        // GetField looks fields up by name, so a renamed field gives null and every test fails
        // here before it starts.
        typeof(EnemyHealthNumbers.Patches).GetField("_failed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        typeof(EnemyHealthNumbers.Patches).GetField("_errors", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
    }

    /// <summary>
    /// These defaults give the numbers used below: 37.2 of 50 shows as 38/50, because the current
    /// value is rounded up.
    /// </summary>
    private static Character Enemy(float health = 37.2f, float max = 50f) {
        var c = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf")).GetComponent<Character>();
        c.SetMaxHealth(max); c.SetHealth(health);
        return c;
    }
    private static TextMeshProUGUI Show(Character c, bool isMount = false) {
        EnemyHud.instance.ShowHud(c, isMount);
        // Taking the last child assumes the bar just shown was appended to the end of the hud
        // root. The ?. makes a bar without the label give null instead of throwing.
        Transform bar = EnemyHud.instance.m_hudRoot.transform.GetChild(EnemyHud.instance.m_hudRoot.transform.childCount - 1);
        return bar.Find("EHN_HealthText")?.GetComponent<TextMeshProUGUI>();
    }
    private static void Format(string format) =>
        Setting<EnemyHealthNumbers.EnemyHealthNumbersPlugin.HealthFormat>(Guid, "General", "Format").Value =
            System.Enum.Parse<EnemyHealthNumbers.EnemyHealthNumbersPlugin.HealthFormat>(format);

    [Fact]
    public void EachBarGetsAHealthNumberBesideTheName() {
        Start("EnemyHealthNumbers");
        Assert.True(Logged("Enemy health numbers enabled."));
        TextMeshProUGUI enemy = Show(Enemy());
        Assert.Equal("38/50", enemy.text);
        // A common enemy's label is 14 points and 7 up, a boss's is 18 points at 0, and another
        // player's is 14 points and 3.5 up.
        Assert.Equal((14f, new Vector2(0f, 7f)), (enemy.fontSize, enemy.rectTransform.anchoredPosition));
        Assert.Equal("$enemy_greydwarf", enemy.transform.parent.Find("Name").GetComponent<TextMeshProUGUI>().text);

        Character bossChar = Enemy(); bossChar.m_boss = true;
        TextMeshProUGUI boss = Show(bossChar);
        Assert.Equal((18f, new Vector2(0f, 0f)), (boss.fontSize, boss.rectTransform.anchoredPosition));
        Player other = new GameObject("Other").AddComponent<Player>();
        TextMeshProUGUI player = Show(other);
        Assert.Equal((14f, new Vector2(0f, 3.5f), "10/10"), (player.fontSize, player.rectTransform.anchoredPosition, player.text));

        // Mount bars never get a label. With "Show on enemies" off, plain enemies lose theirs but
        // bosses keep it.
        Assert.Null(Show(Enemy(), isMount: true));
        Setting<bool>(Guid, "General", "Show on enemies").Value = false;
        Assert.Null(Show(Enemy()));
        Character bossToo = Enemy(); bossToo.m_boss = true;
        Assert.NotNull(Show(bossToo));
    }

    [Fact]
    public void NumbersFollowHealthAndSettings() {
        Start("EnemyHealthNumbers");
        Character c = Enemy(); Character gone = Enemy();
        TextMeshProUGUI label = Show(c); Show(gone);
        // 12.5 rounds up to 13. One frame is enough for the label to follow health and max health
        // without the bar being shown again.
        c.SetHealth(12.5f); Frames(1);
        Assert.Equal("13/50", label.text);
        c.SetMaxHealth(80f); Frames(1);
        Assert.Equal("13/80", label.text);
        Format("CurrentOnly"); Frames(1);
        Assert.Equal("13", label.text);
        // Three frames let the hud drop the dead character's bar. The private static Live list
        // must then hold only the remaining label.
        UnityEngine.Object.Destroy(gone.gameObject); Frames(3);
        Assert.Equal(1, EnemyHud.instance.m_hudRoot.transform.childCount);
        Assert.Single((System.Collections.IList)typeof(EnemyHealthNumbers.Patches).GetField("Live", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        // Switching the mod off empties the text but keeps the label, and switching it back on
        // refills that same label on the next frame.
        Setting<bool>(Guid, "General", "Enabled").Value = false; Frames(1);
        Assert.Equal("", label.text);
        Setting<bool>(Guid, "General", "Enabled").Value = true; Frames(1);
        Assert.Equal("13", label.text);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void FormatsRoundUpAndClampThePercent() {
        Start("EnemyHealthNumbers");
        Character c = Enemy();
        TextMeshProUGUI label = Show(c);
        string Shown(string format) { Format(format); Frames(1); return label.text; }
        // The percent comes from the rounded value: 38 of 50 is 76%, not the 74.4% of the raw
        // 37.2.
        Assert.Equal(new[] { "38/50", "38", "76%", "38/50 (76%)" },
            new[] { "CurrentAndMax", "CurrentOnly", "Percent", "CurrentMaxAndPercent" }.Select(Shown));
        c.SetMaxHealth(20f);
        // 38 of 20 would be 190%, but it is shown as 100%. A max of 0 gives 0%.
        Assert.Equal("38/20 (100%)", Shown("CurrentMaxAndPercent"));
        c.SetMaxHealth(0f);
        Assert.Equal("38/0 (0%)", Shown("CurrentMaxAndPercent"));
    }

    [Fact]
    public void TheMountPanelShowsTheChosenFormat() {
        Start("EnemyHealthNumbers");
        Character lox = Enemy();
        var saddle = new GameObject("Saddle");
        saddle.transform.SetParent(lox.transform, false);
        Player.m_localPlayer.StartDoodadControl(saddle.AddComponent<Sadle>());
        Frames(1);
        // The saddle under the enemy makes it the ridden mount, and the panel follows the Format
        // setting. With "Show on mount" off, the panel shows only the current value.
        Assert.Equal("38/50", Hud.instance.m_mountHealthText.text);
        Format("Percent"); Frames(1);
        Assert.Equal("76%", Hud.instance.m_mountHealthText.text);
        Setting<bool>(Guid, "General", "Show on mount").Value = false; Frames(1);
        Assert.Equal("38", Hud.instance.m_mountHealthText.text);
    }

    /// <summary>A label whose numbers fail to draw once broken.</summary>
    private class FlakyText : TextMeshProUGUI {
        public static bool Broken;
        /// <summary>
        /// Only non-empty text throws, so setting "" still works. The labels blanked after the
        /// switch-off rely on this.
        /// </summary>
        public override string text { get => base.text; set { if (Broken && value != "") throw new System.InvalidOperationException("text failed"); base.text = value; } }
    }

    [Fact]
    public void TheTenthErrorSwitchesTheModOffWithoutReachingTheGame() {
        Start("EnemyHealthNumbers");
        // The template's Name object gets FlakyText in place of its text component, so bars made
        // from the template afterwards carry the failing type.
        GameObject name = EnemyHud.instance.m_baseHud.transform.Find("Name").gameObject;
        UnityEngine.Object.DestroyImmediate(name.GetComponent<TextMeshProUGUI>());
        name.AddComponent<FlakyText>();
        FlakyText.Broken = false;
        // Twelve enemies all fail in the same frame once their health changes, which is more than
        // the ten errors the switch-off needs.
        Character[] enemies = Enumerable.Range(0, 12).Select(_ => Enemy()).ToArray();
        TextMeshProUGUI[] labels = enemies.Select(e => Show(e)).ToArray();
        FlakyText.Broken = true;
        foreach (Character e in enemies) e.SetHealth(20f);
        // The finally resets the static flag even if Frames throws, so later tests do not start
        // with failing text.
        try { Frames(1); } finally { FlakyText.Broken = false; }

        Assert.Empty(Engine.Exceptions);
        // Ten errors occur but only three warnings are logged, and no exception reaches the game.
        Assert.Equal(3, Lines(LogLevel.Warning).Count(l => l.Contains("error while updating a health number")));
        Assert.Equal(1, Count("disabled for this session after repeated errors"));
        Assert.Equal(new[] { "", "" }, labels.Take(2).Select(l => l.text));
        // After the switch-off, new bars get no label, and existing labels stay blank when health
        // changes.
        Assert.Null(Show(Enemy()));
        enemies[0].SetHealth(5f); Frames(1);
        Assert.Equal("", labels[0].text);
    }
}
