// Stand-in for BepInEx 5's plugin surface (BepInEx): BaseUnityPlugin, the BepInPlugin/BepInDependency attributes, PluginInfo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute {
    public string GUID { get; protected set; }
    public string Name { get; protected set; }
    public Version Version { get; protected set; }
    public BepInPlugin(string GUID, string Name, string Version) {
        this.GUID = GUID; this.Name = Name;
        this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute {
    [Flags]
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    public string DependencyGUID { get; protected set; }
    public DependencyFlags Flags { get; protected set; }
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) {
        this.DependencyGUID = DependencyGUID; this.Flags = Flags;
    }
}

public class PluginInfo {
    public BepInPlugin Metadata { get; internal set; }
    public IEnumerable<BepInDependency> Dependencies { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
    public string Location { get; internal set; }
    internal Type PluginType { get; private set; }
    public override string ToString() => Metadata.Name + " " + Metadata.Version;

    internal static PluginInfo For(Type pluginType) {
        var metadata = pluginType.GetCustomAttribute<BepInPlugin>(false);
        if (metadata == null) return null;
        return new PluginInfo {
            Metadata = metadata,
            Dependencies = new List<BepInDependency>(pluginType.GetCustomAttributes<BepInDependency>(true)),
            Location = pluginType.Assembly.Location,
            PluginType = pluginType
        };
    }
}

// A plugin is a MonoBehaviour: its constructor finds its own [BepInPlugin] and sets up Info, Logger and Config.
public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }

    protected BaseUnityPlugin() {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>(false)
            ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it lacks the BepInPlugin attribute");
        // The chainloader files the PluginInfo before adding the component; a plugin made any other way gets its own.
        if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) && info != null && info.Instance == null && info.PluginType == GetType())
            Info = info;
        else
            Info = PluginInfo.For(GetType());
        Info.Instance = this;
        Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        // This stub resolves the config path against the process's working directory, whereas
        // BepInEx builds it from Paths.ConfigPath under the game's folder.
        Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"), false);
    }
}
