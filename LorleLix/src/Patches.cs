/*
 * Hooks that adjust the game's answers for the three-stone piece, which is recognised by its
 * object name. Unlocking and energy cost follow the Waystone's own, and the placement check adds
 * the outer stones' positions, taken from Layout.Formation, to what the game already tested. Scene
 * start and setup are handed on to the plugin. The reflection handles, the original unlock check
 * and the cached Waystone piece are shared static state; Reset clears them so each world fills
 * them afresh.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace LorleLix
{
    public static class Patches
    {
        /// <summary>
        /// When this is unset, IsUnlockedPostfix leaves the game's own answer for the trio
        /// untouched.
        /// </summary>
        internal static Func<Player, Piece, bool> IsUnlockedOriginal;
        /// <summary>
        /// Read and written with a null target, so it must be a static bool field; while it is
        /// unset, getting reports false and setting does nothing.
        /// </summary>
        internal static FieldInfo PlayerPlacingField;
        /// <summary>
        /// Invoked by WaystoneTrio.AddCircles with a visual copy's GameObject; while null, the
        /// ghost gets no summon circles.
        /// </summary>
        internal static MethodInfo AddRuneCircle;

        private static Piece _waystonePiece;
        private static bool _ghostWarned;

        // Fresh state: no pointers into a previous world's prefabs, and the one-shot
        // warning may warn again.
        internal static void Reset()
        {
            IsUnlockedOriginal = null;
            PlayerPlacingField = null;
            AddRuneCircle = null;
            _waystonePiece = null;
            _ghostWarned = false;
        }

        internal static bool GetPlayerPlacing()
        {
            return PlayerPlacingField != null && (bool)PlayerPlacingField.GetValue(null);
        }

        internal static void SetPlayerPlacing(bool value)
        {
            if (PlayerPlacingField != null)
                PlayerPlacingField.SetValue(null, value);
        }

        private static bool IsTrio(Piece piece)
        {
            if (piece == null) return false;
            string n = piece.gameObject.name;
            return n == WaystoneTrioPlugin.RuneName || n == WaystoneTrioPlugin.RuneCloneName;
        }

        private static Piece WaystonePiece()
        {
            // Before ZNetScene exists this returns null and is tried again on the next call. A
            // destroyed cached piece also compares equal to null under Unity's rules, so it is
            // fetched again.
            if (_waystonePiece == null && ZNetScene.instance != null)
            {
                GameObject go = ZNetScene.instance.GetPrefab(WaystoneTrioPlugin.WaystonePrefab);
                _waystonePiece = go != null ? go.GetComponent<Piece>() : null;
            }
            return _waystonePiece;
        }

        // The three-stone piece is always unlockable.
        public static void IsUnlockablePostfix(Piece piece, ref bool __result)
        {
            if (!__result && IsTrio(piece))
                __result = true;
        }

        // The three-stone piece is unlocked whenever the Waystone is.
        public static void IsUnlockedPostfix(Player player, Piece piece, ref bool __result)
        {
            if (IsTrio(piece) && IsUnlockedOriginal != null)
            {
                Piece waystone = WaystonePiece();
                // The original check is asked about the Waystone itself; if that prefab is
                // missing, the trio stays locked.
                __result = waystone != null && IsUnlockedOriginal(player, waystone);
            }
        }

        // Three times the Waystone's cost (or the flat override when set).
        public static void EnergyCostPostfix(Piece piece, ref float __result)
        {
            if (!IsTrio(piece))
                return;
            float flat = WaystoneTrioPlugin.EnergyCost != null ? WaystoneTrioPlugin.EnergyCost.Value : 0f;
            // For example, a Waystone cost of 20 becomes 60, while a flat override of 50 gives 50
            // whatever the Waystone costs.
            __result = flat > 0f ? flat : __result * 3f;
        }

        // With the formation aligned to the view, the ghost's own rotation starts from
        // zero.
        public static void SetupPlacementGhostPostfix(GameObject ___m_placementGhost, ref int ___m_placeRotation)
        {
            if (___m_placementGhost == null || ___m_placementGhost.GetComponent<WaystoneTrio>() == null)
                return;
            if (WaystoneTrioPlugin.AlignToView != null && !WaystoneTrioPlugin.AlignToView.Value)
                return;
            ___m_placeRotation = 0;
        }

        // The outer stones must also stand outside no-build areas and wards the player
        // may not build in.
        private static readonly Vector3[] _checkPoints = new Vector3[3];
        /// <summary>
        /// Reused on every call rather than allocated each frame.
        /// </summary>
        private static readonly float[] _checkYaws = new float[3];
        private static readonly bool[] _checkCentre = new bool[3];

        public static void PlacementGhostPostfix(bool flashGuardStone, GameObject ___m_placementGhost,
                                                 ref Player.PlacementStatus ___m_placementStatus)
        {
            try
            {
                // Only a status the game has already judged valid is examined further, so the
                // game's own reason for refusing is kept.
                if (___m_placementStatus != Player.PlacementStatus.Valid || ___m_placementGhost == null ||
                    !___m_placementGhost.activeSelf || ___m_placementGhost.GetComponent<WaystoneTrio>() == null)
                    return;

                Layout.Formation(___m_placementGhost.transform.position, ___m_placementGhost.transform.rotation,
                                 _checkPoints, _checkYaws, _checkCentre);
                // The loop stops at the first stone that fails, and that stone decides the status.
                // The centre stone is skipped because its offset is zero, which puts it on the
                // ghost's own position that the game has already checked.
                for (int i = 0; i < 3 && ___m_placementStatus == Player.PlacementStatus.Valid; i++)
                {
                    if (_checkCentre[i])
                        continue;
                    Vector3 p = _checkPoints[i];
                    // The no-build test runs first, so a point that lies both in a no-build area
                    // and under a ward reports NoBuildZone.
                    if (Location.IsInsideNoBuildLocation(p))
                        ___m_placementStatus = Player.PlacementStatus.NoBuildZone;
                    else if (!PrivateArea.CheckAccess(p, 0f, flashGuardStone, false))
                        ___m_placementStatus = Player.PlacementStatus.PrivateZone;
                }

                // An outer stone out of bounds shows the ghost as invalid.
                if (___m_placementStatus != Player.PlacementStatus.Valid)
                {
                    Piece piece = ___m_placementGhost.GetComponent<Piece>();
                    if (piece != null)
                        piece.SetInvalidPlacementHeightlight(true);
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged; Reset allows the warning to appear again.
                if (!_ghostWarned)
                {
                    _ghostWarned = true;
                    WaystoneTrioPlugin.Log.LogWarning("Three Waystones placement check failed: " + e.Message);
                }
            }
        }

        // Prepares the piece for each world; a failure is logged rather than breaking the
        // scene's start.
        public static void ZNetSceneAwakePrefix(ZNetScene __instance)
        {
            try
            {
                // The exception is caught here so that the scene's own start continues without the
                // piece.
                WaystoneTrioPlugin.OnZNetSceneAwake(__instance);
            }
            catch (Exception e)
            {
                WaystoneTrioPlugin.Log.LogError("Three Waystones could not be prepared for this world: " + e);
            }
        }

        // Once GarneRia's setup has run, the piece is finished and added to the menu.
        public static void BoulderSetupPostfix()
        {
            try
            {
                WaystoneTrioPlugin.TryFinishPieceSetup();
            }
            catch (Exception e)
            {
                WaystoneTrioPlugin.Log.LogError("Three Waystones could not be added to the menu: " + e);
            }
        }
    }
}
