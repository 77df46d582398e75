/*
 * A component on each sentinel piece. On the peer that owns the piece's network object,
 * FixedUpdate picks the nearest hostile, awake, visible character and fires volleys that lead a
 * moving target and allow for the projectile's drop. The chosen target is broadcast by RPC, so
 * every peer's Update turns the orb toward it, while the bob and flicker run locally. The time of
 * the last shot is kept on the shared network object, so the cooldown carries over if another peer
 * takes ownership. The static _nextErrorLog is shared by all turrets and limits their warnings to
 * one a minute.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GarneRiaSentinels
{
    public class RuneTurret : MonoBehaviour
    {
        /// <summary>
        /// Registered in Awake and sent by SetTarget; every peer must use the same name.
        /// </summary>
        private const string RpcTarget = "cylevel_Sentinel_Target";

        /// <summary>
        /// Index into SentinelsPlugin.Elements and the tuning arrays (Cooldown, Shots, Spread,
        /// Damage, Physical). Awake reads it, so it must already be set on the prefab. An
        /// out-of-range value leaves _el null, and the turret then stays idle.
        /// </summary>
        public int ElementIndex;

        private static float _nextErrorLog;
        /// <summary>
        /// −1 means not built yet. CanSee builds the mask on first use, and all turrets share it.
        /// </summary>
        private static int _sightMask = -1;

        private ZNetView _nview;
        private Element _el;
        private Transform _pivot;
        private Transform _orb;
        private Light _light;
        /// <summary>
        /// Used as the flicker base when no light is found; otherwise it is replaced by the light's
        /// own intensity.
        /// </summary>
        private float _lightBase = 2.5f;

        private Character _target;
        /// <summary>
        /// Seconds left until the next target scan.
        /// </summary>
        private float _retarget;

        private bool _ghost;
        /// <summary>
        /// A random offset so that neighbouring turrets do not bob or flicker in step.
        /// </summary>
        private float _phase;
        private float _idleYaw;

        private void Awake()
        {
            _ghost = ZNetView.m_forceDisableInit;

            _el = ElementIndex >= 0 && ElementIndex < SentinelsPlugin.Elements.Length
                ? SentinelsPlugin.Elements[ElementIndex] : null;
            _pivot = transform.Find("OrbPivot");
            _orb = _pivot != null ? _pivot.Find("Orb") : null;
            Transform lightTr = _pivot != null ? _pivot.Find("SentinelLight") : null;
            _light = lightTr != null ? lightTr.GetComponent<Light>() : null;
            if (_light != null) _lightBase = _light.intensity;

            _phase = UnityEngine.Random.Range(0f, 10f);
            _idleYaw = UnityEngine.Random.Range(0f, 360f);

            // A placement ghost must never enter the simulation.
            if (_ghost) return;

            _nview = GetComponent<ZNetView>();
            // With no network object, no RPC is registered, and FixedUpdate's IsValid check keeps
            // the turret idle.
            if (_nview == null || _nview.GetZDO() == null) return;
            _nview.Register<ZDOID>(RpcTarget, RPC_Target);
            // A random first delay, so turrets loaded together do not all scan on the same tick.
            _retarget = UnityEngine.Random.Range(0f, 1f);
        }

        private Vector3 Eye()
        {
            return _pivot != null ? _pivot.position : transform.position + Vector3.up * Prefabs.OrbHeight;
        }

        // The simulation runs on the FixedUpdate ticks, on the owner only.
        private void FixedUpdate()
        {
            // Only the owner of the network object simulates, so one peer does the targeting and
            // shooting and the rest only display.
            if (_ghost || !SentinelsPlugin.Armed || _el == null || _el.Failed ||
                _el.Projectile == null || _nview == null || !_nview.IsValid() ||
                !_nview.IsOwner() || ZNet.instance == null ||
                !Tuning.HostAllows()) return;

            try
            {
                Tuning.Values v = Tuning.Current;
                UpdateTarget(Time.fixedDeltaTime, v);
                TryShoot(v);
            }
            catch (Exception ex)
            {
                // After an error, the next scan waits 5 s and does not retry every tick.
                _retarget = 5f;
                if (Time.time >= _nextErrorLog)
                {
                    _nextErrorLog = Time.time + 60f;
                    SentinelsPlugin.Log.LogWarning("Sentinel error: " + ex);
                }
            }
        }

        // The glow, turning and flicker belong to the display,
        // so they run at the frame rate.
        private void Update()
        {
            // Gentle bob of the orb; the pivot follows the target synced by the RPC below.
            float time = Time.time + _phase;
            if (_orb != null)
                _orb.localPosition = new Vector3(0f, Mathf.Sin(time * 1.8f) * 0.08f, 0f);

            if (_pivot != null)
            {
                Character target = _target;
                Quaternion want;
                if (target != null && !target.IsDead())
                {
                    Vector3 d = target.GetCenterPoint() - _pivot.position;
                    // A target at the pivot itself gives no direction to look in.
                    want = d.sqrMagnitude > 0.01f
                        ? Quaternion.LookRotation(d)
                        : _pivot.rotation;
                }
                else
                {
                    _idleYaw += 25f * Time.deltaTime;
                    want = Quaternion.Euler(0f, _idleYaw, 0f);
                }
                // Turns at most 270° a second, so a new target swings the orb round instead of
                // snapping to it.
                _pivot.rotation = Quaternion.RotateTowards(
                    _pivot.rotation, want, 270f * Time.deltaTime);
            }
            // PerlinNoise gives roughly 0 to 1, so the intensity moves between about 0.55 and 1.45
            // times the base.
            if (_light != null && _el != null && _el.Flicker)
                _light.intensity = _lightBase *
                    (0.55f + 0.9f * Mathf.PerlinNoise(time * 9f, _phase));
        }

        // --- Target handshake --------------------------------------

        private void RPC_Target(long sender, ZDOID id)
        {
            if (id.IsNone() || ZNetScene.instance == null)
            {
                _target = null;
                return;
            }
            GameObject inst = ZNetScene.instance.FindInstance(id);
            // The character may not be loaded on this peer, and then the target stays null.
            _target = inst != null ? inst.GetComponent<Character>() : null;
        }

        private void SetTarget(Character c)
        {
            _target = c;
            // Sets the target locally at once and tells the other peers by its network id, or
            // ZDOID.None to clear it.
            _nview.InvokeRPC(ZNetView.Everybody, RpcTarget,
                c != null ? c.GetZDOID() : ZDOID.None);
        }

        // --- Targeting ---------------------------------------------

        private void UpdateTarget(float dt, Tuning.Values v)
        {
            Vector3 eye = Eye();
            float range = v.Range;

            if (_target != null)
            {
                // Runs every tick. The 2 m margin beyond range stops a target on the edge from
                // being dropped and picked up again over and over.
                if (!Hostility.IsHostile(_target) ||
                    Vector3.Distance(eye, _target.GetCenterPoint()) > range + 2f)
                    SetTarget(null);
            }

            _retarget -= dt;
            if (_retarget > 0f) return;
            // Rescans every 1 s while any character is within 40 m of the base, else every 4 s.
            _retarget = Character.IsCharacterInRange(transform.position, 40f) ? 1f : 4f;

            Character best = null;
            float bestD = float.MaxValue;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (!Hostility.IsHostile(c)) continue;
                float d = Vector3.Distance(eye, c.GetCenterPoint());
                // The cheap distance test runs before the sleep and line-of-sight checks; the held
                // target passes it up to range + 2 m. On equal distance, the first one found is kept.
                if (d > (c == _target ? range + 2f : range) || d >= bestD) continue;
                // Only awake enemies are taken under fire.
                BaseAI ai = c.GetBaseAI();
                if (ai != null && ai.IsSleeping()) continue;
                // Line of sight comes last because the raycast is the costliest test.
                if (!CanSee(eye, c)) continue;
                best = c;
                bestD = d;
            }
            // The RPC is sent only when the choice changes. A null best clears the target on every
            // peer.
            if (best != _target) SetTarget(best);
        }

        private bool CanSee(Vector3 eye, Character c)
        {
            if (_sightMask < 0)
                _sightMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "terrain",
                    "viewblock", "vehicle");

            Vector3 to = c.GetCenterPoint() - eye;
            float dist = to.magnitude;
            // A target within 5 cm counts as seen, which also avoids dividing by a near-zero
            // distance.
            if (dist < 0.05f) return true;
            Vector3 dir = to / dist;

            // RaycastAll returns hits in no set order, so every hit is checked and not just the
            // first.
            RaycastHit[] hits = Physics.RaycastAll(eye, dir, dist, _sightMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i].collider;
                if (col == null) continue;
                // The turret's own colliders, the target's colliders and anything
                // Hostility.AllowHit refuses do not block sight; any other hit does.
                if (col.transform.IsChildOf(transform)) continue;
                if (col.GetComponentInParent<Character>() == c) continue;
                if (!Hostility.AllowHit(col)) continue;
                return false;
            }
            return true;
        }

        // --- Firing ------------------------------------------------

        private void TryShoot(Tuning.Values v)
        {
            Character target = _target;
            if (target == null || !Hostility.IsHostile(target)) return;

            ZDO zdo = _nview.GetZDO();
            double now = ZNet.instance.GetTimeSeconds();
            float cooldown = v.Cooldown[ElementIndex];

            float last = zdo.GetFloat(ZDOVars.s_lastAttack, 0f);
            // Skips while the cooldown is still running. A stored time more than 1 s past the
            // current time is ignored, so the turret fires. With cooldown 2 and last 100, it waits
            // at 101 and fires at 102; with last 500 and now 101, it fires.
            if (last + cooldown > now && last <= now + 1.0) return;
            zdo.Set(ZDOVars.s_lastAttack, (float)now);

            Vector3 eye = Eye();
            Vector3 dir = Aim(eye, target);

            int shots = v.Shots[ElementIndex];

            // Spread tightens with range: the cone is kept inside
            // 0.35 m of the target centre so every shot still connects.
            Vector3 targetPos = target.GetCenterPoint();
            float dist = Vector3.Distance(eye, targetPos);
            // At 10 m, atan2(0.35, 10) is about 2.0°, so a configured 5° spread is cut to 2°.
            // Under 0.5 m the configured spread applies unchanged.
            float spread = dist > 0.5f
                ? Mathf.Min(v.Spread[ElementIndex], Mathf.Atan2(0.35f, dist) * Mathf.Rad2Deg)
                : v.Spread[ElementIndex];

            // Built once per volley, and every shot in it carries the same damage.
            HitData.DamageTypes damage = _el.DamageTypes(v.Damage[ElementIndex], v.Physical[ElementIndex]);

            for (int i = 0; i < shots; i++)
            {
                Vector3 d = dir;
                if (spread > 0.01f)
                {
                    Vector3 side = Vector3.Cross(Vector3.up, d);
                    // Aiming straight up or down makes the cross product vanish, so world right
                    // stands in as the tilt axis.
                    if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
                    // A pitch jitter, then a yaw jitter, each uniform within ±spread degrees.
                    d = Quaternion.AngleAxis(UnityEngine.Random.Range(-spread, spread), Vector3.up)
                        * (Quaternion.AngleAxis(UnityEngine.Random.Range(-spread, spread), side.normalized) * d);
                }
                Fire(eye, d.normalized, damage, v.Range);
            }
        }

        // Aims so the bolt meets a moving target: the aim point is moved to where
        // the target will be when the bolt arrives. A target on the ground has its
        // vertical speed limited to its running speed.
        private Vector3 Aim(Vector3 eye, Character target)
        {
            Vector3 point = target.GetCenterPoint();
            Vector3 vel = target.GetVelocity();
            // Flying targets keep their full vertical speed.
            if (!target.IsFlying())
            {
                float run = new Vector3(vel.x, 0f, vel.z).magnitude;
                vel.y = Mathf.Clamp(vel.y, -run, run);   // ground wobble is not real travel
            }

            float speed = _el.Speed;
            float g = _el.Gravity;

            Vector3 point0 = point;
            Vector3 dir = (point0 - eye).normalized;
            float t;
            // Three fixed-point passes: find the flight time to the current aim point, then move
            // the point by velocity × time. A target 30 m away at speed 60 gives t = 0.5 s, so a
            // target moving 4 m/s sideways shifts the aim point 2 m.
            for (int i = 0; i < 3; i++)
            {
                if (!Solve(eye, point, speed, g, out dir, out t))
                    t = Vector3.Distance(eye, point) / speed;   // out of reach: straight-line time
                point = point0 + vel * t;                       // re-aim at where it will be
            }
            // The final pass turns the last aim point into a direction. If it is out of reach,
            // Solve gives the 45° shot.
            Solve(eye, point, speed, g, out dir, out t);
            return dir;
        }

        // Launch direction that reaches `point` under gravity g.
        //   p = v t cos a,   p.y = v t sin a - 0.5 g t^2
        // Eliminating t gives a quadratic in tan a; the smaller root is the flatter
        // arc. Returns false when the point is out of reach.
        private static bool Solve(Vector3 eye, Vector3 point, float v, float g,
            out Vector3 dir, out float t)
        {
            Vector3 to = point - eye;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            float dist = flat.magnitude;

            // Without gravity, or with the target almost straight above or below, the shot is
            // aimed in a straight line.
            if (g < 0.001f || dist < 0.05f)
            {
                dir = to.sqrMagnitude > 0.0001f ? to.normalized : Vector3.forward;
                t = to.magnitude / v;
                return true;
            }

            float dy = to.y;
            float v2 = v * v;
            // The discriminant of the quadratic in tan a, v⁴ − g(g·x² + 2·dy·v²). A negative value
            // means this speed cannot reach the point.
            float disc = v2 * v2 - g * (g * dist * dist + 2f * dy * v2);
            Vector3 away = flat / dist;

            if (disc < 0f)
            {
                dir = (away + Vector3.up).normalized;   // out of reach: fire at 45 degrees
                // 0.7071 is cos 45°, so this is the horizontal flight time of the 45° shot.
                t = dist / (v * 0.7071f);
                return false;
            }

            // With v = 20, g = 10, x = 20 and dy = 0, disc = 120000 and tan a = (400 − 346.4) /
            // 200 ≈ 0.268, so a ≈ 15°, which does land 20 m away.
            float a = Mathf.Atan((v2 - Mathf.Sqrt(disc)) / (g * dist));
            dir = away * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a);
            // Time from horizontal speed v·cos a, floored at 0.01 so a near-vertical shot does not
            // divide by zero.
            t = dist / Mathf.Max(0.01f, v * Mathf.Cos(a));
            return true;
        }

        private void Fire(Vector3 eye, Vector3 dir, HitData.DamageTypes damage, float range)
        {
            float spd = _el.Speed;

            // Spawned a little ahead of the orb, not at its centre.
            Vector3 spawn = eye + dir * (0.5f * spd * Time.fixedDeltaTime
                + Mathf.Min(_el.RayRadius, 0.25f));

            GameObject go = UnityEngine.Object.Instantiate(
                _el.Projectile, spawn, Quaternion.LookRotation(dir));
            Projectile p = go.GetComponent<Projectile>();
            // Tidied before Setup, so the trimmed settings are in place when the projectile is set
            // up.
            if (p != null) Tidy(p, range, spd);

            IProjectile ip = go.GetComponent<IProjectile>();
            // An object that cannot be set up as a projectile is removed at once.
            if (ip == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }

            HitData hit = new HitData();
            hit.m_damage = damage;
            hit.m_pushForce = 10f;
            hit.m_backstabBonus = 1f;
            // Carries the status effect named on the projectile prefab, if any.
            hit.m_statusEffectHash = p != null && !string.IsNullOrEmpty(p.m_statusEffect)
                ? p.m_statusEffect.GetStableHashCode() : 0;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_skill = Skills.SkillType.None;
            // The Patches damage filters recognise sentinel hits by this hit type.
            hit.m_hitType = Shot.Marker;

            try
            {
                // Shot.Tag is passed as the ammo item; this is the reference that the projectile
                // prefixes in Patches compare against.
                ip.Setup(null, dir * spd, 0f, hit, null, Shot.Tag);
            }
            catch (Exception ex)
            {
                // If Setup threw after the ammo was already stored as Shot.Tag, the projectile is
                // kept in flight.
                bool setUp = p != null && Patches.ProjectileAmmo != null &&
                    ReferenceEquals(Patches.ProjectileAmmo(p), Shot.Tag);
                // A projectile that was already tagged by Setup is left alone.
                if (!setUp)
                {
                    // Destroyed through ZNetScene when there is one, else as a plain Unity object.
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
                    else UnityEngine.Object.Destroy(go);
                }
                if (Time.time >= _nextErrorLog)
                {
                    _nextErrorLog = Time.time + 60f;
                    SentinelsPlugin.Log.LogWarning(
                        "Another mod failed while a sentinel shot was set up (the volley goes on): "
                        + ex.Message);
                }
            }
        }

        /// <summary>
        /// Strips the prefab's on-hit and end-of-life effects and spawns, keeps area damage off
        /// structures, and caps the ray radius at 0.25. The lifetime is raised to at least range /
        /// speed + 1 s, so a 30 m range at speed 60 lives at least 1.5 s.
        /// </summary>
        private static void Tidy(Projectile p, float range, float spd)
        {
            p.m_onHit = null;
            p.m_spawnOnHit = null;
            // Set to an empty list and not null.
            p.m_randomSpawnOnHit = new List<GameObject>();
            p.m_spawnOnTtl = false;
            p.m_respawnItemOnHit = false;
            p.m_aoeSkipWearNTear = true;
            p.m_noDamageFriendly = false;
            p.m_rayRadius = Mathf.Min(p.m_rayRadius, 0.25f);
            p.m_ttl = Mathf.Max(p.m_ttl, range / spd + 1f);
        }
    }
}
