// Stand-in for the mod GarneRia (hyleanlegend.GarneRia 1.5.x, types ValheimMod.*), in the smallest form its add-ons
// rely on: the Rune Focus item (runic energy as durability) and its build table, GarneRia's own rune pieces,
// unlocking, energy costs, the vanilla rocks it turns into rune pieces, and engraving (the player placing a piece
// from the Rune Focus table).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMod.Monobehaviours;
using Object = UnityEngine.Object;

namespace ValheimMod {
    [BepInPlugin("hyleanlegend.GarneRia", "GarneRia", "1.5.2")]
    public class ValheimMod : BaseUnityPlugin {
        internal static ValheimMod instance;
        internal static ManualLogSource Log;
        private Harmony m_harmony;
        public static bool isModAwake { get; private set; }

        private void Awake() {
            instance = this; Log = Logger;
            CustomContentSetupHandler.Setup();
            m_harmony = new Harmony("hyleanlegend.GarneRia");
            m_harmony.PatchAll(typeof(ValheimMod).Assembly);
            isModAwake = true;
        }
        private void OnDestroy() { isModAwake = false; m_harmony?.UnpatchSelf(); }
        internal static string PrefabName(GameObject go) { int i = go.name.IndexOf('('); return (i >= 0 ? go.name.Substring(0, i) : go.name).Trim(); }
    }

    /// <summary>GarneRia's items and pieces, and how they reach the game's scene and item database.</summary>
    [HarmonyPatch]
    public static class CustomContentSetupHandler {
        public static List<GameObject> RegisteredItemPrefabs = new List<GameObject>();
        public static List<GameObject> RegisteredNonItemPrefabs = new List<GameObject>();
        internal const string RuneFocusName = "$item_garneria_runefocus";
        internal static PieceTable RuneFocusTable;
        private static GameObject s_holder;

        internal static void Setup() {
            RegisteredItemPrefabs = new List<GameObject>(); RegisteredNonItemPrefabs = new List<GameObject>();
            UnlockManager.s_unlockable.Clear(); GarneriaPieceConfig.s_configs.Clear();
            s_holder = new GameObject("_GarneRiaPrefabs"); s_holder.SetActive(false); Object.DontDestroyOnLoad(s_holder);
            RuneFocusTable = Prefab("_RuneFocusPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();

            GameObject focus = Prefab("RuneFocus", typeof(ZNetView), typeof(ItemDrop));
            ItemDrop.ItemData.SharedData shared = focus.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = RuneFocusName; shared.m_description = "$item_garneria_runefocus_description";
            shared.m_maxQuality = 4; shared.m_maxDurability = 100f; shared.m_durabilityPerLevel = 100f; shared.m_useDurability = true;
            shared.m_buildPieces = RuneFocusTable;
            RegisteredItemPrefabs.Add(focus);

            GameObject canopy = Prefab("garneria_CanopyRune", typeof(ZNetView), typeof(Piece), typeof(CanopyRune), typeof(ParticleSystemForceField), typeof(Demister), typeof(RuneProjector));
            canopy.GetComponent<ParticleSystemForceField>().endRange = 20f;
            canopy.GetComponent<Demister>().m_forceField = canopy.GetComponent<ParticleSystemForceField>();
            AddRunePiece(canopy, "$piece_garneria_canopyrune", "garneria_CanopyRune", new Color(0.4f, 0.9f, 0.6f), Heightmap.Biome.BlackForest);

            GameObject stone = Prefab("garneria_StandingStone", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
            var look = new GameObject("StandingStone", typeof(MeshFilter), typeof(MeshRenderer));
            look.transform.SetParent(stone.transform, false);
            look.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "StandingStone", vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 3f, 0.5f) } };
            var material = new Material(Shader.Find("Custom/Piece")) { name = "StandingStone" };
            material.SetTexture("_EmissionMap", Icon(Color.white).texture);
            look.GetComponent<MeshRenderer>().sharedMaterial = material;
            AddRunePiece(stone, "$piece_garneria_standingstone", "garneria_StandingStone", new Color(0.6f, 0.6f, 0.7f), Heightmap.Biome.Meadows);

            GameObject dust = Prefab("vfx_DustCloud", typeof(ParticleSystem));
            AssetLoader.s_bundle["vfx_DustCloud"] = dust;
        }

