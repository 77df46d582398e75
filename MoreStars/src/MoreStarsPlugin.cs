using System; using HarmonyLib; using BepInEx; using BepInEx.Logging;

namespace MoreStars;

// Lets more than two stars come out of ordinary spawning, with an optional cap on the loot multiplier.
// What a creature IS at 4 stars (damage, health, size) is vanilla SetLevel math, untouched.
// The host's settings reach the clients through an RPC.
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public partial class MoreStarsPlugin : BaseUnityPlugin {
    public const string PluginGuid = "cylevel.MoreStars", PluginName = "More Stars", PluginVersion = "1.0.0";
    internal static ManualLogSource Log;
    private Harmony _harmony;

    private void Awake() {
        Log = Logger;
        InitConfig();
        _harmony = new Harmony(PluginGuid);
        // Both Init calls run before PatchAll, so a missing game member throws before any patch
        // applies; the catch then removes whatever PatchAll had already applied.
        try { Sync.Init(); Hud.Init(); _harmony.PatchAll(typeof(MoreStarsPlugin).Assembly);
              Log.LogInfo($"More Stars ready: max {MaxStarsCfg.Value} stars."); }
        catch (Exception e) { Log.LogError($"Setup failed - creatures keep the vanilla 2-star cap. {e}"); _harmony.UnpatchSelf(); }
    }
    private void OnDestroy() {
        // Unhooked so a destroyed plugin no longer broadcasts.
        Config.SettingChanged -= OnSettingChanged;
        if (_harmony != null) _harmony.UnpatchSelf();
    }
}
