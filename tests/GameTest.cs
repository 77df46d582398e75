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

    protected GameTest() { GameHost.Stop(); BepInEx.Logging.Logger.Listeners.Add(this); }
    public void Dispose() { BepInEx.Logging.Logger.Listeners.Remove(this); GameHost.Stop(); }
    void ILogListener.LogEvent(object sender, LogEventArgs e) { lock (Logs) Logs.Add(e); }

    /// <summary>Loads the plugins through the chainloader and starts the game (as a server unless told otherwise).</summary>
    protected static void Start(params string[] plugins) => GameHost.Start(true, plugins);
    protected static void StartClient(params string[] plugins) => GameHost.Start(false, plugins);
    protected static void Frames(int n) => Engine.Frames(n);
    protected static void Run(float seconds) => Engine.Run(seconds);

    protected string[] Lines(LogLevel level) { lock (Logs) return Logs.Where(l => (l.Level & level) != 0).Select(l => l.Data.ToString()).ToArray(); }
    protected bool Logged(string part) { lock (Logs) return Logs.Any(l => l.Data.ToString().Contains(part)); }
    protected int Count(string part) { lock (Logs) return Logs.Count(l => l.Data.ToString().Contains(part)); }

    /// <summary>A config entry of a loaded plugin: binding an existing key again gives that entry.</summary>
    protected static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string guid, string section, string key) =>
        BepInEx.Bootstrap.Chainloader.PluginInfos[guid].Instance.Config.Bind(section, key, default(T), "");
}
