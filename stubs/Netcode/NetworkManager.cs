// Stand-in for Unity Netcode for GameObjects and its Unity Transport, written for this project:
// one host and its clients over a loopback TCP stream, with connect and disconnect callbacks and
// named messages delivered in order. Everything that arrives is handed to the game on its main
// thread, when the manager's Update pumps it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace Unity.Networking.Transport.Relay
{
    /// <summary>Where the relay is and who this side is in it.</summary>
    public struct RelayServerData
    {
        /// <summary>
        /// Only the host and the port are kept; the allocation, connection data, key and secure
        /// flag are dropped. The stub listens or connects on that address directly rather than
        /// through a relay.
        /// </summary>
        public RelayServerData(string host, ushort port, byte[] allocationId, byte[] connectionData,
            byte[] hostConnectionData, byte[] key, bool isSecure)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; }
        public ushort Port { get; }
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        UnreliableSequenced,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool EnableSceneManagement = true;
        public uint TickRate = 30;
        /// <summary>
        /// Nothing here reads this, so every client that connects is taken in, whereas Netcode asks
        /// its approval callback when it is set.
        /// </summary>
        public bool ConnectionApproval;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// The delivery mode is ignored: every message goes over the one TCP stream, reliable and
        /// in order, even one marked UnreliableSequenced, which Netcode may drop.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.Send(clientId, messageName, messageStream.ToArray());

        internal void Deliver(ulong sender, string name, byte[] payload)
        {
            // A message with no handler is dropped, as Netcode does.
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
                handler(sender, new FastBufferReader(payload, Allocator.Temp));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        const byte AssignFrame = 0;
        const byte MessageFrame = 1;

        readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        readonly Dictionary<ulong, Link> links = new Dictionary<ulong, Link>();
        TcpListener listener;
        ulong nextClientId = 1;
        bool isServer;

        public NetworkConfig NetworkConfig { get; set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool StartHost()
        {
            RelayServerData relay = Relay();
            try
            {
                listener = new TcpListener(IPAddress.Parse(relay.Host), relay.Port);
                listener.Start();
            }
            catch (SocketException)
            {
                listener = null;
                return false;
            }
            Begin(true, ServerClientId);
            var accepting = new Thread(AcceptLoop) { IsBackground = true, Name = "NetworkManager accept" };
            accepting.Start(listener);
            // The host is a client of itself, and hears of its own connection first.
            inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(ServerClientId));
            return true;
        }

        public bool StartClient()
        {
            RelayServerData relay = Relay();
            Begin(false, ServerClientId);
            var connecting = new Thread(() =>
            {
                var client = new TcpClient();
                try { client.Connect(IPAddress.Parse(relay.Host), relay.Port); }
                catch (SocketException)
                {
                    inbox.Enqueue(() => Lost(ServerClientId));
                    return;
                }
                var link = new Link(client);
                lock (links) links[ServerClientId] = link;
                ReadLoop(link, ServerClientId);
            }) { IsBackground = true, Name = "NetworkManager connect" };
            connecting.Start();
            return true;
        }

        /// <summary>Closes every link; what was sent before is still delivered, and the peers hear of the drop.</summary>
        public void Shutdown()
        {
            IsListening = false;
            listener?.Stop();
            listener = null;
            lock (links)
            {
                foreach (Link link in links.Values) link.Close();
                links.Clear();
            }
        }

        RelayServerData Relay() => ((Unity.Netcode.Transports.UTP.UnityTransport)NetworkConfig.NetworkTransport).RelayData;

        void Begin(bool server, ulong localId)
        {
            isServer = server;
            LocalClientId = localId;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        void AcceptLoop(object state)
        {
            var server = (TcpListener)state;
            while (true)
            {
                TcpClient client;
                try { client = server.AcceptTcpClient(); }
                catch (Exception) { return; }
                ulong id = nextClientId++;
                var link = new Link(client);
                lock (links) links[id] = link;
                link.Write(AssignFrame, BitConverter.GetBytes(id));
                inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(id));
                new Thread(() => ReadLoop(link, id)) { IsBackground = true, Name = "NetworkManager read" }.Start();
            }
        }

        void ReadLoop(Link link, ulong peer)
        {
            while (link.TryRead(out byte kind, out byte[] body))
            {
                if (kind == AssignFrame)
                {
                    ulong assigned = BitConverter.ToUInt64(body, 0);
                    inbox.Enqueue(() =>
                    {
                        LocalClientId = assigned;
                        OnClientConnectedCallback?.Invoke(assigned);
                    });
                }
                else
                {
                    using var reader = new BinaryReader(new MemoryStream(body));
                    string name = reader.ReadString();
                    byte[] payload = reader.ReadBytes(body.Length - (int)reader.BaseStream.Position);
                    ulong sender = isServer ? peer : ServerClientId;
                    inbox.Enqueue(() => CustomMessagingManager?.Deliver(sender, name, payload));
                }
            }
            inbox.Enqueue(() => Lost(isServer ? peer : LocalClientId));
        }

        void Lost(ulong id)
        {
            if (!IsListening) return;
            lock (links) links.Remove(isServer ? id : ServerClientId);
            OnClientDisconnectCallback?.Invoke(id);
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            Link link;
            lock (links) links.TryGetValue(isServer ? clientId : ServerClientId, out link);
            if (link == null) return;
            using var body = new MemoryStream();
            using (var writer = new BinaryWriter(body))
            {
                writer.Write(name);
                writer.Write(payload);
            }
            link.Write(MessageFrame, body.ToArray());
        }

        void Update()
        {
            while (inbox.TryDequeue(out Action action)) action();
        }

        void OnDestroy() => Shutdown();

        /// <summary>One peer's stream: length-prefixed frames, written whole.</summary>
        sealed class Link
        {
            readonly TcpClient client;
            readonly NetworkStream stream;
            readonly object writeLock = new object();

            public Link(TcpClient client)
            {
                this.client = client;
                client.NoDelay = true;
                stream = client.GetStream();
            }

            public void Write(byte kind, byte[] body)
            {
                var frame = new byte[5 + body.Length];
                BitConverter.GetBytes(body.Length + 1).CopyTo(frame, 0);
                frame[4] = kind;
                body.CopyTo(frame, 5);
                lock (writeLock)
                {
                    try { stream.Write(frame, 0, frame.Length); }
                    catch (Exception) { }
                }
            }

            public bool TryRead(out byte kind, out byte[] body)
            {
                kind = 0;
                body = null;
                try
                {
                    byte[] header = ReadExactly(4);
                    if (header == null) return false;
                    byte[] frame = ReadExactly(BitConverter.ToInt32(header, 0));
                    if (frame == null || frame.Length == 0) return false;
                    kind = frame[0];
                    body = new byte[frame.Length - 1];
                    Array.Copy(frame, 1, body, 0, body.Length);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            byte[] ReadExactly(int count)
            {
                var buffer = new byte[count];
                int read = 0;
                while (read < count)
                {
                    int n = stream.Read(buffer, read, count - read);
                    if (n <= 0) return null;
                    read += n;
                }
                return buffer;
            }

            /// <summary>Ends the sending side first, so what was written still arrives before the peer sees the end.</summary>
            public void Close()
            {
                try { client.Client.Shutdown(SocketShutdown.Send); }
                catch (Exception) { }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Thread.Sleep(500);
                    client.Close();
                });
            }
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        internal RelayServerData RelayData { get; private set; }

        public void SetRelayServerData(RelayServerData serverData) => RelayData = serverData;
    }
}
