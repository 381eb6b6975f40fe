// Stand-in for the game's networking (ZNet, ZRoutedRpc, ZPackage, ZDO): a session over loopback TCP
// in place of the game's own. Not the game's code; written from how src/ calls it.
// A frame on the wire is a length and bytes. A joining peer first sends its uid, player id and name,
// and the server answers with its own uid; after that each frame is one routed call:
// target uid, sender uid, method name, and the ZPackage that is its only argument.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>A binary package: values written in order and read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int v) { End(); m_writer.Write(v); }
    public void Write(long v) { End(); m_writer.Write(v); }
    public void Write(string v) { End(); m_writer.Write(v ?? ""); }
    public void Write(bool v) { End(); m_writer.Write(v); }
    public void Write(byte v) { End(); m_writer.Write(v); }
    public void Write(Vector3 v) { End(); m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { End(); m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(ZPackage pkg)
    {
        var bytes = pkg.GetArray();
        End();
        m_writer.Write(bytes.Length);
        m_writer.Write(bytes);
    }

    // Writing appends at the end; reading goes on from where the last read stopped.
    private long m_readAt;
    private void End() => m_stream.Position = m_stream.Length;
    private T Read<T>(Func<BinaryReader, T> f)
    {
        m_stream.Position = m_readAt;
        var v = f(m_reader);
        m_readAt = m_stream.Position;
        return v;
    }

    public int ReadInt() => Read(r => r.ReadInt32());
    public long ReadLong() => Read(r => r.ReadInt64());
    public string ReadString() => Read(r => r.ReadString());
    public bool ReadBool() => Read(r => r.ReadBoolean());
    public byte ReadByte() => Read(r => r.ReadByte());
    public Vector3 ReadVector3() => Read(r => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
    public Vector2i ReadVector2i() => Read(r => new Vector2i(r.ReadInt32(), r.ReadInt32()));
    public ZPackage ReadPackage() => Read(r => new ZPackage(r.ReadBytes(r.ReadInt32())));
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}

public class ZDO
{
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    public long GetLong(string name, long defaultValue) => m_longs.TryGetValue(name, out var v) ? v : defaultValue;
    public void Set(string name, long value) => m_longs[name] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var z) ? z : null;
    public ZDO CreateZDO(ZDOID id) => m_objects[id] = new ZDO();
    public void DestroyZDO(ZDOID id) => m_objects.Remove(id);
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName = "";
    internal TcpClient m_socket;
    internal readonly object m_sendLock = new object();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly long s_uid = NewUid();

    private bool m_isServer;
    private long m_worldUid;
    private long m_serverUid;
    private TcpListener m_listener;
    private ZNetPeer m_server;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<KeyValuePair<ZNetPeer, byte[]>> m_inbox = new ConcurrentQueue<KeyValuePair<ZNetPeer, byte[]>>();
    internal readonly Queue<byte[]> m_local = new Queue<byte[]>();

    private static long NewUid()
    {
        var b = Guid.NewGuid().ToByteArray();
        return Math.Abs(BitConverter.ToInt64(b, 0) % 1000000000000L) + 1;
    }

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUid;
    public long GetServerUID() => m_isServer ? s_uid : m_serverUid;
    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (var p in m_peers) if (p.m_uid == uid) return p;
        return null;
    }

    private void Awake() => instance = this;

    /// <summary>Starts the session as its server: listens on loopback, and the routed calls go live.</summary>
    public void StartServer(int port, long worldUid)
    {
        m_isServer = true;
        m_worldUid = worldUid;
        ZDOMan.instance = new ZDOMan();
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(AcceptLoop) { IsBackground = true }.Start();
        new ZRoutedRpc(true);
        System.Console.WriteLine("Server listening on port " + port + ", world uid " + worldUid + ".");
    }

    /// <summary>Joins a server; the routed calls go live once it has answered.</summary>
    public void Connect(string address, int port, long playerId, string playerName)
    {
        var client = new TcpClient();
        client.Connect(address, port);
        m_server = new ZNetPeer { m_socket = client };
        var hello = new ZPackage();
        hello.Write(s_uid);
        hello.Write(playerId);
        hello.Write(playerName);
        Send(m_server, hello.GetArray());
        new Thread(() => ReadLoop(m_server)) { IsBackground = true }.Start();
    }

    private void AcceptLoop()
    {
        try
        {
            while (true)
            {
                var peer = new ZNetPeer { m_socket = m_listener.AcceptTcpClient() };
                new Thread(() => ReadLoop(peer)) { IsBackground = true }.Start();
            }
        }
        catch (Exception) { }
    }

    private void ReadLoop(ZNetPeer peer)
    {
        try
        {
            var r = new BinaryReader(peer.m_socket.GetStream());
            while (true)
            {
                int n = r.ReadInt32();
                m_inbox.Enqueue(new KeyValuePair<ZNetPeer, byte[]>(peer, r.ReadBytes(n)));
            }
        }
        catch (Exception) { }
        m_inbox.Enqueue(new KeyValuePair<ZNetPeer, byte[]>(peer, null));
    }

    internal static void Send(ZNetPeer peer, byte[] frame)
    {
        try
        {
            lock (peer.m_sendLock)
            {
                var s = peer.m_socket.GetStream();
                s.Write(BitConverter.GetBytes(frame.Length), 0, 4);
                s.Write(frame, 0, frame.Length);
            }
        }
        catch (Exception) { }
    }

    // Everything that arrived since the last frame is handled here, on the frame loop.
    private void Update()
    {
        while (m_local.Count > 0) Route(m_local.Dequeue());
        while (m_inbox.TryDequeue(out var kv))
        {
            var peer = kv.Key;
            if (kv.Value == null) { Lost(peer); continue; }
            if (m_isServer && peer.m_uid == 0L) { Joined(peer, new ZPackage(kv.Value)); continue; }
            if (!m_isServer && m_serverUid == 0L)
            {
                m_serverUid = new ZPackage(kv.Value).ReadLong();
                new ZRoutedRpc(false);
                System.Console.WriteLine("Connected to the server.");
                continue;
            }
            Route(kv.Value);
        }
    }

    private void Joined(ZNetPeer peer, ZPackage hello)
    {
        peer.m_uid = hello.ReadLong();
        long playerId = hello.ReadLong();
        peer.m_playerName = hello.ReadString();
        peer.m_characterID = new ZDOID(peer.m_uid, 1);
        ZDOMan.instance.CreateZDO(peer.m_characterID).Set("playerID", playerId);
        m_peers.Add(peer);
        var ack = new ZPackage();
        ack.Write(s_uid);
        Send(peer, ack.GetArray());
        System.Console.WriteLine(peer.m_playerName + " joined.");
    }

    private void Lost(ZNetPeer peer)
    {
        if (m_isServer) { if (m_peers.Contains(peer)) Disconnect(peer); }
        else if (peer == m_server && m_server.m_socket != null)
        {
            m_server.m_socket = null;
            System.Console.WriteLine("Lost the connection to the server.");
        }
    }

    /// <summary>Hands a routed call to its handler here, or passes it on toward its target.</summary>
    internal void Route(byte[] frame)
    {
        var pkg = new ZPackage(frame);
        long target = pkg.ReadLong();
        long sender = pkg.ReadLong();
        string method = pkg.ReadString();
        var arg = pkg.ReadPackage();
        if (target == s_uid || target == 0L)
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Handle(sender, method, arg);
            return;
        }
        if (m_isServer)
        {
            var to = GetPeer(target);
            if (to != null) Send(to, frame);
        }
    }

    internal void SendFrame(long target, byte[] frame)
    {
        // A target of 0 is not sent to everyone in this stub, unlike the game's
        // ZRoutedRpc.Everybody. From a client it goes to the server and is handled there alone;
        // from the server it matches no peer and is dropped.
        if (target == s_uid) m_local.Enqueue(frame);
        else if (m_isServer) { var to = GetPeer(target); if (to != null) Send(to, frame); }
        else if (m_server != null && m_server.m_socket != null) Send(m_server, frame);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(peer.m_characterID);
        try { peer.m_socket?.Close(); } catch (Exception) { }
        System.Console.WriteLine(peer.m_playerName + " left.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        try { m_listener?.Stop(); } catch (Exception) { }
        foreach (var p in m_peers) try { p.m_socket?.Close(); } catch (Exception) { }
        try { m_server?.m_socket?.Close(); } catch (Exception) { }
        m_peers.Clear();
        m_isServer = false;
        m_serverUid = 0L;
        ZRoutedRpc.instance = null;
        System.Console.WriteLine("Session closed.");
    }
}

/// <summary>Calls by name between peers; each carries one ZPackage.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    /// <summary>
    /// The handler gets the received ZPackage cast to T, so T can only be ZPackage here. The game's
    /// Register deserializes the argument into T.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, pkg) => f(sender, (T)(object)pkg);

    /// <summary>To the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(ZNet.instance.GetServerUID(), methodName, parameters);

    /// <summary>To one peer (the server passes it on).</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var frame = new ZPackage();
        frame.Write(targetPeerID);
        frame.Write(ZNet.GetUID());
        frame.Write(methodName);
        // Only the first parameter is sent, and it must be a ZPackage. Valheim's ZRoutedRpc
        // serializes every parameter of its supported types.
        frame.Write(parameters.Length > 0 ? (ZPackage)parameters[0] : new ZPackage());
        ZNet.instance.SendFrame(targetPeerID, frame.GetArray());
    }

    internal void Handle(long sender, string method, ZPackage arg)
    {
        if (m_functions.TryGetValue(method, out var f)) f(sender, arg);
    }
}
