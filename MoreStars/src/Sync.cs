/*
 * Keeps the host's gameplay settings on clients and chooses between them and the local config.
 * Register binds two routed RPCs once for each ZRoutedRpc instance. A client asks with
 * RequestFromServer, and the host answers that sender with a semicolon-separated payload. The host
 * also broadcasts the payload whenever a setting changes. OnConfig accepts the payload only from
 * the server peer, parses and clamps it, and only then lets UseRemote switch the getters to the
 * host's values.
 */
using System; using System.Globalization; using System.Reflection; using HarmonyLib;
using BepInEx; using UnityEngine;

namespace MoreStars;

internal static class Sync {
    private const string RpcRequest = "MoreStars_Request", RpcConfig = "MoreStars_Config";
    /// <summary>
    /// Resolved by reflection in Init. If it is missing, OnConfig ignores every payload and clients
    /// keep their local values.
    /// </summary>
    private static MethodInfo _getServerPeerId;
    /// <summary>
    /// Registering again is skipped for the same instance; a new instance means a new session.
    /// </summary>
    private static ZRoutedRpc _registeredOn;

    private static bool _haveRemote;
    private static int _remoteMaxStars;
    private static float _remoteMultiplier;
    private static int _remoteLootCap;

    internal static void Init() => _getServerPeerId = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");

    /// <summary>
    /// A server, or any game before ZNet exists, always uses its own config.
    /// </summary>
    private static bool UseRemote => _haveRemote && ZNet.instance != null && !ZNet.instance.IsServer();

    // A creature's level is its stars + 1, so two stars is level 3.
    internal static int  MaxLevel         => (UseRemote ? _remoteMaxStars : MoreStarsPlugin.MaxStarsCfg.Value) + 1;
    internal static float ChanceMultiplier => UseRemote ? _remoteMultiplier : MoreStarsPlugin.ChanceMultiplierCfg.Value;
    internal static int  LootCap          => UseRemote ? _remoteLootCap   : MoreStarsPlugin.LootCapCfg.Value;

    internal static void Register() {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null || ReferenceEquals(_registeredOn, rpc)) return;
        // Clears values from an earlier host so they are not used before the new host replies.
        _haveRemote = false;
        rpc.Register(RpcRequest, new Action<long>(OnRequest));
        rpc.Register<string>(RpcConfig, new Action<long, string>(OnConfig));
        _registeredOn = rpc;
    }
    /// <summary>
    /// Gives, for example, "4;1.5;0". The invariant culture keeps the decimal point the same across
    /// locales.
    /// </summary>
    private static string Payload() =>
        MoreStarsPlugin.MaxStarsCfg.Value.ToString(CultureInfo.InvariantCulture) + ';'
      + MoreStarsPlugin.ChanceMultiplierCfg.Value.ToString(CultureInfo.InvariantCulture) + ';'
      + MoreStarsPlugin.LootCapCfg.Value.ToString(CultureInfo.InvariantCulture);

    internal static void RequestFromServer() {
        if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(RpcRequest);
    }
    internal static void BroadcastIfServer() {
        // A target of 0 addresses every peer.
        if (ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcConfig, Payload());
    }

    /// <summary>
    /// Replies only to the peer that asked.
    /// </summary>
    private static void OnRequest(long sender) {
        if (ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcConfig, Payload());
    }

    private static void OnConfig(long sender, string payload) {
        try {
            // The host ignores config messages and keeps its own settings.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            if (_getServerPeerId == null || ZRoutedRpc.instance == null) return;
            object serverPeer = _getServerPeerId.Invoke(ZRoutedRpc.instance, null);
            // A payload not sent by the server peer is dropped.
            if (!(serverPeer is long id) || id != sender) return;

            string[] parts = (payload ?? "").Split(';');
            // A malformed payload is ignored, and the previous values stay in use.
            if (parts.Length < 3) return;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int stars)) return;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float mult)) return;
            if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int cap)) return;

            _remoteMaxStars   = Mathf.Clamp(stars, 2, 9);
            _remoteMultiplier = Mathf.Clamp(mult, 0.1f, 10f);
            _remoteLootCap    = Mathf.Clamp(cap, 0, 512);
            // Set last, so a payload that fails partway never switches the getters over.
            _haveRemote = true;
            MoreStarsPlugin.Log.LogInfo($"Using the host's settings: max {_remoteMaxStars} stars, chance x{_remoteMultiplier}, loot cap {(_remoteLootCap == 0 ? "vanilla" : "x" + _remoteLootCap)}.");
        } catch (Exception e) { MoreStarsPlugin.Log.LogWarning("Could not read the host's settings: " + e.Message); }
    }
}
