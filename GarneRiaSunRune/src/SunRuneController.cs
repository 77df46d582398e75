using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GarneRiaSunRune
{
    // Sits on the clone: tracks the live runes and keeps the glyph's brightness in step with the config.
    public class SunRuneController : MonoBehaviour
    {
        internal static MethodInfo SetIntensityMethod;
        internal static Type ProjectorType;

        internal static readonly List<SunRuneController> Live = new List<SunRuneController>();

        private Component _projector;
        /// <summary>
        /// -1 is outside the glow range of 0 to 3, so the first Apply always sets the brightness.
        /// </summary>
        private float _appliedGlow = -1f;
        private float _nextCheck;
        private bool _ghost;    // instantiated with ZNetView init disabled

        void Awake()
        {
            // Read during Awake. An object instantiated with network init disabled never counts as
            // a live rune and never sets the glow.
            _ghost = ZNetView.m_forceDisableInit;
        }

        void OnEnable()
        {
            // Contains stops a disable and re-enable cycle from listing the same rune twice.
            if (!_ghost && !Live.Contains(this)) Live.Add(this);
        }

        void OnDisable()
        {
            Live.Remove(this);
        }

        void Start()
        {
            if (!_ghost) Apply();
        }

        // Re-reads the glow once a second (cheap; catches config changes) and looks the projector up again if it is gone.
        void Update()
        {
            if (_ghost || Time.time < _nextCheck) return;
            _nextCheck = Time.time + 1f;
            Apply();
        }

        private void Apply()
        {
            try
            {
                float glow = SunRunePlugin.Glow != null ? SunRunePlugin.Glow.Value : 1.5f;
                if (glow != _appliedGlow && SetIntensityMethod != null && ProjectorType != null)
                {
                    if (_projector == null) _projector = GetComponent(ProjectorType);
                    if (_projector != null)
                    {
                        SetIntensityMethod.Invoke(_projector, new object[] { glow });
                        _appliedGlow = glow;
                    }
                }
            }
            catch (Exception e)
            {
                // MethodInfo.Invoke wraps the callee's exception in TargetInvocationException, so
                // it is unwrapped for the log.
                Exception ex = e.InnerException != null ? e.InnerException : e;
                SunRunePlugin.Log.LogWarning("Sun Rune update failed: " + ex.GetType().Name + ": " + ex.Message);
                // After a failure the next attempt waits 30 seconds instead of one.
                _nextCheck = Time.time + 30f;
            }
        }
    }
}
