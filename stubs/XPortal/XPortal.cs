// Stand-in for the portal mod XPortal (GUID yay.spikehimself.xportal, types XPortal.*): the list of known portals
// (id, name, target), the player's default portal, and the requests that add, update and remove portals.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace XPortal
{
    [BepInPlugin("yay.spikehimself.xportal", "XPortal", "1.2.0")]
    public class XPortalPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<string> DefaultPortal;

        private void Awake()
        {
            DefaultPortal = Config.Bind("General", "Default portal", "", "The known portal named here is the default portal.");
            KnownPortalsManager.Instance = new KnownPortalsManager();
        }

        private void OnDestroy() => KnownPortalsManager.Instance = null;
    }

    public class KnownPortal
    {
        public ZDOID Id { get; set; }
        public string Name { get; set; } = "";
        public ZDOID Target { get; set; } = ZDOID.None;
        public Vector3 Location { get; set; }
        public KnownPortal(ZDOID id, Vector3 location) { Id = id; Location = location; }
        internal KnownPortal Copy() => new KnownPortal(Id, Location) { Name = Name, Target = Target };
    }

    public class KnownPortalsManager
    {
        public static KnownPortalsManager Instance { get; internal set; }
        private readonly Dictionary<ZDOID, KnownPortal> m_portals = new Dictionary<ZDOID, KnownPortal>();

        public bool ContainsId(ZDOID id) => m_portals.ContainsKey(id);
        public KnownPortal GetKnownPortalById(ZDOID id) => m_portals.TryGetValue(id, out KnownPortal p) ? p : null;
        public IEnumerable<KnownPortal> GetPortalsWithTarget(ZDOID target) => m_portals.Values.Where(p => p.Target == target).ToList();
        public ZDOID FindDefaultPortal()
        {
            string name = XPortalPlugin.DefaultPortal != null ? XPortalPlugin.DefaultPortal.Value : "";
            KnownPortal p = string.IsNullOrEmpty(name) ? null : m_portals.Values.FirstOrDefault(k => k.Name == name);
            return p != null ? p.Id : ZDOID.None;
        }

        internal void AddOrUpdate(KnownPortal portal) => m_portals[portal.Id] = portal.Copy();
        internal void Remove(ZDOID id) => m_portals.Remove(id);
    }
}

namespace XPortal.RPC
{
    public static class SendToServer
    {
        /// <summary>The server keeps the portal's name and target and names the portal itself.</summary>
        public static void AddOrUpdateRequest(KnownPortal portal)
        {
            // In this stub the request takes effect at once in the calling process, changing the
            // manager's list and the portal's ZDO tag directly, where XPortal itself sends the
            // request to the server as an RPC.
            KnownPortalsManager.Instance.AddOrUpdate(portal);
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(portal.Id) : null;
            if (zdo != null) zdo.Set(ZDOVars.s_tag, portal.Name ?? "");
        }

        public static void RemoveRequest(ZDOID portalId) => KnownPortalsManager.Instance.Remove(portalId);
    }
}
