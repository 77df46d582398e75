// Stand-in for Valheim's networking (ZNet, ZRoutedRpc, ZNetView, ZNetScene, ZDO, ZDOMan, ZPackage): one process
// holds the local peer; the host's part may add a remote server or client peer whose handlers run in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods {
    public static int GetStableHashCode(this string str) {
        unchecked {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2) {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public class ZNetPeer { public long m_uid; public ZNetPeer(long uid) => m_uid = uid; }

public class ZNet : MonoBehaviour {
    public static ZNet instance;
    /// <summary>Set by the host's part before the game starts: false makes this process a client of a remote server peer.</summary>
    public static bool m_isServer = true;
    private double m_netTime = 2040.0;
    private ZNetPeer m_serverPeer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc(m_isServer);
        if (!m_isServer) m_serverPeer = new ZNetPeer(ZRoutedRpc.instance.m_remote.m_id);
        ZDOMan.instance = new ZDOMan(ZRoutedRpc.instance.m_id);
    }
    private void OnDestroy() { if (instance == this) { instance = null; ZRoutedRpc.instance = null; ZDOMan.instance = null; } }
    private void FixedUpdate() => m_netTime += Time.fixedDeltaTime;

    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime(2020, 1, 1).AddSeconds(m_netTime);
    public void SetNetTime(double time) => m_netTime = time;
    public ZNetPeer GetServerPeer() => m_serverPeer;
}

/// <summary>Routed calls between peers. This process is one peer; <see cref="m_remote"/> is the other side of the host's part.</summary>
public class ZRoutedRpc {
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    public readonly long m_id;
    public readonly bool m_server;
    /// <summary>The other peer: the server when this process is a client, a client when it is the server.</summary>
    public ZRoutedRpc m_remote;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server) {
        m_server = server; m_id = server ? 1L : 2L;
        m_remote = new ZRoutedRpc(!server, this);
    }
    private ZRoutedRpc(bool server, ZRoutedRpc remote) { m_server = server; m_id = server ? 1L : 2L; m_remote = remote; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public long GetServerPeerID() => m_server ? m_id : m_remote.m_id;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) {
        // A package crosses the wire, so each side gets its own copy of the arguments.
        if (targetPeerID == Everybody || targetPeerID == m_id) Handle(m_id, methodName, Copy(parameters));
        if (m_remote != null && (targetPeerID == Everybody || targetPeerID == m_remote.m_id)) m_remote.Handle(m_id, methodName, Copy(parameters));
    }
    private static object[] Copy(object[] p) {
        var c = (object[])p.Clone();
        // Only ZPackage arguments are copied. Any other reference argument, such as a HitData,
        // reaches both handlers as the same object, while the game serializes every argument
        // separately for each peer.
        for (int i = 0; i < c.Length; i++) if (c[i] is ZPackage z) c[i] = new ZPackage(z.GetArray());
        return c;
    }
    private void Handle(long sender, string methodName, object[] parameters) {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = sender; Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }
}

[Serializable]
public struct ZDOID : IEquatable<ZDOID> {
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A binary package, as the game sends and saves it.</summary>
public class ZPackage {
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    public ZPackage() { m_stream = new MemoryStream(); m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64String) : this(Convert.FromBase64String(base64String ?? "")) { }
    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage p) => Write(p.GetArray());
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
}
