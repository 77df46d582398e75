/*
 * Keeps a stock of fish in the water around each placed rune. On the machine that owns the rune's
 * ZDO, FishingRuneController checks every two seconds and uses Stock.CountFish to count fish of
 * the counted kinds within the radius. When there are fewer than FishKept and the interval has
 * passed, it calls Stock.TryRelease to instantiate one fish in water deep enough for it. The
 * release time is stored in the ZDO so the next owner keeps the same timer, and an RPC to
 * everybody plays the fish's jump effect and briefly flares the rune's glow. Patches holds Harmony
 * postfixes for the variant pieces' unlocking and energy cost.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GarneRiaFishingRune
{
    // ---------------------------------------------------------------------
    // One live fishing rune.
    //
    // The owner of its ZDO counts the fish in reach and, while there are
    // fewer than it keeps, releases a new one at each interval.
    // ---------------------------------------------------------------------
    public class FishingRuneController : MonoBehaviour
    {
        /// <summary>
        /// Registered in RegisterRpc and invoked by Tick after each successful release, carrying
        /// the water-surface point and the prefab hash of the released fish.
        /// </summary>
        internal const string ReleaseRpc = "cylevel_FishingRune_Release";
        private const float CheckSeconds = 2f;
        /// <summary>
        /// Seconds an owner must hold the ZDO inside the active area before it counts or releases;
        /// also the cap on the first release delay.
        /// </summary>
        private const float SettleSeconds = 5f;
        /// <summary>
        /// Added to the radius for counting only, so counting reaches one metre past the area where
        /// releases are placed.
        /// </summary>
        internal const float HomeMargin = 1f;

        /// <summary>
        /// ZDO key holding the ZNet time, in ticks, of the last release; a new owner reads it to
        /// carry on the same timer.
        /// </summary>
        private static readonly int LastReleaseKey = "cylevel_FishingRune_lastRelease".GetStableHashCode();

        private ZNetView _nview;
        private Component _projector;
        private float _nextGlowCheck;
        /// <summary>
        /// Time.time at which the current flare ends; 0 while no flare runs.
        /// </summary>
        private float _flareUntil;
        /// <summary>
        /// Glow value last written. It starts at -1 so the first ApplyGlow(false) sees a different
        /// value and writes it.
        /// </summary>
        private float _appliedGlow = -1f;
        private float _nextCheck;
        private float _nextRelease;
        /// <summary>
        /// Time.time when this instance last became the active owner; -1 while it is not, which
        /// restarts the settle delay.
        /// </summary>
        private float _ownedSince = -1f;
        private bool _ghost;
        private bool _registered;
        private bool _loggedFirst;
        private bool _warnedNoWater;
        private bool _warnedNoFish;

        /// <summary>
        /// Looked up outside this class; SetGlow calls SetIntensityMethod on this object's
        /// component of ProjectorType, and a failed call nulls it for every rune.
        /// </summary>
        internal static System.Reflection.MethodInfo SetIntensityMethod;
        internal static Type ProjectorType;

        /// <summary>
        /// Index passed to FishingRunePlugin.VariantAt on each check.
        /// </summary>
        public int Variant;

        private void Awake()
        {
            // Read once in Awake; a ghost instance skips Start and Update entirely.
            _ghost = ZNetView.m_forceDisableInit;
            _nview = GetComponent<ZNetView>();
            // The ZNetView may not be valid yet here, so Start tries again; _registered stops a
            // second registration.
            RegisterRpc();
        }

        private void Start()
        {
            if (_ghost) return;
            RegisterRpc();
            // A random first delay of 0.5 to 2 s spreads out the checks of runes loaded in the
            // same frame.
            _nextCheck = Time.time + UnityEngine.Random.Range(0.5f, 2f);
            ApplyGlow(false);
        }

        private void Update()
        {
            if (_ghost) return;

            float now = Time.time;

            // When a flare ends the baseline is forced back on, because the flare wrote a peak
            // while _appliedGlow still holds the baseline.
            if (_flareUntil > 0f && now >= _flareUntil)
            {
                _flareUntil = 0f;
                ApplyGlow(true);
            }
            else if (_flareUntil <= 0f && now >= _nextGlowCheck)
            {
                // Outside a flare the configured glow is compared once a second, so an edited
                // setting shows without a reload.
                _nextGlowCheck = now + 1f;
                ApplyGlow(false);
            }

            // Glow handling runs every frame; counting and releasing only every CheckSeconds.
            if (now < _nextCheck) return;
            _nextCheck = now + CheckSeconds;

            try
            {
                Tick(now);
            }
            catch (Exception e)
            {
                // Any exception from Tick postpones the next check by 30 s instead of
                // CheckSeconds.
                FishingRunePlugin.Log.LogWarning("Fishing Rune update failed (retrying in 30 s): " + (e.InnerException != null ? e.InnerException : e));
                _nextCheck = now + 30f;
            }
        }

        private void Tick(float now)
        {
            // Only the ZDO owner counts and releases. Losing ownership resets _ownedSince, so a
            // new owner waits SettleSeconds again.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                _ownedSince = -1f;
                return;
            }

            RuneVariant variant = FishingRunePlugin.VariantAt(Variant);
            ZNetScene scene = ZNetScene.instance;
            // These early returns keep _ownedSince, so a missing scene or nospawn pause does not
            // restart the settle delay.
            if (variant == null || scene == null || ZoneSystem.instance == null || SpawnSystem.m_nospawn)
            {
                return;
            }

            Vector3 centre = transform.position;
            if (scene.OutsideActiveArea(centre))
            {
                _ownedSince = -1f;
                return;
            }

            float interval = FishingRunePlugin.Interval.Value;
            // On becoming owner the first release delay is worked out from the stored time. Ticks
            // are 100 ns, so dividing by 1e7 gives seconds. With interval 60 and the last release
            // 20 s ago: first = Clamp(60 - 20, 5, 60) = 40. With the last release 58 s ago:
            // Clamp(2, 5, 60) = 5. With none stored, first = Min(60, 5) = 5.
            if (_ownedSince < 0f)
            {
                _ownedSince = now;
                float first = Mathf.Min(interval, SettleSeconds);
                long last = _nview.GetZDO().GetLong(LastReleaseKey, 0L);
                if (last > 0L && ZNet.instance != null)
                {
                    float since = (float)((ZNet.instance.GetTime().Ticks - last) / 1e7);
                    first = Mathf.Clamp(interval - since, first, interval);
                }
                // Max keeps an already later release time rather than moving it earlier.
                _nextRelease = Mathf.Max(_nextRelease, now + first);
            }
            if (now - _ownedSince < SettleSeconds) return;

            float radius = FishingRunePlugin.Radius.Value;
            // CountedKinds returns null for a plain variant with no Species, and then CountFish
            // counts any prefab with a Fish component.
            int counted = Stock.CountFish(centre, radius + HomeMargin, ZoneSystem.instance.m_waterLevel, Stock.CountedKinds(scene, variant));
            // While the stock is full, every check pushes the release at least one interval past
            // now, so a release comes no sooner than one interval after the last full count.
            if (counted >= FishingRunePlugin.FishKept.Value)
            {
                _nextRelease = Mathf.Max(_nextRelease, now + interval);
                return;
            }
            if (now < _nextRelease) return;

            Stock.Released released;
            bool noFish;
            // A failed release retries after at least 15 s. Each warning is logged once, until a
            // success resets its flag.
            if (!Stock.TryRelease(centre, radius, variant, out released, out noFish))
            {
                _nextRelease = now + Mathf.Max(interval, 15f);
                // noFish means the forced or biome species list is empty; otherwise no sampled
                // point had water deep enough.
                if (noFish && !_warnedNoFish)
                {
                    _warnedNoFish = true;
                    FishingRunePlugin.Log.LogWarning("The " + variant.DisplayName + " has no fish to release: the game's spawn lists have none for that biome and its Species setting names none. Set Species in the [" + variant.DisplayName + "] config section.");
                }
                else if (!noFish && !_warnedNoWater)
                {
                    _warnedNoWater = true;
                    FishingRunePlugin.Log.LogWarning("A " + variant.DisplayName + " at " + Mathf.RoundToInt(centre.x) + ", " + Mathf.RoundToInt(centre.z) + " found no open water deep enough for its fish (about 1.7 m for most kinds, 4.2 m for Tuna) within its " + Mathf.RoundToInt(radius) + " m radius, at least not in the part of it this machine has loaded. Engrave one closer to deeper water, or raise the Radius.");
                }
                return;
            }
            // Reset so that a later failure is reported again.
            _warnedNoWater = false;
            _warnedNoFish = false;

            _nextRelease = now + interval;
            if (ZNet.instance != null)
            {
                // Stored in the ZDO so that an owner taking over later can compute the remaining
                // delay.
                _nview.GetZDO().Set(LastReleaseKey, ZNet.instance.GetTime().Ticks);
            }
            if (!_loggedFirst)
            {
                _loggedFirst = true;
                FishingRunePlugin.Log.LogInfo("A " + variant.DisplayName + " at " + Mathf.RoundToInt(centre.x) + ", " + Mathf.RoundToInt(centre.z) + " released " + released.Name + " (quality " + released.Quality + "); " + counted + " fish were in reach, it keeps " + FishingRunePlugin.FishKept.Value + ".");
            }
            // Sent to everybody so each peer plays the splash and the flare; the fish itself is
            // already instantiated by Stock.Spawn on this machine.
            _nview.InvokeRPC(ZNetView.Everybody, ReleaseRpc, new object[] { released.Surface, released.PrefabHash });
        }

        private void RegisterRpc()
        {
            // Registers only once, only on a real instance, and only after the ZNetView is valid.
            if (!_ghost && !_registered && _nview != null && _nview.IsValid())
            {
                _nview.Register<Vector3, int>(ReleaseRpc, RPC_Release);
                _registered = true;
            }
        }

        /// <summary>
        /// Only visual. With Splash turned off, neither the jump effect nor the flare is shown.
        /// </summary>
        private void RPC_Release(long sender, Vector3 surface, int prefabHash)
        {
            try
            {
                if (!FishingRunePlugin.Splash.Value) return;
                // The effect prefab is looked up by the hash sent by the owner and played at the
                // water surface above the release point.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
                Fish script = prefab != null ? prefab.GetComponent<Fish>() : null;
                if (script != null && script.m_jumpEffects != null)
                {
                    script.m_jumpEffects.Create(surface, Quaternion.identity, null, 1f, -1, default(ZDOID));
                }
                Flare();
            }
            catch (Exception e)
            {
                FishingRunePlugin.Log.LogWarning("Fishing Rune splash failed: " + e.Message);
            }
        }

        // --- the core's own glow, flared and set back -----------------------

        private void Flare()
        {
            // The peak is twice the baseline plus 0.6, capped at 4. Baseline 1.4 gives 3.4;
            // baseline 2 gives 4.6, capped to 4. A glow of 0 or less never flares.
            float baseline = FishingRunePlugin.Glow.Value;
            if (baseline <= 0f) return;
            float peak = Mathf.Min(baseline * 2f + 0.6f, 4f);
            // The end time is set only if the peak was written, so Update does not restore a glow
            // that never changed.
            if (!SetGlow(peak)) return;
            _flareUntil = Time.time + 1.2f;
        }

        private void ApplyGlow(bool force)
        {
            // Falls back to 1.4 when the config entry is not bound.
            float value = FishingRunePlugin.Glow != null ? FishingRunePlugin.Glow.Value : 1.4f;
            if (force || value != _appliedGlow)
            {
                SetGlow(value);
                _appliedGlow = value;
            }
        }

        private bool SetGlow(float value)
        {
            try
            {
                if (SetIntensityMethod == null || ProjectorType == null) return false;
                // The projector component is looked up on first use and then reused.
                if (_projector == null) _projector = GetComponent(ProjectorType);
                if (_projector == null) return false;
                SetIntensityMethod.Invoke(_projector, new object[] { value });
                return true;
            }
            catch (Exception e)
            {
                Exception inner = e.InnerException != null ? e.InnerException : e;
                FishingRunePlugin.Log.LogWarning("Fishing Rune glow failed: " + inner.GetType().Name + ": " + inner.Message);
                // Clearing the shared static turns glow off for every rune after one failure, so
                // the warning is not repeated.
                SetIntensityMethod = null;
                return false;
            }
        }
    }

    // ---------------------------------------------------------------------
    // What one release is made of.
    // ---------------------------------------------------------------------
    internal class FishKind
    {
        /// <summary>
        /// Data is null for a Species entry that has no spawn row and for the cave fallback. Weight
        /// is relative to the other kinds in the same list.
        /// </summary>
        public GameObject Prefab;
        public Fish Fish;
        public SpawnSystem.SpawnData Data;
        public float Weight;
    }

    // ---------------------------------------------------------------------
    // What a release has to be put in, and what works it out.
    // ---------------------------------------------------------------------
    internal static class Stock
    {
        /// <summary>
        /// Random points tried per release before settling for the best fallback found.
        /// </summary>
        private const int Attempts = 24;
        /// <summary>
        /// Level-up chance used when a kind has no spawn row.
        /// </summary>
        private const float WildLevelUpChance = 20f;
        /// <summary>
        /// Minimum water depth for a sampled point to be used at all.
        /// </summary>
        private const float MinWater = 0.7f;
        /// <summary>
        /// Extra depth required beyond a kind's m_minDepth.
        /// </summary>
        private const float DepthMargin = 0.2f;
        private const string FallbackPrefab = "Fish1";
        private const string CavePrefab = "Fish4_cave";
        // A fish more than this above or below the water level is not counted.
        private const float InteriorGap = 100f;
        /// <summary>
        /// Cap on how far below the surface a fish is placed.
        /// </summary>
        private const float MaxReleaseDepth = 30f;

        /// <summary>
        /// Surface is where the splash plays; Name and Quality are only logged.
        /// </summary>
        internal struct Released
        {
            public Vector3 Surface;
            public int PrefabHash;
            public string Name;
            public int Quality;
        }

        // -----------------------------------------------------------------
        // What counts as a fish here: a Fish component. Loaded fish are
        // counted where they are or where they were spawned; fish in the
        // rune's sector that are not loaded are counted at their recorded
        // position or spawn point.
        // -----------------------------------------------------------------
        private static readonly List<ZDO> Zdos = new List<ZDO>();
        /// <summary>
        /// Maps a prefab hash to whether that prefab has a Fish component. It is filled lazily by
        /// IsFishPrefab.
        /// </summary>
        private static readonly Dictionary<int, bool> FishPrefabs = new Dictionary<int, bool>();

        /// <summary>
        /// Loaded Fish instances are counted first. Then come ZDOs from the centre's zone with no
        /// loaded instance, so no fish is counted twice. Either kind counts if its position or its
        /// spawn point lies within r on the XZ plane.
        /// </summary>
        internal static int CountFish(Vector3 centre, float r, float water, HashSet<int> kinds)
        {
            ZNetScene scene = ZNetScene.instance;

            List<IMonoUpdater> instances = Fish.Instances;
            int counted = 0;
            for (int i = 0; i < instances.Count; i++)
            {
                Fish fish = instances[i] as Fish;
                if (fish == null) continue;
                Vector3 at = fish.transform.position;
                // Fish more than InteriorGap metres from the water level are skipped.
                if (Mathf.Abs(at.y - water) > InteriorGap) continue;
                // A loaded fish above the water level that reports it is out of water is not
                // counted.
                if (at.y > water && fish.IsOutOfWater()) continue;
                ZDO fishZdo = null;
                // With a kind set, other species are skipped and the ZDO is fetched here.
                // Otherwise it is fetched only if the spawn point is needed.
                if (kinds != null)
                {
                    fishZdo = ZdoOf(fish);
                    if (fishZdo == null || !kinds.Contains(fishZdo.GetPrefab())) continue;
                }
                if (Within(at, centre, r)) { counted++; continue; }
                if (fishZdo == null) fishZdo = ZdoOf(fish);
                if (fishZdo != null && Within(fishZdo.GetVec3(ZDOVars.s_spawnPoint, at), centre, r))
                {
                    counted++;
                }
            }
            if (ZDOMan.instance == null || scene == null) return counted;

            Zdos.Clear();
            // Collects ZDOs around the zone containing the centre into the shared Zdos list.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(1, 0, false), Zdos, null);
            for (int i = 0; i < Zdos.Count; i++)
            {
                ZDO zdo = Zdos[i];
                if (zdo == null) continue;
                int id = zdo.GetPrefab();
                bool isFish = kinds != null ? kinds.Contains(id) : IsFishPrefab(scene, id);
                if (!isFish) continue;
                // Instances that are loaded were already counted in the first pass.
                if (scene.FindInstance(zdo) != null) continue;
                Vector3 at = zdo.GetPosition();
                if (Mathf.Abs(at.y - water) > InteriorGap) continue;
                // An unloaded fish cannot be asked whether it is out of water, so any above the
                // water level is left out.
                if (at.y > water) continue;
                if (Within(at, centre, r) || Within(zdo.GetVec3(ZDOVars.s_spawnPoint, at), centre, r)) counted++;
            }
            // Cleared again so the static list holds no ZDOs between calls.
            Zdos.Clear();
            return counted;
        }

        private static ZDO ZdoOf(Fish f)
        {
            ZNetView nview = f.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        /// <summary>
        /// Uses the same source as TryRelease: Species first, then the biome's kinds for a biome
        /// variant, otherwise null. The cached hash set is rebuilt only when that source list is a
        /// different object; Forced and BiomeKinds return the same cached list until their caches
        /// are rebuilt.
        /// </summary>
        internal static HashSet<int> CountedKinds(ZNetScene scene, RuneVariant variant)
        {
            List<FishKind> kinds = Forced(scene, variant);
            if (kinds == null && variant.Biome != Heightmap.Biome.None) kinds = BiomeKinds(scene, variant.Biome);
            if (kinds == null) return null;
            if (variant.Counted == null || !ReferenceEquals(kinds, variant.CountedFrom))
            {
                HashSet<int> set = new HashSet<int>();
                foreach (FishKind fish in kinds)
                {
                    set.Add(fish.Prefab.name.GetStableHashCode());
                }
                variant.Counted = set;
                variant.CountedFrom = kinds;
            }
            return variant.Counted;
        }

        private static bool IsFishPrefab(ZNetScene scene, int hash)
        {
            bool known;
            if (FishPrefabs.TryGetValue(hash, out known)) return known;
            GameObject prefab = scene.GetPrefab(hash);
            known = prefab != null && prefab.GetComponent<Fish>() != null;
            FishPrefabs[hash] = known;
            return known;
        }

        /// <summary>
        /// Horizontal distance only; height is ignored. Offsets of 3 and 4 give 25, within r = 5.
        /// </summary>
        private static bool Within(Vector3 p, Vector3 centre, float r)
        {
            float dx = p.x - centre.x;
            float dz = p.z - centre.z;
            return dx * dx + dz * dz <= r * r;
        }

        // -----------------------------------------------------------------
        // One release: find water deep enough within the radius, choose one
        // of the fish the game could spawn there, and instantiate it.
        // -----------------------------------------------------------------
        private static readonly Dictionary<Heightmap.Biome, List<FishKind>> ByBiome = new Dictionary<Heightmap.Biome, List<FishKind>>();
        /// <summary>
        /// Scratch lists reused on every call. Best keeps the fallback candidates from the
        /// best-tiered attempt across all attempts.
        /// </summary>
        private static readonly List<FishKind> Native = new List<FishKind>();
        private static readonly List<FishKind> Local = new List<FishKind>();
        private static readonly List<FishKind> Nearby = new List<FishKind>();
        private static readonly List<FishKind> Best = new List<FishKind>();

        /// <summary>
        /// Reflected static list of SpawnSystem instances, read by SpawnLists.
        /// </summary>
        private static readonly FieldInfo SpawnSystemsField = AccessTools.Field(typeof(SpawnSystem), "m_instances");

        /// <summary>
        /// Forced species go to the first sampled point deep enough for one of them. Otherwise each
        /// point sorts spawn rows into Native, Local and Nearby; the first point with a Native row
        /// releases at once. If none does, the earliest point of the lowest tier is used after all
        /// attempts.
        /// </summary>
        internal static bool TryRelease(Vector3 centre, float radius, RuneVariant variant, out Released released, out bool noFish)
        {
            released = default(Released);
            noFish = false;
            ZoneSystem zones = ZoneSystem.instance;
            ZNetScene scene = ZNetScene.instance;

            List<FishKind> forced = Forced(scene, variant);
            if (forced == null && variant.Biome != Heightmap.Biome.None)
            {
                forced = BiomeKinds(scene, variant.Biome);
            }
            // Forced returns null rather than an empty list, so an empty list here comes from
            // BiomeKinds and means the biome has no fish at all.
            if (forced != null && forced.Count == 0)
            {
                noFish = true;
                return false;
            }
            // The natural rows and the fallback prefab are needed only when no species list is
            // forced.
            List<FishKind> natural = forced == null ? Natural(scene) : null;
            GameObject fallback = forced == null ? scene.GetPrefab(FallbackPrefab) : null;
            Fish fallbackScript = fallback != null ? fallback.GetComponent<Fish>() : null;

            Heightmap hm = Heightmap.FindHeightmap(centre);
            // Biome at the rune itself, used for the Local tier.
            Heightmap.Biome homeBiome = hm != null ? hm.GetBiome(centre, 0.02f, false) : Heightmap.Biome.None;

            float waterLevel = zones.m_waterLevel;
            int bestTier = int.MaxValue;
            Vector3 bestGround = Vector3.zero;
            float bestDepth = 0f;
            Best.Clear();

            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                Vector2 flat = UnityEngine.Random.insideUnitCircle * radius;
                // The height is a placeholder; GetGroundData replaces it with the ground height
                // through ref.
                Vector3 ground = new Vector3(centre.x + flat.x, centre.y, centre.z + flat.y);
                if (!zones.IsZoneLoaded(ground)) continue;
                if (scene.OutsideActiveArea(ground)) continue;
                Vector3 normal;
                Heightmap.Biome pointBiome;
                Heightmap.BiomeArea area;
                Heightmap map;
                zones.GetGroundData(ref ground, out normal, out pointBiome, out area, out map);
                if (map == null) continue;

                // Water level 30 and ground 27.5 give a depth of 2.5.
                float depth = waterLevel - ground.y;
                if (depth < MinWater) continue;
                if (zones.IsBlocked(ground)) continue;
                if (zones.IsLava(ground, true)) continue;

                if (forced != null)
                {
                    Native.Clear();
                    // A species the variant was told to release still needs water
                    // deep enough for it.
                    foreach (FishKind fish in forced)
                    {
                        // A kind with m_minDepth 1.5 needs at least 1.7 m here.
                        if (depth < fish.Fish.m_minDepth + DepthMargin) continue;
                        Native.Add(fish);
                    }
                    if (Native.Count > 0)
                    {
                        return Spawn(Native, ground, depth, waterLevel, out released);
                    }
                    continue;
                }
                Native.Clear(); Local.Clear(); Nearby.Clear();
                float relativeAltitude = ground.y - waterLevel;
                foreach (FishKind fish in natural)
                {
                    if (depth < fish.Fish.m_minDepth + DepthMargin) continue;
                    SpawnSystem.SpawnData d = fish.Data;
                    bool allowedBiome = (d.m_biome & pointBiome) != Heightmap.Biome.None;
                    // Native rows meet every condition of the row at this point. Local rows are
                    // from the rune's own biome. Nearby rows match the point's biome but fail
                    // another condition.
                    if (allowedBiome && (d.m_biomeArea & area) != Heightmap.BiomeArea.None
                        && relativeAltitude >= d.m_minAltitude && relativeAltitude <= d.m_maxAltitude
                        && OceanDepthOk(d, map, ground) && CentreDistanceOk(d, ground))
                    {
                        Native.Add(fish);
                    }
                    else if ((d.m_biome & homeBiome) != Heightmap.Biome.None)
                    {
                        Local.Add(fish);
                    }
                    else if (allowedBiome)
                    {
                        Nearby.Add(fish);
                    }
                }
                if (Native.Count > 0)
                {
                    return Spawn(Native, ground, depth, waterLevel, out released);
                }
                // Tier 3 is the fallback prefab when the water is deep enough for it. Strict <
                // keeps the earliest attempt among points of equal tier.
                int tier = Local.Count > 0 ? 1
                    : Nearby.Count > 0 ? 2
                    : fallbackScript != null && depth >= fallbackScript.m_minDepth + DepthMargin ? 3
                    : int.MaxValue;
                if (tier < bestTier)
                {
                    bestTier = tier;
                    bestGround = ground;
                    bestDepth = depth;
                    Best.Clear();
                    // The fallback takes the Data of its first natural row, or null if it has
                    // none.
                    if (tier == 1) Best.AddRange(Local);
                    else if (tier == 2) Best.AddRange(Nearby);
                    else Best.Add(new FishKind { Prefab = fallback, Fish = fallbackScript, Data = DataFor(natural, fallback), Weight = 1f });
                }
            }
            // Reached only when no attempt found a Native kind; with no point of any tier, Best is
            // empty and the release fails.
            return Best.Count > 0 && Spawn(Best, bestGround, bestDepth, waterLevel, out released);
        }

        private static bool OceanDepthOk(SpawnSystem.SpawnData d, Heightmap map, Vector3 p)
        {
            // Equal minimum and maximum mean the row sets no ocean-depth limit.
            if (d.m_minOceanDepth == d.m_maxOceanDepth) return true;
            float oceanDepth = map.GetOceanDepth(p);
            return oceanDepth >= d.m_minOceanDepth && oceanDepth <= d.m_maxOceanDepth;
        }

        private static bool CentreDistanceOk(SpawnSystem.SpawnData d, Vector3 p)
        {
            // Distance from the world origin on the XZ plane; a limit of 0 or less is not applied.
            float len = Utils.LengthXZ(p);
            if (d.m_minDistanceFromCenter > 0f && len < d.m_minDistanceFromCenter) return false;
            return d.m_maxDistanceFromCenter <= 0f || len <= d.m_maxDistanceFromCenter;
        }

        private static bool Spawn(List<FishKind> kinds, Vector3 ground, float depth, float water, out Released released)
        {
            released = default(Released);
            FishKind kind = Pick(kinds);
            if (kind == null) return false;
            Fish fish = kind.Fish;

            // Depth below the surface is picked between lo and hi. For m_minDepth 1, m_maxDepth 5,
            // height 0.5 and water 4 m deep: lo = 1, hi = Min(5, 3.4, 30) = 3.4. In water 1.2 m
            // deep, hi = 0.6 is below lo, so under = Min(1, 0.6) = 0.6.
            float lo = Mathf.Max(0.5f, fish.m_minDepth);
            float hi = Mathf.Min(Mathf.Min(fish.m_maxDepth, depth - fish.m_height - 0.1f), MaxReleaseDepth);
            float under = hi > lo ? UnityEngine.Random.Range(lo, hi) : Mathf.Min(lo, depth * 0.5f);
            Vector3 pos = new Vector3(ground.x, water - under, ground.z);

            // Quality is rolled from the final position, because level-up chance depends on it.
            int quality = RollQuality(kind, pos);
            GameObject go = UnityEngine.Object.Instantiate(kind.Prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            // Quality is set only above 1, and only on prefabs with an ItemDrop.
            if (quality > 1)
            {
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item != null) item.SetQuality(quality);
            }

            released.Surface = new Vector3(ground.x, water, ground.z);
            released.PrefabHash = kind.Prefab.name.GetStableHashCode();
            released.Name = kind.Prefab.name;
            released.Quality = quality;
            return true;
        }

        /// <summary>
        /// Weighted choice. For weights 1 and 3, total 4 and a roll of 2.5: 2.5 - 1 = 1.5, then 1.5
        /// - 3 &lt; 0, so the second kind wins. The last kind covers rounding past the end; an
        /// empty list gives null.
        /// </summary>
        private static FishKind Pick(List<FishKind> kinds)
        {
            float total = 0f;
            foreach (FishKind kind in kinds) total += kind.Weight;
            float pick = UnityEngine.Random.Range(0f, total);
            foreach (FishKind kind in kinds)
            {
                pick -= kind.Weight;
                if (pick <= 0f) return kind;
            }
            return kinds.Count > 0 ? kinds[kinds.Count - 1] : null;
        }

        /// <summary>
        /// Starts at the row's m_minLevel and rises one level per roll of 0 to 100 that is at or
        /// below the chance, up to the lower of m_maxLevel and the item's max quality. Within
        /// m_levelUpMinCenterDistance of the world origin the result is always 1.
        /// </summary>
        private static int RollQuality(FishKind kind, Vector3 pos)
        {
            int maxQuality = 5;
            ItemDrop drop = kind.Prefab.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                maxQuality = Mathf.Max(1, drop.m_itemData.m_shared.m_maxQuality);
            }
            SpawnSystem.SpawnData d = kind.Data;
            if (d != null && d.m_levelUpMinCenterDistance > 0f && pos.magnitude <= d.m_levelUpMinCenterDistance) return 1;

            int level = d != null ? Mathf.Max(1, d.m_minLevel) : 1;
            int max = Mathf.Min(maxQuality, d != null ? d.m_maxLevel : maxQuality);
            float chance = d != null ? SpawnSystem.GetLevelUpChance(pos, d) : SpawnSystem.GetLevelUpChance(pos, WildLevelUpChance);
            while (level < max && UnityEngine.Random.Range(0f, 100f) <= chance) level++;
            return level;
        }

        // -----------------------------------------------------------------
        // The game's free-swimming species, built from every spawn list's
        // enabled rows. Rows behind a persistent event are left out, and so
        // are rows whose global key is not set.
        // -----------------------------------------------------------------
        private static List<FishKind> _natural;
        /// <summary>
        /// Time.time of the last build; the list is rebuilt after 120 s or when the scene object
        /// changes.
        /// </summary>
        private static float _naturalBuilt;
        private static ZNetScene _naturalScene;

        private static List<FishKind> Natural(ZNetScene scene)
        {
            if (_natural != null && ReferenceEquals(scene, _naturalScene) && Time.time - _naturalBuilt < 120f) return _natural;

            List<FishKind> found = new List<FishKind>();
            foreach (SpawnSystemList list in SpawnLists())
            {
                if (list == null || list.m_spawners == null) continue;
                foreach (SpawnSystem.SpawnData data in list.m_spawners)
                {
                    if (data == null || !data.m_enabled || data.m_devDisabled || data.m_prefab == null) continue;
                    // Rows that need a persistent event or an unset global key are left out, so
                    // the list follows world progress at each rebuild.
                    if (!string.IsNullOrEmpty(data.m_requiredPersistentEvent)) continue;
                    Fish fish = data.m_prefab.GetComponent<Fish>();
                    if (fish == null) continue;
                    if (!string.IsNullOrEmpty(data.m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(data.m_requiredGlobalKey)) continue;
                    // Weight is m_maxSpawned times the chance clamped to 1..100, over 100: 2 and
                    // 50 % give 1.0, while a chance of 0 counts as 1 %.
                    found.Add(new FishKind
                    {
                        Prefab = data.m_prefab,
                        Fish = fish,
                        Data = data,
                        // Chance times how many of them the row allows at once.
                        Weight = Mathf.Max(1, data.m_maxSpawned) * Mathf.Clamp(data.m_spawnChance, 1f, 100f) / 100f
                    });
                }
            }
            // Warned only on the first build, while _natural is still null.
            if (found.Count == 0 && _natural == null)
            {
                FishingRunePlugin.Log.LogWarning("No fish were found in the game's spawn lists; the Fishing Rune releases Perch everywhere.");
            }
            _natural = found;
            _naturalScene = scene;
            _naturalBuilt = Time.time;
            // Clearing ByBiome on each rebuild gives BiomeKinds new lists, which in turn makes
            // CountedKinds rebuild its set.
            ByBiome.Clear();
            return found;
        }

        /// <summary>
        /// Returns the Data of the first natural row for that prefab, or null.
        /// </summary>
        private static SpawnSystem.SpawnData DataFor(List<FishKind> natural, GameObject prefab)
        {
            if (natural != null)
            {
                foreach (FishKind fish in natural)
                {
                    if (fish.Prefab == prefab) return fish.Data;
                }
            }
            return null;
        }

        // -----------------------------------------------------------------
        // A biome's catch, built from the game's own rows.
        // -----------------------------------------------------------------
        private static List<FishKind> BiomeKinds(ZNetScene scene, Heightmap.Biome biome)
        {
            // Natural runs before the cache lookup so an expired natural list clears ByBiome
            // first. Rows for the same prefab are pooled into one kind with summed weight and the
            // first row's Data.
            List<FishKind> natural = Natural(scene);
            List<FishKind> list;
            if (ByBiome.TryGetValue(biome, out list)) return list;

            list = new List<FishKind>();
            Dictionary<GameObject, FishKind> pooled = new Dictionary<GameObject, FishKind>();
            foreach (FishKind fish in natural)
            {
                if ((fish.Data.m_biome & biome) == Heightmap.Biome.None) continue;
                FishKind pool;
                if (pooled.TryGetValue(fish.Prefab, out pool))
                {
                    pool.Weight += fish.Weight;
                    continue;
                }
                pool = new FishKind { Prefab = fish.Prefab, Fish = fish.Fish, Data = fish.Data, Weight = fish.Weight };
                pooled[fish.Prefab] = pool;
                list.Add(pool);
            }
            // A Mountain biome with no fish rows falls back to the cave prefab, which has no Data.
            if (list.Count == 0 && biome == Heightmap.Biome.Mountain)
            {
                GameObject cave = scene.GetPrefab(CavePrefab);
                Fish caveFish = cave != null ? cave.GetComponent<Fish>() : null;
                if (caveFish != null) list.Add(new FishKind { Prefab = cave, Fish = caveFish, Weight = 1f });
            }
            ByBiome[biome] = list;
            return list;
        }

        private static List<SpawnSystemList> SpawnLists()
        {
            // Uses the first SpawnSystem instance that has spawn lists, else the SpawnSystem on
            // the zone control prefab, so rows are found even before a spawner is loaded.
            List<SpawnSystemList> lists = new List<SpawnSystemList>();
            SpawnSystem active = null;
            List<SpawnSystem> instances = SpawnSystemsField != null ? SpawnSystemsField.GetValue(null) as List<SpawnSystem> : null;
            if (instances != null)
            {
                foreach (SpawnSystem s in instances)
                {
                    if (s != null && s.m_spawnLists != null && s.m_spawnLists.Count > 0) { active = s; break; }
                }
            }
            if (active == null && ZoneSystem.instance != null && ZoneSystem.instance.m_zoneCtrlPrefab != null)
            {
                active = ZoneSystem.instance.m_zoneCtrlPrefab.GetComponent<SpawnSystem>();
            }
            if (active != null && active.m_spawnLists != null) lists.AddRange(active.m_spawnLists);
            return lists;
        }

        // -----------------------------------------------------------------
        // Species read from the variant's setting on every release and
        // resolved again only when the setting or the scene has changed.
        // -----------------------------------------------------------------
        private static List<FishKind> Forced(ZNetScene scene, RuneVariant variant)
        {
            // Entries are split on commas, semicolons and spaces. The result is cached on the
            // variant against the exact setting string and the scene.
            string names = variant.Species.Value;
            if (string.IsNullOrEmpty(names) || names.Trim().Length == 0) return null;
            if (variant.ForcedKinds != null && names == variant.ForcedKey && ReferenceEquals(scene, variant.ForcedScene))
            {
                // A cached empty result also returns null, so the variant falls back to its usual
                // fish.
                return variant.ForcedKinds.Count > 0 ? variant.ForcedKinds : null;
            }
            List<FishKind> kinds = new List<FishKind>();
            List<string> unknown = new List<string>();
            List<FishKind> natural = Natural(scene);
            foreach (string entry in names.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = entry.Trim();
                GameObject prefab = scene.GetPrefab(name);
                Fish fish = prefab != null ? prefab.GetComponent<Fish>() : null;
                if (fish == null)
                {
                    unknown.Add(name);
                    continue;
                }
                kinds.Add(new FishKind { Prefab = prefab, Fish = fish, Weight = 1f, Data = DataFor(natural, prefab) });
            }
            // Unknown names are warned about once per distinct setting string.
            if (unknown.Count > 0 && variant.WarnedNames != names)
            {
                variant.WarnedNames = names;
                FishingRunePlugin.Log.LogWarning(variant.DisplayName + " Species: " + string.Join(", ", unknown.ToArray()) + " is not a fish prefab and is ignored" + (kinds.Count == 0 ? "; releasing the rune's usual fish instead." : "."));
            }
            variant.ForcedKinds = kinds;
            variant.ForcedKey = names;
            variant.ForcedScene = scene;
            return kinds.Count > 0 ? kinds : null;
        }
    }

    // ---------------------------------------------------------------------
    // Harmony postfixes: the rune variants are unlockable, unlocked like the
    // original piece, and cost the configured energy.
    // ---------------------------------------------------------------------
    public static class Patches
    {
        internal static Piece OrigPiece;
        internal static Func<Player, Piece, bool> IsUnlockedOriginal;

        /// <summary>
        /// Makes every rune variant piece unlockable even when the game says otherwise.
        /// </summary>
        public static void IsUnlockablePostfix(Piece piece, ref bool __result)
        {
            if (!__result && FishingRunePlugin.VariantOf(piece) != null) __result = true;
        }

        /// <summary>
        /// A variant is unlocked exactly when the original piece is, through the delegate and piece
        /// stored in these fields.
        /// </summary>
        public static void IsUnlockedPostfix(Player player, Piece piece, ref bool __result)
        {
            if (OrigPiece != null && IsUnlockedOriginal != null && FishingRunePlugin.VariantOf(piece) != null)
            {
                __result = IsUnlockedOriginal(player, OrigPiece);
            }
        }

        /// <summary>
        /// Plain variants use EnergyCost and biome variants BiomeEnergyCost; a value of 0 or less
        /// leaves the game's cost unchanged.
        /// </summary>
        public static void EnergyCostPostfix(Piece piece, ref float __result)
        {
            RuneVariant v = FishingRunePlugin.VariantOf(piece);
            if (v == null) return;
            ConfigEntry<float> cost = v.Biome == Heightmap.Biome.None ? FishingRunePlugin.EnergyCost : FishingRunePlugin.BiomeEnergyCost;
            if (cost != null && cost.Value > 0f) __result = cost.Value;
        }
    }
}
