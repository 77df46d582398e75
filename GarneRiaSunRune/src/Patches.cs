using System;
using HarmonyLib;
using UnityEngine;

namespace GarneRiaSunRune
{
    // The postfixes make the clone follow GarneRia's own Canopy Rune for access and use the configured cost;
    // the daylight hooks run on every client.
    public static class Patches
    {
        internal static Piece OrigPiece;
        internal static Func<Player, Piece, bool> IsUnlockedOriginal;
        private static bool _failed;

        private static bool IsSunPiece(Piece piece)
        {
            if (piece == null) return false;
            string name = piece.gameObject.name;
            // Both the registered prefab and instances made from it count.
            return name == SunRunePlugin.SunName || name == SunRunePlugin.SunCloneName;
        }

        public static void IsUnlockablePostfix(Piece piece, ref bool __result)
        {
            // Only lifts false to true. Every other piece keeps GarneRia's answer.
            if (!__result && IsSunPiece(piece)) __result = true;
        }

        public static void IsUnlockedPostfix(Player player, Piece piece, ref bool __result)
        {
            if (!IsSunPiece(piece) || OrigPiece == null || IsUnlockedOriginal == null) return;
            // The Sun Rune is unlocked exactly when the Canopy Rune is.
            __result = IsUnlockedOriginal(player, OrigPiece);
        }

        public static void EnergyCostPostfix(Piece piece, ref float __result)
        {
            // An EnergyCost of 0 keeps GarneRia's own figure.
            if (IsSunPiece(piece) && SunRunePlugin.EnergyCost != null && SunRunePlugin.EnergyCost.Value > 0f)
                __result = SunRunePlugin.EnergyCost.Value;
        }

        // ---------------------------------------------------------------
        // Daylight: runs on every EnvMan.FixedUpdate
        // ---------------------------------------------------------------
        public static void EnvManFixedUpdatePrefix(EnvMan __instance)
        {
            // Once _failed is set, every daylight hook stays off for the rest of the session.
            if (_failed || __instance == null) return;
            try { Daylight.Tick(__instance); }
            catch (Exception e) { Fail(__instance, e); }
        }

        // While the rune holds the sky, the time-of-day triggers keep following the real clock.
        public static void UpdateTriggersPrefix(EnvMan __instance, ref float oldDayFraction, ref float newDayFraction)
        {
            // Does nothing unless the rune holds the sky, so the usual trigger calls are
            // untouched.
            if (_failed || __instance == null || !Daylight.Owning || ZNet.instance == null) return;
            try { Daylight.TriggerFractions(__instance, ref oldDayFraction, ref newDayFraction); }
            catch (Exception e) { Fail(__instance, e); }
        }

        // Unless gameplay is set to follow the rune, game logic keeps reading the real day fraction.
        public static void GetDayFractionPostfix(ref float __result)
        {
            // When gameplay follows the rune, the original result is returned unchanged.
            if (_failed || !Daylight.Owning || SunRunePlugin.GameplayFollowsRune.Value) return;
            __result = Daylight.GameplayFraction();
        }

        private static void Fail(EnvMan env, Exception e)
        {
            // Set before Release, so no hook re-enters Daylight afterwards.
            _failed = true;
            Daylight.Release(env);
            SunRunePlugin.Log.LogError("Sun Rune daylight disabled for this session after an error: " + e);
        }
    }
}
