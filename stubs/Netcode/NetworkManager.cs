// Stands in for Unity Netcode's NetworkManager: one host and its clients over loopback TCP (127.0.0.1 only).
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;

    // Every frame on the wire is [int length][byte kind][ulong sender][body].
    private const byte Welcome = 0, Ping = 1, Pong = 2, Named = 3;
    private const double PingInterval = 1.0;

    // One connection: the host has one per client, a client one to the host (id 0).
    private sealed record Peer(ulong Id, TcpClient Tcp);

    public static NetworkManager Singleton { get; private set; }

    public event Action<ulong> OnClientConnectedCallback;
    public event Action<ulong> OnClientDisconnectCallback;

    public bool IsListening { get; private set; }
    public bool IsServer { get; private set; }
    public ulong LocalClientId { get; private set; }
    public IReadOnlyList<ulong> ConnectedClientsIds => _clientIds;
    public CustomMessagingManager CustomMessagingManager { get; private set; }

    // The host's clock: a client adds the offset it measured against the host.
    public NetworkTime ServerTime => new NetworkTime(Time.realtimeSinceStartupAsDouble + _offset);

    private readonly List<ulong> _clientIds = new();
    private readonly Dictionary<ulong, Peer> _peers = new();
    // Socket threads queue work here for the main thread; each session gets a new queue so
    // that threads of a closed session cannot reach the next one.
    private ConcurrentQueue<Action> _inbox = new();
    private TcpListener _listener;
    private ulong _nextClientId;
    private double _offset;
    private double _lastPing;

    private void Awake()
    {
        Singleton = this;
    }

    private void OnDestroy()
    {
        Shutdown();
        if (ReferenceEquals(Singleton, this)) Singleton = null;
    }

    public bool StartHost(int port)
    {
        if (IsListening) return false;
        try
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
        }
        catch (SocketException ex)
        {
            Debug.LogError("Netcode: cannot host on 127.0.0.1:" + port + ": " + ex.Message);
            _listener = null;
            return false;
        }

        Begin(true, ServerClientId, 0);
        TcpListener listener = _listener;
        ConcurrentQueue<Action> inbox = _inbox;
        RunThread(() => AcceptLoop(listener, inbox));
        Debug.Log("Netcode: hosting on 127.0.0.1:" + port);
        return true;
    }

    public bool StartClient(int port)
    {
        if (IsListening) return false;
        var tcp = new TcpClient { NoDelay = true };
        byte[] welcome;
        try
        {
            tcp.Connect(IPAddress.Loopback, port);
            // Awaited here so that LocalClientId and ServerTime hold once this returns.
            welcome = ReadFrame(tcp.GetStream());
        }
        catch (Exception ex)
        {
            Debug.LogError("Netcode: cannot join 127.0.0.1:" + port + ": " + ex.Message);
            tcp.Close();
            return false;
        }

        // The welcome's body: our id, then the host's clock.
        ulong id = BitConverter.ToUInt64(welcome, 9);
        Begin(false, id, BitConverter.ToDouble(welcome, 17) - Time.realtimeSinceStartupAsDouble);
        _clientIds.Add(id);
        var host = new Peer(ServerClientId, tcp);
        lock (_peers) _peers[ServerClientId] = host;
        ConcurrentQueue<Action> inbox = _inbox;
        inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(id));
        RunThread(() => ReadLoop(host, inbox));
        Debug.Log("Netcode: joined 127.0.0.1:" + port + " as client " + id);
        return true;
    }

    private void Begin(bool server, ulong localId, double offset)
    {
        IsListening = true;
        IsServer = server;
        LocalClientId = localId;
        _offset = offset;
        _lastPing = double.NegativeInfinity;
        _nextClientId = 1;
        _clientIds.Clear();
        _clientIds.Add(ServerClientId);
        CustomMessagingManager = new CustomMessagingManager(this);
    }

    public void Shutdown()
    {
        lock (_peers)
        {
            _inbox = new ConcurrentQueue<Action>();
            foreach (Peer peer in _peers.Values) peer.Tcp.Close();
            _peers.Clear();
        }

        _listener?.Stop();
        _listener = null;
        _clientIds.Clear();
        IsListening = IsServer = false;
        LocalClientId = 0;
        _offset = 0;
    }

    private void Update()
    {
        ConcurrentQueue<Action> inbox = _inbox;
        // Stops when a handler shut the session down (the queue is then replaced).
        while (ReferenceEquals(inbox, _inbox) && inbox.TryDequeue(out Action work)) work();

        double now = Time.realtimeSinceStartupAsDouble;
        if (IsListening && !IsServer && now - _lastPing >= PingInterval)
        {
            _lastPing = now;
            Send(ServerClientId, Ping, w => w.Write(now));
        }
    }

    private void AcceptLoop(TcpListener listener, ConcurrentQueue<Action> inbox)
    {
        try
        {
            while (true)
            {
                TcpClient tcp = listener.AcceptTcpClient();
                var peer = new Peer(_nextClientId++, tcp);
                tcp.NoDelay = true;
                Write(peer, Welcome, w =>
                {
                    w.Write(peer.Id);
                    w.Write(Time.realtimeSinceStartupAsDouble);
                });
                lock (_peers)
                {
                    if (!ReferenceEquals(inbox, _inbox))
                    {
                        tcp.Close();
                        return;
                    }

                    _peers[peer.Id] = peer;
                }

                inbox.Enqueue(() => Joined(peer));
                RunThread(() => ReadLoop(peer, inbox));
            }
        }
        catch (Exception)
        {
            // Shutdown stopped the listener.
        }
    }

    private void ReadLoop(Peer peer, ConcurrentQueue<Action> inbox)
    {
        try
        {
            while (true)
            {
                byte[] frame = ReadFrame(peer.Tcp.GetStream());
                inbox.Enqueue(() => Receive(peer, frame));
            }
        }
        catch (Exception)
        {
            // Closed by either side; queued after every message it delivered.
            inbox.Enqueue(() => Dropped(peer));
        }
    }

    private void Joined(Peer peer)
    {
        _clientIds.Add(peer.Id);
        OnClientConnectedCallback?.Invoke(peer.Id);
    }

    private void Dropped(Peer peer)
    {
        if (!IsServer)
        {
            // Losing the host ends a client's session, as in Netcode.
            ulong self = LocalClientId;
            Shutdown();
            OnClientDisconnectCallback?.Invoke(self);
            return;
        }

        lock (_peers) _peers.Remove(peer.Id);
        peer.Tcp.Close();
        _clientIds.Remove(peer.Id);
        OnClientDisconnectCallback?.Invoke(peer.Id);
    }

    private void Receive(Peer peer, byte[] frame)
    {
        var r = new BinaryReader(new MemoryStream(frame));
        byte kind = r.ReadByte();
        ulong sender = r.ReadUInt64();
        switch (kind)
        {
            case Ping:
                double echo = r.ReadDouble();
                Send(peer.Id, Pong, w =>
                {
                    w.Write(echo);
                    w.Write(Time.realtimeSinceStartupAsDouble);
                });
                break;
            case Pong:
                // The host read its clock about half a round trip after our ping left.
                double sent = r.ReadDouble();
                double hostTime = r.ReadDouble();
                double now = Time.realtimeSinceStartupAsDouble;
                _offset = hostTime + (now - sent) / 2 - now;
                break;
            case Named:
                string name = r.ReadString();
                byte[] payload = frame.AsSpan((int)r.BaseStream.Position).ToArray();
                // The host knows who is on each connection; a client hears only from the host.
                CustomMessagingManager.Dispatch(IsServer ? peer.Id : sender, name, payload);
                break;
        }
    }

    internal void SendNamed(ulong clientId, string name, byte[] payload)
    {
        Send(clientId, Named, w =>
        {
            w.Write(name);
            w.Write(payload);
        });
    }

    // Ids without a connection (the local peer, a client already gone) are skipped.
    private void Send(ulong clientId, byte kind, Action<BinaryWriter> body)
    {
        Peer peer;
        lock (_peers) _peers.TryGetValue(clientId, out peer);
        if (peer != null) Write(peer, kind, body);
    }

    private void Write(Peer peer, byte kind, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0);
        w.Write(kind);
        w.Write(LocalClientId);
        body(w);
        byte[] frame = ms.ToArray();
        BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
        try
        {
            lock (peer) peer.Tcp.GetStream().Write(frame);
        }
        catch (Exception)
        {
            // The read loop reports the broken connection once.
        }
    }

    private static byte[] ReadFrame(Stream stream)
    {
        var head = new byte[4];
        stream.ReadExactly(head);
        var frame = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
        stream.ReadExactly(frame);
        return frame;
    }

    private static void RunThread(ThreadStart loop)
    {
        new Thread(loop) { IsBackground = true, Name = "Netcode stand-in" }.Start();
    }
}
