using UnityEngine;

namespace GalleBex
{
    // Placement pose: rotation toward the view and a slight sink into the ground.
    internal static class Layout
    {
        internal const float Sink = 0.3f;

        internal static Quaternion BaseRotation(Vector3 rootPos, Quaternion rootRot)
        {
            // A missing setting leaves alignment on.
            if (RampPlugin.AlignToView != null && !RampPlugin.AlignToView.Value)
                return rootRot;

            Player player = Player.m_localPlayer;
            Vector3 toward = Vector3.zero;
            if (GameCamera.instance != null)
            {
                toward = GameCamera.instance.transform.forward;   // What the player sees under the reticle.
                toward.y = 0f;
            }
            if (toward.sqrMagnitude < 0.0001f && player != null)   // Fallback when the camera has no forward.
            {
                toward = rootPos - player.transform.position;
                toward.y = 0f;
                // Within 0.5 m of the player, the player's facing is used instead.
                if (toward.sqrMagnitude < 0.25f) toward = player.transform.forward;   // Too close to tell a direction.
                toward.y = 0f;
            }
            if (toward.sqrMagnitude < 0.0001f) return rootRot;

            // Yaw is measured from +z: a view along +x gives 90°, which is added to the piece's
            // own yaw.
            float yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
            return Quaternion.Euler(0f, yaw + rootRot.eulerAngles.y, 0f);
        }

        // The pose turns the bank toward the view and sinks it slightly.
        internal static void Pose(Vector3 aimed, Quaternion pieceRot, out Vector3 position, out Quaternion rotation)
        {
            rotation = BaseRotation(aimed, pieceRot);
            // Lowers the base 0.3 m into the ground.
            position = aimed - Vector3.up * Sink;
        }
    }
}
