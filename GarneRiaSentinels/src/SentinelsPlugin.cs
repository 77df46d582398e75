/*
 * Adds a set of element sentinel pieces built from GarneRia's standing stone, and uses Harmony to
 * hook GarneRia and game methods. Awake binds the config and always runs PreparePersistence, which
 * prefixes ZNetScene.Awake so the sentinel prefabs reach the scene even when the add-on is off.
 * Only when enabled does Setup check the GarneRia version, resolve every reflection target, find
 * the Rune Focus piece table and apply the patches, after which Armed is set. OnZNetSceneAwake
 * builds each element's prefab once, or a placeholder if that fails, and adds it to the scene
 * list. TryFinishPieceSetup then configures the pieces once the object database is loaded and
 * keeps the piece table in step with the offer settings. Disarm undoes Setup's patches but keeps
 * the scene prefix, and Teardown undoes everything.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GarneRiaSentinels
{
    /// <summary>
    /// The hard dependency makes BepInEx load GarneRia before this plugin and skip this plugin when
    /// GarneRia is absent.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(GarneRiaGuid)]
    public class SentinelsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This GUID is also the Harmony id, so it is the owner string that HasOurPrefix looks for
        /// and that Disarm passes to Unpatch.
        /// </summary>
        public const string PluginGuid = "cylevel.GarneRiaSentinels";
        public const string PluginName = "GarneRia - Sentinel Stones";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// GarneRia's plugin GUID, used both for the dependency and for the version lookup in
        /// CheckGarneRiaVersion.
        /// </summary>
        internal const string GarneRiaGuid = "hyleanlegend.GarneRia";
        /// <summary>
        /// The exact name matched both in the scene's prefab list and in GarneRia's registered
        /// list.
        /// </summary>
        internal const string StonePrefab = "garneria_StandingStone";
        /// <summary>
        /// Sentinels are inserted just before the piece with this name when the table has one.
        /// </summary>
        internal const string WaygateName = "garneria_waygate";
        // Every prefab name the setup code creates, including the pieces of a build that did not adopt it.
        internal const string NamePrefix = "garneria_sentinel_";
        // The Rune Focus: the piece table lives in its ItemData, not in a static field.
        private const string RuneFocusItemName = "$item_garneria_runefocus";

        // Reflection targets were verified against GarneRia 1.5.x.
        private const int TestedMajor = 1, TestedMinor = 5;

        internal static ManualLogSource Log;
        /// <summary>
        /// Built once when the type loads; an element's index here is its identity for
        /// Tuning.Current.Offer, Prefabs.Build and IndexFor.
        /// </summary>
        internal static readonly Element[] Elements = Element.All();

        /// <summary>
        /// Bound in Awake; they are null until then.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<bool> ShootWildlife;
        internal static ConfigEntry<bool> SpareTaming;
        internal static ConfigEntry<float> EnergyCost;
        internal static ConfigEntry<bool> AllowUntestedVersion;

        /// <summary>
        /// Becomes true only after Setup returns. Disarm and Teardown clear it, and
        /// TryFinishPieceSetup does nothing while it is false.
        /// </summary>
        internal static bool Armed;
        private static Harmony _harmony;
        /// <summary>
        /// Kept so Disarm can skip this one method and leave the persistence prefix in place.
        /// </summary>
        private static MethodInfo _sceneAwake;
        /// <summary>
        /// An inactive parent that survives scene loads. Prefabs parented under it stay inactive in
        /// the hierarchy, and its existence is also what lets Update tick Tuning.
        /// </summary>
        private static GameObject _container;
        /// <summary>
        /// Assigned only as the last step of Setup, so a failed setup never leaves a table to edit.
        /// </summary>
        private static PieceTable _table;
        /// <summary>
        /// True once at least one piece has been configured. It stays false when none is offerable,
        /// so configuration is retried on the next call.
        /// </summary>
        private static bool _piecesConfigured;
        /// <summary>
        /// May stay null; it is passed to Prefabs.Build either way.
        /// </summary>
        private static Texture _staveTexture;
        private static List<GameObject> _registeredPrefabs;

        private void Awake()
        {
            // Set first because every later error path logs through it.
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Master switch (restart required). Every player on the server needs this add-on: the sentinels are new pieces. Off: no new sentinels and placed ones stand inert, but they are kept (never deleted), also by a host that has it switched off.");
            // AcceptableValueRange keeps the configured range between 10 and 60 metres.
            Range = Config.Bind("General", "Range", 30f, new ConfigDescription(
                "How far a sentinel sees and shoots, in metres (the vanilla ballista sees 30 m).",
                new AcceptableValueRange<float>(10f, 60f)));
            ShootWildlife = Config.Bind("General", "Shoot wildlife", false,
                "Also shoot deer, hares and chickens. Off: only creatures that fight back are targets. Players, "
              + "tames, your training dummy and Dvergers you have not angered are never targets, and sentinel "
              + "shots pass through them, through your buildings and player-raised stones, and through crops.");
            SpareTaming = Config.Bind("General", "Spare creatures being tamed", true,
                "Do not shoot a creature that has been fed and is partway through taming (boar, wolf, lox...). Off: every untamed creature that fights back is a target.");
            EnergyCost = Config.Bind("General", "Energy cost", 150f, new ConfigDescription(
                "Runic energy to raise a sentinel (refunded when you remove it).", new AcceptableValueRange<float>(0f, 1000f)));
            AllowUntestedVersion = Config.Bind("Advanced", "Allow untested GarneRia version", false,
                "This add-on was verified against GarneRia 1.5.x. With any other version sentinels stay inert unless this is true.");
            // Each element binds its own entries into the same config file.
            for (int i = 0; i < Elements.Length; i++) Elements[i].BindConfig(Config);
            // Fires for a change to any entry, including the element entries bound above.
            Config.SettingChanged += delegate { Tuning.LocalChanged(); };

            // Created before PreparePersistence because that method patches through it.
            _harmony = new Harmony(PluginGuid);
            // Setup is never attempted without the scene prefix, since sentinels placed without it
            // would be lost on save.
            try { PreparePersistence(); }
            catch (Exception e)
            {
                Log.LogError("Could not register the sentinel pieces; a host without them deletes placed sentinels. " + e);
                return;
            }
            // When disabled, persistence is still in place but Armed stays false, so no piece is
            // offered.
            if (!Enabled.Value) { Log.LogInfo("Sentinel Stones is OFF: placed sentinels are kept but inert."); return; }
            try
            {
                Setup();
                // Set only after Setup returned without throwing.
                Armed = true;
                Log.LogInfo("Sentinel Stones ready; the sentinels appear in the Rune Focus menu once a world is loaded.");
            }
            catch (Exception e)
            {
                Log.LogError("Setup failed - sentinels stay inert and are not offered in the menu (placed ones are kept). " + e);
                // Setup may have applied some patches before it threw, and Disarm removes them.
                Disarm();
            }
        }

        private void Update()
        {
            // Runs even with the add-on disabled, as soon as PreparePersistence has created the
            // container.
            if (_container != null) Tuning.Tick();
        }

        private void OnDestroy() { Teardown(); }

        // Runs even with the add-on disabled: the scene still receives the sentinel prefabs, so placed
        // sentinels are kept and not deleted on the next save.
        private static void PreparePersistence()
        {
            // A soft lookup that yields null instead of throwing, so a changed GarneRia does not
            // stop the scene prefix from being installed.
            Type customSetup = AccessTools.TypeByName("ValheimMod.CustomContentSetupHandler");
            FieldInfo registered = customSetup != null
                ? AccessTools.Field(customSetup, "RegisteredNonItemPrefabs") : null;
            // Stays null if GarneRia's type or field is missing or holds another type; FindStone
            // then always returns null.
            _registeredPrefabs = registered != null ? registered.GetValue(null) as List<GameObject> : null;
            // The stave texture is read here, before any scene Awake, so it is ready when the
            // prefabs are built.
            GameObject stone = FindStone();
            if (stone != null) CaptureStave(stone);
            _container = new GameObject("GarneRiaSentinels_Prefabs");
            // Deactivated before anything is parented under it, so built prefabs do not come alive
            // as scene objects.
            _container.SetActive(false);
            DontDestroyOnLoad(_container);
            // Throws when ZNetScene has no parameterless Awake; Awake's catch then logs it and
            // skips Setup.
            _sceneAwake = RequireMethod(typeof(ZNetScene), "Awake", Type.EmptyTypes);
            var pre = PatchMethod("ZNetSceneAwakePrefix");
            // Harmony runs higher-priority prefixes first, so this one runs after prefixes of
            // normal priority.
            pre.priority = Priority.Low;
            _harmony.Patch(_sceneAwake, prefix: pre);
        }

        // Called when setup fails: removes every patch except the ZNetScene.Awake prefix, so placed
        // sentinels are still kept.
        private static void Disarm()
        {
            // Cleared before unpatching so TryFinishPieceSetup stops at once.
            Armed = false;
            _table = null;
            if (_harmony == null) return;
            List<MethodBase> patched;
            // The patched methods are copied into a list before any are unpatched. If listing them
            // fails, nothing is unpatched.
            try { patched = new List<MethodBase>(_harmony.GetPatchedMethods()); }
            catch (Exception) { patched = new List<MethodBase>(); }
            foreach (MethodBase m in patched)
            {
                if (m == _sceneAwake) continue;
                // Passing the owner id removes only this plugin's patches from each method and
                // leaves other plugins' patches alone.
                try { _harmony.Unpatch(m, HarmonyPatchType.All, PluginGuid); }
                catch (Exception e) { Log.LogWarning("Unpatch failed for " + m.Name + ": " + e.Message); }
            }
        }

        // Called when the plugin is destroyed.
        private static void Teardown()
        {
            Armed = false;
            try
            {
                // Each built prefab is taken out of the piece table and the scene list before the
                // reference is dropped.
                for (int i = 0; i < Elements.Length; i++)
                {
                    GameObject prefab = Elements[i].Prefab;
                    if (prefab == null) continue;
                    if (_table != null) _table.m_pieces.Remove(prefab);
                    if (ZNetScene.instance != null) ZNetScene.instance.m_prefabs.Remove(prefab);
                    Elements[i].Prefab = null;
                }
                // Destroying the container also destroys the prefabs and placeholders parented
                // under it.
                if (_container != null) Destroy(_container);
            }
            catch (Exception e) { Log.LogWarning("Unregister failed: " + e.Message); }
            // Reset outside the try so the state is cleared even if unregistering threw halfway.
            _container = null;
            _table = null;
            _piecesConfigured = false;
            if (_harmony != null)
            {
                // UnpatchSelf also removes the ZNetScene.Awake prefix that Disarm keeps.
                try { _harmony.UnpatchSelf(); }
                catch (Exception e) { Log.LogWarning("Unpatch failed: " + e.Message); }
                _harmony = null;
            }
        }

        private static void CheckGarneRiaVersion()
        {
            PluginInfo info;
            // PluginInfos is keyed by GUID.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(GarneRiaGuid, out info) || info == null)
                throw new InvalidOperationException("GarneRia is not loaded");
            Version v = info.Metadata.Version;
            // Only major and minor are compared: 1.5.0 and 1.5.9 pass, while 1.4.2, 1.6.0 and
            // 2.5.0 need the override.
            if (v.Major == TestedMajor && v.Minor == TestedMinor) return;
            if (AllowUntestedVersion.Value)
                Log.LogWarning("GarneRia " + v + " is untested with this add-on (verified with " + TestedMajor + "." + TestedMinor + ".x); continuing because the config allows it.");
            else
                throw new InvalidOperationException("GarneRia " + v + " is untested with this add-on (verified with "
                    + TestedMajor + "." + TestedMinor + ".x). Set 'Allow untested GarneRia version' to true to try anyway.");
        }

        /// <summary>
        /// Each Require helper turns a null lookup into an exception that names the target, so
        /// Setup stops before it patches anything.
        /// </summary>
        private static Type RequireType(string name)
        {
            Type t = AccessTools.TypeByName(name);
            if (t == null) throw new InvalidOperationException("Type not found: " + name);
            return t;
        }

        private static MethodInfo RequireMethod(Type t, string name, Type[] args)
        {
            // With null args the method is found by name alone.
            MethodInfo m = args == null ? AccessTools.Method(t, name) : AccessTools.Method(t, name, args);
            if (m == null) throw new InvalidOperationException("Method not found: " + t.FullName + "." + name);
            return m;
        }

        private static FieldInfo RequireField(Type t, string name)
        {
            FieldInfo f = AccessTools.Field(t, name);
            if (f == null) throw new InvalidOperationException("Field not found: " + t.FullName + "." + name);
            return f;
        }

        // Every patch method is static in Patches; a missing one must fail the setup, never apply null.
        private static HarmonyMethod PatchMethod(string name)
        {
            MethodInfo m = AccessTools.Method(typeof(Patches), name);
            if (m == null) throw new InvalidOperationException("Patch method missing: " + name);
            return new HarmonyMethod(m);
        }

        // Fails, returns, or leaves something that throws inert: never leaves a half-applied state we cannot undo.
        private static void Setup()
        {
            // Runs first, so an untested version stops Setup before any reflection or patching.
            CheckGarneRiaVersion();

            Type vmType = RequireType("ValheimMod.ValheimMod");
            MethodInfo isAwake = RequireMethod(vmType, "get_isModAwake", Type.EmptyTypes);
            // A static getter, invoked with a null target. The unboxing cast throws if it returns
            // something other than a bool, and that also fails the setup.
            if (!(bool)isAwake.Invoke(null, null))
                throw new InvalidOperationException("GarneRia did not finish initialising (isModAwake is false)");

            Type unlockType = RequireType("ValheimMod.UnlockManager");
            Type configType = RequireType("ValheimMod.GarneriaPieceConfig");
            Type customSetupType = RequireType("ValheimMod.CustomContentSetupHandler");
            Type boulderType = RequireType("ValheimMod.BoulderSetupHandler");
            // Every target is resolved before the first Patch call, so a missing one aborts with
            // nothing patched.
            MethodInfo isUnlockable = RequireMethod(unlockType, "isUnlockable", new[] { typeof(Piece) });
            MethodInfo isUnlocked = RequireMethod(unlockType, "isUnlocked", new[] { typeof(Player), typeof(Piece) });
            MethodInfo getEnergyCost = RequireMethod(configType, "getEnergyCost", new[] { typeof(Piece) });
            MethodInfo boulderSetup = RequireMethod(boulderType, "SetUpCustomBoulderFeatures", Type.EmptyTypes);

            MethodInfo validTarget = RequireMethod(typeof(Projectile), "IsValidTarget", new[] { typeof(IDestructible) });
            MethodInfo shouldHit = RequireMethod(typeof(Aoe), "ShouldHit", new[] { typeof(Collider) });
            MethodInfo charDamage = RequireMethod(typeof(Character), "Damage", new[] { typeof(HitData) });
            MethodInfo wntDamage = RequireMethod(typeof(WearNTear), "Damage", new[] { typeof(HitData) });
            MethodInfo shieldCheck = RequireMethod(typeof(ShieldGenerator), "CheckProjectile", new[] { typeof(Projectile) });
            FieldInfo ammoField = RequireField(typeof(Projectile), "m_ammo");
            // Aoe.m_ammo is only checked for existence.
            RequireField(typeof(Aoe), "m_ammo");
            // Checked before emitting IL, so the getter's field load matches its declared return
            // type.
            if (ammoField.FieldType != typeof(ItemDrop.ItemData))
                throw new InvalidOperationException("Projectile.m_ammo has an unexpected type");
            Patches.ProjectileAmmo = MakeGetter(ammoField);

            List<GameObject> itemList = RequireField(customSetupType, "RegisteredItemPrefabs").GetValue(null) as List<GameObject>;
            if (itemList == null) throw new InvalidOperationException("GarneRia's item prefab list has an unexpected type");
            PieceTable table = null;
            // Null entries and items without ItemDrop or shared data are skipped. The first item
            // whose shared name matches wins, and its build-piece table is used.
            foreach (GameObject go in itemList)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    && drop.m_itemData.m_shared.m_name == RuneFocusItemName)
                { table = drop.m_itemData.m_shared.m_buildPieces; break; }
            }
            if (table == null) throw new InvalidOperationException("Rune Focus piece table not found");

            GameObject stone = FindStone();
            // The stone must carry Piece, WearNTear and ZNetView.
            if (stone == null || stone.GetComponent<Piece>() == null || stone.GetComponent<WearNTear>() == null
                || stone.GetComponent<ZNetView>() == null)
                throw new InvalidOperationException("GarneRia's Standing Stone prefab was not found or has an unexpected shape");

            // If a Patch call throws partway, the patches already applied are removed by the
            // Disarm in Awake's catch.
            _harmony.Patch(isUnlockable, postfix: PatchMethod("IsUnlockablePostfix"));
            _harmony.Patch(isUnlocked, postfix: PatchMethod("IsUnlockedPostfix"));
            _harmony.Patch(getEnergyCost, postfix: PatchMethod("EnergyCostPostfix"));
            _harmony.Patch(boulderSetup, postfix: PatchMethod("BoulderSetupPostfix"));
            _harmony.Patch(validTarget, prefix: PatchMethod("ValidTargetPrefix"));
            _harmony.Patch(shouldHit, prefix: PatchMethod("ShouldHitPrefix"));
            _harmony.Patch(charDamage, prefix: PatchMethod("CharacterDamagePrefix"));
            _harmony.Patch(wntDamage, prefix: PatchMethod("WearNTearDamagePrefix"));
            _harmony.Patch(shieldCheck, prefix: PatchMethod("ShieldCheckPrefix"));
            // A Patch call that returns without applying this plugin's prefix would leave the
            // filter off, so each filtered method is checked for it.
            foreach (MethodBase m in new MethodBase[] { validTarget, shouldHit, charDamage, wntDamage, shieldCheck })
                if (!HasOurPrefix(m)) throw new InvalidOperationException(
                    "The friendly-fire filter on " + m.DeclaringType.Name + "." + m.Name + " did not apply");

            // Assigned only after every patch has been verified.
            _table = table;
        }

        private static Func<Projectile, ItemDrop.ItemData> MakeGetter(FieldInfo field)
        {
            // The Projectile owner and skipVisibility true let the emitted load read the
            // non-public field. The body only loads argument 0, reads the field and returns it.
            var dm = new DynamicMethod("Sentinel_GetAmmo", typeof(ItemDrop.ItemData), new[] { typeof(Projectile) }, typeof(Projectile), true);
            ILGenerator il = dm.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
            return (Func<Projectile, ItemDrop.ItemData>)dm.CreateDelegate(typeof(Func<Projectile, ItemDrop.ItemData>));
        }

        // Insurance: true only if our prefix is among the method's Harmony prefixes.
        private static bool HasOurPrefix(MethodBase m)
        {
            // GetPatchInfo yields null for a method Harmony never patched.
            HarmonyLib.Patches pi = Harmony.GetPatchInfo(m);
            if (pi == null || pi.Prefixes == null) return false;
            foreach (Patch p in pi.Prefixes) if (p.owner == PluginGuid) return true;
            return false;
        }

        private static GameObject FindStone()
        {
            // A linear scan that returns the first non-null entry whose name matches exactly.
            if (_registeredPrefabs == null) return null;
            for (int i = 0; i < _registeredPrefabs.Count; i++)
                if (_registeredPrefabs[i] != null && _registeredPrefabs[i].name == StonePrefab) return _registeredPrefabs[i];
            return null;
        }

        private static void CaptureStave(GameObject stone)
        {
            try
            {
                Transform child = stone.transform.Find("StandingStone");
                MeshRenderer mr = child != null ? child.GetComponent<MeshRenderer>() : null;
                Material m = mr != null ? mr.sharedMaterial : null;
                // The texture is read only when the child and its renderer exist and the shared
                // material has an emission map.
                if (m != null && m.HasProperty("_EmissionMap")) _staveTexture = m.GetTexture("_EmissionMap");
            }
            catch (Exception e) { Log.LogWarning("Could not read the standing stone's stave texture (sentinels will not glow): " + e.Message); }
            // Logged whether the lookup failed quietly or threw.
            if (_staveTexture == null) Log.LogInfo("The standing stone's stave texture is not available; sentinels will not glow.");
        }

        // The sentinel prefabs are built from the standing stone when the scene's prefab list is read,
        // then added to that list.
        internal static void OnZNetSceneAwake(ZNetScene scene)
        {
            // A null container means PreparePersistence never got as far as creating it.
            if (scene == null || scene.m_prefabs == null || _container == null) return;
            var byName = new Dictionary<string, GameObject>();
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject p = scene.m_prefabs[i];
                // With duplicate names the first prefab in the scene list wins.
                if (p != null && !byName.ContainsKey(p.name)) byName[p.name] = p;
            }
            GameObject stone;
            // The scene's own stone is preferred; GarneRia's registered list is the fallback.
            if (!byName.TryGetValue(StonePrefab, out stone) || stone == null) stone = FindStone();
            for (int i = 0; i < Elements.Length; i++)
            {
                Element e = Elements[i];
                // Each prefab is built only once. Later scene Awakes, such as loading another
                // world, reuse it and only add it to the list again.
                if (e.Prefab == null)
                {
                    // A failed Resolve marks the element Failed but still builds its prefab, so
                    // its placed pieces are kept.
                    try { e.Resolve(byName); }
                    catch (Exception x) { e.Failed = true; Log.LogWarning("The " + e.Title + " sentinel cannot fire and is not offered: " + x.Message); }
                    // With no stone the prefab stays null and the placeholder below is used.
                    try { e.Prefab = stone != null ? Prefabs.Build(stone, e, i, _staveTexture, _container.transform) : null; }
                    catch (Exception x) { e.Failed = true; e.Prefab = null; Log.LogWarning("The " + e.Title + " sentinel could not be built: " + x.Message); }
                    // When the build failed, a placeholder stands in so placed sentinels are still kept.
                    if (e.Prefab == null) { e.Failed = true; e.Prefab = Prefabs.Placeholder(e, _container.transform); }
                }
                // The Contains check keeps the prefab from being added twice when the scene list
                // already holds it.
                if (!scene.m_prefabs.Contains(e.Prefab)) scene.m_prefabs.Add(e.Prefab);
            }
            // This step does nothing while the plugin is disabled or not armed.
            TryFinishPieceSetup();
        }

        // No-op until the piece table is set and the object database is loaded.
        internal static void TryFinishPieceSetup()
        {
            if (_table == null || !Armed) return;
            if (!_piecesConfigured
                && ObjectDB.instance != null && ObjectDB.instance.m_items != null && ObjectDB.instance.m_items.Count > 0)
            {
                GameObject stone = FindStone();
                Sprite icon = stone != null && stone.GetComponent<Piece>() != null ? stone.GetComponent<Piece>().m_icon : null;
                // Category 3 is used only when the table has more than three labels. With five
                // labels the category is 3; with three it is 0.
                int category = _table.m_categoryLabels != null && _table.m_categoryLabels.Count > 3 ? 3 : 0;
                bool any = false;
                for (int i = 0; i < Elements.Length; i++)
                    if (Elements[i].Offerable()) { Prefabs.ConfigurePiece(Elements[i], icon, category); any = true; }
                _piecesConfigured = any;
            }
            if (!_piecesConfigured) return;
            List<GameObject> pieces = _table.m_pieces;
            // Sentinel pieces that are not current prefabs go.
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                GameObject p = pieces[i];
                if (p != null && p.name.StartsWith(NamePrefix, StringComparison.Ordinal)
                    && Array.IndexOf(PrefabList(), p) < 0) pieces.RemoveAt(i);
            }
            for (int i = 0; i < Elements.Length; i++)
            {
                Element e = Elements[i];
                if (e.Prefab == null) continue;
                // A piece is offered only when its element is offerable, the host allows sentinels
                // and its Offer flag is set. Otherwise it is taken out of the table.
                bool want = e.Offerable() && Tuning.HostAllows() && Tuning.Current.Offer[i];
                bool has = pieces.Contains(e.Prefab);
                if (!want) { if (has) pieces.Remove(e.Prefab); continue; }
                if (has) continue;
                // The waygate index is found again for each insert, so the order follows Elements.
                // With [A, waygate, B] the first sentinel gives [A, S0, waygate, B] and the next
                // gives [A, S0, S1, waygate, B].
                int at = pieces.Count;
                for (int j = 0; j < pieces.Count; j++)
                    if (pieces[j] != null && pieces[j].name == WaygateName) { at = j; break; }   // before the waygate when present
                pieces.Insert(at, e.Prefab);
            }
        }

        private static GameObject[] PrefabList()
        {
            GameObject[] list = new GameObject[Elements.Length];
            // Null slots stay null for elements that have no prefab.
            for (int i = 0; i < Elements.Length; i++) list[i] = Elements[i].Prefab;
            return list;
        }

        // The element a placed sentinel piece belongs to, or -1.
        internal static int IndexFor(Piece piece)
        {
            if (piece == null) return -1;
            // The placed piece is matched by its prefab name, not by object identity, against each
            // element's PrefabName.
            string name = Utils.GetPrefabName(piece.gameObject);
            for (int i = 0; i < Elements.Length; i++)
                if (Elements[i].PrefabName == name) return i;
            return -1;
        }
    }
}
