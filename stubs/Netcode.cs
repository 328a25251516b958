// Stand-in for Unity Netcode for GameObjects and Unity.Collections: only what src/ and example/ call.
// The transport is this process: a client joins the host started here, and a message reaches the
// other game at its next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableFragmentedSequenced }

    // The bytes and position sit behind a reference, so copies of a writer or reader share them.
    internal sealed class Bytes
    {
        internal byte[] data;
        internal int position;

        // The exact bytes of an unmanaged value; going past the end throws, as Netcode's buffers do.
        internal Span<byte> Next(int size)
        {
            if (position + size > data.Length) { throw new OverflowException("Reading or writing past the end of the buffer"); }
            position += size;
            return data.AsSpan(position - size, size);
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly Bytes bytes;

        public FastBufferWriter(int size, Allocator allocator)
        {
            bytes = new Bytes { data = new byte[size] };
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            Span<byte> source = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1));
            source.CopyTo(bytes.Next(source.Length));
        }

        public byte[] ToArray() => bytes.data.AsSpan(0, bytes.position).ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        private readonly Bytes bytes;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator)
        {
            bytes = new Bytes { data = (byte[])buffer.Clone() };
        }

        public int Length => bytes.data.Length;
        public int Position => bytes.position;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = default(T);
            Span<byte> target = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
            bytes.Next(target.Length).CopyTo(target);
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        // The receiving game gets a copy of the bytes written so far at its next frame.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            NetworkManager target = manager.Peer(clientId);
            byte[] data = messageStream.ToArray();
            ulong sender = manager.LocalClientId;
            target?.gameObject.game.Post(() =>
            {
                if (target.IsListening && target.CustomMessagingManager.handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) { handler(sender, new FastBufferReader(data, Allocator.Temp)); }
            });
        }
    }

    public sealed class NetworkClient
    {
        internal NetworkManager manager;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        // The host that StartClient joins.
        private static NetworkManager listening;
        private readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        private NetworkManager server;

        public static NetworkManager Singleton => FindObjectOfType<NetworkManager>();
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => clients.Keys.ToList();
        public event Action<ulong> OnClientDisconnectCallback;

        public bool StartHost()
        {
            listening = this;
            Listen(true, this, ServerClientId);
            return true;
        }

        // Joins the host at once; the host hands out ids from 1 up.
        public bool StartClient()
        {
            if (!listening || !listening.IsListening) { return false; }
            Listen(false, listening, listening.clients.Keys.Max() + 1);
            return true;
        }

        private void Listen(bool host, NetworkManager joined, ulong id)
        {
            IsServer = host;
            IsListening = true;
            LocalClientId = id;
            server = joined;
            server.clients[id] = new NetworkClient { manager = this };
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        internal NetworkManager Peer(ulong clientId) => IsServer ? (clients.TryGetValue(clientId, out NetworkClient client) ? client.manager : null) : clientId == ServerClientId ? server : null;

        // A host's shutdown ends its clients' sessions; a client's tells the host at its next frame.
        public void Shutdown()
        {
            if (!IsListening) { return; }
            IsListening = false;
            if (IsServer)
            {
                foreach (NetworkClient client in clients.Values.Where(c => c.manager != this)) { client.manager.Shutdown(); }
                clients.Clear();
            }
            else if (server.IsListening && server.clients.Remove(LocalClientId))
            {
                server.gameObject.game.Post(() => server.OnClientDisconnectCallback?.Invoke(LocalClientId));
            }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        // Spawned while this game's network session runs.
        public bool IsSpawned => NetworkManager.Singleton && NetworkManager.Singleton.IsListening;
    }
}
