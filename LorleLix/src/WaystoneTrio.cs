using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorleLix
{
    // Lives on the Piece root. On the placement ghost it lays out its child copies in the
    // formation; on the placed root it raises the three Waystones around itself and then
    // removes itself.
    public class WaystoneTrio : MonoBehaviour
    {
        private readonly Vector3[] _points = new Vector3[3];
        private readonly float[] _yaws = new float[3];
        private readonly bool[] _centre = new bool[3];

        private bool _ghost;
        private bool _done;
        private float _created;
        private ZNetView _nview;
        private Transform[] _visuals;

        // One warning per session is enough when the summon circle cannot be added.
        private static bool _circleWarned;

        private void Awake()
        {
            // Read in Awake, where the flag tells a placement ghost from a placed piece.
            _ghost = ZNetView.m_forceDisableInit;

            _visuals = new Transform[3];
            for (int i = 0; i < 3; i++)
                _visuals[i] = transform.Find("Waystone_" + i);

            if (_ghost)
            {
                // Each new ghost rolls its own turnings, and Raise reuses them.
                Layout.NewJitter();
                AddCircles();
                return;
            }

            // The child copies are only for the placement preview.
            for (int i = 0; i < 3; i++)
                if (_visuals[i] != null)
                    _visuals[i].gameObject.SetActive(false);

            _created = Time.time;
            _nview = GetComponent<ZNetView>();

            // Only the placing player's own instance raises the stones.
            try
            {
                // Instances not created by this player's placement, or owned elsewhere, raise
                // nothing.
                if (Patches.GetPlayerPlacing() && _nview != null && _nview.IsValid() && _nview.IsOwner())
                {
                    Raise();
                    _done = true;
                }
            }
            catch (Exception e)
            {
                // Marked done even on failure, so the root is still removed.
                _done = true;
                WaystoneTrioPlugin.Log.LogError("Raising the three Waystones failed: " + e);
            }
        }

        private void Update()
        {
            if (_ghost || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;

            // The root only carries the placement; once the stones are raised, or after
            // two seconds, it is removed.
            if (!_done && Time.time - _created <= 2f)
                return;

            // A root that never raised is removed two seconds after it appeared. ZNetScene.Destroy
            // also removes its network object.
            if (ZNetScene.instance != null)
                ZNetScene.instance.Destroy(gameObject);
            else
                UnityEngine.Object.Destroy(gameObject);
        }

        // The child copies follow the ghost every frame, the outer ones settled on their
        // own ground (the middle stone keeps the root's height).
        private void LateUpdate()
        {
            if (!_ghost || _visuals == null)
                return;
            Vector3 root = transform.position;
            bool match = WaystoneTrioPlugin.MatchGround != null ? WaystoneTrioPlugin.MatchGround.Value : true;

            Layout.Formation(root, transform.rotation, _points, _yaws, _centre);

            for (int i = 0; i < 3; i++)
            {
                Transform t = _visuals[i];
                if (t == null)
                    continue;
                Vector3 w = _points[i];
                // The centre stone keeps the root's height, matching what Raise does.
                float y = root.y;
                if (match && !_centre[i])
                    y = Layout.GroundHeight(w, root.y);
                t.position = new Vector3(w.x, y, w.z);
                t.rotation = Quaternion.Euler(0f, _yaws[i], 0f);
            }
        }

        // GarneRia's summon circle is added to the first copy, and whatever it adds is
        // copied to the other copies.
        private void AddCircles()
        {
            if (Patches.AddRuneCircle == null)
                return;

            Transform source = null;
            for (int i = 0; i < 3 && source == null; i++)
                source = _visuals[i];
            if (source == null)
                return;

            // Children that exist before the call are not part of the circle; those added after it
            // are.
            int existing = source.childCount;
            try
            {
                Patches.AddRuneCircle.Invoke(null, new object[] { source.gameObject });
            }
            catch (Exception e)
            {
                if (!_circleWarned)
                {
                    _circleWarned = true;
                    // Invoke wraps the call's exception, so the inner one carries the real
                    // message.
                    Exception inner = e.InnerException ?? e;
                    WaystoneTrioPlugin.Log.LogWarning("Summon circle preview unavailable: " + inner.Message);
                }
                return;
            }

            List<Transform> circles = new List<Transform>();
            for (int c = existing; c < source.childCount; c++)
                circles.Add(source.GetChild(c));

            for (int i = 0; i < 3; i++)
            {
                Transform t = _visuals[i];
                if (t == null || t == source)
                    continue;
                for (int c = 0; c < circles.Count; c++)
                    GameObject.Instantiate(circles[c].gameObject, t, false);
            }
        }

        private void Raise()
        {
            GameObject waystone = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(WaystoneTrioPlugin.WaystonePrefab)
                : null;
            if (waystone == null || waystone.GetComponent<Piece>() == null)
            {
                WaystoneTrioPlugin.Log.LogError("The Waystone prefab is not set up by GarneRia; nothing was raised.");
                return;
            }

            bool match = WaystoneTrioPlugin.MatchGround != null ? WaystoneTrioPlugin.MatchGround.Value : true;

            Vector3 root = transform.position;
            Vector3[] pos = new Vector3[3];
            Quaternion[] rot = new Quaternion[3];

            // Jitter is rerolled only after this, so the stones take the turns the ghost showed.
            Layout.Formation(root, transform.rotation, _points, _yaws, _centre);
            for (int i = 0; i < 3; i++)
            {
                Vector3 w = _points[i];
                float y = root.y;
                if (match && !_centre[i])
                    y = Layout.GroundHeight(w, root.y);
                pos[i] = new Vector3(w.x, y, w.z);
                rot[i] = Quaternion.Euler(0f, _yaws[i], 0f);
            }

            Player local = Player.m_localPlayer;
            long playerId = local != null ? local.GetPlayerID() : 0L;
            // The platform user stays at its default when it cannot be read.
            Splatform.PlatformUserID platformId = default(Splatform.PlatformUserID);
            try
            {
                platformId = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;
            }
            catch (Exception) { }

            int raised = 0;
            // The Waystones are instantiated with the placing flag raised. The earlier value is
            // restored even if one of them throws.
            bool previousPlacing = Patches.GetPlayerPlacing();
            Patches.SetPlayerPlacing(true);
            try
            {
                // Every stone is checked here, including the centre one the ghost check skips. A
                // refused stone is skipped and the rest still rise.
                for (int i = 0; i < 3; i++)
                {
                    // A ward or no-build area is checked where each stone gets raised.
                    if (!PrivateArea.CheckAccess(pos[i], 0f, false, false))
                        continue;
                    if (Location.IsInsideNoBuildLocation(pos[i]))
                        continue;

                    GameObject clone = UnityEngine.Object.Instantiate(waystone, pos[i], rot[i]);
                    Piece piece = clone.GetComponent<Piece>();
                    if (piece != null)
                        piece.SetCreator(playerId, platformId);
                    raised++;
                }
            }
            finally
            {
                Patches.SetPlayerPlacing(previousPlacing);
            }

            // The next ghost rolls new turnings.
            Layout.NewJitter();

            // The message counts the missing stones; one raised gives "2 waystones".
            if (raised < 3 && local != null)
            {
                local.Message(MessageHud.MessageType.Center,
                    (3 - raised) + ((3 - raised) == 1 ? " waystone" : " waystones") + " could not rise there (ward or no-build area)");
            }
        }
    }
}
