// Stand-in for Unity's Relay service, written for this project: an allocation is a free port on
// this machine's loopback, and its join code is a file in the shared services folder that leads
// a joining process to that port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Services.Core;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay.Models
{
    public class RelayServerEndpoint
    {
        public RelayServerEndpoint(string connectionType, string host, int port, bool secure)
        {
            ConnectionType = connectionType;
            Host = host;
            Port = port;
            Secure = secure;
        }

        public string ConnectionType { get; }
        public string Host { get; }
        public int Port { get; }
        public bool Secure { get; }
    }

    public class Allocation
    {
        public Guid AllocationId { get; internal set; }
        public byte[] AllocationIdBytes => AllocationId.ToByteArray();
        public byte[] ConnectionData { get; internal set; }
        public byte[] Key { get; internal set; }
        public List<RelayServerEndpoint> ServerEndpoints { get; internal set; }
    }

    public class JoinAllocation : Allocation
    {
        public byte[] HostConnectionData { get; internal set; }
    }
}

namespace Unity.Services.Relay
{
    public class RelayServiceException : Exception
    {
        public RelayServiceException(string message) : base(message) { }
    }

    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService
    {
        public static IRelayService Instance { get; } = new LoopbackRelay();
    }

    internal sealed class LoopbackRelay : IRelayService
    {
        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        readonly Dictionary<Guid, int> ports = new Dictionary<Guid, int>();
        readonly Random random = new Random();

        static string Folder => ServiceFolder.Sub("relay");

        /// <summary>
        /// maxConnections and region are ignored in this stub, unlike Unity Relay, which limits the
        /// allocation's connections and places it in the region asked for.
        /// </summary>
        public Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null)
        {
            // A port the system hands out free, released again for the host to listen on.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var allocation = new Allocation
            {
                AllocationId = Guid.NewGuid(),
                ConnectionData = new byte[16],
                Key = new byte[64],
                ServerEndpoints = Endpoints(port),
            };
            ports[allocation.AllocationId] = port;
            return Task.FromResult(allocation);
        }

        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            if (!ports.TryGetValue(allocationId, out int port))
                return Task.FromException<string>(new RelayServiceException("allocation not found"));
            char[] code = new char[6];
            for (int i = 0; i < code.Length; i++) code[i] = Alphabet[random.Next(Alphabet.Length)];
            string joinCode = new string(code);
            File.WriteAllText(Path.Combine(Folder, joinCode), port.ToString());
            return Task.FromResult(joinCode);
        }

        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            string file = Path.Combine(Folder, joinCode ?? string.Empty);
            if (string.IsNullOrEmpty(joinCode) || !File.Exists(file))
                return Task.FromException<JoinAllocation>(new RelayServiceException("join code not found"));
            int port = int.Parse(File.ReadAllText(file));
            return Task.FromResult(new JoinAllocation
            {
                AllocationId = Guid.NewGuid(),
                ConnectionData = new byte[16],
                HostConnectionData = new byte[16],
                Key = new byte[64],
                ServerEndpoints = Endpoints(port),
            });
        }

        /// <summary>
        /// Only one unsecured UDP endpoint on loopback is returned here, where the real service
        /// lists several endpoints (such as udp, dtls and wss) on its relay servers.
        /// </summary>
        static List<RelayServerEndpoint> Endpoints(int port)
            => new List<RelayServerEndpoint> { new RelayServerEndpoint("udp", IPAddress.Loopback.ToString(), port, false) };
    }
}
