// Stand-in for Valheim's platform layer (Splatform): the distribution platform and its local user's id.
using System;

namespace Splatform;

public readonly struct PlatformUserID : IEquatable<PlatformUserID> {
    public readonly string m_platform, m_userID;
    public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }
    public bool Equals(PlatformUserID o) => m_platform == o.m_platform && m_userID == o.m_userID;
    public override bool Equals(object o) => o is PlatformUserID p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(m_platform, m_userID);
    public override string ToString() => m_platform == null ? "" : m_platform + "_" + m_userID;
}

public class LocalUser { public PlatformUserID PlatformUserID { get; set; } }
/// <summary>
/// The local user is always the same fixed Steam id in this stub, not the signed-in player's.
/// </summary>
public class DistributionPlatform { public LocalUser LocalUser { get; } = new LocalUser { PlatformUserID = new PlatformUserID("Steam", "76561190000000001") }; }

public static class PlatformManager {
    public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
}
