using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LanvaLio;

// The ritual itself. As a placement ghost it shows the fortress where it will rise; as a
// placed piece it raises the fortress and then removes itself.
public class FortressRune : MonoBehaviour
{
    // How long a placed rune lives before it removes itself.
    private const float Lifetime = 2f;

    // One ghost per variant; only the one matching the current variant is shown.
    private readonly Transform[] _previews = new Transform[4];
    private readonly MeshRenderer[] _renderers = new MeshRenderer[4];

    private bool _ghost;
    private bool _done;
    private float _created;
    private ZNetView _nview;

    private void Awake()
    {
        // The game sets this while it builds a placement ghost, so it separates the ghost from a
        // placed piece.
        _ghost = ZNetView.m_forceDisableInit;
        for (int index = 0; index < 4; index++)
        {
            _previews[index] = transform.Find("Ghost_" + index);
            _renderers[index] = _previews[index] != null ? _previews[index].GetComponent<MeshRenderer>() : null;
        }
        if (_ghost) { ShowVariant(); return; }

        // The real engraving keeps no mesh of its own.
        for (int index = 0; index < 4; index++)
            if (_previews[index] != null) _previews[index].gameObject.SetActive(false);

        _created = Time.time;
        _nview = GetComponent<ZNetView>();
        try
        {
            // Raises only during a live placement by the owner. Copies loaded or seen by other
            // peers raise nothing and are removed later.
            if (Patches.GetPlayerPlacing() && _nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                // Set before Raise, so the rune is removed on the next Update even if raising
                // throws.
                _done = true;
                Raise();
            }
        }
        catch (Exception error)
        {
            _done = true;
            FortressPlugin.Log.LogError("Raising the fortress failed: " + error);
        }
    }

    private Transform ShowVariant()
    {
        int variant = FortressPlugin.CurrentVariant();
        for (int index = 0; index < 4; index++)
            if (_renderers[index] != null && _renderers[index].enabled != (index == variant))
                _renderers[index].enabled = index == variant;
        // CurrentVariant must lie in 0 to 3, or this index is out of range.
        return _previews[variant];
    }

    private void Update()
    {
        if (_ghost || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        // A rune that never raised is removed once its lifetime runs out.
        if (_done || Time.time - _created > Lifetime)
        {
            // Destroyed through ZNetScene so the networked object goes too.
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
        }
    }

    // The ghost's preview is posed by the same functions the placement uses, so it always
    // shows where the stone is about to land.
    private void LateUpdate()
    {
        if (!_ghost) return;
        Transform preview = ShowVariant();
        Blueprint plan = FortressPlugin.Plan(FortressPlugin.CurrentVariant());
        if (preview == null || plan == null) return;
        Vector3 pos;
        Quaternion rot;
        Layout.Pose(transform.position, transform.rotation, plan, out pos, out rot);
        preview.SetPositionAndRotation(pos, rot);
    }

    private void Raise()
    {
        int variant = FortressPlugin.CurrentVariant();
        Blueprint plan = FortressPlugin.Plan(variant);
        GameObject prefab = FortressPlugin.FortressPrefab(variant);
        if (prefab == null || plan == null)
        {
            FortressPlugin.Log.LogError("The fortress prefab is not ready; nothing was raised.");
            return;
        }
        Vector3 pos;
        Quaternion rot;
        Layout.Pose(transform.position, transform.rotation, plan, out pos, out rot);
        // The flag is read by the new fortress's FortressRiser.Awake during Instantiate. Clearing
        // it in finally keeps later spawns from rising, even if Instantiate throws.
        FortressRiser.PendingSeconds = FortressPlugin.RiseSeconds != null ? FortressPlugin.RiseSeconds.Value : 8f;
        FortressRiser.PendingRise = true;
        try { Instantiate(prefab, pos, rot); }
        finally { FortressRiser.PendingRise = false; }

        // The Capstone's destruction effect at the gate and the corners, each on the ground under it.
        MineRock5 capstone = FortressPlugin.CapstoneRock;
        if (capstone != null && capstone.m_destroyedEffect != null)
        {
            float half = plan.OuterHalfX;
            float back = plan.OuterHalfZ;
            // The first point is the aimed gate point, since the centre lies OuterHalfZ behind it.
            Vector3[] corners = new[]
            {
                new Vector3(0f, 0f, -back),
                new Vector3(-half, 0f, -back), new Vector3(half, 0f, -back),
                new Vector3(-half, 0f, back), new Vector3(half, 0f, back),
            };
            for (int index = 0; index < corners.Length; index++)
            {
                Vector3 spot = pos + rot * corners[index];
                float ground;
                // Without known ground the effect plays at the fortress's base height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out ground)) spot.y = ground;
                capstone.m_destroyedEffect.Create(spot, Quaternion.identity, null, 1f);
            }
        }
    }
}
