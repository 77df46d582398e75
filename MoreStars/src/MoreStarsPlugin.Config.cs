/*
 * Binds the settings. Sync reads the three gameplay entries, and on clients it swaps in the host's
 * values once they arrive. Hud reads the two display entries. Any change to the config triggers a
 * broadcast, which only sends when running as the server.
 */
using BepInEx.Configuration;

namespace MoreStars;

public partial class MoreStarsPlugin {
    /// <summary>
    /// This value counts stars; Sync adds one to turn it into a creature level.
    /// </summary>
    internal static ConfigEntry<int>   MaxStarsCfg;
    internal static ConfigEntry<float> ChanceMultiplierCfg;
    /// <summary>
    /// 0 means no cap: LootPatch.Cap only lowers multipliers above a positive cap.
    /// </summary>
    internal static ConfigEntry<int>   LootCapCfg;
    internal static ConfigEntry<bool>  ShowHudStars;
    /// <summary>
    /// 0 means the spacing is taken from the existing icon layout in Hud.Build.
    /// </summary>
    internal static ConfigEntry<float> HudStarSpacing;

    private void InitConfig() {
        // Sync.OnConfig clamps received host values to this 2 to 9 range and to the ranges of the
        // other two gameplay entries.
        MaxStarsCfg = Config.Bind("Gameplay (host decides)", "Max stars", 4,
            new ConfigDescription(
                "Highest star count a creature can naturally spawn with. Vanilla is 2. Only spawn sources whose cap is the vanilla 2 stars are raised; creatures that never get stars stay that way.",
                new AcceptableValueRange<int>(2, 9)));

        ChanceMultiplierCfg = Config.Bind("Gameplay (host decides)", "Star chance multiplier", 1f,
            new ConfigDescription(
                "Multiplies the chance of every extra-star roll, on top of the world's enemyleveluprate. Each star is a separate roll at 10% x enemyleveluprate/100 x this. With Very Hard (140) and 1.0: 14% one star or more, ~2% two, 0.3% three, 0.04% four. 1.43 on top of Very Hard equals a world rate of 200.",
                new AcceptableValueRange<float>(0.1f, 10f)));

        LootCapCfg = Config.Bind("Gameplay (host decides)", "Max loot multiplier", 0,
            new ConfigDescription(
                "Vanilla multiplies level-scaled drops by 2 per star: x8 at 3 stars, x16 at 4. Set a ceiling here (for example 4 = the 2-star amount). 0 keeps the vanilla formula.",
                new AcceptableValueRange<int>(0, 512)));

        ShowHudStars = Config.Bind("Display (each player)", "Show extra stars on health bars", true,
            "The game only has icons for 1 and 2 stars; this adds a row for 3 or more.");
        HudStarSpacing = Config.Bind("Display (each player)", "Star spacing override", 0f,
            new ConfigDescription(
                "Horizontal distance between the extra stars in pixels. 0 = copy the game's own spacing.",
                new AcceptableValueRange<float>(0f, 100f)));

        // The handler fires for every entry in the file, including the display ones. OnDestroy
        // removes it again.
        Config.SettingChanged += OnSettingChanged;
    }

    private void OnSettingChanged(object sender, SettingChangedEventArgs e) => Sync.BroadcastIfServer();
}
