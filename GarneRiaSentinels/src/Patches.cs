/*
 * Harmony prefix and postfix bodies for sentinel pieces and their shots. The postfixes make pieces
 * for which SentinelsPlugin.IndexFor is non-negative unlocked and priced from the current tuning.
 * The prefixes recognise a shot in two ways: on projectiles by the exact Shot.Tag reference in the
 * ammo slot, and on damage by the Shot.Marker hit type. A prefix that returns false skips the game
 * method and leaves __result as the answer. The world-setup handlers catch and log every
 * exception, so a setup failure is reported and not thrown on into the game's own startup.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace GarneRiaSentinels
{
    public static class Patches
    {
        // Reads Projectile.m_ammo; a sentinel shot carries the set-up tag there.
        internal static Func<Projectile, ItemDrop.ItemData> ProjectileAmmo;

        // --- piece: sentinels are always unlocked ------------------------

        public static void IsUnlockablePostfix(Piece piece, ref bool __result)
        {
            // Only a false result is raised to true, and only for sentinel pieces. Every other
            // piece keeps the game's answer.
            if (!__result && SentinelsPlugin.IndexFor(piece) >= 0) __result = true;
        }

        public static void IsUnlockedPostfix(Piece piece, ref bool __result)
        {
            // Unlike the unlockable check, this forces true for sentinel pieces whatever the game
            // decided.
            if (SentinelsPlugin.IndexFor(piece) >= 0) __result = true;
        }

        // --- cost ----------------------------------------------------

        public static void EnergyCostPostfix(Piece piece, ref float __result)
        {
            if (SentinelsPlugin.IndexFor(piece) < 0) return;
            // Replaces the game's cost with the tuned one each time it is asked, so a change to
            // Tuning.Current applies at once.
            __result = Tuning.Current.Cost;
        }

        // --- shot hostility path 1 (ValidTarget) ---------------------

        public static bool ValidTargetPrefix(IDestructible destr, ItemDrop.ItemData ___m_ammo, ref bool __result)
        {
            // A reference test, so only projectiles set up with that exact tag object are
            // filtered. All other projectiles run the original unchanged.
            if (!ReferenceEquals(___m_ammo, Shot.Tag)) return true;
            try
            {
                if (!Hostility.AllowHit(destr))
                {
                    __result = false;
                    return false;
                }
            }
            catch (Exception)
            {
                // Any failure while judging the target counts as no hit, so an error never lets a
                // sentinel shot strike.
                __result = false;
                return false;
            }
            return true;
        }

        // --- shot hostility path 2 (ShouldHit, any hit object) -------

        public static bool ShouldHitPrefix(Collider collider, ItemDrop.ItemData ___m_ammo, ref bool __result)
        {
            if (!ReferenceEquals(___m_ammo, Shot.Tag)) return true;
            try
            {
                // A null collider, or one with no hit object, falls through to the game's own
                // check.
                GameObject hitObj = collider != null ? Projectile.FindHitObject(collider) : null;
                if (hitObj != null)
                {
                    Character c = hitObj.GetComponent<Character>();
                    // Characters are judged as Character. Any other object is judged by its
                    // transform.
                    object target = c != null ? c : hitObj.transform;
                    if (!Hostility.AllowHit(target))
                    {
                        __result = false;
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                __result = false;
                return false;
            }
            return true;
        }

        // --- damage filter -------------------------------------------

        public static bool CharacterDamagePrefix(Character __instance, HitData hit)
        {
            // Sentinel damage is dropped only for characters that are not hostile. Hostile ones
            // take it through the original method.
            if (hit != null && hit.m_hitType == Shot.Marker && !Hostility.IsHostile(__instance))
                return false;
            return true;
        }

        public static bool WearNTearDamagePrefix(HitData hit)
        {
            // Every sentinel hit is refused here, so structures never take sentinel damage. A null
            // hit passes through.
            return hit == null || hit.m_hitType != Shot.Marker;
        }

        // --- shield check --------------------------------------------

        public static bool ShieldCheckPrefix(Projectile projectile)
        {
            try
            {
                if (projectile == null) return true;
                // Without the ammo reader there is no way to tell a sentinel shot, so the check
                // runs as normal.
                if (ProjectileAmmo == null) return true;
                // Returning false skips the shield check for sentinel projectiles only.
                return !ReferenceEquals(ProjectileAmmo(projectile), Shot.Tag);
            }
            catch (Exception) { }
            return true;
        }

        // --- world setup -----------------------------------------------

        public static void ZNetSceneAwakePrefix(ZNetScene __instance)
        {
            try { SentinelsPlugin.OnZNetSceneAwake(__instance); }
            catch (Exception ex)
            {
                SentinelsPlugin.Log.LogError(
                    "The sentinels could not be prepared for this world: " + ex);
            }
        }

        public static void BoulderSetupPostfix()
        {
            // Failures are logged here so the postfix never throws into the boulder setup it
            // follows.
            try { SentinelsPlugin.TryFinishPieceSetup(); }
            catch (Exception ex)
            {
                SentinelsPlugin.Log.LogError(
                    "The sentinels could not be added to the menu: " + ex);
            }
        }
    }
}
