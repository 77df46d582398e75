/*
 * Holds the Waygate mod's game hooks in two parts. XPortalBridge resolves XPortal's portal
 * manager, its portal record type and its server request calls once in Init, then caches them as
 * reflection handles. Its small operations (look up, name, aim, announce, retire) send each change
 * as an add-or-update or remove request. Patches holds Harmony prefix and postfix bodies. They
 * treat the Waygate piece as unlocked and set its energy cost from config, and they line up its
 * placement ghost. They also reject spots where the portal or its bench would clip, be blocked or
 * break build rules, and they keep conjured pieces from dropping resources or needing a roof.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Bounds = UnityEngine.Bounds;

// Bridge to XPortal, reached through reflection: Waygates lead to the XPortal default portal and
// are listed in XPortal's portal list. All of this is skipped without XPortal.
namespace GarneRiaWaygate
{
    /// <summary>
    /// Present means the XPortal plugin is loaded. Ready means every member below resolved with the
    /// expected shape. Every operation except Init and Root uses the cached handles and so needs
    /// Ready, since otherwise those handles may be null.
    /// </summary>
    internal static class XPortalBridge
    {
        internal const string Guid = "yay.spikehimself.xportal";
        internal static bool Present;
        internal static bool Ready;

        private static System.Reflection.MethodInfo
            _instance, _findDefault, _containsId, _getById, _withTarget, _addOrUpdate, _remove;
        private static System.Reflection.ConstructorInfo _ctor;
        private static System.Reflection.PropertyInfo _id, _name, _target;

        internal static void Init()
        {
            // Ready is cleared before probing, so a repeated Init that fails leaves it false.
            Present = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);
            Ready = false;
            if (!Present) return;
            try
            {
                Type mgr = AccessTools.TypeByName("XPortal.KnownPortalsManager");
                Type portal = AccessTools.TypeByName("XPortal.KnownPortal");
                Type remote = AccessTools.TypeByName("XPortal.RPC.SendToServer");
                if (mgr == null || portal == null || remote == null)
                    throw new InvalidOperationException("XPortal types not found");

                // Each lookup goes through Need, so the first missing member throws and the catch
                // below leaves Ready false.
                _instance = Need(AccessTools.Method(mgr, "get_Instance", Type.EmptyTypes), "KnownPortalsManager.Instance");
                _findDefault = Need(AccessTools.Method(mgr, "FindDefaultPortal", Type.EmptyTypes), "FindDefaultPortal");
                _containsId = Need(AccessTools.Method(mgr, "ContainsId", new Type[] { typeof(ZDOID) }), "ContainsId");
                _getById = Need(AccessTools.Method(mgr, "GetKnownPortalById", new Type[] { typeof(ZDOID) }), "GetKnownPortalById");
                _withTarget = Need(AccessTools.Method(mgr, "GetPortalsWithTarget", new Type[] { typeof(ZDOID) }), "GetPortalsWithTarget");
                _addOrUpdate = Need(AccessTools.Method(remote, "AddOrUpdateRequest", new Type[] { portal }), "SendToServer.AddOrUpdateRequest");
                _remove = Need(AccessTools.Method(remote, "RemoveRequest", new Type[] { typeof(ZDOID) }), "SendToServer.RemoveRequest");

                // The constructor must take exactly a ZDOID followed by a Vector3, which is the
                // argument order Announce passes.
                _ctor = portal.GetConstructor(new Type[] { typeof(ZDOID), typeof(Vector3) });
                if (_ctor == null)
                    throw new InvalidOperationException("KnownPortal(ZDOID, Vector3) not found");

                _id = NeedProperty(portal, "Id", typeof(ZDOID));
                _name = NeedProperty(portal, "Name", typeof(string));
                _target = NeedProperty(portal, "Target", typeof(ZDOID));

                // Return types are checked because later code casts FindDefaultPortal's result to
                // ZDOID and enumerates GetPortalsWithTarget's result.
                if (_findDefault.ReturnType != typeof(ZDOID) ||
                    !typeof(System.Collections.IEnumerable).IsAssignableFrom(_withTarget.ReturnType))
                    throw new InvalidOperationException("XPortal members have an unexpected shape");

                Ready = true;
                WaygatePlugin.Log.LogInfo("XPortal found: Waygates lead to your XPortal default portal and are kept in its portal list.");
            }
            catch (Exception ex)
            {
                WaygatePlugin.Log.LogWarning("XPortal is loaded but its internals were not recognised (" + ex.Message +
                    "); Waygates still lead to your default portal, but they are not named or aimed from home, and previous Waygates are not replaced.");
            }
        }

        /// <summary>
        /// Reflection Invoke wraps thrown exceptions in TargetInvocationException. This walks down
        /// to the innermost cause and formats it as type name plus message.
        /// </summary>
        internal static string Root(Exception e)
        {
            Exception cur = e;
            while (cur is TargetInvocationException && cur.InnerException != null)
                cur = cur.InnerException;
            return cur.GetType().Name + ": " + cur.Message;
        }

        internal static bool Knows(ZDOID id)
        {
            object m = Manager();
            // Returns false when the manager instance is null as well as when the id is unknown.
            return m != null && (bool)_containsId.Invoke(m, new object[] { id });
        }

        // Renames a gate XPortal announced, unless you have named it yourself since.
        internal static bool Rename(ZDOID id, string name)
        {
            object known = Known(id);
            if (known == null) return false;
            string current = _name.GetValue(known, null) as string;
            // A name that differs from the one being set counts as the player's own, so it is kept
            // and false is returned. An empty name or the same name is overwritten and resent.
            if (!string.IsNullOrEmpty(current) && current != name) return false;
            _name.SetValue(known, name, null);
            _addOrUpdate.Invoke(null, new object[] { known });
            return true;
        }

        private static MethodInfo Need(MethodInfo m, string what)
        {
            if (m == null) throw new InvalidOperationException(what + " not found");
            return m;
        }

        private static PropertyInfo NeedProperty(Type t, string name, Type type)
        {
            PropertyInfo p = AccessTools.Property(t, name);
            // The property must have exactly the given type and both a getter and a setter,
            // because callers read and write it.
            if (p == null || p.PropertyType != type || !p.CanRead || !p.CanWrite)
                throw new InvalidOperationException("KnownPortal." + name + " not found");
            return p;
        }

        private static object Manager()
        {
            return _instance.Invoke(null, null);
        }

        private static object Known(ZDOID id)
        {
            object m = Manager();
            // ContainsId is checked before GetKnownPortalById, so an unknown id gives null without
            // calling the lookup.
            if (m == null || !(bool)_containsId.Invoke(m, new object[] { id })) return null;
            return _getById.Invoke(m, new object[] { id });
        }

        internal static ZDOID DefaultPortal()
        {
            object m = Manager();
            // Returns ZDOID.None when there is no manager instance.
            if (m == null) return ZDOID.None;
            return (ZDOID)_findDefault.Invoke(m, null);
        }

        internal static string NameOf(ZDOID id)
        {
            // A None id, an id XPortal does not know, or a blank name all fall back to the generic
            // label.
            object k = id.IsNone() ? null : Known(id);
            string name = k != null ? _name.GetValue(k, null) as string : null;
            return !string.IsNullOrEmpty(name) ? name : "your default portal";
        }

        internal static void Announce(ZDOID gate, Vector3 position, string name)
        {
            // Builds a fresh record instead of looking one up, so it works for a gate XPortal has
            // not listed yet. A null name is stored as empty.
            object known = _ctor.Invoke(new object[] { gate, position });
            _name.SetValue(known, name ?? "", null);
            _addOrUpdate.Invoke(null, new object[] { known });
        }

        internal static bool Aim(ZDOID portal, ZDOID target)
        {
            object known = Known(portal);
            // Returns false without sending anything when the portal is unknown.
            if (known == null) return false;
            _target.SetValue(known, target, null);
            _addOrUpdate.Invoke(null, new object[] { known });
            return true;
        }

        // Points every other portal that led to `old` at `newest`, and only then removes `old`.
        internal static void Retire(ZDOID old, ZDOID newest)
        {
            object m = Manager();
            // Unlike the other operations, this throws when the manager is missing, and nothing is
            // re-aimed or removed.
            if (m == null) throw new InvalidOperationException("KnownPortalsManager.Instance is null");

            System.Collections.IEnumerable portals = _withTarget.Invoke(m, new object[] { old }) as System.Collections.IEnumerable;
            if (portals != null)
            {
                // The results are copied into a list before any request is sent, so no request
                // goes out while the returned sequence is still being enumerated.
                List<object> held = new List<object>();
                foreach (object p in portals) held.Add(p);
                for (int i = 0; i < held.Count; i++)
                {
                    object known = held[i];
                    if (known == null) continue;
                    if ((ZDOID)_id.GetValue(known, null) == old) continue;  // its own, goes below
                    // Skipping newest stops the new gate from being aimed at itself. For example,
                    // if portals A and B lead to old and B is newest, only A is re-aimed, and then
                    // old is removed.
                    if ((ZDOID)_id.GetValue(known, null) == newest) continue;
                    _target.SetValue(known, newest, null);
                    _addOrUpdate.Invoke(null, new object[] { known });
                }
            }
            _remove.Invoke(null, new object[] { old });
        }
    }
}

namespace GarneRiaWaygate
{
    public static class Patches
    {
        /// <summary>
        /// Clears the per-world state: the cached placing-flag field and the once-only placement
        /// warning, so a new session can warn again.
        /// </summary>
        internal static void Reset()
        {
            PlayerPlacingField = null;
            _ghostWarned = false;
        }

        /// <summary>
        /// A static boolean field read by reflection. While it is unset, GetPlayerPlacing reports
        /// false.
        /// </summary>
        internal static FieldInfo PlayerPlacingField;

        internal static bool GetPlayerPlacing()
        {
            return PlayerPlacingField != null && (bool)PlayerPlacingField.GetValue(null);
        }

        private static bool IsWaygate(Piece piece)
        {
            if (piece == null) return false;
            string name = piece.gameObject.name;
            // Matches by GameObject name and accepts both the prefab name and its clone name.
            return name == WaygatePlugin.RuneName || name == WaygatePlugin.RuneCloneName;
        }

        private static bool IsConjured(Component c)
        {
            ZNetView nview = c != null ? c.GetComponent<ZNetView>() : null;
            // A piece counts as conjured when its networked object is valid and stores a nonzero
            // value under KeyCreator. A missing component or an unset key gives false.
            return nview != null && nview.IsValid() && nview.GetZDO().GetLong(WaygatePlugin.KeyCreator, 0L) != 0L;
        }

        public static void IsUnlockablePostfix(Piece piece, ref bool __result)
        {
            // Forces unlockable only when the game said no and the piece is the Waygate. Other
            // pieces keep their result.
            if (!__result && IsWaygate(piece))
                __result = true;
        }

        /// <summary>
        /// With NeedPortalRecipe off, the Waygate is always unlocked. Otherwise the player must
        /// know the PortalPieceName recipe, and an empty name means locked. A missing config entry
        /// counts as requiring the recipe.
        /// </summary>
        public static void IsUnlockedPostfix(Player player, Piece piece, ref bool __result)
        {
            if (!IsWaygate(piece)) return;
            if (WaygatePlugin.NeedPortalRecipe != null && !WaygatePlugin.NeedPortalRecipe.Value)
            {
                __result = true;
                return;
            }
            __result = player != null && WaygatePlugin.PortalPieceName.Length > 0
                       && player.IsRecipeKnown(WaygatePlugin.PortalPieceName);
        }

        public static void EnergyCostPostfix(Piece piece, ref float __result)
        {
            // Negative config values are clamped to zero. Without a config entry the game's cost
            // stays.
            if (IsWaygate(piece) && WaygatePlugin.EnergyCost != null)
                __result = Mathf.Max(0f, WaygatePlugin.EnergyCost.Value);
        }

        public static void SetupPlacementGhostPrefix(GameObject ___m_placementGhost, out bool __state)
        {
            // Records in __state whether a Waygate ghost already existed before the ghost was
            // rebuilt.
            __state = ___m_placementGhost != null && ___m_placementGhost.GetComponent<WaygateRune>() != null;
        }

        public static void SetupPlacementGhostPostfix(GameObject ___m_placementGhost, ref int ___m_placeRotation, bool __state)
        {
            // Rotation is reset only when a Waygate ghost has just appeared, so rotating an
            // existing ghost is not undone on each rebuild. Turning AlignToView off skips the
            // reset, and a missing entry counts as on.
            if (__state || ___m_placementGhost == null || ___m_placementGhost.GetComponent<WaygateRune>() == null)
                return;
            if (WaygatePlugin.AlignToView != null && !WaygatePlugin.AlignToView.Value)
                return;
            ___m_placeRotation = 0;
        }

        // Is anything solid inside a box given in the frame of `pos` and `rot`; terrain is not counted
        private static readonly Collider[] _clipHits = new Collider[8];
        /// <summary>
        /// The mask is built on first use, and -1 marks it as not yet built.
        /// </summary>
        private static int _clipMask = -1;

        private static bool Clips(Vector3 pos, Quaternion rot, Bounds local)
        {
            if (_clipMask < 0)
                _clipMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");

            // The box is shrunk by 0.2 m on every face and its floor raised to at least 0.2 m
            // above pos, so touching neighbours and the standing surface don't count. Bounds from
            // (-1,-0.5,-1) to (1,3,1) give a box from (-0.8,0.2,-0.8) to (0.8,2.8,0.8).
            Vector3 min = new Vector3(local.min.x + 0.2f, Mathf.Max(local.min.y, 0f) + 0.2f, local.min.z + 0.2f);
            Vector3 max = local.max - new Vector3(0.2f, 0.2f, 0.2f);
            // A box too small to survive the shrink is never reported as clipping.
            if (max.x <= min.x || max.y <= min.y || max.z <= min.z) return false;
            Collider under = null;
            RaycastHit bottom;
            // A hit within 5 cm of pos is taken as the surface the piece stands on and is ignored
            // in the overlap below. If that surface belongs to a conjured piece, it counts as
            // clipping at once.
            if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out bottom, 1f, _clipMask, QueryTriggerInteraction.Ignore) &&
                Mathf.Abs(bottom.distance - 0.5f) < 0.05f)
            {
                under = bottom.collider;
                ZNetView nview = under.GetComponentInParent<ZNetView>();
                if (nview != null && IsConjured(nview)) return true;
            }
            Vector3 c = (min + max) * 0.5f;
            // The buffer holds 8 colliders, so at most 8 hits are checked. Any hit other than the
            // supporting collider blocks.
            int n = Physics.OverlapBoxNonAlloc(pos + rot * c, (max - min) * 0.5f, _clipHits, rot, _clipMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (_clipHits[i] != null && _clipHits[i] != under) return true;
            return false;
        }

        // Is any character inside a box, or up to 2 m below it
        private static bool BlocksCharacter(Vector3 pos, Quaternion rot, Bounds local)
        {
            // Each character's position is moved into the box's frame by the inverse rotation. It
            // is then tested against the bounds widened sideways by the character's radius (at
            // least 0.4 m) and extended 2 m downward. Characters without a collider are ignored.
            List<Character> all = Character.GetAllCharacters();
            if (all == null) return false;
            Quaternion inv = Quaternion.Inverse(rot);
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.GetCollider() == null) continue;
                float r = Mathf.Max(0.4f, c.GetRadius());
                Vector3 d = inv * (c.transform.position - pos);
                if (d.x > local.min.x - r && d.x < local.max.x + r &&
                    d.z > local.min.z - r && d.z < local.max.z + r &&
                    d.y > local.min.y - 2f && d.y < local.max.y)
                    return true;
            }
            return false;
        }

        // Whether the ground right under `pos` is too steep to stand on
        private static int _groundMask = -1;

        private static bool Tilted(Vector3 pos)
        {
            // Casts from 0.5 m above pos down through 1.5 m. A normal with y below 0.8 is steeper
            // than about 37 degrees, and no hit counts as level.
            if (_groundMask < 0)
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            RaycastHit hit;
            return Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out hit, 1.5f, _groundMask, QueryTriggerInteraction.Ignore)
                   && hit.normal.y < 0.8f;
        }

        public static void PlacementGhostPostfix(bool flashGuardStone, GameObject ___m_placementGhost,
                                                 ref Player.PlacementStatus ___m_placementStatus)
        {
            try
            {
            // Only refines a placement the game already accepted, and only for the Waygate ghost.
            if (___m_placementStatus != Player.PlacementStatus.Valid) return;
            if (___m_placementGhost == null || !___m_placementGhost.activeSelf) return;
            if (___m_placementGhost.GetComponent<WaygateRune>() == null) return;

            Vector3 portalPos, benchPos;
            Quaternion portalRot, benchRot;
            // Converts the ghost's pose into separate portal and bench poses, and each is checked
            // in its own frame.
            Layout.Poses(___m_placementGhost.transform.position, ___m_placementGhost.transform.rotation,
                         out portalPos, out portalRot, out benchPos, out benchRot);

            Player.PlacementStatus verdict = Player.PlacementStatus.Valid;
            // The checks run in a fixed order and the first failure sets the status. First comes
            // portal clipping, then a blocked portal. Then, when the workbench is enabled or its
            // setting is missing, the bench's no-build zone, ward access, depth under water,
            // clipping or slope, and blocking are checked.
            if (Clips(portalPos, portalRot, Prefabs.PortalBounds)) verdict = Player.PlacementStatus.Invalid;
            else if (BlocksCharacter(portalPos, portalRot, Prefabs.PortalBounds)) verdict = Player.PlacementStatus.BlockedbyPlayer;
            else if (WaygatePlugin.Workbench == null || WaygatePlugin.Workbench.Value)
            {
                if (Location.IsInsideNoBuildLocation(benchPos)) verdict = Player.PlacementStatus.NoBuildZone;
                else if (!PrivateArea.CheckAccess(benchPos, 0f, flashGuardStone, false)) verdict = Player.PlacementStatus.PrivateZone;
                else if (ZoneSystem.instance != null && benchPos.y < ZoneSystem.instance.m_waterLevel - 0.3f)
                    verdict = Player.PlacementStatus.Invalid;
                else if (Clips(benchPos, benchRot, Prefabs.BenchBounds) || Tilted(benchPos))
                    verdict = Player.PlacementStatus.Invalid;
                else if (BlocksCharacter(benchPos, benchRot, Prefabs.BenchBounds)) verdict = Player.PlacementStatus.BlockedbyPlayer;
            }

            if (verdict != Player.PlacementStatus.Valid)
            {
                ___m_placementStatus = verdict;
                Piece p = ___m_placementGhost.GetComponent<Piece>();
                // The red highlight is set only when this check changes the verdict.
                if (p != null) p.SetInvalidPlacementHeightlight(true);
            }
            }
            catch (Exception e)
            {
                // A repeating failure is logged only once until Reset, and the status stays as the
                // game set it.
                if (!_ghostWarned)
                {
                    _ghostWarned = true;
                    WaygatePlugin.Log.LogWarning("Waygate placement check failed: " + e.Message);
                }
            }
        }
        private static bool _ghostWarned = false;

        public static bool DropResourcesPrefix(Piece __instance)
        {
            try
            {
                // Returning false skips the game's resource drop for conjured pieces. If the check
                // throws, the drop runs as usual.
                if (IsConjured(__instance)) return false;
            }
            catch (Exception) { }
            return true;
        }

        public static void StationStartPostfix(CraftingStation __instance)
        {
            try
            {
                // The roof requirement is lifted only for conjured stations and only when NoRoof
                // is on. Errors leave the station unchanged.
                if (__instance != null && __instance.m_craftRequireRoof
                    && WaygatePlugin.NoRoof != null && WaygatePlugin.NoRoof.Value
                    && IsConjured(__instance))
                    __instance.m_craftRequireRoof = false;
            }
            catch (Exception) { }
        }

        public static void ZNetSceneAwakePrefix(ZNetScene __instance)
        {
            // Errors are logged with the full exception text and not rethrown, so the original
            // method still runs.
            try { WaygatePlugin.OnZNetSceneAwake(__instance); }
            catch (Exception e)
            {
                WaygatePlugin.Log.LogError("The Waygate rune could not be prepared for this world: " + e);
            }
        }

        public static void BoulderSetupPostfix()
        {
            // Any exception is logged with its full text, including the stack trace, and not
            // rethrown.
            try { WaygatePlugin.TryFinishPieceSetup(); }
            catch (Exception e)
            {
                WaygatePlugin.Log.LogError("The Waygate rune could not be added to the menu: " + e);
            }
        }
    }
}
