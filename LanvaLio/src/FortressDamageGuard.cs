using System;
using UnityEngine;

namespace LanvaLio;

// Makes sure a fortress's saved rock health has one entry per chunk, and rebuilds it at
// full health when it does not.
public class FortressDamageGuard : MonoBehaviour
{
    public int ChunkCount;

    private ZNetView _nview;
    /// <summary>
    /// Starts at a value no revision matches, so the first check always scans.
    /// </summary>
    private uint _seenRevision = uint.MaxValue;
    private float _next;
    private bool _seenOwner;
    private bool _ok;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        Check(false);
    }

    private void Update()
    {
        // Checked every two seconds.
        if (Time.time < _next) return;
        _next = Time.time + 2f;
        Check(false);
    }

    // Called from the Harmony prefix on MineRock5.RPC_Damage, so a stale saved health is
    // repaired before the hit is applied.
    internal void RepairNow()
    {
        Check(beforeHit: true);
    }

    private void Check(bool beforeHit)
    {
        try
        {
            if (_nview == null || !_nview.IsValid()) { enabled = false; return; }
            // Rescans only on a new revision, an owner change, or a hit.
            ZDO zdo = _nview.GetZDO();
            uint revision = zdo.DataRevision;
            bool owner = _nview.IsOwner();
            // Skipped when the revision is unchanged and either the health is already fine, or
            // this is no hit and ownership is unchanged.
            if (revision == _seenRevision && (_ok || (!beforeHit && owner == _seenOwner))) return;
            _seenRevision = revision;
            _seenOwner = owner;

            string encoded = zdo.GetString(ZDOVars.s_health, "");
            int stored = -1;
            if (!string.IsNullOrEmpty(encoded))
            {
                // The first int is the entry count. An undecodable value leaves -1, which counts
                // as a mismatch.
                try { stored = new ZPackage(Convert.FromBase64String(encoded)).ReadInt(); }
                catch (Exception) { }
            }
            // An empty health string means the rock was never damaged and needs no repair.
            _ok = string.IsNullOrEmpty(encoded) || stored == ChunkCount;
            if (_ok) { enabled = false; return; }

            // Only the owner may write.
            if (!owner) return;
            MineRock5 rock = GetComponent<MineRock5>();
            float baseHealth = rock != null ? rock.m_health : 30f;
            float levelMultiplier = Game.instance != null ? Game.instance.m_worldLevelMineHPMultiplier : 0f;
            // E.g. base 30, world level 2, multiplier 0.5: 30 + 2 × 30 × 0.5 = 60 per chunk.
            float fullHealth = baseHealth + Game.m_worldLevel * baseHealth * levelMultiplier;
            ZPackage rebuilt = new ZPackage();
            rebuilt.Write(ChunkCount);
            for (int index = 0; index < ChunkCount; index++) rebuilt.Write(fullHealth);
            zdo.Set(ZDOVars.s_health, Convert.ToBase64String(rebuilt.GetArray()));
            // Records the revision of its own write, so the write does not trigger another scan.
            _seenRevision = zdo.DataRevision;
            _ok = true;
            enabled = false;
            FortressPlugin.Log.LogInfo("A fortress raised by an older version of the add-on was restored whole in the new rock shape.");
        }
        catch (Exception error)
        {
            FortressPlugin.Log.LogWarning("Could not check a fortress's saved damage: " + error.Message);
            enabled = false; // once, not every check, for the same condition
        }
    }
}
