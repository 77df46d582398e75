/*
 * Runs periodic server-side upkeep over every portal record the game lists, treating those stamped
 * with a non-zero creator id as Waygates. Tick is the single entry point and runs at most once
 * every five seconds. When XPortal is present, RestoreNames puts back cleared names; when
 * ReplacePrevious is on, Sweep groups Waygates into lines per builder and crumbles all but the
 * newest of each. Both first call TrackRename, so hand-renamed Waygates are released before
 * IsLineMember decides who still belongs to a line. Crumble removes an old portal together with
 * the pieces raised with it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarneRiaWaygate
{
    /// <summary>
    /// Server upkeep for Waygates: gives back names XPortal cleared, releases portals that
    /// were renamed by hand, and removes a builder's older Waygates so only the newest stands.
    /// </summary>
    internal static class Crumbler
    {
        /// <summary>
        /// Time.time at which the next run may start; it is set before the server check, so clients
        /// are throttled too.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Set after any exception in a run; since nothing clears it, Tick returns at once for the
        /// rest of the session.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Keeps the unreachable-XPortal warning to a single log line per session.
        /// </summary>
        private static bool _xportalWarned;
        /// <summary>
        /// Set when XPortal refuses a hand-over in Sweep; from then on Tick treats XPortal as
        /// unreachable and no upkeep runs.
        /// </summary>
        private static bool _handoverFailed;

        internal static void Tick()
        {
            if (_failed || Time.time < _next) return;
            // Throttle: a run at Time.time 12.3 lets the next one start at 17.3, whatever this run
            // does.
            _next = Time.time + 5f;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;

            // With XPortal installed, crumbling depends on hand-overs to it, so an unreachable
            // bridge stops all upkeep, name restoring included.
            if (XPortalBridge.Present)
            {
                if (!XPortalBridge.Ready || _handoverFailed)
                {
                    if (!_xportalWarned)
                    {
                        _xportalWarned = true;
                        WaygatePlugin.Log.LogWarning("XPortal could not be reached; previous Waygates are left standing so XPortal never points at a portal that is gone.");
                    }
                    return;
                }
            }

            try
            {
                if (XPortalBridge.Present)
                    RestoreNames();
                // A config entry that is not yet bound counts as off.
                if (WaygatePlugin.ReplacePrevious != null && WaygatePlugin.ReplacePrevious.Value)
                    Sweep();
            }
            catch (Exception ex)
            {
                _failed = true;
                WaygatePlugin.Log.LogError("Waygate upkeep is disabled for this session after an error: " + XPortalBridge.Root(ex));
            }
        }

        // A Waygate whose name was cleared gets the name it was raised with again.
        private static void RestoreNames()
        {
            List<ZDO> portals = ZDOMan.instance.GetPortalList();
            if (portals == null) return;

            for (int i = 0; i < portals.Count; i++)
            {
                ZDO zdo = portals[i];
                // A creator id of zero marks an ordinary portal, which is left alone.
                if (zdo == null || !zdo.IsValid() || zdo.GetLong(WaygatePlugin.KeyCreator, 0L) == 0L) continue;

                // Release comes first, so a hand-renamed Waygate fails the member test below and
                // keeps its new name.
                TrackRename(zdo);
                // With XPortal an empty tag still counts as a member; that is the cleared case
                // restored from the KeyTag copy.
                if (IsLineMember(zdo) && zdo.GetString(ZDOVars.s_tag, "").Length <= 0)
                {
                    string saved = zdo.GetString(WaygatePlugin.KeyTag, "");
                    if (saved.Length > 0)
                        XPortalBridge.Rename(zdo.m_uid, saved);
                }
            }
        }

        // A raised Waygate that still carries the name it was raised with.
        internal static bool IsLineMember(ZDO z)
        {
            // A released Waygate never rejoins a line; KeyReleased is only ever set here, never
            // cleared.
            if (z == null || z.GetLong(WaygatePlugin.KeyCreator, 0L) == 0L || z.GetLong(WaygatePlugin.KeyReleased, 0L) != 0L)
                return false;

            string saved = z.GetString(WaygatePlugin.KeyTag, "");
            string tag = z.GetString(ZDOVars.s_tag, "");
            // With XPortal a cleared tag still counts as the raised name; without it, a Waygate
            // raised with no name is never a member.
            if (XPortalBridge.Present)
                return tag.Length == 0 || tag == saved;
            return saved.Length > 0 && tag == saved;
        }

        // A Waygate renamed by hand is released for good and never crumbles.
        private static void TrackRename(ZDO z)
        {
            if (z.GetLong(WaygatePlugin.KeyReleased, 0L) != 0L) return;

            string saved = z.GetString(WaygatePlugin.KeyTag, "");
            string tag = z.GetString(ZDOVars.s_tag, "");
            // With XPortal an empty tag is a cleared name rather than a rename; without it
            // clearing also counts, but a Waygate raised unnamed is never renamed.
            bool renamed = XPortalBridge.Present
                ? tag.Length > 0 && tag != saved
                : saved.Length > 0 && tag != saved;
            if (renamed)
            {
                // The server takes ownership before writing the release flag.
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set(WaygatePlugin.KeyReleased, 1L);
            }
        }

        private static void Sweep()
        {
            List<ZDO> portals = ZDOMan.instance.GetPortalList();
            if (portals == null || portals.Count == 0) return;

            bool xportal = XPortalBridge.Present;
            // Both collections are allocated only once something needs them.
            Dictionary<string, List<Entry>> lines = null;
            List<ZDO> homes = null;

            for (int i = 0; i < portals.Count; i++)
            {
                ZDO zdo = portals[i];
                if (zdo == null || !zdo.IsValid()) continue;

                long creator = zdo.GetLong(WaygatePlugin.KeyCreator, 0L);
                // The same release pass as in RestoreNames, so a hand-renamed Waygate drops out of
                // its line before grouping.
                if (creator != 0L) TrackRename(zdo);
                string tag = zdo.GetString(ZDOVars.s_tag, "");

                if (!IsLineMember(zdo))
                {
                    // Without XPortal, any other named portal may be the home a line links with.
                    if (!xportal && tag.Length > 0)
                    {
                        if (homes == null) homes = new List<ZDO>();
                        homes.Add(zdo);
                    }
                    continue;
                }

                if (lines == null) lines = new Dictionary<string, List<Entry>>();
                // With XPortal, all of a builder's Waygates form one line whatever their names;
                // without it, creator 42 with tag "Home" keys as "42\nHome", so each name is its
                // own line.
                string key = xportal ? creator.ToString() : creator + "\n" + tag;
                List<Entry> line;
                if (!lines.TryGetValue(key, out line))
                {
                    line = new List<Entry>();
                    lines[key] = line;
                }
                Entry entry = new Entry();
                entry.Zdo = zdo;
                // Raise time in ticks; a missing value reads as 0 and sorts as the oldest.
                entry.Time = zdo.GetLong(WaygatePlugin.KeyTime, 0L);
                entry.Tag = tag;
                entry.Creator = creator;
                entry.Author = zdo.GetString(ZDOVars.s_tagauthor, "");
                line.Add(entry);
            }
            if (lines == null) return;

            List<ZDO> older = null;
            List<ZDO> newest = null;
            foreach (List<Entry> line in lines.Values)
            {
                // A lone Waygate is already the newest of its line.
                if (line.Count < 2) continue;

                // Ascending by raise time, so the last entry is the newest and stays.
                line.Sort((a, b) => a.Time.CompareTo(b.Time));
                Entry last = line[line.Count - 1];
                // Without XPortal the oldest one only goes when another portal keeps the link.
                bool firstMayGo = xportal || HasHome(homes, line[0]);
                for (int i = 0; i < line.Count - 1; i++)
                {
                    // Waygates sharing the newest time are kept too. Example without XPortal:
                    // times 10, 20, 30 keep 30, crumble 20, and crumble 10 only if HasHome finds a
                    // portal keeping its link.
                    if (line[i].Time == last.Time) continue;
                    if (i == 0 && !firstMayGo) continue;
                    if (older == null)
                    {
                        older = new List<ZDO>();
                        newest = new List<ZDO>();
                    }
                    // Parallel lists: each old Waygate is paired with its line's newest for the
                    // XPortal hand-over.
                    older.Add(line[i].Zdo);
                    newest.Add(last.Zdo);
                }
            }
            if (older == null) return;

            for (int i = 0; i < older.Count; i++)
            {
                if (xportal)
                {
                    try
                    {
                        // If XPortal does not know the newest Waygate yet, this old one stays for
                        // a later run.
                        if (!XPortalBridge.Knows(newest[i].m_uid)) continue;
                        // If the hand-over throws, the loop stops before crumbling this or any
                        // later Waygate.
                        XPortalBridge.Retire(older[i].m_uid, newest[i].m_uid);
                    }
                    catch (Exception ex)
                    {
                        _handoverFailed = true;
                        WaygatePlugin.Log.LogWarning("XPortal did not take the hand-over (" + XPortalBridge.Root(ex) + "); previous Waygates are left standing.");
                        break;
                    }
                }
                Crumble(older[i]);
            }
        }

        // A portal with the same name and owner that leads nowhere or to a Waygate of the line.
        private static bool HasHome(List<ZDO> homes, Entry first)
        {
            if (homes == null) return false;

            for (int i = 0; i < homes.Count; i++)
            {
                ZDO home = homes[i];
                // A candidate must carry the line's name exactly.
                if (home.GetString(ZDOVars.s_tag, "") != first.Tag) continue;

                // Same owner means the same creator id, or the same tag author when the Waygate
                // has one.
                bool same = home.GetLong(ZDOVars.s_creator, 0L) == first.Creator ||
                    (first.Author.Length > 0 && home.GetString(ZDOVars.s_tagauthor, "") == first.Author);
                if (!same) continue;

                ZDOID target = home.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                ZDO targetZdo = target.IsNone() ? null : ZDOMan.instance.GetZDO(target);
                // Accepted when the candidate is unlinked, its target record cannot be found, or
                // it points at a line member; a candidate linked to any other portal is passed
                // over.
                if (targetZdo == null || IsLineMember(targetZdo)) return true;
            }
            return false;
        }

        // Removes a portal and the pieces raised with it.
        private static void Crumble(ZDO portal)
        {
            long creator = portal.GetLong(WaygatePlugin.KeyCreator, 0L);
            // Camp id shared by the pieces of one raise; zero means no companions are searched.
            long camp = portal.GetLong(WaygatePlugin.KeyCamp, 0L);
            Vector3 pos = portal.GetPosition();
            if (camp != 0L)
            {
                List<ZDO> near = new List<ZDO>();
                // Companions are looked for only among the objects FindSectorObjects returns
                // around the portal's zone, so a piece outside that range stays.
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), near, null);
                for (int i = 0; i < near.Count; i++)
                {
                    ZDO zdo = near[i];
                    // A piece matches only with the same camp and the same creator as the portal.
                    if (zdo != null && zdo != portal && zdo.IsValid() &&
                        zdo.GetLong(WaygatePlugin.KeyCamp, 0L) == camp &&
                        zdo.GetLong(WaygatePlugin.KeyCreator, 0L) == creator)
                        Remove(zdo);
                }
            }
            // The portal goes last, after its companions.
            Remove(portal);
            WaygatePlugin.Log.LogInfo("A previous Waygate at (" + pos.x.ToString("F0") + ", " + pos.z.ToString("F0") + ") crumbled; its name is free for the newest one.");
        }

        private static void Remove(ZDO zdo)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            // An instantiated object is destroyed through the scene; with no instance loaded, the
            // record is destroyed directly.
            if (view != null)
            {
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// Snapshot of one line member, so sorting and HasHome need not read the record again.
        /// </summary>
        private sealed class Entry
        {
            internal ZDO Zdo;
            internal long Time;
            internal string Tag;
            internal long Creator;
            internal string Author;
        }
    }
}
