// Stand-in for Unity's Lobby service, written for this project: lobbies are JSON files in the
// shared services folder, so every process on this machine finds the same rooms. A lobby that
// misses its heartbeats goes stale and is removed, as the service does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies.Models;

namespace Unity.Services.Lobbies.Models
{
    public class DataObject
    {
        public enum VisibilityOptions
        {
            Public,
            Member,
        }

        public DataObject(VisibilityOptions visibility, string value = default)
        {
            Visibility = visibility;
            Value = value;
        }

        public VisibilityOptions Visibility { get; }
        public string Value { get; }
    }

    public class PlayerDataObject
    {
        public enum VisibilityOptions
        {
            Public,
        }

        public PlayerDataObject(VisibilityOptions visibility, string value = default)
        {
            Visibility = visibility;
            Value = value;
        }

        public VisibilityOptions Visibility { get; }
        public string Value { get; }
    }

    public class Player
    {
        /// <summary>
        /// Only the id and the data are kept; the connection info, allocation, join and update
        /// times and profile given here are dropped.
        /// </summary>
        public Player(string id = default, object connectionInfo = default, Dictionary<string, PlayerDataObject> data = default,
            string allocationId = default, DateTime joined = default, DateTime lastUpdated = default, object profile = default)
        {
            Id = id;
            Data = data;
        }

        public string Id { get; }
        public Dictionary<string, PlayerDataObject> Data { get; }
    }

    public class Lobby
    {
        public string Id { get; internal set; }
        public int MaxPlayers { get; internal set; }
        public int AvailableSlots => MaxPlayers - Players.Count;
        /// <summary>Nothing here locks a lobby.</summary>
        public bool IsLocked { get; }
        public List<Player> Players { get; internal set; } = new List<Player>();
        public Dictionary<string, DataObject> Data { get; internal set; }
        public DateTime Created { get; internal set; }
    }

    public class QueryResponse
    {
        public List<Lobby> Results { get; internal set; } = new List<Lobby>();
    }

    public class QueryFilter
    {
        public enum FieldOptions
        {
            AvailableSlots,
        }

        public enum OpOptions
        {
            GT,
        }

        /// <summary>
        /// The field and the operator are ignored: every filter tests for free slots greater than
        /// the value, unlike the Lobby service, which applies the given field and operator.
        /// </summary>
        public QueryFilter(FieldOptions field, string value, OpOptions op)
        {
            Value = value;
        }

        public string Value { get; }

        /// <summary>The game asks only for free slots over a number.</summary>
        internal bool Accepts(Lobby lobby) => lobby.AvailableSlots > int.Parse(Value);
    }

    public class QueryOrder
    {
        public enum FieldOptions
        {
            Created,
        }

        /// <summary>
        /// The field is ignored; every order sorts by creation time.
        /// </summary>
        public QueryOrder(bool asc, FieldOptions field)
        {
            Asc = asc;
        }

        public bool Asc { get; }

        /// <summary>The game orders only by when a lobby was made.</summary>
        internal IComparable Key(Lobby lobby) => lobby.Created;
    }
}

namespace Unity.Services.Lobbies
{
    public class CreateLobbyOptions
    {
        public bool? IsPrivate { get; set; }
        public Player Player { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public class JoinLobbyByIdOptions
    {
        public Player Player { get; set; }
    }

    public class QueryLobbiesOptions
    {
        public int Count { get; set; } = 10;
        public List<QueryFilter> Filters { get; set; }
        public List<QueryOrder> Order { get; set; }
    }

    public class LobbyServiceException : Exception
    {
        /// <summary>
        /// Carries a message only, without the reason code that the Lobby service's exception
        /// reports.
        /// </summary>
        public LobbyServiceException(string message) : base(message) { }
    }

    public interface ILobbyService
    {
        Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = default);
        Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = default);
        Task<Lobby> JoinLobbyByIdAsync(string lobbyId, JoinLobbyByIdOptions options = default);
        Task SendHeartbeatPingAsync(string lobbyId);
        Task DeleteLobbyAsync(string lobbyId);
        Task RemovePlayerAsync(string lobbyId, string playerId);
    }

    public static class LobbyService
    {
        public static ILobbyService Instance { get; } = new FileLobbies();
    }

    /// <summary>The lobbies as files, one a lobby, edited only while held.</summary>
    internal sealed class FileLobbies : ILobbyService
    {
        /// <summary>A lobby not heard from for this long is gone.</summary>
        public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

        sealed class Record
        {
            public string Id, HostId;
            public int MaxPlayers;
            public bool IsPrivate;
            public DateTime Created, LastUpdated;
            public List<(string id, Dictionary<string, (int visibility, string value)> data)> Players = new();
            public Dictionary<string, (int visibility, string value)> Data = new();
        }

        static string Folder => ServiceFolder.Sub("lobbies");
        static string FileFor(string id) => Path.Combine(Folder, id + ".json");

        static string Me => AuthenticationService.Instance.IsSignedIn
            ? AuthenticationService.Instance.PlayerId
            : throw new LobbyServiceException("not signed in");

