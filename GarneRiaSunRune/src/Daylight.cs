using UnityEngine;

namespace GarneRiaSunRune
{
    // Which day fraction the local player reads. Never touches world or ZNet state.
    internal static class Daylight
    {
        private static float _blend;          // 0 = real time, 1 = the rune's time
        private static bool _owning;          // we have claimed m_debugTimeOfDay
        private static float _real;           // real time of day, cached for the postfix
        private static EnvMan _env;           // environment the claimed state belongs to
        /// <summary>
        /// -1 lies outside 0 to 1, so no value matches before the first write.
        /// </summary>
        private static float _lastWritten = -1f;
        private static float _lastTriggerReal = -1f;

        internal static bool Owning { get { return _owning; } }

        // What the real clock reads right now, rescaled to the game's day fraction.
        internal static float RealFraction(EnvMan env)
        {
            // A day length of zero or less falls back to 1800, which avoids dividing by zero.
            long len = env.m_dayLengthSec > 0 ? env.m_dayLengthSec : 1800;
            double seconds = ZNet.instance.GetTimeSeconds();
            // For example, a 1800 s day at 4050 s gives 450 / 1800 = 0.25 before rescaling.
            float fraction = Mathf.Clamp01((float)((seconds % len) / len));
            return Rescale(fraction);
        }

        internal static float GameplayFraction()
        {
            return _real;
        }

        internal static void TriggerFractions(EnvMan env, ref float oldFraction, ref float newFraction)
        {
            float real = RealFraction(env);
            // The first call after a reset passes the real value as both old and new, so triggers
            // see no jump.
            oldFraction = _lastTriggerReal < 0f ? real : _lastTriggerReal;
            newFraction = real;
            _lastTriggerReal = real;
        }

        private static float Rescale(float f)
        {
            // Real 0.15 to 0.85 becomes 0.25 to 0.75. For example 0.5 stays 0.5, 0.1 becomes 0.167
            // and 0.9 becomes 0.833.
            if (f >= 0.15f && f <= 0.85f) return 0.25f + (f - 0.15f) / 0.7f * 0.5f;   // day
            if (f < 0.5f) return f / 0.15f * 0.25f;                                    // early night 0->0.15
            return 0.75f + (f - 0.85f) / 0.15f * 0.25f;                                // late night 0.85->1
        }

        // True when any live rune lies within the configured radius of pos; destroyed entries are dropped.
        private static bool Inside(Vector3 pos)
        {
            // Evaluated on the fly, so a config change is honoured with no rescan.
            float radius = SunRunePlugin.Radius.Value;
            var live = SunRuneController.Live;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var rune = live[i];
                if (rune == null) { live.RemoveAt(i); continue; }
                if (Utils.DistanceXZ(rune.transform.position, pos) <= radius) return true;
            }
            return false;
        }

        internal static void Tick(EnvMan env)
        {
            // A different EnvMan resets all state. The old environment's flag is left alone.
            if (!System.Object.ReferenceEquals(env, _env))
            {
                _env = env;
                _owning = false;
                _blend = 0f;
                _lastWritten = -1f;
                _lastTriggerReal = -1f;
            }

            if (ZNet.instance == null)
            {
                Release(env);
                return;
            }

            float dt = Time.fixedDeltaTime;
            Player player = Player.m_localPlayer;

            // Number-first: the scan only runs when there is something to find.
            var live = SunRuneController.Live;
            bool inside = player != null && live.Count > 0 && Inside(player.transform.position);
            // Stops only once outside and fully faded back to real time.
            if (!inside && _blend <= 0f)
            {
                Release(env);
                return;
            }

            // A debug time taken by someone else is theirs to hold.
            if (!_owning && env.m_debugTimeOfDay) return;

            // Our write was cleared or changed by someone else: let go.
            if (_owning && (!env.m_debugTimeOfDay || env.m_debugTime != _lastWritten))
            {
                _owning = false;
                _blend = 0f;
                return;
            }

            // For example, 4 s at a fixed step of 0.02 s takes 200 steps from 0 to 1.
            float transition = Mathf.Max(0.5f, SunRunePlugin.TransitionSeconds.Value);
            _blend = Mathf.Clamp01(_blend + (inside ? 1f : -1f) * dt / transition);
            if (_blend <= 0f)
            {
                Release(env);
                return;
            }

            _real = RealFraction(env);
            float target = SunRunePlugin.TimeOfDay.Value;      // 0.5 = noon
            if (SunRunePlugin.GameplayFollowsRune.Value) target = Mathf.Clamp(target, 0.5f, 0.7f);   // keep beds working
            // Blended as angles so the shorter way round midnight is taken. Real 0.1 with target
            // 0.7 at blend 0.5 gives 36° toward 252°, going back 72° to 324°, which is 0.9.
            float value = _blend >= 1f ? target : Mathf.Repeat(Mathf.LerpAngle(_real * 360f, target * 360f, _blend), 360f) / 360f;

            _owning = true;
            env.m_debugTimeOfDay = true;
            env.m_debugTime = value;
            // Recorded so the next Tick can spot a value changed by someone else.
            _lastWritten = value;
        }

        internal static void Release(EnvMan env)
        {
            // The flag is cleared only when this class set it.
            if (_owning && env != null) env.m_debugTimeOfDay = false;
            _owning = false;
            _blend = 0f;
            _lastWritten = -1f;
            _lastTriggerReal = -1f;
        }

        // Hands the current environment back to the real time.
        internal static void Release()
        {
            Release(EnvMan.instance);
        }
    }
}
