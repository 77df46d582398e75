/*
 * Drives one rune through two roles. As a placement ghost, LateUpdate moves the stripped portal
 * and workbench copies every frame to the poses from Layout.Poses, the same call Raise uses, so
 * the preview matches what gets built. When placed by the local player who owns it, Awake calls
 * Raise, which instantiates the real workbench and portal, and stamps both through Finish with
 * creator, time and a shared camp id that Crumbler reads later. Raise then names the portal and
 * tells the player where it leads. Update destroys the rune itself afterwards.
 */
using System;
using UnityEngine;

namespace GarneRiaWaygate
{
    /// <summary>
    /// The placed rune. As a placement ghost it lays out its portal and workbench copies the
    /// way they will be raised; once placed by the local player it raises the real portal and
    /// workbench and then removes itself.
    /// </summary>
    public class WaygateRune : MonoBehaviour
    {
        /// <summary>
        /// True for a placement ghost; a ghost never raises or removes itself.
        /// </summary>
        private bool _ghost;
        /// <summary>
        /// Set once a raise was attempted, successful or not, so Update removes the rune on its
        /// next frame.
        /// </summary>
        private bool _done;
        /// <summary>
        /// Time.time at Awake, for the two-second fallback removal in Update.
        /// </summary>
        private float _created;
        private ZNetView _nview;
        private Transform _portalVisual;
        private Transform _benchVisual;
        /// <summary>
        /// Collected once, inactive ones included, so the workbench copy can be hidden without
        /// deactivating its transform.
        /// </summary>
        private Renderer[] _benchRenderers;
        /// <summary>
        /// Starts true, matching the copies as built; LateUpdate touches renderers only when the
        /// config value differs from it.
        /// </summary>
        private bool _benchShown = true;

        private void Awake()
        {
            // The flag ZNetView raises while the game instantiates placement ghosts.
            _ghost = ZNetView.m_forceDisableInit;
            _portalVisual = transform.Find("Portal");
            _benchVisual = transform.Find("Bench");
            // An empty array instead of null keeps LateUpdate's loop valid when the copy is
            // absent.
            _benchRenderers = _benchVisual != null ? _benchVisual.GetComponentsInChildren<Renderer>(true) : new Renderer[0];

            if (_ghost) return; // placement ghost: it only shows the layout

            // A placed rune shows nothing of its own.
            if (_portalVisual != null) _portalVisual.gameObject.SetActive(false);
            if (_benchVisual != null) _benchVisual.gameObject.SetActive(false);

            _created = Time.time;
            _nview = GetComponent<ZNetView>();
            try
            {
                // Only the placing player's owned instance raises; any other owned instance just
                // waits out the two seconds in Update.
                if (Patches.GetPlayerPlacing() && _nview != null && _nview.IsValid() && _nview.IsOwner())
                {
                    // Set before Raise, so a throw inside it still ends with the rune removed.
                    _done = true;
                    Raise();
                }
            }
            catch (Exception ex)
            {
                _done = true;
                WaygatePlugin.Log.LogError("Raising the Waygate failed: " + ex);
            }
        }

        private void Update()
        {
            // Non-owners never remove the rune; its owner does.
            if (_ghost || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            // The rune itself never stays: once raised, or after a short wait, it is removed.
            bool settled = _done || (Time.time - _created > 2f);
            // Example: a rune created at Time.time 100 that never raised is removed on its owner's
            // first Update after 102.
            if (settled)
            {
                // ZNetScene.Destroy also removes the network record; the plain Unity destroy is
                // used only when there is no scene.
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
                else UnityEngine.Object.Destroy(gameObject);
            }
        }

        private void LateUpdate()
        {
            if (!_ghost) return;

            Vector3 portalPos; Quaternion portalRot; Vector3 benchPos; Quaternion benchRot;
            Layout.Poses(transform.position, transform.rotation, out portalPos, out portalRot, out benchPos, out benchRot);
            if (_portalVisual != null) _portalVisual.SetPositionAndRotation(portalPos, portalRot);
            // A missing config entry counts as workbench on, as in Raise.
            bool bench = WaygatePlugin.Workbench == null || WaygatePlugin.Workbench.Value;
            if (bench != _benchShown)
            {
                _benchShown = bench;
                for (int ri = 0; ri < _benchRenderers.Length; ri++)
                    if (_benchRenderers[ri] != null) _benchRenderers[ri].enabled = bench;
            }
            // The hidden bench is still moved, so it reappears in place when switched back on.
            if (_benchVisual != null) _benchVisual.SetPositionAndRotation(benchPos, benchRot);
        }

        private void Raise()
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject portalPrefab = scene != null ? scene.GetPrefab(WaygatePlugin.PortalPrefab) : null;
            GameObject benchPrefab = scene != null ? scene.GetPrefab(WaygatePlugin.BenchPrefab) : null;
            // The workbench prefab is optional; without the portal prefab nothing is raised.
            if (portalPrefab == null)
            {
                WaygatePlugin.Log.LogError("The vanilla portal prefab is missing; nothing was raised.");
                return;
            }
            Vector3 portalPos; Quaternion portalRot; Vector3 benchPos; Quaternion benchRot;
            Layout.Poses(transform.position, transform.rotation, out portalPos, out portalRot, out benchPos, out benchRot);

            Player player = Player.m_localPlayer;
            // Zero without a local player; Crumbler then treats the portal as an ordinary one,
            // since it skips creator 0.
            long creator = player != null ? player.GetPlayerID() : 0L;
            ZDOID playerZdo = player != null ? player.GetZDOID() : ZDOID.None;
            Splatform.PlatformUserID userId = default(Splatform.PlatformUserID);
            try { userId = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID; }
            catch (Exception) { /* left empty; the numeric id above still applies */ }
            // World time when there is a world, else the wall clock.
            long now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;
            // A random non-zero id shared by the pieces of this one Waygate.
            long camp = 0L;
            // Zero means no camp to Crumbler, so a zero draw is retried.
            while (camp == 0L)
                camp = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);

