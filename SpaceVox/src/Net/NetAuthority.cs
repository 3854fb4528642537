using System;
using UnityEngine;

namespace SpaceVox.Net
{
    /// <summary>
    /// Who owns which part of an online match.
    /// </summary>
    public static class NetAuthority
    {
        /// <summary>
        /// What this client is. Defaults to <see cref="NetRole.Offline"/>.
        /// </summary>
        public static NetRole Role { get; set; } = NetRole.Offline;

        /// <summary>True for Host and Client.</summary>
        public static bool IsOnline => Role != NetRole.Offline;

        /// <summary>True when this client hosts the match.</summary>
        public static bool IsHost => Role == NetRole.Host;

        /// <summary>True when this client joined a match hosted elsewhere.</summary>
        public static bool IsReplica => Role == NetRole.Client;

        /// <summary>
        /// True while the client is applying a snapshot rather than generating the change itself.
        /// </summary>
        public static bool ApplyingRemote { get; set; }

        /// <summary>
        /// Allows a round to start in an online match while set.
        /// </summary>
        public static bool AllowRoundStart { get; set; }

        /// <summary>The local player's seat: 1 for a client, 0 otherwise.</summary>
        public static int LocalSeat => Role == NetRole.Client ? 1 : 0;

        /// <summary>The other player's seat.</summary>
        public static int RemoteSeat => 1 - LocalSeat;

        /// <summary>
        /// Raised through <see cref="RaiseRoundStarting"/> with a round's seed and start angle.
        /// </summary>
        public static event Action<int, float> RoundStarting;

        /// <summary>
        /// These statics live for the whole process, so they are reset on domain reload to stop a
        /// role, flag or handler from carrying over into the next play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Role = NetRole.Offline;
            ApplyingRemote = false;
            AllowRoundStart = false;
            RoundStarting = null;
        }

        public static void RaiseRoundStarting(int seed, float angle) => RoundStarting?.Invoke(seed, angle);
    }
}
