// Stand-in for Unity Netcode for GameObjects: NetworkManager (host or client over TCP on 127.0.0.1
// only), CustomMessagingManager (named messages between the host and its clients), FastBufferWriter /
// FastBufferReader (little-endian values) and NetworkBehaviour ownership. Socket threads only queue
// work; connect/disconnect callbacks and message handlers run on the frame loop
// (EngineLoop.FrameStarted).
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

/// <summary>
/// Netcode's NetworkClient carries the client id and its player object; this one is empty, so only
/// the keys of ConnectedClients carry information.
/// </summary>
public sealed class NetworkClient { }

public class NetworkBehaviour : MonoBehaviour
{
    /// <summary>Set by the host's part; compared with the local client id (0 with no network).</summary>
    public ulong OwnerClientId { get; set; }
    /// <summary>
    /// In Netcode, OwnerClientId comes from the NetworkObject and has no public setter; here it is
    /// a plain property, and with no NetworkManager the local id counts as 0, so a default owner of
    /// 0 passes.
    /// </summary>
    public bool IsOwner => OwnerClientId == (NetworkManager.Singleton ? NetworkManager.Singleton.LocalClientId : 0UL);
}

public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;
    public static NetworkManager Singleton { get; private set; }

    /// <summary>Stand-in setting: the loopback TCP port. StartHost with 0 stores the port picked.</summary>
    public ushort Port { get; set; }
    public bool IsListening { get; private set; }
    public bool IsServer { get; private set; }
    public ulong LocalClientId { get; private set; }
    public IReadOnlyList<ulong> ConnectedClientsIds => ids;
    public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
    public CustomMessagingManager CustomMessagingManager { get; private set; }
    public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;

    private const byte KindIds = 1, KindNamed = 2;
    private readonly List<ulong> ids = new();
    private readonly Dictionary<ulong, NetworkClient> clients = new();
    private readonly Dictionary<ulong, Connection> connections = new(); // host: client id -> socket
    private Session session;
    private bool connected; // client: the host's first id list has arrived

    private sealed class Session
    {
        public readonly ConcurrentQueue<Action> Inbox = new();
        public TcpListener Listener;
        public Connection Server; // client side
        public long NextId;
    }

    private sealed class Connection
    {
        public ulong Id;
        public TcpClient Socket;
        public NetworkStream Stream;
        public void Send(byte[] frame)
        {
            try { lock (this) Stream.Write(frame); } catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        }
        public void Close() { try { Socket.Close(); } catch (Exception) { } }
    }

    private void Awake() => Singleton = this;

    private void OnDestroy()
    {
        Shutdown();
        if (Singleton == (object)this) Singleton = null;
    }

    public bool StartHost()
    {
        var listener = new TcpListener(IPAddress.Loopback, Port);
        try { listener.Start(); }
        catch (SocketException e) { Debug.LogError("NetworkManager could not listen on 127.0.0.1:" + Port + ": " + e.Message); return false; }
        Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        var s = Begin(true);
        s.Listener = listener;
        clients[ServerClientId] = new NetworkClient();
        ids.Add(ServerClientId);
        s.Inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(ServerClientId));
        new Thread(() => AcceptLoop(s)) { IsBackground = true, Name = "Netcode accept" }.Start();
        return true;
    }

    public bool StartClient()
    {
        var socket = new TcpClient();
        // Netcode's StartClient returns once the transport has started and connects in the
        // background; here the connect and the id read below block the caller, the read for up to
        // 5 seconds.
        try { socket.Connect(IPAddress.Loopback, Port); }
        catch (SocketException e) { socket.Dispose(); Debug.LogError("NetworkManager could not connect to 127.0.0.1:" + Port + ": " + e.Message); return false; }
        socket.NoDelay = true;
        // Handshake: the host's accept thread answers at once with this client's id, so
        // LocalClientId is right as soon as StartClient returns.
        var id = new byte[8];
        try { socket.ReceiveTimeout = 5000; socket.GetStream().ReadExactly(id); socket.ReceiveTimeout = 0; }
        catch (Exception e) when (e is IOException or EndOfStreamException) { socket.Dispose(); Debug.LogError("NetworkManager got no answer from 127.0.0.1:" + Port + "."); return false; }
        var s = Begin(false);
        LocalClientId = BinaryPrimitives.ReadUInt64LittleEndian(id);
        s.Server = new Connection { Id = ServerClientId, Socket = socket, Stream = socket.GetStream() };
        new Thread(() => ReadLoop(s, s.Server)) { IsBackground = true, Name = "Netcode client" }.Start();
        return true;
    }

    public void Shutdown()
    {
        var s = session;
        if (s == null) return;
        session = null;
        EngineLoop.FrameStarted -= Pump;
        try { s.Listener?.Stop(); } catch (Exception) { }
        s.Server?.Close();
        foreach (var c in connections.Values) c.Close();
        connections.Clear(); clients.Clear(); ids.Clear();
        IsListening = IsServer = connected = false;
        LocalClientId = 0;
        CustomMessagingManager = null;
    }

    private Session Begin(bool server)
    {
        session = new Session { NextId = 1 };
        IsListening = true;
        IsServer = server;
        LocalClientId = 0;
        CustomMessagingManager = new CustomMessagingManager(this);
        EngineLoop.FrameStarted += Pump;
        return session;
    }

    // Main thread, start of every frame: runs what the socket threads queued for this session.
    private void Pump()
    {
        var s = session;
        while (s != null && session == s && s.Inbox.TryDequeue(out var work))
        {
            try { work(); } catch (Exception e) { Debug.LogError(e); }
        }
    }

    private void AcceptLoop(Session s)
    {
        while (true)
        {
            TcpClient socket;
            try { socket = s.Listener.AcceptTcpClient(); } catch (Exception) { return; }
            socket.NoDelay = true;
            var c = new Connection { Id = (ulong)Interlocked.Increment(ref s.NextId) - 1, Socket = socket, Stream = socket.GetStream() };
            var id = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(id, c.Id);
            c.Send(id);
            s.Inbox.Enqueue(() => HostConnected(c));
            new Thread(() => ReadLoop(s, c)) { IsBackground = true, Name = "Netcode client " + c.Id }.Start();
        }
    }

    private void ReadLoop(Session s, Connection c)
    {
        try
        {
            var reader = new BinaryReader(c.Stream);
            while (true)
            {
                byte kind = reader.ReadByte();
                if (kind == KindIds)
                {
                    ulong local = reader.ReadUInt64();
                    var list = new ulong[reader.ReadInt32()];
                    for (int i = 0; i < list.Length; i++) list[i] = reader.ReadUInt64();
                    s.Inbox.Enqueue(() => ClientIds(local, list));
                }
                else
                {
                    string name = reader.ReadString();
                    byte[] payload = reader.ReadBytes(reader.ReadInt32());
                    s.Inbox.Enqueue(() => CustomMessagingManager?.Deliver(name, c.Id, payload));
                }
            }
        }
        catch (Exception) { }
        s.Inbox.Enqueue(() => Lost(c));
    }

    private void HostConnected(Connection c)
    {
        connections[c.Id] = c;
        clients[c.Id] = new NetworkClient();
        ids.Add(c.Id);
        SendIds();
        OnClientConnectedCallback?.Invoke(c.Id);
    }

    private void ClientIds(ulong local, ulong[] list)
    {
        LocalClientId = local;
        ids.Clear(); ids.AddRange(list);
        clients.Clear();
        foreach (var id in list) clients[id] = new NetworkClient();
        if (connected) return;
        connected = true;
        OnClientConnectedCallback?.Invoke(local);
    }

    private void Lost(Connection c)
    {
        c.Close();
        if (IsServer)
        {
            if (!connections.Remove(c.Id)) return;
            clients.Remove(c.Id); ids.Remove(c.Id);
            SendIds();
            OnClientDisconnectCallback?.Invoke(c.Id);
        }
        else
        {
            // The host went away: the client reports its own disconnection and stops.
            if (connected) OnClientDisconnectCallback?.Invoke(LocalClientId);
            Shutdown();
        }
    }

    private void SendIds()
    {
        foreach (var c in connections.Values)
            c.Send(Frame(w =>
            {
                w.Write(KindIds); w.Write(c.Id); w.Write(ids.Count);
                foreach (var id in ids) w.Write(id);
            }));
    }

    internal void SendNamed(string name, ulong clientId, byte[] payload)
    {
        Connection target;
        if (!IsListening) return;
        // A client sends to the host only.
        if (!IsServer) target = session.Server;
        else if (!connections.TryGetValue(clientId, out target)) return;
        target.Send(Frame(w => { w.Write(KindNamed); w.Write(name); w.Write(payload.Length); w.Write(payload); }));
    }

    private static byte[] Frame(Action<BinaryWriter> write)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms)) write(w);
        return ms.ToArray();
    }
}

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    private readonly NetworkManager manager;
    private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

    internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
    public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

    /// <summary>Delivery is always reliable and ordered here (TCP); the argument is accepted as is.</summary>
    public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        => manager.SendNamed(name, clientId, writer.ToArray());

    internal void Deliver(string name, ulong sender, byte[] payload)
    {
        if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(payload));
    }
}