        /// <summary>
        /// The lobby's name is not stored, and the Lobby here has no Name to give back.
        /// </summary>
        public Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = default)
        {
            return Run(() =>
            {
                var record = new Record
                {
                    Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                    HostId = Me,
                    MaxPlayers = maxPlayers,
                    IsPrivate = options?.IsPrivate ?? false,
                    Created = DateTime.UtcNow,
                    LastUpdated = DateTime.UtcNow,
                };
                record.Players.Add(PlayerRecord(options?.Player));
                if (options?.Data != null)
                    foreach (var pair in options.Data) record.Data[pair.Key] = ((int)pair.Value.Visibility, pair.Value.Value);
                File.WriteAllText(FileFor(record.Id), JsonSerializer.Serialize(record, Json));
                return ToLobby(record, true);
            });
        }

        public Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = default)
        {
            return Run(() =>
            {
                var found = new List<Lobby>();
                foreach (string file in Directory.GetFiles(Folder, "*.json"))
                {
                    Record record = Read(file);
                    if (record == null) continue;
                    if (DateTime.UtcNow - record.LastUpdated > StaleAfter)
                    {
                        File.Delete(file);
                        continue;
                    }
                    if (record.IsPrivate) continue;
                    Lobby lobby = ToLobby(record, record.Players.Any(p => p.id == Me));
                    if (options?.Filters == null || options.Filters.All(f => f.Accepts(lobby))) found.Add(lobby);
                }
                IEnumerable<Lobby> ordered = found;
                if (options?.Order != null)
                {
                    foreach (QueryOrder order in Enumerable.Reverse(options.Order))
                        ordered = order.Asc ? ordered.OrderBy(order.Key) : ordered.OrderByDescending(order.Key);
                }
                return new QueryResponse { Results = ordered.Take(options?.Count ?? 10).ToList() };
            });
        }

        public Task<Lobby> JoinLobbyByIdAsync(string lobbyId, JoinLobbyByIdOptions options = default)
        {
            return Run(() => Edit(lobbyId, record =>
            {
                if (record.Players.All(p => p.id != Me))
                {
                    if (record.Players.Count >= record.MaxPlayers) throw new LobbyServiceException("the lobby is full");
                    record.Players.Add(PlayerRecord(options?.Player));
                }
                record.LastUpdated = DateTime.UtcNow;
                return ToLobby(record, true);
            }));
        }

        public Task SendHeartbeatPingAsync(string lobbyId)
            => Run(() => Edit(lobbyId, record =>
            {
                record.LastUpdated = DateTime.UtcNow;
                return true;
            }));

        public Task DeleteLobbyAsync(string lobbyId)
        {
            return Run(() =>
            {
                string file = FileFor(lobbyId);
                if (!File.Exists(file)) throw new LobbyServiceException("lobby not found");
                if (Read(file)?.HostId != Me) throw new LobbyServiceException("only the host deletes a lobby");
                File.Delete(file);
                return true;
            });
        }

        /// <summary>
        /// Any signed-in caller may remove any player here; the Lobby service lets only the host or
        /// that player do so.
        /// </summary>
        public Task RemovePlayerAsync(string lobbyId, string playerId)
            => Run(() => Edit(lobbyId, record =>
            {
                record.Players.RemoveAll(p => p.id == playerId);
                record.LastUpdated = DateTime.UtcNow;
                return true;
            }));

        static (string, Dictionary<string, (int, string)>) PlayerRecord(Player player)
        {
            var data = new Dictionary<string, (int, string)>();
            if (player?.Data != null)
                foreach (var pair in player.Data) data[pair.Key] = ((int)pair.Value.Visibility, pair.Value.Value);
            return (Me, data);
        }

        /// <summary>Member data is shown to the lobby's own players only.</summary>
        static Lobby ToLobby(Record record, bool member)
        {
            var data = new Dictionary<string, DataObject>();
            foreach (var pair in record.Data)
            {
                var visibility = (DataObject.VisibilityOptions)pair.Value.visibility;
                if (visibility == DataObject.VisibilityOptions.Public || (member && visibility == DataObject.VisibilityOptions.Member))
                    data[pair.Key] = new DataObject(visibility, pair.Value.value);
            }
            return new Lobby
            {
                Id = record.Id,
                MaxPlayers = record.MaxPlayers,
                Created = record.Created,
                Data = data,
                Players = record.Players.Select(p => new Player(p.id, null, p.data.ToDictionary(
                    d => d.Key, d => new PlayerDataObject((PlayerDataObject.VisibilityOptions)d.Value.visibility, d.Value.value)))).ToList(),
            };
        }

        static Record Read(string file)
        {
            try { return JsonSerializer.Deserialize<Record>(File.ReadAllText(file), Json); }
            catch (Exception) { return null; }
        }

        static T Edit<T>(string lobbyId, Func<Record, T> change)
        {
            string file = FileFor(lobbyId);
            if (!File.Exists(file)) throw new LobbyServiceException("lobby not found");
            return ServiceFolder.Locked(file, stream =>
            {
                Record record;
                using (var reader = new StreamReader(stream, leaveOpen: true)) record = JsonSerializer.Deserialize<Record>(reader.ReadToEnd(), Json);
                if (record == null) throw new LobbyServiceException("lobby not found");
                T result = change(record);
                stream.SetLength(0);
                using (var writer = new StreamWriter(stream, leaveOpen: true)) writer.Write(JsonSerializer.Serialize(record, Json));
                return result;
            });
        }

        /// <summary>
        /// The call runs at once on the caller's thread, so the returned task is already finished,
        /// and a failure comes back as a faulted task rather than a throw; the service's calls go
        /// over the network.
        /// </summary>
        static Task<T> Run<T>(Func<T> call)
        {
            try { return Task.FromResult(call()); }
            catch (Exception e) { return Task.FromException<T>(e); }
        }
    }
}
