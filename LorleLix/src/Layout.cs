using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LorleLix
{
    // The arrangement in one place: the ghost, the placed root and the raised stones all
    // find their positions and turns here, so a given spacing, shape and turning always
    // put the same stone on the same spot.
    internal static class Layout
    {
        // Degrees the stones are turned about their own up axis for standing side by side
        // (see Prefabs.MeasureFootprint); 90 or 0.
        internal static float AcrossTurn;

        /// <summary>
        /// Per-stone yaw offsets shared by the ghost and the raise, so the stones rise turned as
        /// previewed. They are rerolled only by NewJitter.
        /// </summary>
        internal static readonly float[] Jitter = new float[3];

        internal static void Formation(Vector3 rootPos, Quaternion rootRot,
                                       Vector3[] points, float[] yaws, bool[] isCentre)
        {
            float spacing = SpacingValue();
            Quaternion baseRot = BaseRotation(rootPos, rootRot);
            float baseYaw = baseRot.eulerAngles.y;
            float extra = WaystoneTrioPlugin.StoneTurn != null ? WaystoneTrioPlugin.StoneTurn.Value : 0f;

            for (int i = 0; i < 3; i++)
            {
                float turn;
                Vector2 offset = Offset(i, spacing, out turn);
                points[i] = rootPos + baseRot * new Vector3(offset.x, 0f, offset.y);
                yaws[i] = baseYaw + AcrossTurn + extra + turn + Jitter[i];
                // Only the row's and arc's middle stone sits exactly on the centre. A triangle has
                // no centre stone, so all three of its stones are ground-matched and checked.
                isCentre[i] = offset.x == 0f && offset.y == 0f;
            }
        }

        // The arrangement follows the way the camera is pointing when aligning to the view
        // is on; the ghost's own turning (rootRot) applies on top.
        internal static Quaternion BaseRotation(Vector3 rootPos, Quaternion rootRot)
        {
            // Without the setting, the formation aligns to the view.
            if (WaystoneTrioPlugin.AlignToView != null && !WaystoneTrioPlugin.AlignToView.Value)
                return rootRot;

            Player player = Player.m_localPlayer;
            Vector3 forward = Vector3.zero;
            if (GameCamera.instance != null)
            {
                forward = GameCamera.instance.transform.forward;
                forward.y = 0f;
            }
            // With no usable camera direction, the direction from the player to the point is used.
            // Within 0.5 m (squared 0.25), the player's facing is used instead.
            if (forward.sqrMagnitude < 0.0001f && player != null)
            {
                forward = rootPos - player.transform.position;
                forward.y = 0f;
                if (forward.sqrMagnitude < 0.25f)
                    forward = player.transform.forward;
                forward.y = 0f;
            }
            if (forward.sqrMagnitude < 0.0001f)
                return rootRot;

            // Converts radians to degrees. Atan2(x, z) makes +z yaw 0.
            float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            return Quaternion.Euler(0f, yaw + rootRot.eulerAngles.y, 0f);
        }

        internal static float ArcBendValue()
        {
            float bend = WaystoneTrioPlugin.ArcBend != null ? WaystoneTrioPlugin.ArcBend.Value : 30f;
            return Mathf.Clamp(bend, -90f, 90f);
        }

        // The corner distance: the configured space, or the spacing derived from the
        // Waystone's own footprint when that is left at 0, so every place that computes
        // this value agrees on it.
        internal static float SpacingValue()
        {
            float requested = WaystoneTrioPlugin.Spacing != null ? WaystoneTrioPlugin.Spacing.Value : 0f;
            if (requested <= 0f)
                requested = WaystoneTrioPlugin.AutoSpacing;
            // Whatever is configured or measured, the spacing stays between 0.5 and 10 m.
            return Mathf.Clamp(requested, 0.5f, 10f);
        }

        // Stone i's place in the formation, relative to the centre, with how much sideways
        // turning the shape puts on it (zero except where the arc is bent).
        internal static Vector2 Offset(int i, float spacing, out float turn)
        {
            turn = 0f;
            WaystoneTrioPlugin.Formation formation = WaystoneTrioPlugin.Shape != null
                ? WaystoneTrioPlugin.Shape.Value
                : WaystoneTrioPlugin.Formation.Arc;

            if (formation == WaystoneTrioPlugin.Formation.Triangle)
            {
                // Corners of an equilateral triangle around the centre (the first pointing
                // forward), the spacing being the distance between corners.
                float radius = spacing / Mathf.Sqrt(3f);
                float angle = (90f + 120f * i) * Mathf.Deg2Rad;
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }

            float bend = formation == WaystoneTrioPlugin.Formation.Arc ? ArcBendValue() : 0f;
            // Below 1 degree the stones stand in a straight row, which also keeps the arc's radius
            // from dividing by a sine near zero.
            if (Mathf.Abs(bend) < 1f)
                return new Vector2((i - 1) * spacing, 0f);

            // Arc: the stones on a circle, each gap turning by the bend; a positive bend
            // draws the outer stones back.
            float sign = bend > 0f ? 1f : -1f;
            float bendAngle = Mathf.Abs(bend);
            // The radius is chosen so that neighbouring stones are exactly spacing apart. For
            // spacing 3 and bend 30 it is about 5.80, and the outer stones land at (±2.90, -0.78).
            float arcRadius = spacing / (2f * Mathf.Sin(bendAngle * 0.5f * Mathf.Deg2Rad));
            float stoneAngle = (i - 1) * bendAngle * Mathf.Deg2Rad;
            // Each outer stone is turned by the bend so that it follows the curve.
            turn = (i - 1) * bendAngle * sign;
            return new Vector2(arcRadius * Mathf.Sin(stoneAngle), -sign * arcRadius * (1f - Mathf.Cos(stoneAngle)));
        }

        internal static void NewJitter()
        {
            float variation = WaystoneTrioPlugin.YawVariation != null ? WaystoneTrioPlugin.YawVariation.Value : 0f;
            // A variation of zero or less gives no jitter.
            for (int i = 0; i < 3; i++)
                Jitter[i] = variation > 0f ? UnityEngine.Random.Range(-variation, variation) : 0f;
        }

        // The ground the outer stones stand on; the centre stone keeps the placement
        // point's height.
        private static int _mask = -1;

        internal static float GroundHeight(Vector3 world, float rootY)
        {
            // The layer mask is built once; -1 marks it as not yet built.
            if (_mask < 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

            // The ray starts 2 m above the root and reaches 28 m below it. The highest hit wins,
            // and colliders with a rigidbody are ignored.
            RaycastHit[] hits = Physics.RaycastAll(new Vector3(world.x, rootY + 2f, world.z),
                                                   Vector3.down, 30f, _mask);
            bool found = false;
            float best = 0f;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || c.attachedRigidbody != null)
                    continue;
                if (!found || hits[i].point.y > best)
                {
                    best = hits[i].point.y;
                    found = true;
                }
            }
            if (found)
                return best;

            float h;
            // With no collider hit, the terrain height is used, and failing that the root's own
            // height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(world, out h))
                return h;

            return rootY;
        }
    }
}
