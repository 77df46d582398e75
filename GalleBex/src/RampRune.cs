/*
 * Drives the ramp rune in two roles, chosen in Awake. As a placement ghost, it keeps only the
 * current variant's silhouette visible. Each LateUpdate moves that silhouette to the pose
 * Layout.Pose derives from the ghost's transform. As a placed object owned by the placing player,
 * it instantiates the variant's ramp prefab with a pending rise for RampRiser and plays rock-break
 * effects around the footprint. Its owner then destroys it. RampDamageGuard, found alongside a
 * MineRock5, compares the chunk count in the rock's saved health with its own. On the owner it
 * rewrites a mismatched save to full health in the expected shape.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace GalleBex
{
    /// <summary>
    /// Carried by the placement ghost and by the placed rune. On the ghost it shows the
    /// silhouette of the current variant, posed where the ramp will stand. The placed rune
    /// raises the ramp prefab in the same pose and then removes itself.
    /// </summary>
    public class RampRune : MonoBehaviour
    {
        private bool _ghost;
        private bool _done;
        private float _created;
        private ZNetView _nview;

        // One silhouette per variant, shown one at a time.
        private Transform[] _previews;
        private MeshRenderer[] _renderers;

        private void Awake()
        {
            // True only when the object is created while ZNetView.m_forceDisableInit is set.
            _ghost = ZNetView.m_forceDisableInit;
            int n = RampPlugin.Plans.Length;
            _previews = new Transform[n];
            _renderers = new MeshRenderer[n];
            for (int i = 0; i < n; i++)
            {
                // Silhouettes are children named Ghost_ plus the plan index. A missing child
                // leaves null entries, which later steps skip.
                _previews[i] = transform.Find("Ghost_" + i);
                _renderers[i] = _previews[i] != null ? _previews[i].GetComponent<MeshRenderer>() : null;
            }

            if (_ghost)
            {
                ShowVariant();
                return;
            }

            for (int i = 0; i < n; i++)
            {
                if (_previews[i] != null)
                {
                    _previews[i].gameObject.SetActive(false);
                }
            }

            _created = Time.time;
            _nview = GetComponent<ZNetView>();

            try
            {
                // Only the owner of a rune created while the reflected placing flag is set raises
                // a ramp. Any other copy raises nothing.
                if (Patches.GetPlayerPlacing() && _nview != null && _nview.IsValid() && _nview.IsOwner())
                {
                    _done = true;
                    Raise();
                }
            }
            catch (Exception ex)
            {
                // _done is set even on failure, so Update removes the rune.
                _done = true;
                RampPlugin.Log.LogError("Raising the ramp failed: " + ex);
            }
        }

        // Shows only the current variant's silhouette and returns it.
        private Transform ShowVariant()
        {
            int v = RampPlugin.CurrentVariant();
            for (int i = 0; i < _renderers.Length; i++)
            {
                // The silhouettes stay active and are shown or hidden through their renderers,
                // which are touched only when their state differs.
                if (_renderers[i] != null && _renderers[i].enabled != (i == v))
                {
                    _renderers[i].enabled = i == v;
                }
            }
            return _previews[v];
        }

        private void Update()
        {
            if (_ghost || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            // The owner removes the rune once it has raised the ramp, or after 2 seconds in any
            // case. It goes through ZNetScene when a scene exists, otherwise directly.
            if (_done || Time.time - _created > 2f)
            {
                if (ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(gameObject);
                }
                else
                {
                    Destroy(gameObject);
                }
            }
        }

        // The silhouette follows the ghost at the end of the frame.
        private void LateUpdate()
        {
            if (!_ghost)
            {
                return;
            }
            Transform sil = ShowVariant();
            if (sil == null)
            {
                return;
            }
            Vector3 pos; Quaternion rot;
            Layout.Pose(transform.position, transform.rotation, out pos, out rot);
            sil.SetPositionAndRotation(pos, rot);
        }

        private void Raise()
        {
            int v = RampPlugin.CurrentVariant();
            Blueprint plan = RampPlugin.Plan(v);
            GameObject prefab = RampPlugin.RampPrefab(v);
            if (prefab == null || plan == null)
            {
                RampPlugin.Log.LogError("The ramp prefab is not ready; nothing was raised.");
                return;
            }

            Vector3 pos; Quaternion rot;
            Layout.Pose(transform.position, transform.rotation, out pos, out rot);

            // The riser on the new ramp reads these while the ramp is being instantiated.
            RampRiser.PendingSeconds = RampPlugin.RiseSeconds != null ? RampPlugin.RiseSeconds.Value : 8f;
            RampRiser.PendingRise = true;
            try
            {
                // Unity runs the new ramp's Awake inside this call, so its RampRiser reads the
                // pending values here.
                UnityEngine.Object.Instantiate(prefab, pos, rot);
            }
            finally
            {
                // Cleared in finally so a failed instantiate cannot leave the flag set for the
                // next object whose Awake reads it.
                RampRiser.PendingRise = false;
            }

            // Dust at the foot of the ramp and along both sides, using the capstone rock's destroyed effect.
            MineRock5 rock = RampPlugin.CapstoneRock;
            if (rock != null && rock.m_destroyedEffect != null)
            {
                // Five spots in the ramp's frame, 2 to each side. With End 10 they are (0, 0, 0),
                // (±2, 0, 5) and (±2, 0, 10). Each is turned and moved by the ramp pose, then
                // dropped to ground height when one is known.
                float hw = 2f;
                float lg = plan.End;
                Vector3[] spots = new[]
                {
                    new Vector3(0f, 0f, 0f), new Vector3(-hw, 0f, lg * 0.5f), new Vector3(hw, 0f, lg * 0.5f),
                    new Vector3(-hw, 0f, lg), new Vector3(hw, 0f, lg)
                };
                for (int i = 0; i < spots.Length; i++)
                {
                    Vector3 p = pos + rot * spots[i];
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h))
                    {
                        p.y = h;
                    }
                    rock.m_destroyedEffect.Create(p, Quaternion.identity, null, 1f, -1, ZDOID.None);
                }
            }
        }
    }

    /// <summary>
    /// Restores a ramp's saved rock damage whole when its chunk count no longer matches
    /// the ramp's current shape.
    /// </summary>
    public class RampDamageGuard : MonoBehaviour
    {
        /// <summary>
        /// Number of rock chunks in this ramp's current shape. A saved health list of any other
        /// length is replaced.
        /// </summary>
        public int ChunkCount;

        private ZNetView _nview;
        private float _next;
        /// <summary>
        /// Revision last examined. The initial uint.MaxValue keeps a fresh guard from treating its
        /// first look as already done.
        /// </summary>
        private uint _seenRevision = uint.MaxValue;
        private bool _seenOwner;
        private bool _ok;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Check(false);
        }

        private void Update()
        {
            if (Time.time < _next)
            {
                return;
            }
            // While enabled, the guard polls every 2 seconds. It disables itself once the save
            // matches or after a repair, but RepairNow still works because the damage prefix calls
            // it directly.
            _next = Time.time + 2f;
            Check(false);
        }

        internal void RepairNow()
        {
            Check(true);
        }

        private void Check(bool beforeHit)
        {
            try
            {
                if (_nview == null || !_nview.IsValid())
                {
                    enabled = false;
                    return;
                }
                ZDO zdo = _nview.GetZDO();
                uint rev = zdo.DataRevision;
                bool owner = _nview.IsOwner();
                // Skips when the ZDO's data has not changed since the last look. The exception is
                // a last look that found a mismatch, when either a hit is coming or ownership
                // changed. That way a client that saw the mismatch as non-owner repairs once it
                // becomes owner.
                if (rev == _seenRevision && !(_ok == false && (beforeHit || owner != _seenOwner)))
                {
                    return;
                }
                _seenRevision = rev;
                _seenOwner = owner;

                // Work out how many chunks this ramp should have from the saved value itself, not from any assumption.
                string raw = zdo.GetString(ZDOVars.s_health, "");
                int savedCount = -1;
                if (!string.IsNullOrEmpty(raw))
                {
                    try
                    {
                        // The saved value is base64 of a ZPackage whose first int is the chunk
                        // count. An unreadable value leaves -1, which does not match a real count.
                        savedCount = new ZPackage(Convert.FromBase64String(raw)).ReadInt();
                    }
                    catch (Exception)
                    {
                    }
                }
                // An empty value means no damage was saved, and it is accepted.
                _ok = string.IsNullOrEmpty(raw) || savedCount == ChunkCount;
                if (_ok)
                {
                    enabled = false;
                    return;
                }
                // Only the owner writes; other clients wait for its fix or for a later change of
                // ownership.
                if (!owner)
                {
                    return;
                }
                MineRock5 rock = GetComponent<MineRock5>();
                float health = rock != null ? rock.m_health : 30f;
                float levelMultiplier = Game.instance != null ? Game.instance.m_worldLevelMineHPMultiplier : 0f;
                // Full chunk health scales with world level: health 30, world level 2 and
                // multiplier 0.5 give 30 + 2 × 30 × 0.5 = 60. Without a Game instance the
                // multiplier is 0 and full equals health.
                float full = health + Game.m_worldLevel * health * levelMultiplier;
                ZPackage package = new ZPackage();
                package.Write(ChunkCount);
                // Writes the count, then that many equal floats, matching what the reader above
                // expects.
                for (int i = 0; i < ChunkCount; i++)
                {
                    package.Write(full);
                }
                zdo.Set(ZDOVars.s_health, Convert.ToBase64String(package.GetArray()));
                // Records the revision its own write produced, so later checks do not take that
                // write for a new change.
                _seenRevision = zdo.DataRevision;
                _ok = true;
                enabled = false;
                RampPlugin.Log.LogInfo("A ramp raised by an older version of the add-on was restored whole in the new rock shape.");
            }
            catch (Exception ex)
            {
                RampPlugin.Log.LogWarning("Could not check a ramp's saved damage: " + ex.Message);
                enabled = false;
            }
        }

    }
}
