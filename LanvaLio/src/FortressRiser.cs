using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace LanvaLio;

// Raises a freshly placed fortress out of the ground. The rise is timed by the network
// clock stamped into the object's ZDO, so every peer shows it at the same height.
// Driven off Update rather than a coroutine.
public class FortressRiser : MonoBehaviour
{
    /// <summary>
    /// These keys are stored in saved and shared ZDOs; renaming them stops the rise on other peers.
    /// </summary>
    private const string KeyStart = "cylevel_fortress_rise_ms";
    private const string KeyLength = "cylevel_fortress_rise_len";
    // The dust stops emitting in the last 1.5 s of the rise.
    private const float DustTail = 1.5f;

    // Set by FortressRune.Raise immediately before it instantiates a copy, so only a newly
    // raised fortress gets the stamp and performs the rise.
    internal static bool PendingRise;
    internal static float PendingSeconds = 8f;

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

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        if (_nview == null || _nview.GetZDO() == null || ZNet.instance == null) { enabled = false; return; }

        ZDO zdo = _nview.GetZDO();
        // Only the owner stamps, and it clears the flag so exactly one copy is stamped.
        if (PendingRise && _nview.IsOwner())
        {
            PendingRise = false;
            // Network time is stored in whole milliseconds as a long.
            zdo.Set(KeyStart, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            zdo.Set(KeyLength, Mathf.Clamp(PendingSeconds, 1f, 30f));
        }

        long startMs = zdo.GetLong(KeyStart, 0L);
        _home = transform.position;
        // No stamp means a loaded or plainly spawned fortress, which stays where it is.
        if (startMs <= 0L) { enabled = false; return; } // a saved or spawned fortress is simply there

        _start = startMs / 1000.0;
        _length = Mathf.Clamp(zdo.GetFloat(KeyLength, 8f), 1f, 30f);
        // A rise already over, e.g. after a late join, leaves the fortress at its home position.
        if (ZNet.instance.GetTimeSeconds() >= _start + _length) { enabled = false; return; }
        Blueprint plan = FortressPlugin.Plan(Variant);
        // Without a blueprint the fallback depth of 17 is used.
        _depth = plan != null ? plan.RiseDepth : 17f;
        _rising = true;

        // The static mesh colliders are switched off while a kinematic rigidbody is added,
        // then switched back on, so the structure can be moved.
        List<MeshCollider> own = new List<MeshCollider>();
        // Adding a rigidbody next to enabled non-convex colliders is not allowed before it is
        // kinematic, so they are switched off around the change.
        foreach (MeshCollider collider in GetComponentsInChildren<MeshCollider>())
            if (collider.enabled && !collider.convex)
            { collider.enabled = false; own.Add(collider); }
        _body = gameObject.AddComponent<Rigidbody>();
        _body.isKinematic = true;
        _body.useGravity = false;
        _body.interpolation = RigidbodyInterpolation.None;
        foreach (MeshCollider collider in own) collider.enabled = true;

        SpawnDust();
        // The first step runs at once, so the fortress is never drawn at full height before it
        // sinks.
        Step();
    }

    private void Update()
    {
        if (!_rising) { enabled = false; return; }
        Step();
    }

    // One step of the rise, derived from the network time.
    private void Step()
    {
        try
        {
            // Without a network clock the rise counts as finished, so Step calls Finish.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : _start + _length;
            float progress = Mathf.Clamp01((float)((now - _start) / _length));
            // The stone leaves the ground fast and settles in.
            float ease = 1f - (1f - progress) * (1f - progress);
            // E.g. progress 0.5 gives ease 0.75, so the stone sits 0.25 × 17 = 4.25 m below home.
            transform.position = _home - Vector3.up * ((1f - ease) * _depth);
            if (!_dustStopped && (_start + _length) - now < DustTail) StopDust();
            if (progress >= 1f) Finish();
        }
        catch (System.Exception error)
        {
            FortressPlugin.Log.LogWarning("Fortress rise stopped early: " + error.Message);
            Finish();
        }
    }

    private void Finish()
    {
        transform.position = _home;
        _rising = false;
        StopDust();
        if (_body != null) { Destroy(_body); _body = null; } // back to a static building
        enabled = false;
    }

    // One dust cloud at each of the blueprint's dust points, on the ground under it. The
    // clouds are destroyed by this object, so a fortress destroyed mid-rise leaves none behind.
    private void SpawnDust()
    {
        GameObject template = FortressPlugin.DustTemplate;
        Blueprint plan = FortressPlugin.Plan(Variant);
        if (template == null || plan == null || ZNet.instance == null) return;
        float alive = (float)(_start + _length - ZNet.instance.GetTimeSeconds());
        // With under 2 s left no dust is spawned.
        if (alive < 2f) return;
        try
        {
            Quaternion rot = transform.rotation;
            for (int index = 0; index < plan.DustPoints.Count; index++)
            {
                Vector3 spot = _home + rot * plan.DustPoints[index];
                float ground;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out ground)) spot.y = ground;
                GameObject instance = Instantiate(template, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                // As a backstop each cloud destroys itself 8 s after the rise would end.
                Destroy(instance, alive + 8f);
                _dust.Add(instance);
            }
        }
        catch (System.Exception error)
        {
            FortressPlugin.Log.LogWarning("Fortress dust unavailable: " + error.Message);
        }
    }

    private void StopDust()
    {
        _dustStopped = true;
        for (int index = 0; index < _dust.Count; index++)
        {
            if (_dust[index] == null) continue;
            // StopEmitting lets particles already in the air fade out naturally.
            foreach (ParticleSystem system in _dust[index].GetComponentsInChildren<ParticleSystem>())
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    /// <summary>
    /// Clearing up here also removes clouds whose fortress is destroyed before the rise ends.
    /// </summary>
    private void OnDestroy()
    {
        for (int index = 0; index < _dust.Count; index++)
            if (_dust[index] != null) Destroy(_dust[index]);
        _dust.Clear();
    }
}
