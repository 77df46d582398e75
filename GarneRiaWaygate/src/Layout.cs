using System;
using UnityEngine;

namespace GarneRiaWaygate
{
    /// <summary>
    /// Where the two pieces go, from the single aimed point: the portal at the aim, the
    /// workbench to one side of it, set on the ground found under it.
    /// </summary>
    internal static class Layout
    {
        /// <summary>
        /// The Waygate's rotation: the rune's own yaw plus the direction the camera looks.
        /// Without a camera it faces away from the player, and with the player right at the
        /// aimed point it takes the player's facing. Turned off by config, or with nothing to
        /// read, the rune's own rotation is kept.
        /// </summary>
        internal static Quaternion BaseRotation(Vector3 rootPos, Quaternion rootRot)
        {
            // An unset config entry counts as on.
            if (WaygatePlugin.AlignToView != null && !WaygatePlugin.AlignToView.Value)
                return rootRot;

            Player player = Player.m_localPlayer;
            Vector3 f = Vector3.zero;

            if (GameCamera.instance != null)
            {
                f = GameCamera.instance.transform.forward;
                // Flattened so camera pitch never tilts the Waygate.
                f.y = 0f;
            }
            // 0.0001 is a length of 0.01 m: a camera looking straight up or down gives no
            // direction.
            if (f.sqrMagnitude < 0.0001f && player != null)
            {
                // No camera to read: face away from the player instead.
                f = rootPos - player.transform.position;
                f.y = 0f;
                // The player stands at the aimed point: use the way the player faces.
                if (f.sqrMagnitude < 0.25f)
                {
                    f = player.transform.forward;
                    f.y = 0f;
                }
            }
            if (f.sqrMagnitude < 0.0001f)
                return rootRot; // nothing to face; keep the rune's rotation

            // Yaw from +z toward +x: a direction of (1, 0, 0) gives 90°.
            float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;

            // Added to the rune's own yaw.
            return Quaternion.Euler(0f, yaw + rootRot.eulerAngles.y, 0f);
        }

        /// <summary>
        /// The portal and the bench, set out around the single aim. The portal sits at the
        /// aimed point, turned half round from the base rotation. The bench stands to the
        /// configured side, past the portal's half width, the configured gap and half its own
        /// turned footprint, on ground found under its own position.
        /// </summary>
        internal static void Poses(Vector3 aimed, Quaternion pieceRot,
            out Vector3 portalPos, out Quaternion portalRot,
            out Vector3 benchPos, out Quaternion benchRot)
        {
            Quaternion baseRot = BaseRotation(aimed, pieceRot);

            portalPos = aimed;
            portalRot = baseRot * Quaternion.Euler(0f, 180f, 0f);

            float turn = WaygatePlugin.BenchTurn != null ? WaygatePlugin.BenchTurn.Value : 0f;
            benchRot = baseRot * Quaternion.Euler(0f, 180f + turn, 0f);

            // Half the bench's footprint along the portal's width, turned with it.
            float turnRadians = turn * Mathf.Deg2Rad;
            Vector3 size = Prefabs.BenchBounds.size;
            // The turned bench's extent along the portal's width. With the default bounds, a turn
            // of 0° gives 0.5 × 3 = 1.5 m and a turn of 90° gives 0.5 × 1.3 = 0.65 m.
            float halfFootprint = 0.5f * (Mathf.Abs(Mathf.Cos(turnRadians)) * size.x +
                                          Mathf.Abs(Mathf.Sin(turnRadians)) * size.z);

            float gap = WaygatePlugin.BenchGap != null ? WaygatePlugin.BenchGap.Value : 1f;
            float side = (WaygatePlugin.BenchSide != null &&
                WaygatePlugin.BenchSide.Value == WaygatePlugin.Side.Left) ? -1f : 1f;
            // A negative gap counts as zero, so the bench never overlaps the portal's half width.
            float offset = Prefabs.PortalBounds.size.x * 0.5f
                         + Mathf.Max(0f, gap)
                         + halfFootprint;
            // Left is the base rotation's −x. With the defaults: 2.1 + 1 + 1.5 = 4.6 m.
            Vector3 sideOffset = baseRot * new Vector3(side * offset, 0f, 0f);

            // Grounded on its own: the floor under the bench need not be at the aimed height.
            Vector3 benchSpot = aimed + sideOffset;
            benchPos = new Vector3(benchSpot.x, GroundHeight(benchSpot, aimed.y), benchSpot.z);
        }

        private static int _mask = -1;

        /// <summary>
        /// The top of what a build would stand on at this point: the highest solid hit below
        /// a point two metres above the given height, else the terrain, else the given height.
        /// </summary>
        internal static float GroundHeight(Vector3 world, float rootY)
        {
            // The layer mask is built once and cached.
            if (_mask < 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

            // Starting 2 m above the aim and reaching 30 m down finds floors up to 2 m above and
            // 28 m below the aimed height.
            RaycastHit[] hits = Physics.RaycastAll(
                new Vector3(world.x, rootY + 2f, world.z), Vector3.down, 30f, _mask);

            // The highest hit that is not on a rigidbody.
            bool hit = false;
            float best = 0f;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                // Colliders on rigidbodies are skipped.
                if (c == null || c.attachedRigidbody != null) continue;
                // The hit flag is tested because best starts at 0, which would otherwise reject
                // every hit below height 0.
                if (!hit || hits[i].point.y > best) { best = hits[i].point.y; hit = true; }
            }
            if (hit) return best;

            // Nothing hit: the terrain height, if there is terrain here.
            float g;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(world, out g))
                return g;

            return rootY;
        }
    }
}