        internal static GameObject Prefab(string name, params System.Type[] components) {
            // Components are added under the inactive holder, so an asset never wakes (no ZDO, no Update).
            var go = new GameObject(name);
            go.transform.SetParent(s_holder.transform, false);
            foreach (System.Type t in components) go.AddComponent(t);
            return go;
        }

        /// <summary>A piece GarneRia owns: in the Rune Focus table, unlockable, with its energy cost.</summary>
        internal static void AddRunePiece(GameObject go, string name, string configName, Color color, Heightmap.Biome biome) {
            Piece piece = go.GetComponent<Piece>() ?? go.AddComponent<Piece>();
            piece.m_name = name; piece.m_description = name + "_description"; piece.m_icon = Icon(color);
            if (!RuneFocusTable.m_pieces.Contains(go)) RuneFocusTable.m_pieces.Add(go);
            UnlockManager.s_unlockable.Add(ValheimMod.PrefabName(go));
            new GarneriaPieceConfig(biome, ValheimMod.PrefabName(go), configName);
            if (go.GetComponent<ZNetView>() != null && ZNetScene.instance?.GetPrefab(go.name) != go) RegisterPrefab(go);
        }

        /// <summary>A round glyph of the given colour on transparency.</summary>
        internal static Sprite Icon(Color color) {
            var tex = new Texture2D(64, 64);
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) pixels[y * 64 + x] = (x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f) < 28f * 28f ? color : new Color(0f, 0f, 0f, 0f);
            tex.SetPixels(pixels); tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        }

        public static void RegisterPrefab(GameObject prefab) {
            if (!RegisteredNonItemPrefabs.Contains(prefab)) RegisteredNonItemPrefabs.Add(prefab);
            AddToScene(ZNetScene.instance, prefab);
        }

        /// <summary>As mods do: a prefab the scene already woke with goes into its list and its name lookup.</summary>
        private static void AddToScene(ZNetScene scene, GameObject prefab) {
            if (scene == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            named[prefab.name.GetStableHashCode()] = prefab;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void ZNetSceneAwake(ZNetScene __instance) {
            foreach (GameObject go in RegisteredItemPrefabs) if (!__instance.m_prefabs.Contains(go)) __instance.m_prefabs.Add(go);
            foreach (GameObject go in RegisteredNonItemPrefabs) if (!__instance.m_prefabs.Contains(go)) __instance.m_prefabs.Add(go);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void ObjectDBAwake(ObjectDB __instance) {
            foreach (GameObject go in RegisteredItemPrefabs) if (!__instance.m_items.Contains(go)) __instance.m_items.Add(go);
        }
    }

    /// <summary>Which pieces must be unlocked, and whether a player has.</summary>
    public static class UnlockManager {
        internal static readonly HashSet<string> s_unlockable = new HashSet<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool isUnlockable(Piece piece) => piece != null && s_unlockable.Contains(ValheimMod.PrefabName(piece.gameObject));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool isUnlocked(Player player, Piece piece) => !isUnlockable(piece) || (player != null && player.IsRecipeKnown(piece.m_name));
    }

    /// <summary>A piece's settings: the runic energy engraving it takes, under its config name. Any config answers the cost of
    /// any piece (its own config's, none for a piece without one).</summary>
    public class GarneriaPieceConfig {
        internal static readonly Dictionary<string, GarneriaPieceConfig> s_configs = new Dictionary<string, GarneriaPieceConfig>();
        private static readonly Dictionary<string, float> s_defaultCosts = new Dictionary<string, float> {
            { "garneria_CanopyRune", 70f }, { "garneria_StandingStone", 40f }, { "garneria_stone_waystone", 60f }, { "garneria_stone_capstone", 80f } };
        public readonly Heightmap.Biome biome;
        public readonly string name, configName;
        private readonly ConfigEntry<float> energyCost;

        public GarneriaPieceConfig(Heightmap.Biome biome, string name, string configName) {
            this.biome = biome; this.name = name; this.configName = configName;
            energyCost = ValheimMod.instance.Config.Bind("Energy", "energyCost_" + configName, s_defaultCosts.TryGetValue(configName, out float c) ? c : 50f,
                "Runic energy that engraving " + configName + " takes from the Rune Focus.");
            s_configs[name] = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float getEnergyCost(Piece piece) => For(piece)?.energyCost.Value ?? 0f;

        internal static GarneriaPieceConfig For(Piece piece) => s_configs.TryGetValue(ValheimMod.PrefabName(piece.gameObject), out GarneriaPieceConfig c) ? c : null;
    }

    /// <summary>The vanilla rocks GarneRia engraves: the Waystone, the Capstone, the Megalith and the Arch.</summary>
    public class BoulderSetupHandler {
        /// <summary>Run once the scene and the item database exist: the rocks become rune pieces in the Rune Focus table.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUpCustomBoulderFeatures() {
            GameObject waystone = ZNetScene.instance?.GetPrefab("MountainGraveStone01");
            if (waystone != null) CustomContentSetupHandler.AddRunePiece(waystone, "$piece_garneria_waystone", "garneria_stone_waystone", new Color(0.5f, 0.7f, 1f), Heightmap.Biome.Meadows);
            GameObject capstone = ZNetScene.instance?.GetPrefab("widestone");
            if (capstone != null) CustomContentSetupHandler.AddRunePiece(capstone, "$piece_garneria_capstone", "garneria_stone_capstone", new Color(0.9f, 0.7f, 0.4f), Heightmap.Biome.Meadows);
            GameObject megalith = ZNetScene.instance?.GetPrefab("HeathRockPillar");
            if (megalith != null) CustomContentSetupHandler.AddRunePiece(megalith, "$piece_garneria_megalith", "garneria_stone_megalith", new Color(0.85f, 0.75f, 0.5f), Heightmap.Biome.Plains);
            GameObject arch = ZNetScene.instance?.GetPrefab("cliff_ashlands3_Arch_1");
            if (arch != null) CustomContentSetupHandler.AddRunePiece(arch, "$piece_garneria_arch", "garneria_stone_arch", new Color(0.45f, 0.2f, 0.15f), Heightmap.Biome.AshLands);
        }

        /// <summary>The summoning circle GarneRia lays around an engraved stone.</summary>
        public static void addRuneCircle(GameObject gameObject) {
            var circle = new GameObject("RuneCircle", typeof(RuneProjector));
            circle.transform.SetParent(gameObject.transform, false);
        }
    }

    /// <summary>Engraving: placing a piece from the Rune Focus table needs it unlocked and the energy on the focus.</summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    public static class PlayerPatch {
        public static bool PlayerPlacing;

        [HarmonyPrefix]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result, out float __state) {
            __state = -1f;
            ItemDrop.ItemData focus = __instance.GetRightItem();
            if (focus == null || focus.m_shared.m_name != CustomContentSetupHandler.RuneFocusName || !focus.m_shared.m_buildPieces.m_pieces.Contains(piece.gameObject)) return true;
            float cost = GarneriaPieceConfig.s_configs.Values.FirstOrDefault()?.getEnergyCost(piece) ?? 0f;
            if (!UnlockManager.isUnlocked(__instance, piece)) ValheimMod.Log.LogInfo(piece.m_name + " is not unlocked yet.");
            else if (focus.m_durability < cost) ValheimMod.Log.LogInfo("Not enough runic energy for " + piece.m_name + ": " + cost + " needed, " + focus.m_durability + " held.");
            else { __state = cost; PlayerPlacing = true; return true; }
            __result = false;
            return false;
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance, bool __result, float __state) {
            if (__state < 0f) return;
            PlayerPlacing = false;
            if (__result) __instance.GetRightItem().m_durability -= __state;
        }
    }

    /// <summary>GarneRia's asset bundle: its effects by name.</summary>
    public static class AssetLoader {
        internal static readonly Dictionary<string, GameObject> s_bundle = new Dictionary<string, GameObject>();
        public static GameObject GetPrefabFromAssetBundle(string name) => s_bundle.TryGetValue(name, out GameObject go) ? go : null;
    }
}

namespace ValheimMod.Monobehaviours {
    /// <summary>The Canopy Rune's own behaviour; its Demister holds the mist back.</summary>
    public class CanopyRune : MonoBehaviour { }

    /// <summary>Projects the engraved glyph on the stone at an intensity.</summary>
    public class RuneProjector : MonoBehaviour {
        public Texture2D runeTexture;
        public float intensity = 0.5f;
        public void setIntensity(float intensity) => this.intensity = intensity;
    }
}
