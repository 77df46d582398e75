/*
 * Holds the bodies of Harmony prefixes and postfixes that fit the ramp piece into the game's
 * building rules. The ramp counts as unlockable and as known exactly when the capstone piece is.
 * Its cost can come from a setting, and it gets a fresh rotation when first selected. While the
 * ghost is placed, its whole footprint is checked. Other hooks repair a ramp rock's saved damage
 * before a hit and hand world and menu setup to RampPlugin, logging instead of throwing. Static
 * state lives here and Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GalleBex
{
    /// <summary>
    /// Harmony hooks: unlocking and cost of the ramp piece, the placement ghost's rotation and
    /// footprint check, damage repair before a hit, and the scene and menu setup.
    /// </summary>
    public static class Patches
    {
        /// <summary>
        /// While null, IsUnlockedPostfix leaves the game's answer unchanged.
        /// </summary>
        internal static Func<Player, Piece, bool> IsUnlockedOriginal;
        /// <summary>
        /// A static field, read with a null target. While null, GetPlayerPlacing reports false.
        /// </summary>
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
            return PlayerPlacingField != null && (bool)PlayerPlacingField.GetValue(null);
        }

        private static bool IsRamp(Piece piece)
        {
            if (piece == null)
            {
                return false;
            }
            string name = piece.gameObject.name;
            return name == RampPlugin.RuneName || name == RampPlugin.RuneCloneName;
        }

        private static Piece CapstonePiece()
        {
            // Looked up lazily once the scene exists, then cached. A missing prefab leaves it
            // null, so the lookup is retried on the next call.
            if (_capstonePiece == null && ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(RampPlugin.CapstonePrefab);
                _capstonePiece = prefab != null ? prefab.GetComponent<Piece>() : null;
            }
            return _capstonePiece;
        }

        public static void IsUnlockablePostfix(Piece piece, ref bool __result)
        {
            if (!__result && IsRamp(piece))
            {
                __result = true;
            }
        }

        // The ramp is known exactly when the capstone piece is.
        public static void IsUnlockedPostfix(Player player, Piece piece, ref bool __result)
        {
            if (IsRamp(piece) && IsUnlockedOriginal != null)
            {
                Piece capstone = CapstonePiece();
                // The original check is called with the capstone piece instead of the ramp. If no
                // capstone is found, the ramp counts as locked.
                __result = capstone != null && IsUnlockedOriginal(player, capstone);
            }
        }

        public static void EnergyCostPostfix(Piece piece, ref float __result)
        {
            if (IsRamp(piece) && RampPlugin.EnergyCost != null)
            {
                // Overrides only while the cost setting exists; otherwise the game's cost stands.
                __result = RampPlugin.Cost();
            }
        }

        public static void SetupPlacementGhostPrefix(GameObject ___m_placementGhost, out bool __state)
        {
            // __state records whether the ghost was already a ramp ghost before the game rebuilt
            // it, and Harmony hands it to the postfix.
            __state = ___m_placementGhost != null && ___m_placementGhost.GetComponent<RampRune>() != null;
        }

        // A newly chosen ramp ghost starts facing the player's view.
        public static void SetupPlacementGhostPostfix(GameObject ___m_placementGhost, ref int ___m_placeRotation, bool __state)
        {
            // Rotation is reset only on the switch to a ramp ghost, so rebuilding an existing ramp
            // ghost keeps the player's turns. A missing AlignToView setting counts as on.
            if (__state || ___m_placementGhost == null || ___m_placementGhost.GetComponent<RampRune>() == null)
            {
                return;
            }
            if (RampPlugin.AlignToView != null && !RampPlugin.AlignToView.Value)
            {
                return;
            }
            ___m_placeRotation = 0;
        }

        // The whole ramp footprint is checked, not just the ghost's own spot.
        public static void PlacementGhostPostfix(bool flashGuardStone, GameObject ___m_placementGhost, ref Player.PlacementStatus ___m_placementStatus)
        {
            try
            {
                // This check only narrows: a status the game already rejected is kept, and hidden
                // or non-ramp ghosts are left alone.
                if (___m_placementStatus != Player.PlacementStatus.Valid || ___m_placementGhost == null || !___m_placementGhost.activeSelf || ___m_placementGhost.GetComponent<RampRune>() == null)
                {
                    return;
                }
                Blueprint plan = RampPlugin.Plan(RampPlugin.CurrentVariant());
                if (plan == null)
                {
                    return;
                }
                Vector3 pos; Quaternion rot;
                // Uses the same Layout.Pose the rune uses to raise and preview the ramp, so the
                // tested area is where the ramp will stand.
                Layout.Pose(___m_placementGhost.transform.position, ___m_placementGhost.transform.rotation, out pos, out rot);
                Player.PlacementStatus status = Player.PlacementStatus.Valid;
                // Each ward sample is turned into world space. The loop stops at the first failing
                // sample, and no-build zones are tested before ward access.
                for (int i = 0; i < plan.WardSamples.Count && status == Player.PlacementStatus.Valid; i++)
                {
                    Vector3 point = pos + rot * plan.WardSamples[i];
                    if (Location.IsInsideNoBuildLocation(point))
                    {
                        status = Player.PlacementStatus.NoBuildZone;
                    }
                    else if (!PrivateArea.CheckAccess(point, 0f, flashGuardStone, false))
                    {
                        status = Player.PlacementStatus.PrivateZone;
                    }
                }
                // Characters are checked only when every sample passed.
                if (status == Player.PlacementStatus.Valid && AnyoneInTheWay(plan, pos, rot))
                {
                    status = Player.PlacementStatus.BlockedbyPlayer;
                }
                if (status != Player.PlacementStatus.Valid)
                {
                    ___m_placementStatus = status;
                    Piece piece = ___m_placementGhost.GetComponent<Piece>();
                    if (piece != null)
                    {
                        piece.SetInvalidPlacementHeightlight(true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged once until Reset. Later failures stay silent and leave the status as the
                // game set it.
                if (!_ghostWarned)
                {
                    _ghostWarned = true;
                    RampPlugin.Log.LogWarning("Stone Ramp placement check failed: " + ex.Message);
                }
            }
        }

        private static bool AnyoneInTheWay(Blueprint plan, Vector3 pos, Quaternion rot)
        {
            List<Character> characters = Character.GetAllCharacters();
            if (characters == null)
            {
                return false;
            }
            Quaternion inverse = Quaternion.Inverse(rot);
            for (int i = 0; i < characters.Count; i++)
            {
                Character character = characters[i];
                if (character == null || character.IsDead())
                {
                    continue;
                }
                // Each living character is moved into the ramp's own frame, where x runs across, z
                // along and y up. The box spans 2.5 either side, from 0.2 behind the foot to 0.5
                // past End, and from 5 below to 3 above Height. With End 10 and Height 4, a
                // character at local (1, 0, 3) blocks placement.
                Vector3 local = inverse * (character.transform.position - pos);
                if (Mathf.Abs(local.x) <= 2.5f && local.z >= -0.2f && local.z <= plan.End + 0.5f && local.y >= -5f && local.y <= plan.Height + 3f)
                {
                    return true;
                }
            }
            return false;
        }

        public static void MineRockDamagePrefix(MineRock5 __instance)
        {
            try
            {
                // Runs before the rock takes damage, so the hit works on a chunk list that matches
                // the ramp's shape. Failures are swallowed so the hit still lands.
                RampDamageGuard guard = __instance != null ? __instance.GetComponent<RampDamageGuard>() : null;
                if (guard != null)
                {
                    guard.RepairNow();
                }
            }
            catch (Exception)
            {
            }
        }

        public static void ZNetSceneAwakePrefix(ZNetScene __instance)
        {
            try
            {
                RampPlugin.OnZNetSceneAwake(__instance);
            }
            catch (Exception ex)
            {
                RampPlugin.Log.LogError("Stone Ramp could not be prepared for this world: " + ex);
            }
        }

        public static void BoulderSetupPostfix()
        {
            try
            {
                RampPlugin.TryFinishPieceSetup();
            }
            catch (Exception ex)
            {
                RampPlugin.Log.LogError("Stone Ramp could not be added to the menu: " + ex);
            }
        }
    }
}
