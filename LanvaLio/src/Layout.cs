using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanvaLio;

// Where an engraving lands. The aimed point is the centre of the gateway end, and which way
// the gate faces comes from the player's view.
internal static class Layout
{
    // How far below the aimed ground the fortress may be settled at most.
    internal const float GateSink = 1f;

    // The fortress's yaw: the camera's flat facing, or the direction from the player to the
    // aimed point, or the player's own facing, plus the piece's wheel rotation. Pitch is
    // never taken over, so the floor always sits horizontal.
    internal static Quaternion BaseRotation(Vector3 rootPos, Quaternion rootRot)
    {
        // A null setting counts as enabled; disabled means the piece's own rotation is used as it
        // is.
        if (FortressPlugin.AlignToView != null && !FortressPlugin.AlignToView.Value) return rootRot;
        Player local = Player.m_localPlayer;
        Vector3 facing = Vector3.zero;
        if (GameCamera.instance != null)
        {
            facing = GameCamera.instance.transform.forward;
            facing.y = 0f;
        }
        // Looking straight up or down leaves no flat facing, so the direction to the aimed point
        // is used instead.
        if (facing.sqrMagnitude < 0.0001f && local != null)
        {
            facing = rootPos - local.transform.position;
            facing.y = 0f;
            // Within 0.5 m (0.25 is 0.5 squared) that direction is unreliable, so the player's
            // facing is used.
            if (facing.sqrMagnitude < 0.25f)
            {
                facing = local.transform.forward;
                facing.y = 0f;
            }
        }
        if (facing.sqrMagnitude < 0.0001f) return rootRot;
        // Yaw is measured from +Z toward +X, e.g. a facing of (1, 0, 0) gives 90°.
        float yaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
        return Quaternion.Euler(0f, yaw + rootRot.eulerAngles.y, 0f);
    }

    // The fortress's centre lies behind the aimed point, so the gate lands where the player aims.
    internal static Vector3 Centre(Vector3 aimed, Quaternion rotation, Blueprint plan)
    {
        // The centre is shifted forward by OuterHalfZ, e.g. 7 puts it 7 m beyond the aimed point.
        return aimed + rotation * new Vector3(0f, 0f, plan.OuterHalfZ);
    }

    // Position and rotation of the fortress for an aimed point, settled onto the ground
    // under it when settling is enabled.
    internal static void Pose(Vector3 aimed, Quaternion pieceRot, Blueprint plan, out Vector3 position,
        out Quaternion rotation)
    {
        rotation = BaseRotation(aimed, pieceRot);
        Vector3 centre = Centre(aimed, rotation, plan);
        float baseY = aimed.y;
        if (FortressPlugin.Settle == null || FortressPlugin.Settle.Value)
            baseY = BaseHeight(centre, rotation, plan, aimed.y);
        position = new Vector3(centre.x, baseY, centre.z);
    }

    // The lowest ground under the blueprint's ground samples, never above the aimed ground
    // and never more than one gate-sink below it.
    private static float BaseHeight(Vector3 centre, Quaternion rotation, Blueprint plan, float aimedY)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null) return aimedY;
        float lowest = float.MaxValue;
        for (int index = 0; index < plan.GroundSamples.Count; index++)
        {
            Vector3 world = centre + rotation * plan.GroundSamples[index];
            float ground;
            if (zones.GetGroundHeight(world, out ground)) lowest = Mathf.Min(lowest, ground);
        }
        // No sample found ground, so the fortress stays at the aimed height.
        if (lowest == float.MaxValue) return aimedY;
        // Aimed at 10: lowest ground 8.2 gives 9, 9.6 gives 9.6, and 11 gives 10.
        return Mathf.Max(Mathf.Min(lowest, aimedY), aimedY - GateSink);
    }
}
