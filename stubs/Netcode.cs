// Stand-in for Unity's Netcode for GameObjects and its UnityTransport: copies of the game really
// connect over TCP. The host listens, gives joiners ids 1, 2, ... and both sides exchange named
// messages. Socket threads only queue work; everything is raised on the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Collections;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour
    {
        public class ConnectionAddressData
        {
            public string Address = "127.0.0.1";
            public ushort Port = 7777;
        }

        public ConnectionAddressData ConnectionData = new();
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
    public enum SceneEventType { Load, Unload, Synchronize, ReSynchronize, LoadEventCompleted, UnloadEventCompleted, LoadComplete, UnloadComplete, SynchronizeComplete }

    public class SceneEvent
    {
        public SceneEventType SceneEventType;
        public ulong ClientId;
    }

    public class NetworkSceneManager
    {
        public delegate void SceneEventDelegate(SceneEvent sceneEvent);
        public event SceneEventDelegate OnSceneEvent;
        internal void Raise(SceneEvent e) => OnSceneEvent?.Invoke(e);
    }

    public class NetworkTickSystem
    {
        public event Action Tick;
        internal void Raise() => Tick?.Invoke();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// The delivery argument is ignored: every message goes down the one TCP connection, in
        /// order and reliably. Netcode instead sends each over the channel its NetworkDelivery
        /// names, so sends marked unreliable can be dropped or reordered there but never here.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
            => manager.Send(clientId, name, messageStream.ToArray());

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var id in clientIds) SendNamedMessage(name, id, messageStream, delivery);
        }

        // A message no handler is registered for is dropped.
        internal void Receive(ulong sender, string name, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        const int TickRate = 30;

        public static NetworkManager Singleton { get; private set; }
        public static event Action<NetworkManager> OnInstantiated;

        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<bool> OnClientStopped;
        public event Action<ulong> OnClientConnectedCallback;

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        readonly List<ulong> clients = new();
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;

        public NetworkTickSystem NetworkTickSystem { get; } = new();
        public NetworkSceneManager SceneManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        TcpListener listener;
        Peer server;
        readonly Dictionary<ulong, Peer> peers = new();
        ulong lastId;
        /// <summary>Counts the starts and stops, so work queued by an ended session's sockets is dropped.</summary>
        int session;
        float nextTick;

        void Awake()
        {
            Singleton = this;
            OnInstantiated?.Invoke(this);
        }

        void Begin(bool server)
        {
            session++;
            IsServer = IsHost = server;
            IsClient = IsListening = true;
            SceneManager = new NetworkSceneManager();
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public bool StartHost()
        {
            var data = GetComponent<UnityTransport>().ConnectionData;
            try
            {
                listener = new TcpListener(IPAddress.Parse(data.Address), data.Port);
                listener.Start();
            }
            catch (SocketException e)
            {
                Engine.LogError($"Netcode: can't host on {data.Address}:{data.Port}: {e.Message}");
                return false;
            }
            Begin(true);
            IsConnectedClient = true;
            LocalClientId = lastId = ServerClientId;
            clients.Add(ServerClientId);
            var (l, s) = (listener, session);
            new Thread(() => Accept(l, s)) { IsBackground = true }.Start();
            OnServerStarted?.Invoke();
            OnClientStarted?.Invoke();
            return true;
        }

        public bool StartClient()
        {
            var data = GetComponent<UnityTransport>().ConnectionData;
            Begin(false);
            int s = session;
            new Thread(() =>
            {
                var tcp = new TcpClient();
                try { tcp.Connect(data.Address, data.Port); }
                catch (SocketException e)
                {
                    Queue(s, () => { Console.WriteLine($"[Warning : Netcode] No connection to {data.Address}:{data.Port}: {e.Message}"); Shutdown(); });
                    return;
                }
                Queue(s, () => server = new Peer(tcp));
                Read(tcp, ServerClientId, s);
            }) { IsBackground = true }.Start();
            OnClientStarted?.Invoke();
            return true;
        }

        /// <summary>
        /// discardMessageQueue is ignored here; each send is flushed as it is made, so nothing is
        /// left queued. Netcode completes a shutdown later in the frame, but here the flags drop
        /// and OnClientStopped fires before this returns.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening) return;
            session++;
            listener?.Stop();
            server?.Close();
            foreach (var peer in peers.Values) peer.Close();
            (listener, server) = (null, null);
            peers.Clear();
            clients.Clear();
            bool wasHost = IsHost;
            IsServer = IsHost = IsClient = IsListening = IsConnectedClient = false;
            OnClientStopped?.Invoke(wasHost);
        }

        void Update()
        {
            // Each copy counts ticks from its own real time at a fixed 30 per second. Netcode
            // derives ticks from network time kept in step with the server, so ticks here are not
            // aligned across copies.
            if (!IsListening || Time.realtimeSinceStartup < nextTick) return;
            nextTick = Time.realtimeSinceStartup + 1f / TickRate;
            NetworkTickSystem.Raise();
        }

        void Queue(int s, Action action) => Engine.Post(() => { if (s == session) action(); });

        void Accept(TcpListener from, int s)
        {
            try
            {
                while (true)
                {
                    var tcp = from.AcceptTcpClient();
                    Queue(s, () => Joined(tcp, s));
                }
            }
            catch (Exception) { }
        }

        void Joined(TcpClient tcp, int s)
        {
            var id = ++lastId;
            peers[id] = new Peer(tcp);
            clients.Add(id);
            new Thread(() => Read(tcp, id, s)) { IsBackground = true }.Start();
            // What the host sends while synchronizing reaches the joiner before it is connected,
            // which the empty name, carrying its id, then tells it.
            SceneManager.Raise(new SceneEvent { SceneEventType = SceneEventType.Synchronize, ClientId = id });
            peers[id].Send("", BitConverter.GetBytes(id));
            OnClientConnectedCallback?.Invoke(id);
        }

        // Each packet is a name, a length and that many bytes; a closed socket ends the connection.
        void Read(TcpClient tcp, ulong from, int s)
        {
            try
            {
                var reader = new BinaryReader(tcp.GetStream());
                while (true)
                {
                    var name = reader.ReadString();
                    var data = reader.ReadBytes(reader.ReadInt32());
                    Queue(s, () => Deliver(from, name, data));
                }
            }
            catch (Exception) { }
            Queue(s, () =>
            {
                if (!IsServer) { Console.WriteLine("[Info : Netcode] The host is gone"); Shutdown(); }
                else if (peers.Remove(from, out var peer)) { peer.Close(); clients.Remove(from); }
            });
        }

        void Deliver(ulong from, string name, byte[] data)
        {
            if (name != "") { CustomMessagingManager.Receive(from, name, data); return; }
            LocalClientId = BitConverter.ToUInt64(data);
            IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(LocalClientId);
        }

        internal void Send(ulong to, string name, byte[] data)
        {
            var peer = IsServer ? peers.GetValueOrDefault(to) : to == ServerClientId ? server : null;
            peer?.Send(name, data);
        }

        sealed class Peer(TcpClient tcp)
        {
            readonly BinaryWriter writer = new(tcp.GetStream());

            public void Send(string name, byte[] data)
            {
                try { writer.Write(name); writer.Write(data.Length); writer.Write(data); writer.Flush(); }
                catch (IOException) { }
            }

            public void Close() => tcp.Close();
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        internal static readonly Dictionary<ulong, NetworkObject> spawned = new();
        static ulong lastId;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>Spawns under the id the host gave it, or, on the host, under the next one.</summary>
        public void Spawn(ulong id = 0)
        {
            // Netcode's Spawn takes destroyWithScene as its optional argument, may only be called
            // on the server, and spawns the object on the clients too. This one takes the id
            // instead and only records the object in the local table; nothing is sent.
            NetworkObjectId = id == 0 ? ++lastId : id;
            IsSpawned = true;
            spawned[NetworkObjectId] = this;
        }

        void OnDestroy()
        {
            if (IsSpawned) spawned.Remove(NetworkObjectId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject?.NetworkObjectId ?? 0;
        public bool IsSpawned => NetworkObject?.IsSpawned ?? false;
    }

    public struct NetworkObjectReference
    {
        readonly ulong id;
        public NetworkObjectReference(NetworkObject networkObject) => id = networkObject.NetworkObjectId;
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);
        /// <summary>
        /// The networkManager argument is ignored. The lookup goes to one static table shared by
        /// every manager in the process, where Netcode searches the spawned objects of that manager
        /// or of the Singleton.
        /// </summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null) => NetworkObject.spawned.TryGetValue(id, out networkObject);
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly MemoryStream data = new();
        readonly int max;

        // A message may grow up to the larger of its size and its maximum size.
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => max = Math.Max(size, maxSize);

        void Put(ReadOnlySpan<byte> bytes)
        {
            if (data.Length + bytes.Length > max) throw new OverflowException("Writing past the end of the buffer");
            data.Write(bytes);
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged => Put(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));

        // A length, then each character in two bytes, or one with oneByteChars.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            foreach (var c in s)
                if (oneByteChars) WriteValueSafe((byte)c); else WriteValueSafe(c);
        }

        internal byte[] ToArray() => data.ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] data;
        int at;
        internal FastBufferReader(byte[] data) => this.data = data;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
            if (at + size > data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(data.AsSpan(at, size));
            at += size;
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            var chars = new char[length];
            for (int i = 0; i < length; i++)
                if (oneByteChars) { ReadValueSafe(out byte b); chars[i] = (char)b; } else ReadValueSafe(out chars[i]);
            s = new string(chars);
        }
    }
}
