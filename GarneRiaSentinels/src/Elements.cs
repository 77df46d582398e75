using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace GarneRiaSentinels
{
    // One sentinel = one element: its bolt, the damage it deals and the orb its
    // stone glows with. The physical part of the hit uses blunt or pierce, never
    // slash.
    internal sealed class Element
    {
        internal string Key;                // "fire" — prefab names
        internal string Title;              // "Fire" — names in menus and messages
        internal string ProjectileName;     // prefab the bolt is taken from
        internal string[][] OrbParts;       // source prefab name, then child names
        internal Color LightColor;          // the stone's light
        internal bool Flicker;              // lightning sentinels flicker, as the bolt does

        internal Color StaveColor;          // emission colour of the stone's rune
        internal string IconItem;           // prefab whose icon composites onto the stone

        internal float Speed;               // bolt speed, m/s
        internal float DefaultSpread;       // spread of a volley, degrees
        internal float OrbScale;            // the orb's own scale
        internal float DefaultDamage;
        internal float DefaultPhysical;
        internal float DefaultCooldown;
        internal int DefaultShots;
        internal string Blurb;              // the piece's description

        // Bound from the configuration file; left null, the built-in defaults apply.
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<float> Damage;
        internal ConfigEntry<float> Physical;
        internal ConfigEntry<float> Cooldown;
        internal ConfigEntry<int> Shots;
        internal ConfigEntry<float> Spread;

        // Resolved at setup
        internal GameObject Projectile;
        internal float Gravity;             // the bolt's own arc + hit radius
        internal float RayRadius;
        internal GameObject Prefab;
        internal bool Failed;

        internal string PrefabName { get { return SentinelsPlugin.NamePrefix + Key; } }

        internal bool Offerable()
        {
            // Offered only once the prefab is built, setup did not fail, the bolt was found and
            // the prefab still carries a Piece.
            return Prefab != null && !Failed && Projectile != null &&
                Prefab.GetComponent<Piece>() != null;
        }

        internal static Element[] All()
        {
            return new[]
            {
                Make("fire", "Fire", "Imp_fireball_projectile",
                    new[] { new[] { "Imp_fireball_projectile", "Sphere", "flames", "flames_world" } },
                    new Color(1.00f, 0.69f, 0.45f), false,
                    new Color(3f, 0.9f, 0.1f), "StaffFireball",
                    25f, 1.0f, 1.75f, 50f, 15f, 2f, 1,
                    "hurls fireballs that set hostile creatures burning (fire damage over time, plus a blunt blow). Surtlings, serpents, leeches and stone golems shrug off the fire."),
                Make("frost", "Frost", "staff_iceshard_projectile",
                    new[] { new[] { "hatchling_cold_projectile", "Sphere", "flames", "sparcs_world" } },
                    new Color(0.45f, 0.84f, 1.00f), false,
                    new Color(0.3f, 1.5f, 3.5f), "StaffIceShards",
                    35f, 1.5f, 1.75f, 30f, 10f, 2f, 2,
                    "fires volleys of ice shards that chill and slow hostile creatures. Drakes, wraiths, bats, abominations and stone golems are immune to the frost."),
                Make("lightning", "Lightning", "staff_lightning_projectile",
                    new[]
                    {
                        new[] { "fx_Lightning_red", "Sparcs" },
                        new[] { "Imp_fireball_projectile", "Sphere" },
                    },
                    new Color(1.00f, 0.35f, 0.15f), true,
                    new Color(5f, 0.6f, 0.3f), "StaffLightning",
                    150f, 1.5f, 1.25f, 20f, 0f, 2.5f, 3,
                    "strikes hostile creatures with bolts of lightning that land almost instantly. Few creatures resist lightning."),
                Make("poison", "Poison", "staff_greenroots_projectile",
                    new[] { new[] { "staff_greenroots_projectile", "Sphere", "flames", "Spores_World" } },
                    new Color(0.49f, 1.00f, 0.30f), false,
                    new Color(0.5f, 2.5f, 0.2f), "StaffGreenRoots",
                    25f, 1.0f, 1.75f, 60f, 10f, 3f, 1,
                    "lobs bursting orbs of venom that poison hostile creatures over time. The undead, surtlings, bats, abominations, golems and most blobs are immune to poison."),
                Make("spirit", "Spirit", "staff_skeleton_projectile",
                    new[]
                    {
                        new[] { "staff_skeleton_projectile", "fi_vil_combs_props_bone_skull",
                            "fi_vil_combs_props_bone_skull (1)", "flames" },
                    },
                    new Color(0.86f, 0.30f, 1.00f), false,
                    new Color(1.8f, 0.2f, 3f), "StaffSkeleton",
                    22f, 1.0f, 1.5f, 50f, 25f, 2f, 1,
                    "sends spirit skulls that sear the undead. Most living creatures are immune to spirit and take only the skull's piercing blow."),
            };
        }

        static Element Make(string key, string title, string projectile, string[][] orbParts,
            Color light, bool flicker, Color stave, string iconItem, float speed, float spread, float orbScale,
            float damage, float physical, float cooldown, int shots, string blurb)
        {
            return new Element
            {
                Key = key, Title = title, ProjectileName = projectile, OrbParts = orbParts,
                LightColor = light, Flicker = flicker, StaveColor = stave, IconItem = iconItem,
                Speed = speed, DefaultSpread = spread, OrbScale = orbScale,
                DefaultDamage = damage, DefaultPhysical = physical,
                DefaultCooldown = cooldown, DefaultShots = shots, Blurb = blurb,
            };
        }

        // One element's keys in the configuration file, in a section of its own.
        internal void BindConfig(ConfigFile config)
        {
            // Section and key names come from Title. Renaming an element moves its settings to a
            // new section, and the values already in a user's file are no longer read.
            var section = Title + " sentinel";
            var kind = PhysicalKind();
            Enabled = config.Bind(section, "Enabled", true,
                "Offer the " + Title + " sentinel in the Rune Focus menu (the host's choice applies to everyone). Sentinels already raised keep working.");
            // Fire, poison and spirit damage is applied over time, which the key's description
            // mentions.
            Damage = config.Bind(section, Title + " damage", DefaultDamage,
                new ConfigDescription(Title + " damage per projectile" + (Key == "fire" || Key == "poison" || Key == "spirit" ? " (dealt over a few seconds)" : "") + ".",
                    new AcceptableValueRange<float>(0f, 1000f)));
            Physical = config.Bind(section, "Physical damage", DefaultPhysical,
                new ConfigDescription("Extra " + kind + " damage per projectile, so creatures immune to " + Title.ToLowerInvariant() + " still get hurt.",
                    new AcceptableValueRange<float>(0f, 1000f)));
            Cooldown = config.Bind(section, "Seconds between volleys", DefaultCooldown,
                new ConfigDescription("Time between volleys.", new AcceptableValueRange<float>(0.5f, 30f)));
            Shots = config.Bind(section, "Projectiles per volley", DefaultShots,
                new ConfigDescription("Projectiles fired at once, fanned out slightly.", new AcceptableValueRange<int>(1, 12)));
            Spread = config.Bind(section, "Spread (degrees)", DefaultSpread,
                new ConfigDescription("Largest random aim error per projectile. It is also capped so a volley stays about 0.7 m wide at the target.",
                    new AcceptableValueRange<float>(0f, 10f)));
        }

        internal string PhysicalKind()
        {
            // Fire and poison hit with blunt, everything else with pierce. The menu text in
            // BindConfig and DamageTypes both follow this.
            return Key == "fire" || Key == "poison" ? "blunt" : "pierce";
        }

        /// <summary>
        /// An unknown key sets no elemental damage, only the physical part.
        /// </summary>
        internal HitData.DamageTypes DamageTypes(float element, float physical)
        {
            var t = new HitData.DamageTypes();
            switch (Key)
            {
                case "fire": t.m_fire = element; break;
                case "frost": t.m_frost = element; break;
                case "lightning": t.m_lightning = element; break;
                case "poison": t.m_poison = element; break;
                case "spirit": t.m_spirit = element; break;
            }
            if (PhysicalKind() == "blunt") t.m_blunt = physical;
            else t.m_pierce = physical;
            return t;
        }

        // Per orb part, the source prefab found in Resolve (null when missing).
        internal List<GameObject> OrbSources = new List<GameObject>();

        internal void Resolve(Dictionary<string, GameObject> byName)
        {
            // One entry per OrbParts row, null where the source is missing, so BuildOrb can index
            // both lists alike.
            OrbSources.Clear();
            for (var i = 0; i < OrbParts.Length; i++)
            {
                GameObject src;
                OrbSources.Add(byName.TryGetValue(OrbParts[i][0], out src) ? src : null);
            }

            GameObject proj;
            // Throws, rather than returning, when the bolt prefab is missing or has no Projectile.
            if (!byName.TryGetValue(ProjectileName, out proj) || proj == null ||
                proj.GetComponent<Projectile>() == null)
                throw new InvalidOperationException("vanilla projectile " + ProjectileName + " not found");
            Projectile = proj;
            // The bolt's own arc and hit radius
            var p = proj.GetComponent<Projectile>();
            // A negative gravity or ray radius is taken as zero.
            Gravity = Mathf.Max(0f, p.m_gravity);
            RayRadius = Mathf.Max(0f, p.m_rayRadius);
        }
    }

    // The host's settings decide: a connected client uses them instead of its own.
    internal static class Tuning
    {
        internal sealed class Values
        {
            /// <summary>
            /// Wild lets sentinels shoot creatures driven by AnimalAI. Without it, animals are left
            /// alone.
            /// </summary>
            internal bool Wild;
            // The host's master switch, as the host reported it
            internal bool Armed;
            internal float Range = 30f;
            internal bool SpareTaming = true;
            internal float Cost = 150f;
            internal float[] Damage = new float[SentinelsPlugin.Elements.Length];
            internal float[] Physical = new float[SentinelsPlugin.Elements.Length];
            internal float[] Cooldown = new float[SentinelsPlugin.Elements.Length];
            internal int[] Shots = new int[SentinelsPlugin.Elements.Length];
            internal float[] Spread = new float[SentinelsPlugin.Elements.Length];
            internal bool[] Offer = new bool[SentinelsPlugin.Elements.Length];
        }

        const string RpcRequest = "cylevel_Sentinels_ConfigRequest";
        const string RpcConfig = "cylevel_Sentinels_Config";
        const int Version = 2;

        static Values _local;
        static Values _host;
        static ZRoutedRpc _registeredOn;
        static float _nextRequest;
        static bool _broadcast;

        internal static Values Current
        {
            get
            {
                // Host values are used only on a client that has received them. The server and
                // single player always read their own configuration, and a client falls back to it
                // until the host's packet arrives.
                if (_host != null && ZNet.instance != null && !ZNet.instance.IsServer()) return _host;
                if (_local == null) _local = FromConfig();
                return _local;
            }
        }

        /// <summary>
        /// Dropping the cache makes the next read of Current rebuild from the configuration, which
        /// yields a new object that Tick notices by reference. On the server, the raised flag sends
        /// the new values to every peer on the next Tick.
        /// </summary>
        internal static void LocalChanged()
        {
            _local = null;
            _broadcast = true;
        }

        static Values FromConfig()
        {
            var v = new Values();
            v.Range = SentinelsPlugin.Range != null ? SentinelsPlugin.Range.Value : 30f;
            v.Wild = SentinelsPlugin.ShootWildlife != null && SentinelsPlugin.ShootWildlife.Value;
            v.SpareTaming = SentinelsPlugin.SpareTaming == null || SentinelsPlugin.SpareTaming.Value;
            v.Cost = SentinelsPlugin.EnergyCost != null ? SentinelsPlugin.EnergyCost.Value : 150f;
            for (var i = 0; i < SentinelsPlugin.Elements.Length; i++)
            {
                var e = SentinelsPlugin.Elements[i];
                v.Damage[i] = e.Damage != null ? e.Damage.Value : e.DefaultDamage;
                v.Physical[i] = e.Physical != null ? e.Physical.Value : e.DefaultPhysical;
                v.Cooldown[i] = e.Cooldown != null ? e.Cooldown.Value : e.DefaultCooldown;
                v.Shots[i] = e.Shots != null ? e.Shots.Value : e.DefaultShots;
                v.Spread[i] = e.Spread != null ? e.Spread.Value : e.DefaultSpread;
                // An element without its own switch stays on offer
                v.Offer[i] = e.Enabled == null || e.Enabled.Value;
            }
            return Sanitize(v);
        }

        /// <summary>
        /// These limits repeat the AcceptableValueRange bounds in Element.BindConfig. Keep the two
        /// in step.
        /// </summary>
        static Values Sanitize(Values v)
        {
            v.Range = Mathf.Clamp(v.Range, 10f, 60f);
            v.Cost = Mathf.Clamp(v.Cost, 0f, 1000f);
            for (var i = 0; i < v.Damage.Length; i++)
            {
                v.Damage[i] = Mathf.Clamp(v.Damage[i], 0f, 1000f);
                v.Physical[i] = Mathf.Clamp(v.Physical[i], 0f, 1000f);
                v.Cooldown[i] = Mathf.Clamp(v.Cooldown[i], 0.5f, 30f);
                v.Shots[i] = Mathf.Clamp(v.Shots[i], 1, 12);
                v.Spread[i] = Mathf.Clamp(v.Spread[i], 0f, 10f);
            }
            return v;
        }

        // The host's own master switch goes along with its settings.
        static ZPackage Pack(Values v)
        {
            var pkg = new ZPackage();
            pkg.Write(Version);
            pkg.Write(v.Damage.Length);
            pkg.Write(SentinelsPlugin.Armed);
            pkg.Write(v.Range);
            pkg.Write(v.Wild);
            pkg.Write(v.SpareTaming);
            pkg.Write(v.Cost);
            for (var i = 0; i < v.Damage.Length; i++)
            {
                pkg.Write(v.Damage[i]);
                pkg.Write(v.Physical[i]);
                pkg.Write(v.Cooldown[i]);
                pkg.Write(v.Shots[i]);
                pkg.Write(v.Spread[i]);
                pkg.Write(v.Offer[i]);
            }
            return pkg;
        }

        static Values Unpack(ZPackage pkg)
        {
            int version = pkg.ReadInt();
            int count = pkg.ReadInt();
            // Also refuses a host running a different element set, whose per-element
            // settings would be misattributed from here on
            if (version != Version || count != SentinelsPlugin.Elements.Length) return null;
            // Armed comes only from the packet. Values built by FromConfig leave it false, so it
            // is read only from host values (see HostAllows).
            var v = new Values();
            v.Armed = pkg.ReadBool();
            v.Range = pkg.ReadSingle();
            v.Wild = pkg.ReadBool();
            v.SpareTaming = pkg.ReadBool();
            v.Cost = pkg.ReadSingle();
            for (var i = 0; i < v.Damage.Length; i++)
            {
                v.Damage[i] = pkg.ReadSingle();
                v.Physical[i] = pkg.ReadSingle();
                v.Cooldown[i] = pkg.ReadSingle();
                v.Shots[i] = pkg.ReadInt();
                v.Spread[i] = pkg.ReadSingle();
                v.Offer[i] = pkg.ReadBool();
            }
            // Clamped again on receipt, so a host with wider ranges still gives this client values
            // inside its own limits.
            return Sanitize(v);
        }

        // A client may raise a sentinel only while the host has it switched on. With
        // no host to ask (single player, or the server itself) there is nobody to
        // override, so the local configuration decides on its own.
        internal static bool HostAllows()
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return true;
            return _host != null && _host.Armed;
        }

        internal static void Tick()
        {
            var values = Current;
            var allow = HostAllows();
            // Current returns a new Values object whenever the local cache is rebuilt or a host
            // packet is accepted. A change of reference therefore means the settings changed. The
            // first Tick always rebuilds, because _menuValues starts null.
            if (!ReferenceEquals(values, _menuValues) || allow != _menuAllowed)
            {
                _menuValues = values;
                _menuAllowed = allow;
                SentinelsPlugin.TryFinishPieceSetup();
            }

            var rpc = ZRoutedRpc.instance;
            if (rpc == null || ZNet.instance == null)
            {
                // Not connected: the next host may run different settings
                _host = null;
                return;
            }
            // Handlers are registered once per router instance. Stale host values from the
            // previous connection are cleared, and the request timer resets so the first request
            // goes out at once.
            if (!ReferenceEquals(rpc, _registeredOn))
            {
                // A new connection gets a new router
                _registeredOn = rpc;
                _host = null;
                _nextRequest = 0f;
                rpc.Register(RpcRequest, OnRequest);
                rpc.Register(RpcConfig, (System.Action<long, ZPackage>)OnConfig);
            }

            if (ZNet.instance.IsServer())
            {
                if (_broadcast)
                {
                    _broadcast = false;
                    // Target 0 reaches every peer, so a host's edit applies to all connected
                    // clients without their asking.
                    rpc.InvokeRoutedRPC(0, RpcConfig, Pack(Current));
                }
                return;
            }

            // A client asks for the host's settings until they have arrived, and
            // only once its character exists.
            if (_host == null && SentinelsPlugin.Armed && Player.m_localPlayer != null && Time.time >= _nextRequest)
            {
                // A request is repeated every 30 s until a packet is accepted. While the host's
                // reply is refused (older version or another element count), the client keeps
                // asking and HostAllows stays false.
                _nextRequest = Time.time + 30f;
                rpc.InvokeRoutedRPC(RpcRequest);
            }
        }

        static void OnRequest(long sender)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcConfig, Pack(Current));
        }

        static void OnConfig(long sender, ZPackage pkg)
        {
            var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // Only a packet from the server peer is accepted. A config packet routed from another
            // client is ignored.
            if (ZNet.instance == null || ZNet.instance.IsServer() || peer == null || sender != peer.m_uid)
                return;
            try
            {
                var values = Unpack(pkg);
                if (values != null)
                {
                    // A refused or unreadable packet leaves the previous host values in place. A
                    // short package throws on read and lands in the catch below.
                    _host = values;
                    SentinelsPlugin.Log.LogInfo(values.Armed
                        ? "Using the host's sentinel settings."
                        : "The host has Sentinel Stones switched off or unavailable: sentinels here stay inert.");
                }
            }
            catch (Exception ex)
            {
                SentinelsPlugin.Log.LogWarning("Could not read the host's sentinel settings: " + ex.Message);
            }
        }

        // Which settings the offered pieces were last rebuilt from, so a toggle
        // is noticed however it arrived: local edit, host packet or disconnect
        static Values _menuValues;
        /// <summary>
        /// Starts true to match HostAllows when no connection exists yet.
        /// </summary>
        static bool _menuAllowed = true;
    }

    // Builds each sentinel's prefab from a stone prefab and an orb of parts
    // cloned from vanilla prefabs.
    internal static class Prefabs
    {
        internal const float StoneScale = 0.7f;   // the stone's share of its prefab; the orb's is OrbScale
        internal const float OrbHeight = 2.6f;

        // stone: the prefab the sentinel is cloned from
        internal static GameObject Build(GameObject stone, Element el, int index, Texture stave, Transform container)
        {
            var clone = UnityEngine.Object.Instantiate(stone, container, false);
            clone.name = el.PrefabName;

            // The stone's parts shrink to StoneScale.
            for (var i = 0; i < clone.transform.childCount; i++)
            {
                var child = clone.transform.GetChild(i);
                // Position is scaled along with size, so the stone shrinks toward the prefab's
                // origin. A part 1 m up ends up 0.7 m up.
                child.localScale *= StoneScale;
                child.localPosition *= StoneScale;
            }

            var piece = clone.GetComponent<Piece>();
            // Left off here and switched on only in ConfigurePiece.
            piece.m_enabled = false;          // offered through the Rune Focus menu
            // No cost and no crafting station are needed to place it.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_craftingStation = null;
            piece.m_notOnWood = false;
            piece.m_name = "Rune of the Sentinel: " + el.Title;

            var pivot = new GameObject("OrbPivot");
            pivot.transform.SetParent(clone.transform, false);
            // The pivot is added after the shrink, so the orb sits a full 2.6 m up, unscaled.
            pivot.transform.localPosition = new Vector3(0f, OrbHeight, 0f);

            var orb = new GameObject("Orb");
            orb.transform.SetParent(pivot.transform, false);

            if (!Application.isBatchMode)
            {
                // Built without visuals on a dedicated server (-nographics), so the
                // prefabs still match a client's but no GPU objects are loaded.
                orb.transform.localScale = Vector3.one * el.OrbScale;
                BuildOrb(el, orb.transform);

                var lightGo = new GameObject("SentinelLight");
                lightGo.transform.SetParent(pivot.transform, false);
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = el.LightColor;
                light.range = 6f;
                light.intensity = 2.5f;
                light.shadows = LightShadows.None;

                if (stave != null) ApplyStave(clone, stave, el.StaveColor);
            }

            // Added even without visuals, so server and client prefabs carry the same components.
            var turret = clone.AddComponent<RuneTurret>();
            turret.ElementIndex = index;
            return clone;
        }

        // A bare networked stand-in under the sentinel's prefab name
        internal static GameObject Placeholder(Element el, Transform container)
        {
            var go = new GameObject(el.PrefabName);
            go.transform.SetParent(container, false);
            var nv = go.AddComponent<ZNetView>();
            // Persistent, so objects spawned under this name are kept in the world save.
            nv.m_persistent = true;
            return go;
        }

        // The icon is the stone's own with the element's item icon composited on,
        // so each sentinel still reads as its element in the build menu.
        internal static void ConfigurePiece(Element el, Sprite stoneIcon, int category)
        {
            var piece = el.Prefab.GetComponent<Piece>();
            piece.m_name = "Rune of the Sentinel: " + el.Title;
            piece.m_description = "Raises a sentinel stone that " + el.Blurb + " Players, tames and your buildings are never harmed.";
            piece.m_category = (Piece.PieceCategory)category;

            Sprite itemIcon = null;
            var itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(el.IconItem) : null;
            var itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (itemDrop != null && itemDrop.m_itemData != null)
            {
                // An icon that fails to load leaves itemIcon null, and Compose gets no item icon.
                try { itemIcon = itemDrop.m_itemData.GetIcon(); }
                catch (Exception) { itemIcon = null; }
            }

            var composite = Icon.Compose(stoneIcon, itemIcon);
            // When no composite is produced, the stone's own icon stays.
            if (composite != null) piece.m_icon = composite;
            piece.m_enabled = true;
        }

        // The element's colour lights the stone's emission, on a copy of the
        // shared material so the other stones stay unchanged
        static void ApplyStave(GameObject clone, Texture stave, Color hdr)
        {
            try
            {
                var pillar = clone.transform.Find("StandingStone");
                var mr = pillar != null ? pillar.GetComponent<MeshRenderer>() : null;
                // A material without emission properties is left as it is, and the stone shows no
                // rune colour.
                if (mr == null || mr.sharedMaterial == null ||
                    !mr.sharedMaterial.HasProperty("_EmissionColor") ||
                    !mr.sharedMaterial.HasProperty("_EmissionMap"))
                    return;
                // Changing the shared material directly would recolour every stone that uses it.
                var mat = new Material(mr.sharedMaterial);
                mat.name = "Sentinel_" + clone.name;
                mat.SetTexture("_EmissionMap", stave);
                mat.SetColor("_EmissionColor", hdr);
                // Without this keyword the emission map and colour are not drawn.
                mat.EnableKeyword("_EMISSION");
                mr.sharedMaterial = mat;
            }
            catch (Exception ex)
            {
                SentinelsPlugin.Log.LogWarning("Could not light the " + clone.name + " stave: " + ex.Message);
            }
        }

        static void BuildOrb(Element el, Transform orb)
        {
            // The orb is made of the named children of each source prefab.
            var parts = 0;
            for (var p = 0; p < el.OrbParts.Length; p++)
            {
                var src = p < el.OrbSources.Count ? el.OrbSources[p] : null;
                if (src == null) continue;
                // Index 0 names the source itself; the rest name its children
                for (var q = 1; q < el.OrbParts[p].Length; q++)
                {
                    var partName = el.OrbParts[p][q];
                    var partSrc = src.transform.Find(partName);
                    // Missing children and inactive ones are skipped. Only active parts join the
                    // orb.
                    if (partSrc == null || !partSrc.gameObject.activeSelf) continue;
                    var part = UnityEngine.Object.Instantiate(partSrc.gameObject, orb, false);
                    part.name = partName;
                    part.transform.localPosition = partSrc.localPosition;
                    part.transform.localRotation = partSrc.localRotation;
                    StripVisual(part);
                    parts++;
                }
            }
            if (parts == 0)
                SentinelsPlugin.Log.LogWarning("The " + el.Title + " sentinel's orb has no visuals; it will show only its light.");
        }

        // Keeps only meshes, renderers and particle systems. Components may depend
        // on each other, so the rest is removed over a few passes.
        static void StripVisual(GameObject go)
        {
            for (var pass = 0; pass < 6; pass++)
            {
                var any = false;
                var comps = go.GetComponentsInChildren<Component>(true);
                foreach (var c in comps)
                {
                    // LODGroup is kept with the renderers, so the mesh switches levels as before.
                    if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer ||
                        c is ParticleSystem || c is ParticleSystemRenderer || c is LODGroup) continue;
                    // Destroying a component that another one requires fails. The failure is
                    // swallowed and the component is tried again on the next pass.
                    try { UnityEngine.Object.DestroyImmediate(c); }
                    catch (Exception) { }
                    // Unity's comparison makes a destroyed component equal null, so only a
                    // survivor asks for another pass. After six passes, whatever remains stays.
                    if (c != null) any = true;
                }
                if (!any) break;
            }
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                var emission = ps.emission;
                var empty = emission.rateOverTimeMultiplier <= 0f;
                // Emitters that are one-shots or emit nothing over time are switched off, so they
                // do not burst once when the orb appears.
                if (!main.loop || empty)
                {
                    // One-shots and emitters that never emit stay off.
                    emission.enabled = false;
                }
                else
                {
                    // Looping emitters scale with the orb.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
            }
            // The orb casts no shadows
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    // Decides which characters and objects a sentinel's shot may hit.
    internal static class Hostility
    {
        internal static bool IsHostile(Character c)
        {
            if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) return false;
            if (c.m_aiSkipTarget || c.GetComponent<Piece>() != null) return false;

            var faction = c.GetFaction();
            if (faction == Character.Faction.Players || faction == Character.Faction.PlayerSpawned) return false;
            var ai = c.GetBaseAI();
            // Dvergr are hit only once their AI is aggravated. A dverger with no AI is never hit.
            if (faction == Character.Faction.Dverger && (ai == null || !ai.IsAggravated())) return false;

            // Read per hit, so a raised sentinel follows its host's settings right away.
            var values = Tuning.Current;
            // Read per hit, so a raised sentinel follows the host's Wild setting right away.
            if (ai is AnimalAI && !values.Wild) return false;
            // A character that a player is taming is sitting still and eating: a
            // sentinel would otherwise finish it off before the tamer could.
            if (values.SpareTaming && BeingTamed(c)) return false;
            return true;
        }

        // Being tamed: fed, and with part of its taming time already spent.
        static bool BeingTamed(Character c)
        {
            // A taming time left that was never written reads as the full taming time, so an
            // untouched creature counts as not being tamed. A hungry one is not being tamed
            // either.
            var tame = c.GetComponent<Tameable>();
            if (tame == null) return false;
            var nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            return !tame.IsHungry() && nv.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime) < tame.m_tamingTime;
        }

        internal static bool AllowHit(object target)
        {
            // A hit with no target, or with a target that is not a Component, goes ahead.
            if (target == null) return true;
            var c = target as Character;
            // A character is checked before the parent lookups below, so a hostile one is hit even
            // if it also carries a Piece. IsHostile refuses those.
            if (c != null) return IsHostile(c);

            var collider = target as Component;
            if (collider == null) return true;
            // Never sentinels, buildings, plants or pickables
            if (collider.GetComponentInParent<RuneTurret>() != null ||
                collider.GetComponentInParent<WearNTear>() != null ||
                collider.GetComponentInParent<Plant>() != null ||
                collider.GetComponentInParent<Pickable>() != null)
                return false;
            // Anything a player has placed: gates, portals, ships and every other mod's pieces
            var piece = collider.GetComponentInParent<Piece>();
            if (piece != null && piece.IsPlacedByPlayer()) return false;
            // A collider under a character counts as that character; a target not
            // under a character at all (rocks, logs) always takes the hit.
            var owner = collider.GetComponentInParent<Character>();
            return owner == null || IsHostile(owner);
        }
    }

    // A spare hit type and a tag item that mark a sentinel's shots.
    internal static class Shot
    {
        /// <summary>
        /// A hit type outside the named ones, so sentinel hits can be told apart from every vanilla
        /// hit.
        /// </summary>
        internal const HitData.HitType Marker = (HitData.HitType)150;

        /// <summary>
        /// Both attacks are set, so code reading them from the tag gets objects rather than null.
        /// </summary>
        static ItemDrop.ItemData MakeTag()
        {
            var tag = new ItemDrop.ItemData();
            tag.m_shared = new ItemDrop.ItemData.SharedData();
            tag.m_shared.m_name = "$cylevel_sentinel_shot";
            tag.m_shared.m_attack = new Attack();
            tag.m_shared.m_secondaryAttack = new Attack();
            return tag;
        }

        /// <summary>
        /// One shared instance marks every shot.
        /// </summary>
        internal static readonly ItemDrop.ItemData Tag = MakeTag();
    }
}
