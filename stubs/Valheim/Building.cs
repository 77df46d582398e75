// Stand-in for Valheim's building (Piece, PieceTable, WearNTear, Inventory, and the placing steps of
// Humanoid and Player): a tool's piece table, selecting a piece, the placement ghost where the camera looks, and
// placing the piece there.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Piece : MonoBehaviour {
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    [Serializable]
    public class Requirement {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public EffectList m_placeEffect = new EffectList();
    public bool m_enabled = true;
    public PieceCategory m_category;
    public string m_usage = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public Heightmap.Biome m_onlyInBiome;
    public ComfortGroup m_comfortGroup;
    public int m_comfort;
    public bool m_groundPiece, m_groundOnly, m_cultivatedGroundOnly, m_waterPiece, m_noInWater, m_notOnWood, m_notOnTiltingSurface,
        m_inCeilingOnly, m_notOnFloor, m_onlyInTeleportArea, m_allowedInDungeons, m_vegetationGroundOnly, m_clipGround, m_clipEverything,
        m_noClipping, m_allowRotatedOverlap, m_randomInitBuildRotation, m_allowedInDeepSnow;
    public bool m_canBeRemoved = true;
    private ZNetView m_nview;
    private long m_creator;
    private bool m_invalidPlacementHeightlight;

    private void Awake() {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }
    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) {
        foreach (Piece piece in s_allPieces) if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID) {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_creator, uid); m_nview.GetZDO().Set(ZDOVars.s_creatorName, platformUserID.ToString()); }
    }
    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0L;
    /// <summary>As the game: a removed piece drops what it cost, in stacks; a third of it (at least one) if no player built it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources(HitData hitData = null) {
        foreach (Requirement req in m_resources) {
            if (req.m_resItem == null || !req.m_recover) continue;
            int amount = IsPlacedByPlayer() ? req.m_amount : Mathf.Max(1, req.m_amount / 3);
            for (int stack; amount > 0; amount -= stack) {
                stack = Mathf.Min(amount, req.m_resItem.m_itemData.m_shared.m_maxStackSize);
                Object.Instantiate(req.m_resItem.gameObject, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = stack;
            }
        }
    }
    /// <summary>The ghost's red look when the spot is not valid.</summary>
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHeightlight = enabled;
    public bool IsInvalidPlacementHeightlight() => m_invalidPlacementHeightlight;
}

/// <summary>A build tool's pieces (the hammer's, the Rune Focus's), with the one selected.</summary>
public class PieceTable : MonoBehaviour {
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<string> m_categoryLabels = new List<string>();
    private int m_selectedPiece = -1;
    public bool SetSelected(GameObject piece) { m_selectedPiece = m_pieces.IndexOf(piece); return m_selectedPiece >= 0; }
    public Piece GetSelectedPiece() => m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count && m_pieces[m_selectedPiece] != null ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
}

public class WearNTear : MonoBehaviour, IDestructible {
    public float m_health = 100f;
    private float m_createTime;
    /// <summary>Called when a player has just built the piece: it counts as standing from the start.</summary>
    public void OnPlaced() => m_createTime = -1f;
    /// <summary>As the game: a piece taken down drops its resources and is gone for good.</summary>
    public void Remove(bool blockDrop = false) {
        if (!blockDrop) GetComponent<Piece>()?.DropResources();
        ZNetScene.instance.Destroy(gameObject);
    }
    public float GetHealth() { ZNetView nview = GetComponent<ZNetView>(); return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health; }

    /// <summary>As the game: the hit's damage comes off the health kept in the ZDO; at none left the piece breaks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Inventory {
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public bool AddItem(ItemDrop.ItemData item) { m_inventory.Add(item); return true; }
    /// <summary>A new item made from an item prefab, as picking one up does: its own data, the prefab's shared data, full durability.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int quality) {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_quality = quality; item.m_durability = item.GetMaxDurability();
        AddItem(item);
        return item;
    }
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
}

public partial class Humanoid {
    protected readonly Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    /// <summary>As the game: a tool with build pieces puts the player in place mode.</summary>
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) {
        if (!m_inventory.ContainsItem(item)) return false;
        m_rightItem = item;
        if (this is Player player) player.SetPlaceMode(item.m_shared.m_buildPieces);
        return true;
    }
}

public partial class Player {
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone }
    public float m_maxPlaceDistance = 5f;
    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private int m_placeRotation;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    public void AddKnownPiece(Piece piece) => m_knownRecipes.Add(piece.m_name);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool InPlaceMode() => m_buildPieces != null;
    public void SetPlaceMode(PieceTable buildPieces) { m_buildPieces = buildPieces; SetupPlacementGhost(); }
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    /// <summary>Choosing a piece from the build menu.</summary>
    public void SetSelectedPiece(Piece piece) { if (m_buildPieces != null && m_buildPieces.SetSelected(piece.gameObject)) SetupPlacementGhost(); }
    /// <summary>The mouse wheel turns the ghost by 22.5 degrees a step.</summary>
    public void AddPlaceRotation(int steps) => m_placeRotation += steps;

    private void Update() { if (m_localPlayer == this && InPlaceMode()) UpdatePlacementGhost(false); }

    /// <summary>As the game: the ghost is a copy of the selected piece made with network init off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost() {
        if (m_placementGhost != null) { Object.Destroy(m_placementGhost); m_placementGhost = null; }
        Piece piece = GetSelectedPiece();
        if (piece == null) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Object.Instantiate(piece.gameObject); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = piece.gameObject.name;
    }

    /// <summary>As the game: the ghost goes where the camera's ray meets the ground within reach, turned by the wheel;
    /// a no-build area or a ward the player may not use there makes the spot invalid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone) {
        if (m_placementGhost == null) { m_placementStatus = PlacementStatus.Invalid; return; }
        m_placementStatus = PlacementStatus.Invalid;
        if (PieceRayTest(out Vector3 point)) {
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f));
            m_placementStatus = Location.IsInsideNoBuildLocation(point) ? PlacementStatus.NoBuildZone
                : !PrivateArea.CheckAccess(point, 0f, flashGuardStone) ? PlacementStatus.PrivateZone : PlacementStatus.Valid;
        } else m_placementGhost.SetActive(false);
        Piece ghost = m_placementGhost.GetComponent<Piece>();
        if (ghost != null) ghost.SetInvalidPlacementHeightlight(m_placementStatus != PlacementStatus.Valid);
    }

    private bool PieceRayTest(out Vector3 point) {
        point = Vector3.zero;
        Transform eye = GameCamera.instance != null ? GameCamera.instance.transform : transform;
        Vector3 dir = eye.forward;
        if (dir.y >= -0.0001f) return false;
        float ground = 0f;
        for (int i = 0; i < 4; i++) {
            point = eye.position + dir * ((ground - eye.position.y) / dir.y);
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(point, out ground)) break;
        }
        point.y = ground;
        return Vector3.Distance(transform.position, point) <= m_maxPlaceDistance;
    }

    /// <summary>Pressing attack in place mode: a valid ghost spot gets the selected piece.</summary>
    public bool UpdatePlacement() {
        UpdatePlacementGhost(false);
        Piece piece = GetSelectedPiece();
        return piece != null && m_placementStatus == PlacementStatus.Valid && PlacePiece(piece);
    }

    /// <summary>As the game: the piece is instantiated at the ghost, created by this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece) {
        GameObject go = Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        return true;
    }
}
