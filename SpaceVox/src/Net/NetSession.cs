/*
 * Runs a two-player online duel on Unity Gaming Services and Netcode. SignIn must succeed first:
 * the host path creates a Relay allocation, a public lobby and a Netcode host, and the join path
 * enters a lobby, reads its Relay code and starts a client. When the peer connects, each side
 * sends a Hello packet carrying its handle and a hold flag, and each side turns on the link
 * through ActivateLink, at once or after the host's Enter packet. All traffic is one named message
 * whose first byte is the PacketType, sent by Send and passed on through OnPacket. The busy,
 * leaving and State fields gate the async calls, and TearDownAsync resets the shared fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using Unity.Networking.Transport.Relay;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace SpaceVox.Net
{
    public class NetSession : MonoBehaviour
    {
        public const string PacketName = "sv";
        /// <summary>
        /// Relay counts only the peers that join the host, so the allocation asks for MaxPlayers -
        /// 1 = 1 connection.
        /// </summary>
        public const int MaxPlayers = 2;

        private const string RelayKey = "relay";
        private const string HostKey = "host";
        private const string VersionKey = "ver";
        /// <summary>
        /// Seconds of unscaled time between lobby-list refreshes while the state is Ready.
        /// </summary>
        private const float PollSeconds = 4f;
        /// <summary>
        /// Seconds between heartbeat pings that keep a hosted lobby active on the Lobby service
        /// while it waits for a challenger.
        /// </summary>
        private const float HeartbeatSeconds = 15f;

        /// <summary>
        /// RandomHandle picks one word from each list. The longest result is QUASAR-STORM99, which
        /// is 14 characters and so within CleanHandle's limit.
        /// </summary>
        private static readonly string[] Prefixes = { "NOVA", "VOID", "NEON", "COMET", "PIXEL", "ORBIT", "ZENITH", "RAVEN", "ECHO", "FLUX", "QUASAR", "VEGA" };
        private static readonly string[] Suffixes = { "FOX", "WOLF", "HAWK", "BYTE", "STORM", "DRIFT", "SPARK", "BLADE", "WING", "PULSE", "RIDER", "COMET" };

        public static NetSession Instance { get; private set; }

        /// <summary>
        /// Clears the singleton at subsystem registration so a stale Instance does not carry into
        /// the next play session when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; }

        public SessionState State { get; private set; }
        public string Status { get; private set; } = string.Empty;
        public string Handle { get; private set; }
        public string OpponentHandle { get; private set; } = string.Empty;
        public IReadOnlyList<OpenMatch> OpenMatches => openMatches;
        public bool IsBusy => busy;
        public bool IsSignedIn => signedIn;
        /// <summary>
        /// Host opts in before challenging: the challenger waits OUTSIDE the
        /// Shipyard with both of them on hold until the host sends them in together.
        /// </summary>
        public bool HoldChallenger { get; set; }
        /// <summary>
        /// True only on the host, from the moment a holding challenger connects until ActivateLink
        /// runs.
        /// </summary>
        public bool ChallengerWaiting => holding;
        public bool IsHostSession => hostSession;

        public event Action OnChanged;
        public event Action OnChallengerJoined;   // host: a challenger is holding
        public event Action<int> OnConnected;     // seat
        public event Action<string> OnDisconnected;
        public event Action<PacketType, FastBufferReader> OnPacket;

        private readonly List<OpenMatch> openMatches = new List<OpenMatch>();
        private NetworkManager manager;
        private UnityTransport transport;
        private Lobby lobby;
        private float nextPoll;
        private float nextHeartbeat;
        private bool busy;
        private bool signedIn;
        /// <summary>
        /// Destination for Send. On the host it is the challenger's client id, and on a client it
        /// is NetworkManager.ServerClientId.
        /// </summary>
        private ulong remoteId;
        private bool leaving;
        private bool hostSession;   // this session opened the lobby (we are / will be the authority)
        private bool holding;       // host side: a challenger is waiting, link not yet live

        private void Awake()
        {
            Instance = this;
            // A randomly generated handle is not written to PlayerPrefs here. Only SetHandle
            // persists a handle.
            Handle = PlayerPrefs.GetString(HandlePref, string.Empty);
            if (Handle.Length == 0) Handle = RandomHandle();
        }

        private const string HandlePref = "starvox.handle";

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            TearDownOnQuit();
        }

        private void OnApplicationQuit() { TearDownOnQuit(); }

        /// <summary>
        /// Random.Range with ints excludes the upper bound, so the number is 10 to 99, for example
        /// NOVA-FOX42.
        /// </summary>
        public static string RandomHandle()
        {
            return Prefixes[UnityEngine.Random.Range(0, Prefixes.Length)] + "-" +
                Suffixes[UnityEngine.Random.Range(0, Suffixes.Length)] + UnityEngine.Random.Range(10, 100);
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_', upper-cases them and cuts the result to 14
        /// characters. For example, "ace pilot!" becomes ACEPILOT. Null or all-symbol input yields
        /// an empty string.
        /// </summary>
        public static string CleanHandle(string text)
        {
            StringBuilder builder = new StringBuilder();
            string source = text ?? string.Empty;
            for (int i = 0; i < source.Length; ++i)
            {
                char c = source[i];
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') builder.Append(char.ToUpperInvariant(c));
            }
            if (builder.Length > 14) builder.Length = 14;
            return builder.ToString();
        }

        public void SetHandle(string text)
        {
            string clean = CleanHandle(text);
            // An input that cleans to nothing falls back to a fresh random handle, which is then
            // saved.
            Handle = clean.Length > 0 ? clean : RandomHandle();
            PlayerPrefs.SetString(HandlePref, Handle);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Every state change goes through here so listeners get OnChanged after both State and
        /// Status are set.
        /// </summary>
        private void SetState(SessionState next, string status)
        {
            State = next; Status = status ?? string.Empty;
            OnChanged?.Invoke();
        }

        // ------------------------------------------------------------------
        // Session
        // ------------------------------------------------------------------

        public async void SignIn()
        {
            // Repeated calls while a sign-in is running or already done do nothing.
            if (signedIn || busy) return;
            busy = true;
            SetState(SessionState.SigningIn, "CONNECTING TO THE NETWORK...");
            try
            {
                InitializationOptions options = new InitializationOptions();
                // A -profile argument selects a separate authentication profile, so two instances
                // on one machine sign in as different anonymous players.
                string profile = CommandLineValue("-profile");
                if (profile.Length > 0) options.SetProfile(profile);
                if (UnityServices.State == ServicesInitializationState.Uninitialized)
                    await UnityServices.InitializeAsync(options);
                if (!AuthenticationService.Instance.IsSignedIn)
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();
                // busy is cleared and State set to Ready before RefreshMatches, because that
                // method returns early unless State is Ready.
                signedIn = true; busy = false;
                SetState(SessionState.Ready, "ONLINE. PICK AN OPEN MATCH, HOST ONE, OR QUICK DUEL.");
                await RefreshMatches();
            }
            catch (Exception exception)
            {
                busy = false;
                // signedIn stays false, so SignIn can be called again to retry.
                SetState(SessionState.Problem, "NO CONNECTION: " + Short(exception) + "  PLAY VS. AI WORKS OFFLINE.");
            }
        }

        private void Update()
        {
            if (!signedIn || leaving) return;

            float now = UnityEngine.Time.unscaledTime;
            // RefreshMatches is not awaited here. It moves nextPoll forward before its first
            // await, so the next frame does not start a second query.
            if (State == SessionState.Ready && !busy && now >= nextPoll) RefreshMatches();
            // The heartbeat stops once lobby is null, which happens when a challenger connects and
            // DeleteLobbyQuietly runs.
            if (State == SessionState.Hosting && lobby != null && now >= nextHeartbeat)
            {
                nextHeartbeat = now + HeartbeatSeconds;
                SafeHeartbeat(lobby.Id);
            }
        }

        public async Task RefreshMatches()
        {
            if (!signedIn || State != SessionState.Ready) return;
            nextPoll = UnityEngine.Time.unscaledTime + PollSeconds;
            try
            {
                // Asks for up to 20 lobbies with at least one free slot. QueryOrder(false,
                // Created) sorts newest first, so QuickDuel joins the most recently created room.
                QueryLobbiesOptions query = new QueryLobbiesOptions
                {
                    Count = 20,
                    Filters = new List<QueryFilter> { new QueryFilter(QueryFilter.FieldOptions.AvailableSlots, "0", QueryFilter.OpOptions.GT) },
                    Order = new List<QueryOrder> { new QueryOrder(false, QueryOrder.FieldOptions.Created) }
                };
                QueryResponse response = await LobbyService.Instance.QueryLobbiesAsync(query);
                // The list is cleared only after the query succeeds. On failure the previous
                // entries stay visible.
                openMatches.Clear();
                foreach (Lobby found in response.Results)
                {
                    if (found.IsLocked || found.AvailableSlots <= 0) continue;   // race guard
                    if (!SameVersion(found)) continue;
                    DataObject host;
                    // When the lobby carries no host data, the entry shows "PILOT" as the host
                    // name.
                    openMatches.Add(new OpenMatch
                    {
                        id = found.Id,
                        host = found.Data != null && found.Data.TryGetValue(HostKey, out host) ? host.Value : "PILOT",
                        players = found.Players.Count,
                        maxPlayers = found.MaxPlayers,
                    });
                }
                OnChanged?.Invoke();
            }
            catch (Exception exception)
            {
                // Keep the session alive; the list is refreshable.
                Status = "LIST FAILED: " + Short(exception);
                OnChanged?.Invoke();
            }
        }

        /// <summary>Open a room. The AUTHORITY (host) creates the Relay allocation.</summary>
        public async void HostMatch()
        {
            // Hosting needs a signed-in, idle session in the Ready state. Setting State to Hosting
            // also stops the list polling in Update.
            if (!signedIn || busy || State != SessionState.Ready) return;
            busy = true;
            SetState(SessionState.Hosting, "OPENING A ROOM...");
            try
            {
                // Builds a new NetworkManager and transport, destroying any earlier pair.
                CreateNetwork();

                Allocation allocation = await RelayService.Instance.CreateAllocationAsync(MaxPlayers - 1);
                string joinCode = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
                transport.SetRelayServerData(HostRelayData(allocation));

                // The Relay join code has Member visibility, so only players inside the lobby can
                // read it, which is why JoinMatch joins the lobby before reading it. The host name
                // and version are Public so they appear in query results.
                CreateLobbyOptions options = new CreateLobbyOptions
                {
                    IsPrivate = false,
                    Player = LocalPlayer(),
                    Data = new Dictionary<string, DataObject>
                    {
                        { RelayKey, new DataObject(DataObject.VisibilityOptions.Member, joinCode) },
                        { HostKey, new DataObject(DataObject.VisibilityOptions.Public, Handle) },
                        { VersionKey, new DataObject(DataObject.VisibilityOptions.Public, Application.version) },
                    }
                };
                lobby = await LobbyService.Instance.CreateLobbyAsync(Handle + " DUEL", MaxPlayers, options);
                // The first heartbeat is due one HeartbeatSeconds interval after creation.
                nextHeartbeat = UnityEngine.Time.unscaledTime + HeartbeatSeconds;

                // hostSession is set before StartHost so that, if the host's own connection
                // callback runs, HandleClientConnected sees hostSession true and skips the server
                // id.
                hostSession = true;
                if (!manager.StartHost()) throw new Exception("the network could not start");
                busy = false;
                SetState(SessionState.Hosting, "WAITING FOR A CHALLENGER (1/2)...");
            }
            catch (Exception exception)
            {
                busy = false;
                // Teardown deletes any lobby already created and destroys the network, so a failed
                // attempt leaves nothing behind before returning to Ready.
                await TearDownAsync();
                SetState(SessionState.Ready, "COULD NOT OPEN A ROOM: " + Short(exception));
            }
        }

        public async void JoinMatch(string lobbyId)
        {
            if (!signedIn || busy || State != SessionState.Ready) return;
            busy = true;
            SetState(SessionState.Joining, "JOINING...");
            try
            {
                // The lobby is joined first because the Relay code is visible only to members.
                lobby = await LobbyService.Instance.JoinLobbyByIdAsync(lobbyId, new JoinLobbyByIdOptions { Player = LocalPlayer() });

                DataObject relayCode;
                if (lobby.Data == null || !lobby.Data.TryGetValue(RelayKey, out relayCode))
                    throw new Exception("the room has no link");
                DataObject host;
                string hostName = lobby.Data.TryGetValue(HostKey, out host) ? host.Value : "PILOT";

                CreateNetwork();
                // The client binds to the host's Relay allocation through the join code the host
                // stored in the lobby.
                JoinAllocation joined = await RelayService.Instance.JoinAllocationAsync(relayCode.Value);
                transport.SetRelayServerData(ClientRelayData(joined));

                // hostSession is cleared before StartClient so the connection callbacks take the
                // client branch.
                hostSession = false;
                OpponentHandle = hostName;
                if (!manager.StartClient()) throw new Exception("the network could not start");
                busy = false;
                // State stays Joining until HandleClientConnected reports this client's own
                // connection.
                SetState(SessionState.Joining, "CONNECTING TO " + hostName + "...");
            }
            catch (Exception exception)
            {
                busy = false;
                await TearDownAsync();
                SetState(SessionState.Ready, "COULD NOT JOIN: " + Short(exception));
                // Restarts the list refresh without awaiting it, since State is Ready again.
                RefreshMatches();
            }
        }

        /// <summary>Join the first open room, or host one and wait.</summary>
        public async void QuickDuel()
        {
            if (!signedIn || busy || State != SessionState.Ready) return;
            // If the refresh fails, openMatches still holds the previous list, and JoinMatch
            // reports any room that has since gone.
            await RefreshMatches();
            if (openMatches.Count > 0) JoinMatch(openMatches[0].id);
            else HostMatch();
        }

        /// <summary>Clean shutdown: frees the Relay spot and the lobby.</summary>
        public async void Leave(string reason, bool notify)
        {
            // leaving blocks re-entry, pauses Update and makes HandleClientDisconnected ignore
            // callbacks until teardown finishes.
            if (leaving) return;
            leaving = true;
            await TearDownAsync();
            leaving = false;
            // A signed-in player returns to Ready to pick another match. Otherwise the state
            // becomes Offline.
            if (signedIn) SetState(SessionState.Ready, reason ?? "LEFT THE ROOM.");
            else SetState(SessionState.Offline, reason ?? string.Empty);
            if (notify) OnDisconnected?.Invoke(reason ?? "YOU LEFT THE MATCH.");
            if (signedIn) RefreshMatches();
        }

        // ------------------------------------------------------------------
        // Network
        // ------------------------------------------------------------------

        private void CreateNetwork()
        {
            DestroyNetwork();

            // The network lives on its own object that survives scene loads. Destroying that
            // object removes both components.
            GameObject holder = new GameObject("StarVoxNet");
            DontDestroyOnLoad(holder);
            transport = holder.AddComponent<UnityTransport>();
            manager = holder.AddComponent<NetworkManager>();
            // Scene management and connection approval are off. Netcode ticks at 30 Hz, and game
            // data travels only through the named message.
            manager.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport,
                EnableSceneManagement = false,
                TickRate = 30,
                ConnectionApproval = false,
            };
            manager.OnClientConnectedCallback += HandleClientConnected;
            manager.OnClientDisconnectCallback += HandleClientDisconnected;
        }

        private void DestroyNetwork()
        {
            if (manager == null) return;
            // Unsubscribing before Shutdown keeps any disconnect raised during shutdown from
            // reaching HandleClientDisconnected and starting a Leave.
            manager.OnClientConnectedCallback -= HandleClientConnected;
            manager.OnClientDisconnectCallback -= HandleClientDisconnected;
            if (manager.IsListening) manager.Shutdown();
            Destroy(manager.gameObject);
            manager = null;
            transport = null;
        }

        private void HandleClientConnected(ulong id)
        {
            // The host ignores its own server id and records the first remote id. The client
            // reacts only to its own connection and always talks to the server.
            if (hostSession)
            {
                // The authority's own id is 0; the first remote peer is the challenger.
                if (id == NetworkManager.ServerClientId) return;
                remoteId = id;
            }
            else
            {
                if (id != manager.LocalClientId) return;
                remoteId = NetworkManager.ServerClientId;
            }
            // The packet handler is registered only once the remote side is known, so HandlePacket
            // never runs before remoteId is set.
            manager.CustomMessagingManager.RegisterNamedMessageHandler(PacketName, HandlePacket);

            // Deleting the lobby takes the full room out of the listings and, because lobby
            // becomes null, ends the heartbeats.
            if (hostSession) DeleteLobbyQuietly();   // nobody else needs to find us

            // State must be Connected before the Hello is sent, because Send drops anything sent
            // in other states.
            SetState(SessionState.Connected, "CONNECTED.");
            bool hold = hostSession && HoldChallenger;
            // Hello carries the handle followed by the hold flag, and HandlePacket reads them in
            // that order.
            Send(PacketType.Hello, writer =>
            {
                writer.WriteValueSafe(Handle);
                writer.WriteValueSafe(hold);
            }, true);

            // The client does not activate here. It waits for the host's Hello and, when hold is
            // set, for the Enter packet.
            if (!hostSession) return;     // the challenger activates on the host's word

            if (hold)
            {
                // Both pilots wait OUTSIDE the Shipyard; only the host may start.
                holding = true;
                OnChallengerJoined?.Invoke();
            }
            else
            {
                ActivateLink();
            }
        }

        /// <summary>The host side's single door into the live link.</summary>
        private void ActivateLink()
        {
            // Clearing both hold flags makes a later EnterShipyardTogether call do nothing.
            // OnConnected passes the seat that NetAuthority reports after the role is set.
            holding = false;
            HoldChallenger = false;
            NetAuthority.Role = hostSession ? NetRole.Host : NetRole.Client;
            OnConnected?.Invoke(NetAuthority.LocalSeat);
        }

        /// <summary>Host only, while a challenger holds outside: both arrive together.</summary>
        public void EnterShipyardTogether()
        {
            // Works only on the host while a challenger is holding and the link is still
            // Connected.
            if (!holding || State != SessionState.Connected) return;
            // Enter carries no body, only its type byte. The host activates itself right after
            // sending it.
            Send(PacketType.Enter, null, true);
            ActivateLink();
        }

        private void HandleClientDisconnected(ulong id)
        {
            // Disconnects that occur while Leave is already tearing down are ignored.
            if (leaving) return;
            // A client reacts only to losing the server or its own connection. The host ignores
            // its own id, so any remote drop ends the match.
            if (!hostSession && id != NetworkManager.ServerClientId && id != manager.LocalClientId) return;
            if (hostSession && id == NetworkManager.ServerClientId) return;
            // If the state was Connected, an opponent dropped mid-match and listeners are
            // notified. Otherwise the connection never came up and only the status changes.
            bool mid = State == SessionState.Connected;
            Leave(mid ? "YOUR OPPONENT DISCONNECTED." : "COULD NOT CONNECT.", mid);
        }

        public void Send(PacketType type, Action<FastBufferWriter> body, bool reliable)
        {
            // Packets are dropped silently when there is no listening manager or the state is not
            // Connected.
            if (manager == null || !manager.IsListening || State != SessionState.Connected) return;
            // The buffer starts at 256 bytes and can grow to 65536. The Temp allocation is
            // disposed when the using block ends.
            using (FastBufferWriter writer = new FastBufferWriter(256, Allocator.Temp, 65536))
            {
                writer.WriteValueSafe((byte)type);
                if (body != null) body(writer);
                // Reliable packets use fragmented delivery, so they may exceed one transport
                // packet. Unreliable ones are sequenced, so older arrivals are dropped.
                manager.CustomMessagingManager.SendNamedMessage(PacketName, remoteId,
                    writer, reliable ? NetworkDelivery.ReliableFragmentedSequenced : NetworkDelivery.UnreliableSequenced);
            }
        }

        private void HandlePacket(ulong sender, FastBufferReader reader)
        {
            byte raw;
            // The first byte of every message is the PacketType written by Send.
            reader.ReadValueSafe(out raw);

            // The control packet is core's business; everything else reaches the game.
            if (raw == (byte)PacketType.Hello)
            {
                string handle;
                reader.ReadValueSafe(out handle);
                bool hold;
                reader.ReadValueSafe(out hold);
                // The opponent's handle is re-cleaned on receipt. An empty result becomes PILOT.
                OpponentHandle = CleanHandle(handle);
                if (OpponentHandle.Length == 0) OpponentHandle = "PILOT";
                if (!hostSession)
                {
                    if (hold)
                    {
                        // The host is waiting for EVERYONE to gather outside the
                        // Shipyard; the Enter packet is the real activation.
                        SetState(SessionState.Connected, "HOST IS FINISHING WARM-UP - ENTERING SHIPYARD SHORTLY...");
                    }
                    else ActivateLink();
                }
                OnChanged?.Invoke();
                return;
            }
            if (raw == (byte)PacketType.Enter)
            {
                // Only a client acts on Enter. The host has already activated when it sent it.
                if (!hostSession) ActivateLink();
                return;
            }

            // All other packet types go to game code with the reader positioned just after the
            // type byte.
            OnPacket?.Invoke((PacketType)raw, reader);
        }

        private static RelayServerData HostRelayData(Allocation allocation)
        {
            RelayServerEndpoint endpoint = PickEndpoint(allocation.ServerEndpoints);
            // The host passes its own ConnectionData as both the local and host connection data. A
            // client instead passes the host's data from the join allocation.
            return new RelayServerData(endpoint.Host, (ushort)endpoint.Port, allocation.AllocationIdBytes,
                allocation.ConnectionData, allocation.ConnectionData, allocation.Key, endpoint.Secure);
        }

        private static RelayServerData ClientRelayData(JoinAllocation joined)
        {
            RelayServerEndpoint endpoint = PickEndpoint(joined.ServerEndpoints);
            return new RelayServerData(endpoint.Host, (ushort)endpoint.Port, joined.AllocationIdBytes,
                joined.ConnectionData, joined.HostConnectionData, joined.Key, endpoint.Secure);
        }

        /// <summary>Prefers a dtls endpoint, then udp, else the first one listed.</summary>
        private static RelayServerEndpoint PickEndpoint(List<RelayServerEndpoint> endpoints)
        {
            // A dtls endpoint returns at once. Otherwise the last udp endpoint wins, and failing
            // both the first entry is used. For example, [tcp, udp, dtls] gives dtls, [tcp, udp]
            // gives udp, and [tcp] gives tcp.
            RelayServerEndpoint best = endpoints[0];
            foreach (RelayServerEndpoint endpoint in endpoints)
            {
                if (endpoint.ConnectionType == "dtls") return endpoint;
                if (endpoint.ConnectionType == "udp") best = endpoint;
            }
            return best;
        }

        private Player LocalPlayer()
        {
            string playerId = AuthenticationService.Instance.PlayerId;
            Dictionary<string, PlayerDataObject> data = new Dictionary<string, PlayerDataObject>
            {
                { "name", new PlayerDataObject(PlayerDataObject.VisibilityOptions.Public, Handle) }
            };
            // The player entry carries only the authenticated id and a public "name" field holding
            // the handle. Every other Player field is left empty or default.
            return new Player(playerId, null, data, null, default(DateTime), default(DateTime), null);
        }

        private static bool SameVersion(Lobby found)
        {
            DataObject version;
            // Lobbies with no data or no version entry count as compatible. Only a differing
            // version is filtered out.
            return found.Data == null || !found.Data.TryGetValue(VersionKey, out version) || version.Value == Application.version;
        }

        private async void SafeHeartbeat(string id)
        {
            // Fire-and-forget. A failed ping is ignored and the next one is tried 15 seconds
            // later.
            try { await LobbyService.Instance.SendHeartbeatPingAsync(id); }
            catch (Exception) { }
        }

        private async void DeleteLobbyQuietly()
        {
            // The field is cleared before the await so Update's heartbeat and a later teardown do
            // not use the lobby being deleted.
            Lobby found = lobby;
            lobby = null;
            if (found == null) return;
            try { await LobbyService.Instance.DeleteLobbyAsync(found.Id); }
            catch (Exception) { }
        }

        private async Task TearDownAsync()
        {
            Lobby found = lobby;
            lobby = null;
            // The host flag is captured before it is reset below, to choose between deleting the
            // lobby and leaving it.
            bool wasHost = hostSession;
            try
            {
                if (found != null && signedIn)
                {
                    if (wasHost) await LobbyService.Instance.DeleteLobbyAsync(found.Id);
                    else await LobbyService.Instance.RemovePlayerAsync(found.Id, AuthenticationService.Instance.PlayerId);
                }
            }
            catch (Exception) { }

            DestroyNetwork();
            NetAuthority.Role = NetRole.Offline;
            hostSession = false;
            holding = false;
            HoldChallenger = false;
            OpponentHandle = string.Empty;
        }

        private void TearDownOnQuit()
        {
            // Best effort: a dying process cannot await, so the lobby removal is not awaited.
            Lobby found = lobby;
            lobby = null;
            // Only the host deletes its lobby on quit. A client is not removed from the lobby
            // here.
            if (found != null && signedIn && hostSession)
            {
                // The delete is not awaited, so this catch sees only errors thrown before the
                // call's first await.
                try { LobbyService.Instance.DeleteLobbyAsync(found.Id); }
                catch (Exception) { }
            }
            if (manager != null && manager.IsListening) manager.Shutdown();
            NetAuthority.Role = NetRole.Offline;
        }

        private static string Short(Exception e)
        {
            // A null message becomes "unknown error". Newlines become spaces so the text fits one
            // status line, and it is cut to 70 characters.
            string text = e.Message ?? "unknown error";
            text = text.Replace('\n', ' ');
            return text.Length <= 70 ? text : text.Substring(0, 70);
        }

        public static string CommandLineValue(string key)
        {
            string[] args = Environment.GetCommandLineArgs();
            // Returns the argument after the first exact match of key. A key given as the last
            // argument has no value and yields an empty string.
            for (int i = 0; i < args.Length - 1; ++i)
                if (args[i] == key) return args[i + 1];
            return string.Empty;
        }

        public static bool HasCommandLineFlag(string key)
        {
            // Any exact match counts, including the executable path in the first argument.
            foreach (string arg in Environment.GetCommandLineArgs())
                if (arg == key) return true;
            return false;
        }
    }
}
