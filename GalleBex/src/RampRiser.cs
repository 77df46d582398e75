/*
 * Raises a placed ramp from below its resting position. Every client is driven by a start time and
 * length stored on the ramp's ZDO. The placer's copy writes those values in Awake while the static
 * PendingRise flag is set during instantiation. Each copy then computes its height in Step from
 * network time and eases toward rest. Finish snaps it to rest and removes the temporary kinematic
 * body. Dust objects are spawned at the start, told to stop emitting near the end, and destroyed
 * with the component.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalleBex
{
    /// <summary>
    /// Raises a freshly placed ramp out of the ground. The start time and length of the rise are saved
    /// with the ramp, so every client computes the same height from them.
    /// </summary>
    public class RampRiser : MonoBehaviour
    {
        private const string KeyStart = "cylevel_ramp_rise_ms";
        private const string KeyLength = "cylevel_ramp_rise_len";

        /// <summary>
        /// Static hand-off from the code that instantiates the ramp. Unity runs Awake inside
        /// Instantiate, so the flag must be set just before that call and cleared just after.
        /// </summary>
        internal static bool PendingRise;
        internal static float PendingSeconds = 8f;

        /// <summary>
        /// Index of the plan this ramp was built from; it picks the rise depth and the dust points.
        /// </summary>
        public int Variant;

        private ZNetView _nview;
        private Vector3 _home;
        private double _start;
        private float _length;
        private float _depth;
        private bool _rising;
        private bool _dustStopped;
        private Rigidbody _body;
        private readonly List<GameObject> _dust = new List<GameObject>();
        private const float DustTail = 1.5f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview == null || _nview.GetZDO() == null || ZNet.instance == null)
            {
                enabled = false;
                return;
            }
            ZDO zdo = _nview.GetZDO();
            // Only the owner with a pending rise writes the keys, and the flag is cleared at once
            // so no later object picks it up. The start is stored in whole milliseconds and the
            // length clamped to 1 to 30 seconds.
            if (PendingRise && _nview.IsOwner())
            {
                PendingRise = false;
                // The start and length of the rise are saved with the ramp.
                zdo.Set(KeyStart, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
                zdo.Set(KeyLength, Mathf.Clamp(PendingSeconds, 1f, 30f));
            }
            long startMs = zdo.GetLong(KeyStart, 0L);
            // The prefab is instantiated at its final pose, so the current position is the resting
            // point the ramp rises to.
            _home = transform.position;
            // A ramp without a saved rise stays standing where it was put.
            if (startMs <= 0L)
            {
                enabled = false;
                return;
            }
            _start = startMs / 1000.0;
            _length = Mathf.Clamp(zdo.GetFloat(KeyLength, 8f), 1f, 30f);
            // A rise that has already ended leaves the ramp where it is, with no body and no dust.
            if (ZNet.instance.GetTimeSeconds() >= _start + _length)
            {
                enabled = false;
                return;
            }
            Blueprint plan = RampPlugin.Plan(Variant);
            _depth = plan != null ? plan.RiseDepth : Geo.Footing + Geo.Heights[Geo.Heights.Length - 1] + 1f;
            _rising = true;

            // Non-convex colliders are switched off while the kinematic body is added, then back on.
            List<MeshCollider> hidden = new List<MeshCollider>();
            // Unity does not accept non-convex mesh colliders on a non-kinematic body, and a body
            // is non-kinematic when first added. Such colliders are therefore hidden until
            // isKinematic is set.
            foreach (MeshCollider mc in GetComponentsInChildren<MeshCollider>())
            {
                if (mc.enabled && !mc.convex)
                {
                    mc.enabled = false;
                    hidden.Add(mc);
                }
            }

            _body = gameObject.AddComponent<Rigidbody>();
            _body.isKinematic = true;
            _body.useGravity = false;
            _body.interpolation = RigidbodyInterpolation.None;
            foreach (MeshCollider mc in hidden)
            {
                mc.enabled = true;
            }
            SpawnDust();
            // Moves the ramp to its current depth at once, so it is not drawn at rest for a frame.
            Step();
        }

        private void Update()
        {
            if (!_rising)
            {
                enabled = false;
                return;
            }
            Step();
        }

        private void Step()
        {
            try
            {
                // Everyone computes the position from the saved start time, so a client joining during the rise sees it where it belongs.
                double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : _start + _length;
                // If the network is gone, now counts as the end, which finishes the rise. Progress
                // p runs from 0 to 1, and e = 1 - (1 - p)² eases out. In an 8-second rise, 2 s in
                // gives p = 0.25 and e = 0.4375, leaving the ramp 0.5625 of its depth below rest.
                // At 4 s it is 0.25 of the depth below.
                float p = Mathf.Clamp01((float)((now - _start) / _length));
                float e = 1f - (1f - p) * (1f - p);
                transform.position = _home - Vector3.up * ((1f - e) * _depth);
                // Emission stops once less than DustTail remains; _dustStopped makes this happen
                // once.
                if (!_dustStopped && (_start + _length - now) < DustTail)
                {
                    StopDust();
                }
                if (p >= 1f)
                {
                    Finish();
                }
            }
            catch (Exception ex)
            {
                // Any error ends the rise with the ramp at rest rather than partway up.
                RampPlugin.Log.LogWarning("Ramp rise stopped early: " + ex.Message);
                Finish();
            }
        }

        private void Finish()
        {
            transform.position = _home;
            _rising = false;
            StopDust();
            if (_body != null)
            {
                Destroy(_body);
                _body = null;
            }
            enabled = false;
        }

        /// <summary>Puts dust at the plan's dust points, on the ground, for the rest of the rise.</summary>
        private void SpawnDust()
        {
            GameObject template = RampPlugin.DustTemplate;
            Blueprint plan = RampPlugin.Plan(Variant);
            if (template == null || plan == null || ZNet.instance == null)
            {
                return;
            }
            float remaining = (float)(_start + _length - ZNet.instance.GetTimeSeconds());
            // With less than two seconds left, no dust is made.
            if (remaining < 2f)
            {
                return;
            }
            try
            {
                Quaternion turn = transform.rotation;
                for (int i = 0; i < plan.DustPoints.Count; i++)
                {
                    Vector3 p = _home + turn * plan.DustPoints[i];
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h))
                    {
                        p.y = h;
                    }
                    GameObject d = UnityEngine.Object.Instantiate(template, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    // Each dust object outlives the rise by 8 seconds so emitted particles can
                    // fade. OnDestroy removes any still alive if the ramp goes first.
                    UnityEngine.Object.Destroy(d, remaining + 8f);
                    _dust.Add(d);
                }
            }
            catch (Exception ex)
            {
                RampPlugin.Log.LogWarning("Ramp dust unavailable: " + ex.Message);
            }
        }

        /// <summary>Shuts the puffs off and leaves the fading bursts to their own lifetimes.</summary>
        private void StopDust()
        {
            _dustStopped = true;
            for (int i = 0; i < _dust.Count; i++)
            {
                if (_dust[i] == null)
                {
                    continue;
                }
                ParticleSystem[] systems = _dust[i].GetComponentsInChildren<ParticleSystem>();
                for (int j = 0; j < systems.Length; j++)
                {
                    // StopEmitting keeps live particles until their own lifetime ends.
                    systems[j].Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        private void OnDestroy()
        {
            for (int i = 0; i < _dust.Count; i++)
            {
                if (_dust[i] != null)
                {
                    UnityEngine.Object.Destroy(_dust[i]);
                }
            }
            _dust.Clear();
        }
    }
}
