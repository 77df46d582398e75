/*
 * Adds a stamina-regeneration zone around each engraved Stamina Rune. Each enabled controller,
 * unless _ghost is set, lists itself in Live and, at most once a second, pushes the Glow setting
 * into its projector through a reflected setIntensity call. The UpdateStats prefix in Patches runs
 * Boost.Tick for the local player. Four times a second, Tick checks whether a listed rune is
 * within Radius both horizontally and vertically, then adds, updates or removes one status effect
 * built from a shared SE_Stats template. The other postfixes make the rune unlockable, tie its
 * unlocked state to the Canopy Rune, set its energy cost and register the effect in each ObjectDB.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GarneRiaStaminaRune
{
    // Sits on the cloned rune: lists itself while active and keeps the projector's brightness
    // in line with the Glow setting.
    public class StaminaRuneController : MonoBehaviour
    {
        /// <summary>
        /// Shared with Boost.Near, which walks it backwards and drops destroyed entries; while it
        /// is empty, Tick skips the distance scan.
        /// </summary>
        internal static readonly List<StaminaRuneController> Live = new List<StaminaRuneController>();

        // Filled by StaminaRunePlugin: RuneProjector.setIntensity and the projector component type.
        internal static MethodInfo SetIntensityMethod;
        internal static Type ProjectorType;

        /// <summary>
        /// Looked up only when a changed glow has to be applied, then cached.
        /// </summary>
        private Component _projector;
        private float _nextCheck;
        /// <summary>
        /// -1 lies outside the Glow range of 0 to 3, so the first Apply always pushes the
        /// brightness once.
        /// </summary>
        private float _appliedGlow = -1f;
        /// <summary>
        /// Set from ZNetView.m_forceDisableInit in Awake; when true the controller never joins
        /// Live, and Start and Update do nothing.
        /// </summary>
        private bool _ghost;

        private void Awake()
        {
            _ghost = ZNetView.m_forceDisableInit;
        }

        private void OnEnable()
        {
            // Contains keeps each controller in the list at most once.
            if (!_ghost && !Live.Contains(this))
            {
                Live.Add(this);
            }
        }

        private void OnDisable()
        {
            Live.Remove(this);
        }

        private void Start()
        {
            if (_ghost)
            {
                return;
            }
            Apply();
        }

        private void Update()
        {
            // Polling once a second lets a Glow change reach the projector within a second without
            // a reflective call every frame.
            if (_ghost || Time.time < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.time + 1f;
            Apply();
        }

        private void Apply()
        {
            try
            {
                // Falls back to the Glow default of 1.4 while the config entry is unbound.
                float glow = StaminaRunePlugin.Glow != null ? StaminaRunePlugin.Glow.Value : 1.4f;
                // _appliedGlow changes only after a successful Invoke, so an unchanged glow costs
                // nothing and a projector that is still missing is retried on the next check.
                if (glow != _appliedGlow && SetIntensityMethod != null && ProjectorType != null)
                {
                    if (_projector == null)
                    {
                        _projector = GetComponent(ProjectorType);
                    }
                    if (_projector != null)
                    {
                        SetIntensityMethod.Invoke(_projector, new object[] { glow });
                        _appliedGlow = glow;
                    }
                }
            }
            catch (Exception e)
            {
                // MethodInfo.Invoke wraps exceptions thrown by setIntensity in a
                // TargetInvocationException, so the inner one is logged to show the real cause.
                Exception cause = e.InnerException != null ? e.InnerException : e;
                StaminaRunePlugin.Log.LogWarning("Stamina Rune update failed: " + cause.GetType().Name +
                    ": " + cause.Message);
                // Replaces the one-second delay that Update set, so a lasting failure logs about
                // twice a minute instead of every second.
                _nextCheck = Time.time + 30f;
            }
        }
    }

    /// <summary>
    /// Holds the single effect template and the player who currently carries the effect, so the
    /// effect can be taken off that player on leaving, on a change of player, or at teardown.
    /// </summary>
    internal static class Boost
    {
        /// <summary>
        /// The effect appears or disappears at most a quarter second after the player crosses the
        /// radius.
        /// </summary>
        private const float CheckSeconds = 0.25f;

        internal static bool Inside { get { return _inside; } }

        private static SE_Stats _template;
        private static int _hash;
        private static float _nextCheck;
        private static bool _inside;
        private static Player _player;

        internal static void CreateEffect(Sprite icon)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = StaminaRunePlugin.EffectName;
            se.m_name = "Stamina Rune";
            se.m_tooltip = "The rune's power runs through you: stamina comes back fast.";
            se.m_icon = icon;
            se.m_ttl = 0f;
            se.m_staminaRegenMultiplier = StaminaRunePlugin.RegenMultiplier.Value;
            // Kept across scene loads because the same template is added to every later ObjectDB
            // and to the player.
            UnityEngine.Object.DontDestroyOnLoad(se);
            _template = se;
            // This hash of EffectName is the key for every later lookup, add and removal.
            _hash = se.NameHash();
        }

        // Adds the effect to the item database unless it is already there.
        internal static void Register(ObjectDB db)
        {
            // Checking by hash stops duplicates when setup and both ObjectDB postfixes reach the
            // same database.
            if (_template != null && db != null && db.m_StatusEffects != null &&
                db.GetStatusEffect(_hash) == null)
            {
                db.m_StatusEffects.Add(_template);
            }
        }

        internal static void Tick(Player player)
        {
            float now = Time.time;
            if (now < _nextCheck)
            {
                return;
            }
            _nextCheck = now + CheckSeconds;

            // When the local player object has changed, the effect is removed from the previous
            // one first.
            if (_player != null && !object.ReferenceEquals(_player, player))
            {
                Release();
            }

            // A dead player or one in an interior never counts as inside.
            bool inside = !player.IsDead() && !player.InInterior() &&
                StaminaRuneController.Live.Count > 0 && Near(player.transform.position);

            SEMan se = player.GetSEMan();
            // With no status manager or template nothing is added or removed, and Inside is
            // cleared so the prefix stops zeroing the regen timer.
            if (se == null || _template == null)
            {
                _inside = false;
                return;
            }

            if (inside)
            {
                // Keep the live instance's multiplier equal to the slider so changing it does not
                // wait for walking out and back in.
                float wanted = StaminaRunePlugin.RegenMultiplier.Value;
                _player = player;
                // The template is updated too, so the next add starts at the current value.
                _template.m_staminaRegenMultiplier = wanted;
                SE_Stats cur = se.GetStatusEffect(_hash) as SE_Stats;
                if (cur == null)
                {
                    // Added only when absent, so the effect never stacks.
                    se.AddStatusEffect(_template, false, 0, 0f, -1);
                }
                else if (cur.m_staminaRegenMultiplier != wanted)
                {
                    cur.m_staminaRegenMultiplier = wanted;
                }
            }
            else if (se.HaveStatusEffect(_hash))
            {
                // _player is cleared only here or in Release, so it always names the player who
                // was given the effect.
                se.RemoveStatusEffect(_hash, true);
                _player = null;
            }

            _inside = inside;
        }

        // Destroyed runes are dropped from the list as they are found.
        private static bool Near(Vector3 pos)
        {
            float radius = StaminaRunePlugin.Radius.Value;
            List<StaminaRuneController> list = StaminaRuneController.Live;
            // Iterating backwards keeps RemoveAt from skipping the next entry.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                StaminaRuneController c = list[i];
                if (c == null)
                {
                    list.RemoveAt(i);
                    continue;
                }
                Vector3 p = c.transform.position;
                // Height and horizontal distance are checked separately, like a cylinder. With
                // Radius 30, a rune 20 m away and 25 m below counts, but one 10 m away and 31 m
                // above does not.
                if (Mathf.Abs(p.y - pos.y) <= radius && Utils.DistanceXZ(p, pos) <= radius)
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Release()
        {
            try
            {
                // Uses the stored player, not the current local one, so the effect comes off
                // whoever received it.
                if (_player != null)
                {
                    SEMan se = _player.GetSEMan();
                    if (se != null && se.HaveStatusEffect(_hash))
                    {
                        se.RemoveStatusEffect(_hash, true);
                    }
                }
            }
            catch (Exception)
            {
                // Teardown may run while the player is being destroyed or the mod is unloading.
            }
            // Reset even if removal threw, so the next Tick starts from a clean state.
            _player = null;
            _inside = false;
        }
    }

    /// <summary>
    /// These patch bodies are attached by StaminaRunePlugin.Setup with explicit Patch calls, and
    /// each one recognises the rune by its prefab name.
    /// </summary>
    public static class Patches
    {
        internal static Piece OrigPiece;

        // GarneRia's own UnlockManager.isUnlocked, bound at setup.
        internal static Func<Player, Piece, bool> IsUnlockedOriginal;

        /// <summary>
        /// Once set, UpdateStatsPrefix returns at once for the rest of the session.
        /// </summary>
        private static bool _failed;

        private static bool IsOurPiece(Piece piece)
        {
            if (piece == null)
            {
                return false;
            }
            string n = piece.gameObject.name;
            // Matches both the prefab name and the name Unity gives an instantiated copy, so the
            // build-menu piece and placed runes both count.
            return n == StaminaRunePlugin.RuneName || n == StaminaRunePlugin.RuneCloneName;
        }

        // The Stamina Rune is always unlockable and counts as unlocked whenever the Canopy Rune is.
        public static void IsUnlockablePostfix(Piece piece, ref bool __result)
        {
            if (!__result && IsOurPiece(piece))
            {
                __result = true;
            }
        }

        public static void IsUnlockedPostfix(Player player, Piece piece, ref bool __result)
        {
            if (IsOurPiece(piece) && OrigPiece != null && IsUnlockedOriginal != null)
            {
                __result = IsUnlockedOriginal(player, OrigPiece);
            }
        }

        public static void EnergyCostPostfix(Piece piece, ref float __result)
        {
            // An EnergyCost of 0 leaves GarneRia's own result untouched.
            if (IsOurPiece(piece) && StaminaRunePlugin.EnergyCost != null &&
                StaminaRunePlugin.EnergyCost.Value > 0f)
            {
                __result = StaminaRunePlugin.EnergyCost.Value;
            }
        }

        public static void ObjectDBPostfix(ObjectDB __instance)
        {
            try
            {
                // Runs after both ObjectDB.Awake and CopyOtherDB; Register skips a database that
                // already holds the effect.
                Boost.Register(__instance);
            }
            catch (Exception e)
            {
                StaminaRunePlugin.Log.LogWarning(
                    "Could not list the Stamina Rune effect in the item database: " + e.Message);
            }
        }

        // Before every Player.UpdateStats of the local player: updates the rune effect and, inside
        // the rune, clears the stamina regeneration delay so stamina keeps coming back while used.
        public static void UpdateStatsPrefix(Player __instance, ref float ___m_staminaRegenTimer)
        {
            // Only the local player is handled, since Boost keeps one player in static state.
            if (_failed || __instance == null || !object.ReferenceEquals(__instance, Player.m_localPlayer))
            {
                return;
            }
            try
            {
                Boost.Tick(__instance);
                // Only a positive timer is reset, and turning RegenWhileUsing off leaves the
                // game's delay as it is.
                if (Boost.Inside && StaminaRunePlugin.RegenWhileUsing.Value && ___m_staminaRegenTimer > 0f)
                {
                    ___m_staminaRegenTimer = 0f;
                }
            }
            catch (Exception e)
            {
                // A single failure turns the prefix off for good and removes the effect, so the
                // error is logged once instead of every frame.
                _failed = true;
                Boost.Release();
                StaminaRunePlugin.Log.LogError("Stamina Rune disabled for this session after an error: " + e);
            }
        }
    }
}
