using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LanvaLio;

// The Harmony patch methods the mod relies on.
public static class Patches
{
    // The original UnlockManager.isUnlocked, used to ask the Capstone's own gate.
    internal static Func<Player, Piece, bool> IsUnlockedOriginal;
    // PlayerPatch.PlayerPlacing, read by the rune's Awake to tell a live placement from any other
    // creation of its prefab.
    internal static FieldInfo PlayerPlacingField;
    private static Piece _capstonePiece;
    private static bool _ghostWarned;

    internal static void Reset()
    {
        IsUnlockedOriginal = null;
        PlayerPlacingField = null;
        _capstonePiece = null;
        _ghostWarned = false;
    }

    internal static bool GetPlayerPlacing()
    {
        // Read with a null instance, so the field must be a static bool.
        return PlayerPlacingField != null && (bool)PlayerPlacingField.GetValue(null);
    }

    private static bool IsFortress(Piece piece)
    {
        if (piece == null) return false;
        string name = piece.gameObject.name;
        // Matches the prefab itself and its instantiated copies.
        return name == FortressPlugin.RuneName || name == FortressPlugin.RuneCloneName;
    }

    private static Piece CapstonePiece()
    {
        // A destroyed piece compares equal to null in Unity, so the lookup then runs again.
        if (_capstonePiece == null && ZNetScene.instance != null)
        {
            // The "widestone" prefab's Piece is the one treated as the Capstone.
            GameObject prefab = ZNetScene.instance.GetPrefab(FortressPlugin.CapstonePrefab);
            _capstonePiece = prefab != null ? prefab.GetComponent<Piece>() : null;
        }
        return _capstonePiece;
    }

    // The fortress rune is always unlockable.
    public static void IsUnlockablePostfix(Piece piece, ref bool __result)
    {
        if (!__result && IsFortress(piece)) __result = true;
    }

    // The fortress rune is unlocked exactly when the Capstone is.
    public static void IsUnlockedPostfix(Player player, Piece piece, ref bool __result)
    {
        if (!IsFortress(piece) || IsUnlockedOriginal == null) return;
        Piece capstone = CapstonePiece();
        // No Capstone prefab found means locked.
        // Overrides the game's answer in both directions.
        __result = capstone != null && IsUnlockedOriginal(player, capstone);
    }

    // The configured energy cost, never negative.
    public static void EnergyCostPostfix(Piece piece, ref float __result)
    {
        if (IsFortress(piece) && FortressPlugin.EnergyCost != null)
            __result = Mathf.Max(0f, FortressPlugin.EnergyCost.Value);
    }

    // Records whether a fortress ghost already existed before the ghost was set up.
    public static void SetupPlacementGhostPrefix(GameObject ___m_placementGhost, out bool __state)
    {
        // Harmony passes __state from this prefix to the postfix.
        __state = ___m_placementGhost != null && ___m_placementGhost.GetComponent<FortressRune>() != null;
    }

    // A newly created fortress ghost starts at rotation zero when it aligns to the view.
    public static void SetupPlacementGhostPostfix(GameObject ___m_placementGhost, ref int ___m_placeRotation, bool __state)
    {
        // An existing ghost keeps the player's wheel rotation; only a newly created one is reset.
        if (__state) return;
        if (___m_placementGhost == null || ___m_placementGhost.GetComponent<FortressRune>() == null) return;
        if (FortressPlugin.AlignToView != null && !FortressPlugin.AlignToView.Value) return;
        // At zero the yaw comes from the view alone, with nothing added by the wheel.
        ___m_placeRotation = 0;
    }

    // Refuses a placement whose fortress footprint reaches into a no-build location or a
    // ward the player has no access to.
    public static void PlacementGhostPostfix(bool flashGuardStone, GameObject ___m_placementGhost,
        ref Player.PlacementStatus ___m_placementStatus)
    {
        try
        {
            // Only narrows a valid placement and never turns an invalid one valid.
            if (___m_placementStatus != Player.PlacementStatus.Valid) return;
            if (___m_placementGhost == null || !___m_placementGhost.activeSelf) return;
            if (___m_placementGhost.GetComponent<FortressRune>() == null) return;
            Blueprint plan = FortressPlugin.Plan(FortressPlugin.CurrentVariant());
            if (plan == null) return;
            Vector3 position = ___m_placementGhost.transform.position;
            // Uses the same rotation and centre as Layout.Pose, so the checked footprint matches
            // where the fortress lands.
            Quaternion rotation = Layout.BaseRotation(position, ___m_placementGhost.transform.rotation);
            Vector3 center = Layout.Centre(position, rotation, plan);
            Player.PlacementStatus status = Player.PlacementStatus.Valid;
            // Stops at the first sample that fails.
            for (int index = 0; index < plan.WardSamples.Count && status == Player.PlacementStatus.Valid; index++)
            {
                Vector3 world = center + rotation * plan.WardSamples[index];
                if (Location.IsInsideNoBuildLocation(world))
                    status = Player.PlacementStatus.NoBuildZone;
                else if (!PrivateArea.CheckAccess(world, 0f, flashGuardStone, false))
                    status = Player.PlacementStatus.PrivateZone;
            }
            if (status == Player.PlacementStatus.Valid) return;
            ___m_placementStatus = status;
            Piece piece = ___m_placementGhost.GetComponent<Piece>();
            if (piece != null) piece.SetInvalidPlacementHeightlight(true);
        }
        catch (Exception error)
        {
            // Warns only once per session of patches, until Reset.
            if (_ghostWarned) return;
            _ghostWarned = true;
            FortressPlugin.Log.LogWarning("Stone Fortress placement check failed: " + error.Message);
        }
    }

    // Repairs a fortress's saved rock health before a hit is applied to it.
    public static void MineRockDamagePrefix(MineRock5 __instance)
    {
        try
        {
            FortressDamageGuard guard = __instance != null ? __instance.GetComponent<FortressDamageGuard>() : null;
            // Runs as a prefix, so the repair lands before the damage is applied.
            if (guard != null) guard.RepairNow();
        }
        catch (Exception) { }
    }

    public static void ZNetSceneAwakePrefix(ZNetScene __instance)
    {
        try
        {
            // A failure here is logged instead of breaking ZNetScene's own Awake.
            FortressPlugin.OnZNetSceneAwake(__instance);
        }
        catch (Exception error)
        {
            FortressPlugin.Log.LogError("Stone Fortress could not be prepared for this world: " + error);
        }
    }

    public static void BoulderSetupPostfix()
    {
        try
        {
            // Failures are logged instead of reaching the patched method.
            FortressPlugin.TryFinishPieceSetup();
        }
        catch (Exception error)
        {
            FortressPlugin.Log.LogError("Stone Fortress could not be added to the menu: " + error);
        }
    }
}