            // The workbench first, beside the portal.
            GameObject bench = null;
            // Raised first; its camp stamp lets Crumbler remove it along with the portal.
            if (WaygatePlugin.Workbench == null || WaygatePlugin.Workbench.Value)
            {
                if (benchPrefab != null)
                {
                    bench = UnityEngine.Object.Instantiate(benchPrefab, benchPos, benchRot);
                    Finish(bench, creator, userId, playerZdo, now, camp);
                    // The bench is known to the player, like one that was built by hand.
                    CraftingStation station = bench.GetComponent<CraftingStation>();
                    if (station != null && player != null)
                        player.AddKnownStation(station);
                }
            }

            GameObject portal = UnityEngine.Object.Instantiate(portalPrefab, portalPos, portalRot);
            Finish(portal, creator, userId, playerZdo, now, camp);
            ZNetView nview = portal.GetComponent<ZNetView>();
            string tag = WaygatePlugin.TagFor(player);
            // The tag is written only when the record is valid and a name was produced; otherwise
            // the portal stays unnamed.
            ZDO z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (z != null && tag.Length > 0)
            {
                // The tag, its author, and the tag the Waygate was raised with.
                z.Set(ZDOVars.s_tag, tag);
                z.Set(ZDOVars.s_tagauthor, userId.ToString());
                // Crumbler compares the live tag with this KeyTag copy to tell a hand rename from
                // the raised name.
                z.Set(WaygatePlugin.KeyTag, tag);
            }

            string where;
            if (XPortalBridge.Present)
            {
                where = "Waygate raised";
                // When XPortal is present but not ready, or the setup below throws, the message
                // stays a plain "Waygate raised".
                if (z != null && XPortalBridge.Ready)
                {
                    try
                    {
                        ZDOID gate = z.m_uid;
                        XPortalBridge.Announce(gate, portal.transform.position, tag);

                        // Routing follows the player's XPortal default portal: none gives the
                        // choose message; otherwise, with AimHome on or unset, Aim also tries to
                        // point the default back here, and the message says whether it did.
                        ZDOID taken = XPortalBridge.DefaultPortal();
                        string takenName = XPortalBridge.NameOf(taken);
                        if (taken.IsNone())
                            where = "Waygate raised: choose where it leads in its portal list (you have no XPortal default portal)";
                        else if (WaygatePlugin.AimHome == null || WaygatePlugin.AimHome.Value)
                            where = XPortalBridge.Aim(taken, gate)
                                ? "Waygate raised: it leads to " + takenName + ", and " + takenName + " now leads here"
                                : "Waygate raised: it leads to " + takenName;
                        else
                            where = "Waygate raised: it leads to " + takenName +
                                "; pick it at " + takenName + " to come back";
                    }
                    catch (Exception ex)
                    {
                        WaygatePlugin.Log.LogWarning("Could not set up the Waygate in XPortal: " +
                                                     XPortalBridge.Root(ex));
                    }
                }
            }
            else
            {
                where = tag.Length > 0
                    ? "Waygate raised: it links with your portal named \"" + tag + "\""
                    : "Waygate raised: name the portal to link it";
            }
            if (player != null)
                player.Message(MessageHud.MessageType.Center, where, 0, null, false);
        }

        private static void Finish(GameObject go, long playerId, Splatform.PlatformUserID userId, ZDOID playerZdo,
            long now, long camp)
        {
            ZNetView nview = go.GetComponent<ZNetView>();
            // Objects without a valid network view get no stamps and no effects.
            if (nview == null || !nview.IsValid()) return;

            Piece piece = go.GetComponent<Piece>();
            WearNTear wnt = go.GetComponent<WearNTear>();
            // OnPlaced is called as it would be for a hand-built piece.
            if (wnt != null) wnt.OnPlaced();

            // Creator, time and camp, so an older Waygate and its pieces can be found later.
            ZDO zdo = nview.GetZDO();
            // Crumbler groups by KeyCreator, orders by KeyTime and finds companions by KeyCamp.
            zdo.Set(WaygatePlugin.KeyCreator, playerId);
            zdo.Set(WaygatePlugin.KeyTime, now);
            zdo.Set(WaygatePlugin.KeyCamp, camp);

            // The piece's own place effects, at its position and orientation.
            if (piece != null && piece.m_placeEffect != null)
                piece.m_placeEffect.Create(go.transform.position, go.transform.rotation, go.transform, 1f, -1, playerZdo);
        }
    }
}
