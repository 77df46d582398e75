// Stand-in for HarmonyX's Harmony.UnpatchSelf (BepInEx ships HarmonyX; here the real Lib.Harmony is used).
namespace HarmonyLib;

public static class HarmonyExtensions {
    // Removes only this instance's patches (never UnpatchAll() with no id, which would remove everyone's).
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
