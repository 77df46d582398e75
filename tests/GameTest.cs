// Shared by the tests: each test starts from nothing, loads its plugins through the chainloader as the host's
// part does, and reads the log. Tests run one at a time: Harmony patches and the game's instances are process-wide.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class GameTest : IDisposable, ILogListener {
    protected readonly List<LogEventArgs> Logs = new List<LogEventArgs>();

    protected GameTest() { GameHost.Stop(); ClearSavedSettings(); BepInEx.Logging.Logger.Listeners.Add(this); }
    public void Dispose() { BepInEx.Logging.Logger.Listeners.Remove(this); GameHost.Stop(); ClearSavedSettings(); }
    /// <summary>Ends the game and forgets saved settings, for a test that starts again.</summary>
    protected static void Stop() { GameHost.Stop(); ClearSavedSettings(); }
    private static void ClearSavedSettings() { if (System.IO.Directory.Exists("BepInEx/config")) System.IO.Directory.Delete("BepInEx/config", true); }

    /// <summary>Writes a setting into the plugin's config file before it loads, as a player edits it between games.</summary>
    protected static void Saved(string guid, string section, string key, object value) {
        System.IO.Directory.CreateDirectory("BepInEx/config");
        System.IO.File.AppendAllText("BepInEx/config/" + guid + ".cfg", "[" + section + "]\n" + key + " = " + System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) + "\n");
    }
    void ILogListener.LogEvent(object sender, LogEventArgs e) { lock (Logs) Logs.Add(e); }

    /// <summary>Loads the plugins through the chainloader and starts the game (as a server unless told otherwise).</summary>
    protected static void Start(params string[] plugins) => GameHost.Start(true, plugins);
    protected static void StartClient(params string[] plugins) => GameHost.Start(false, plugins);
    protected static void Frames(int n) => Engine.Frames(n);
    protected static void Run(float seconds) => Engine.Run(seconds);

    protected string[] Lines(LogLevel level) { lock (Logs) return Logs.Where(l => (l.Level & level) != 0).Select(l => l.Data.ToString()).ToArray(); }
    protected bool Logged(string part) { lock (Logs) return Logs.Any(l => l.Data.ToString().Contains(part)); }
    protected int Count(string part) { lock (Logs) return Logs.Count(l => l.Data.ToString().Contains(part)); }

    /// <summary>The local player's Rune Focus, held in the right hand; a new one (full energy, at the quality given) if the player holds none.</summary>
    protected static ItemDrop.ItemData RuneFocus(int quality = 1) {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData held = player.GetRightItem();
        if (held != null && held.m_shared.m_name == "$item_garneria_runefocus") return held;
        ItemDrop.ItemData focus = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("RuneFocus"), quality);
        player.EquipItem(focus);
        return focus;
    }

    /// <summary>The pieces of GarneRia's Rune Focus table.</summary>
    protected static List<GameObject> Table => ValheimMod.CustomContentSetupHandler.RegisteredItemPrefabs.Single(p => p.name == "RuneFocus").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

    /// <summary>The Rune Focus table's piece of that prefab name, learned by the local player.</summary>
    protected static Piece Unlock(string pieceName) {
        Piece piece = RuneFocus().m_shared.m_buildPieces.m_pieces.Find(p => p != null && p.name == pieceName)?.GetComponent<Piece>();
        if (piece != null) Player.m_localPlayer.AddKnownPiece(piece);
        return piece;
    }

    /// <summary>Points the camera from the player, standing 2 m south of the spot, at the spot.</summary>
    protected static void Aim(Vector3 at) {
        Player.m_localPlayer.transform.position = at + new Vector3(0f, 0f, -2f);
        GameCamera.instance.transform.position = at + new Vector3(0f, 2f, -2f);
        GameCamera.instance.transform.LookAt(at);
    }

    /// <summary>Engraves with the Rune Focus (see RuneFocus): selects the piece from its table, aims at the spot and
    /// places it through the player's placing steps. The placed piece, or null when nothing was placed there.</summary>
    protected static GameObject Engrave(string pieceName, Vector3 at) {
        Player player = Player.m_localPlayer;
        GameObject prefab = RuneFocus().m_shared.m_buildPieces.m_pieces.Find(p => p != null && p.name == pieceName);
        if (prefab == null) return null;
        player.SetSelectedPiece(prefab.GetComponent<Piece>());
        Aim(at);
        if (!player.UpdatePlacement()) return null;
        var near = new List<Piece>();
        Piece.GetAllPiecesInRadius(at, 0.5f, near);
        return near.LastOrDefault(p => p.name == pieceName + "(Clone)")?.gameObject;
    }

    /// <summary>Loads the GarneRia stand-in reporting another version, as an untested GarneRia would.</summary>
    protected static void LoadGarneRia(string version) {
        GameHost.LoadPlugins("GarneRia");
        HarmonyLib.AccessTools.Property(typeof(BepInEx.BepInPlugin), "Version").SetValue(BepInEx.Bootstrap.Chainloader.PluginInfos["hyleanlegend.GarneRia"].Metadata, new Version(version));
    }
    /// <summary>Switched off, then started on that untested GarneRia: each time the part logs why, and holds no rune piece and no patch.</summary>
    protected void OffThenUntestedRegistersNothing(string guid, string plugin, string rune, string offLine, string version, string failLine) {
        Saved(guid, "General", "Enabled", false);
        Start(plugin);
        Assert.True(Logged(offLine));
        Assert.DoesNotContain(Table, p => p.name == rune);
        Assert.False(PatchedBy(guid));

        Stop();
        LoadGarneRia(version);
        Start(plugin);
        Assert.True(Logged(failLine));
        Assert.DoesNotContain(Table, p => p.name == rune);
        Assert.False(PatchedBy(guid));
    }
    /// <summary>Starts again on that untested GarneRia with the part's "Allow untested GarneRia version" on: the part says it goes on.</summary>
    protected void StartAllowingUntestedGarneRia(string guid, string version, Action start) {
        Stop();
        Saved(guid, "Advanced", "Allow untested GarneRia version", true);
        LoadGarneRia(version);
        start();
        Assert.True(Logged("GarneRia " + version + " is untested with this add-on (verified with 1.5.x); continuing because the config allows it."));
    }
    /// <summary>Whether any patch of that Harmony owner is on.</summary>
    protected static bool PatchedBy(string owner) => HarmonyLib.Harmony.GetAllPatchedMethods().Any(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(owner));
    /// <summary>The local player's placement ghost and its status, as the placing steps left them.</summary>
    protected static GameObject Ghost => HarmonyLib.Traverse.Create(Player.m_localPlayer).Field<GameObject>("m_placementGhost").Value;
    protected static Player.PlacementStatus Status => HarmonyLib.Traverse.Create(Player.m_localPlayer).Field<Player.PlacementStatus>("m_placementStatus").Value;

    /// <summary>A config entry of a loaded plugin: binding an existing key again gives that entry.</summary>
    protected static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string guid, string section, string key) =>
        BepInEx.Bootstrap.Chainloader.PluginInfos[guid].Instance.Config.Bind(section, key, default(T), "");
}