public sealed class FastBufferWriter : IDisposable
{
    private readonly byte[] buffer;
    private int position;

    /// <summary>
    /// The allocator is ignored and the buffer is a managed array of exactly size bytes that never
    /// grows; Netcode's writer lives in native memory that Dispose frees, while Dispose here does
    /// nothing.
    /// </summary>
    public FastBufferWriter(int size, Allocator allocator) => buffer = new byte[size];

    public void WriteValueSafe<T>(in T value) where T : unmanaged
    {
        int size = Unsafe.SizeOf<T>();
        // Writing past the end throws ArgumentOutOfRangeException from AsSpan, where Netcode's
        // WriteValueSafe throws OverflowException.
        MemoryMarshal.Write(buffer.AsSpan(position, size), in value);
        position += size;
    }

    internal byte[] ToArray() => buffer.AsSpan(0, position).ToArray();

    public void Dispose() { }
}

public sealed class FastBufferReader
{
    private readonly byte[] buffer;
    private int position;

    internal FastBufferReader(byte[] buffer) => this.buffer = buffer;

    /// <summary>
    /// Netcode's TryBeginRead also opens the range for unchecked ReadValue calls; here it only
    /// compares the bytes left.
    /// </summary>
    public bool TryBeginRead(int bytes) => buffer.Length - position >= bytes;

    public void ReadValueSafe<T>(out T value) where T : unmanaged
    {
        int size = Unsafe.SizeOf<T>();
        // Reading past the end throws ArgumentOutOfRangeException, where Netcode's ReadValueSafe
        // throws OverflowException.
        value = MemoryMarshal.Read<T>(buffer.AsSpan(position, size));
        position += size;
    }
}
