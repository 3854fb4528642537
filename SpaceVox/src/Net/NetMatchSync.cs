/*
 * Keeps a host and a replica in step during an online match, carried as typed packets over a
 * NetSession. In the lobby both peers exchange loadouts and ready flags, the host launches once
 * both are ready, and it relays the round seed and start angle to the replica. During a round the
 * host hooks each non-null ship's voxel events into a pending queue that is flushed every
 * LateUpdate. The host also sends snapshots of ship motion, ship input and the Ufo position, while
 * the replica sends its own input. The replica blends or snaps its rigidbodies towards each
 * snapshot and replays the voxel and scoop events, and counters on both sides feed Report.
 */
using System.Collections.Generic;
using SpaceVox.Core;
using SpaceVox.Dynamics;
using SpaceVox.VoxelSystem;
using Unity.Netcode;
using UnityEngine;

namespace SpaceVox.Net
{
    // The host's simulation is the authoritative one and the replica is corrected
    // towards it. Voxel damage is carried as discrete events rather than
    // reconstructed from positions.
    public class NetMatchSync : MonoBehaviour
    {
        /// <summary>
        /// Send periods are in unscaled seconds: 0.05 gives the host 20 snapshots a second, and
        /// InputInterval gives the replica 30 input packets a second, both unaffected by
        /// Time.timeScale.
        /// </summary>
        const float SnapshotInterval = 0.05f;
        const float InputInterval = 1f / 30f;

        /// <summary>
        /// Correction tuning for Correct: an error beyond SnapDistance units snaps the body.
        /// Otherwise each snapshot moves position and rotation PositionBlend of the way to the
        /// target and velocities VelocityBlend of the way. The target is led by LeadSeconds of
        /// velocity, so a ship moving at (5,0) is aimed 0.3 units ahead.
        /// </summary>
        const float SnapDistance = 6f;
        const float PositionBlend = 0.35f;
        const float VelocityBlend = 0.5f;
        const float LeadSeconds = 0.06f;

        /// <summary>
        /// chooser and session come from the same GameObject in Awake, and match comes from
        /// MatchManager.Instance in Start.
        /// </summary>
        ShipChooser chooser;
        NetSession session;
        MatchManager match;
        /// <summary>
        /// Unscaled times at which the next send is due; both start at zero, so the first eligible
        /// Update sends at once.
        /// </summary>
        float nextSnapshot;
        float nextInput;
        ShipInput lastInput;
        /// <summary>
        /// Records whether the handlers are currently subscribed, so Wire never adds or removes
        /// them twice.
        /// </summary>
        bool wired;

        // Counters for the session report.
        int voxelEventsSent;
        int voxelEventsApplied;
        int snapshotsSent;
        int snapshotsApplied;
        int scoopsSeen;

        /// <summary>
        /// Accumulated from every ship corrected in ReceiveSnapshot, giving Report its average and
        /// maximum position error.
        /// </summary>
        float errorSum;
        int errorCount;
        float errorMax;
        /// <summary>
        /// Written by the static Correct through RecordError and read by ReceiveSnapshot right
        /// after each call; being static, it is shared by every instance.
        /// </summary>
        static float lastError;

        /// What actually happened during the session.
        public string Report()
        {
            // Example output with errorCount 4 and errorSum 1.0: "sent voxels 12 snaps 300 |
            // applied voxels 0 snaps 0 scoops 1 | position error avg 0.25 max 0.40". A host mostly
            // fills the sent side, and a replica fills the applied side.
            string sent = "sent voxels " + voxelEventsSent + " snaps " + snapshotsSent;
            string got = " applied voxels " + voxelEventsApplied + " snaps " + snapshotsApplied;
            string scoops = " scoops " + scoopsSeen;
            // With no corrections yet the average is reported as 0 instead of dividing by zero.
            float avg = errorCount > 0 ? errorSum / errorCount : 0f;
            string error = " | position error avg " + avg.ToString("F2") + " max " + errorMax.ToString("F2");
            return sent + " |" + got + scoops + error;
        }

        /// <summary>
        /// Both flags are cleared on connect, disconnect, host launch, round start and return to
        /// setup, so readiness never carries over into a new round.
        /// </summary>
        public bool LocalReady { get; private set; }
        public bool RemoteReady { get; private set; }
        public NetSession Session { get { return session; } }

        void Awake()
        {
            chooser = GetComponent<ShipChooser>();
            session = GetComponent<NetSession>();
        }

        void Start()
        {
            // match is read here, after Awake, and Wire subscribes the match events only if it is
            // non-null at this point; they are not subscribed later.
            match = MatchManager.Instance;
            Wire(true);
        }

        void OnDestroy()
        {
            // Removes the session, chooser and match handlers first, then releases any ship
            // handlers still attached from the last round.
            Wire(false);
            Unhook();
        }

        void Wire(bool on)
        {
            // If session or chooser is missing, nothing is subscribed and wired stays false, so
            // the matching Wire(false) in OnDestroy also does nothing.
            if (on == wired || session == null || chooser == null)
                return;
            wired = on;
            if (on)
            {
                session.OnConnected += HandleConnected;
                session.OnDisconnected += HandleDisconnected;
                session.OnPacket += HandlePacket;
                chooser.OnSelectionChanged += HandleSelectionChanged;
                NetAuthority.RoundStarting += HandleRoundStarting;
                DebrisScoop.OnAnyScooped += HandleScooped;
                if (match != null)
                {
                    match.OnRoundStarted += HandleRoundStarted;
                    match.OnRoundEnded += HandleRoundEnded;
                    match.OnStateChanged += HandleStateChanged;
                }
            }
            else
            {
                session.OnConnected -= HandleConnected;
                session.OnDisconnected -= HandleDisconnected;
                session.OnPacket -= HandlePacket;
                chooser.OnSelectionChanged -= HandleSelectionChanged;
                NetAuthority.RoundStarting -= HandleRoundStarting;
                DebrisScoop.OnAnyScooped -= HandleScooped;
                if (match != null)
                {
                    match.OnRoundStarted -= HandleRoundStarted;
                    match.OnRoundEnded -= HandleRoundEnded;
                    match.OnStateChanged -= HandleStateChanged;
                }
            }
        }

        // --- connection lifecycle -------------------------------------------

        void HandleConnected(int seat)
        {
            // A fresh connection starts unready on both sides. The chooser switches to online mode
            // for the given seat, and the current loadout is sent at once so the peer shows this
            // ship straight away.
            LocalReady = false;
            RemoteReady = false;
            chooser.BeginOnline(seat);
            SendLoadout();
        }

        void HandleDisconnected(string reason)
        {
            // Drops the ship hooks and any queued voxel events. It then resets
            // RemoteShipInput.Latest to a default input, with zero thrust and turn and no buttons,
            // so that the last received input is not kept.
            Unhook();
            pending.Clear();
            LocalReady = false;
            RemoteReady = false;
            RemoteShipInput.Latest = new ShipInput();
            chooser.EndOnline();
            chooser.ShowLobby(reason);
        }

        void HandleSelectionChanged(int player)
        {
            // Only changes to the local seat matter, and only while connected. A change made while
            // ready withdraws readiness first, so the peer never holds a ready flag for a loadout
            // that has since changed.
            if (!NetAuthority.IsOnline || player != NetAuthority.LocalSeat ||
                session.State != SessionState.Connected)
                return;
            if (LocalReady)
                SetReady(false);
            SendLoadout();
        }

        // --- readiness -------------------------------------------------------

        public void SetReady(bool ready)
        {
            // Does nothing offline or when the flag is unchanged, so repeated calls send no
            // duplicate Ready packets.
            if (!NetAuthority.IsOnline || LocalReady == ready)
                return;
            LocalReady = ready;
            // Becoming ready resends the loadout ahead of the Ready packet.
            if (ready)
                SendLoadout();
            session.Send(PacketType.Ready, w => w.WriteValueSafe(ready), true);
            // On the host this may launch immediately if the peer was already ready.
            TryStart();
        }

        void SendLoadout()
        {
            int seat = NetAuthority.LocalSeat;
            ShipBlueprint blueprint = chooser.GetSelection(seat);
            // Nothing is sent while the seat has no blueprint. Otherwise the blueprint goes as
            // JSON followed by the primary and special weapons as one byte each, the order
            // ReceiveLoadout reads them in.
            if (blueprint == null) return;
            string json = BlueprintJson.ToJson(blueprint);
            ShipArmament arm = chooser.GetArmament(seat);
            session.Send(PacketType.Loadout, w =>
            {
                w.WriteValueSafe(json);
                w.WriteValueSafe((byte)arm.primary);
                w.WriteValueSafe((byte)arm.special);
            }, true);
        }

        void TryStart()
        {
            // Only the host launches, and only when both peers are ready and the chooser is on its
            // Chooser screen with CanLaunch set.
            if (!NetAuthority.IsHost || !LocalReady || !RemoteReady)
                return;
            if (chooser.Screen != ChooserScreen.Chooser || !chooser.CanLaunch)
                return;
            // Both flags are cleared before Launch, so the next round needs fresh Ready packets
            // from both sides.
            LocalReady = false;
            RemoteReady = false;
            chooser.Launch();
        }

        void HandleRoundStarting(int seed, float angle)
        {
            // Host only: forwards the seed and angle, in the order ReceiveRoundStart reads them.
            if (!NetAuthority.IsHost)
                return;
            session.Send(PacketType.RoundStart, w =>
            {
                w.WriteValueSafe(seed);
                w.WriteValueSafe(angle);
            }, true);
        }

        // --- host: event capture ---------------------------------------------

        void HandleRoundStarted()
        {
            // Runs on both peers, discarding the previous round's ship hooks, queued events and
            // remote input; only the host goes on to hook the new ships.
            Unhook();
            pending.Clear();
            RemoteShipInput.Latest = new ShipInput();
            if (!NetAuthority.IsHost || match == null)
                return;
            for (int i = 0; i < match.Ships.Count; i++)
            {
                ShipVoxelBody ship = match.Ships[i];
                if (ship == null)
                    continue;
                // A for-loop variable is shared across iterations in C#, so each lambda captures
                // this per-iteration copy; without it every handler would report the final value
                // of i.
                int index = i;
                System.Action<Vector3Int, float, Vector3> healthChanged = (cell, health, pos) => Queue(index, EventKind.Health, cell, health, pos);
                // Destroyed events carry the cell's world position, and Killed events carry a zero
                // cell with the ship's position.
                System.Action<Vector3Int, Voxel> destroyed = (cell, voxel) => Queue(index, EventKind.Destroyed, cell, 0f, ship.CellToWorld(cell));
                System.Action killed = () => Queue(index, EventKind.Killed, default(Vector3Int), 0f, ship.transform.position);
                ship.OnVoxelHealthChanged += healthChanged;
                ship.OnVoxelDestroyed += destroyed;
                ship.OnShipDestroyed += killed;
                hooked.Add(ship);
                // The exact delegate instances are captured so that Unhook removes these handlers
                // and no others.
                unhooks.Add(() =>
                {
                    ship.OnVoxelHealthChanged -= healthChanged;
                    ship.OnVoxelDestroyed -= destroyed;
                    ship.OnShipDestroyed -= killed;
                });
            }
        }

        void Unhook()
        {
            // Each ship's handlers come off with it, so a reused ship never reports twice.
            foreach (System.Action unhook in unhooks)
                unhook();
            // Clearing after running the removals leaves nothing to undo twice if Unhook is called
            // again.
            unhooks.Clear();
            hooked.Clear();
        }

        void HandleRoundEnded(int winner)
        {
            if (!NetAuthority.IsHost)
                return;
            // Pending voxel events are flushed first, so the last damage of the round is sent
            // before RoundEnd.
            FlushVoxels();
            session.Send(PacketType.RoundEnd, w => w.WriteValueSafe(winner), true);
        }

        // The match went back to setup. Reset the wire and bring the peer along.
        void HandleStateChanged(MatchState state)
        {
            // Only the host reacts, and only to a return to Setup while connected. It flushes the
            // queue, clears readiness, and sends ToSetup, which has no payload.
            if (!NetAuthority.IsHost || state != MatchState.Setup)
                return;
            if (session.State != SessionState.Connected)
                return;
            FlushVoxels();
            LocalReady = false;
            RemoteReady = false;
            session.Send(PacketType.ToSetup, null, true);
        }

        void Queue(int ship, EventKind kind, Vector3Int cell, float health, Vector3 position)
        {
            // The ship index is narrowed to a byte and cell coordinates to sbyte, so only indices
            // 0..255 and coordinates -128..127 come through unchanged; a coordinate of 130 would
            // read back as -126. The position keeps only x and y.
            pending.Add(new VoxelEvent
            {
                ship = (byte)ship,
                kind = kind,
                x = (sbyte)cell.x,
                y = (sbyte)cell.y,
                z = (sbyte)cell.z,
                health = health,
                position = position
            });
        }

        /// <summary>
        /// The host-side queue of voxel events, drained from the front by FlushVoxels; unhooks
        /// holds one removal action per hooked ship.
        /// </summary>
        readonly List<VoxelEvent> pending = new List<VoxelEvent>();
        readonly List<ShipVoxelBody> hooked = new List<ShipVoxelBody>();
        readonly List<System.Action> unhooks = new List<System.Action>();

        void HandleScooped(ShipVoxelBody ship, VoxelType type, Vector3 position)
        {
            if (!NetAuthority.IsHost || session.State != SessionState.Connected || match == null)
                return;
            // The ship is found by reference in match.Ships. If it appears more than once the last
            // slot wins, and a ship that is not listed sends nothing.
            int index = -1;
            for (int i = 0; i < match.Ships.Count; i++)
                if (match.Ships[i] == ship)
                    index = i;
            if (index < 0)
                return;
            // Only x and y of the scoop position are sent; the replica rebuilds it with z = 0.
            session.Send(PacketType.Scooped, w =>
            {
                w.WriteValueSafe((byte)index);
                w.WriteValueSafe((byte)type);
                w.WriteValueSafe(position.x);
                w.WriteValueSafe(position.y);
            }, true);
        }

        // --- host: send ------------------------------------------------------

        void LateUpdate()
        {
            // Flushing in LateUpdate sends the events raised during this frame's Update in the
            // same frame.
            FlushVoxels();
        }

        void FlushVoxels()
        {
            if (!NetAuthority.IsHost || pending.Count == 0 || session.State != SessionState.Connected)
                return;
            // At most 400 events go in one packet, and the rest wait for later flushes; 950
            // pending events go out as 400, 400 and 150. Each event takes 17 bytes (1+1+3 bytes
            // plus three 4-byte floats), so a full packet holds 6800 bytes plus the 2-byte count.
            int count = Mathf.Min(pending.Count, 400);
            session.Send(PacketType.Voxels, w =>
            {
                w.WriteValueSafe((ushort)count);
                for (int i = 0; i < count; i++)
                {
                    VoxelEvent e = pending[i];
                    w.WriteValueSafe(e.ship);
                    w.WriteValueSafe((byte)e.kind);
                    w.WriteValueSafe(e.x);
                    w.WriteValueSafe(e.y);
                    w.WriteValueSafe(e.z);
                    w.WriteValueSafe(e.health);
                    w.WriteValueSafe(e.position.x);
                    w.WriteValueSafe(e.position.y);
                }
            }, true);
            voxelEventsSent += count;
            // Only the events just written are removed, keeping the remainder in order.
            pending.RemoveRange(0, count);
        }

        void Update()
        {
            // Nothing is sent while offline, disconnected, without a match, or during Setup.
            if (!NetAuthority.IsOnline || session.State != SessionState.Connected || match == null)
                return;
            if (match.State == MatchState.Setup)
                return;

            float now = Time.unscaledTime;
            if (NetAuthority.IsHost && now >= nextSnapshot)
            {
                // The next send is scheduled from the current time, not from the previous
                // deadline, so a slow frame delays later sends instead of bursting them.
                nextSnapshot = now + SnapshotInterval;
                snapshotsSent++;
                SendSnapshot();
            }
            else if (NetAuthority.IsReplica && now >= nextInput)
            {
                nextInput = now + InputInterval;
                SendInput();
            }
        }

        void SendSnapshot()
        {
            // At most two ships are sent. Each slot is an alive flag; live ships follow it with
            // position x and y, rotation z, velocity x and y, spin z, and the 9-byte input, the
            // exact order ReceiveSnapshot reads.
            int count = Mathf.Min(2, match.Ships.Count);
            AlienUfo ufo = match.Ufo;
            session.Send(PacketType.Snapshot, w =>
            {
                w.WriteValueSafe((byte)count);
                for (int i = 0; i < count; i++)
                {
                    ShipVoxelBody ship = match.Ships[i];
                    bool alive = ship != null && !ship.IsDestroyed && ship.Body != null;
                    w.WriteValueSafe(alive);
                    if (!alive)
                        continue;
                    Rigidbody body = ship.Body;
                    w.WriteValueSafe(body.position.x);
                    w.WriteValueSafe(body.position.y);
                    w.WriteValueSafe(body.rotation.eulerAngles.z);
                    w.WriteValueSafe(body.linearVelocity.x);
                    w.WriteValueSafe(body.linearVelocity.y);
                    w.WriteValueSafe(body.angularVelocity.z);
                    // Thrust/turn and trigger state are not derivable from motion,
                    // so they travel with the snapshot.
                    WriteInput(w, ship.GetComponent<ShipController>().CurrentInput);
                }
                // A match may have no live Ufo; the flag is always written so the
                // replica's reads stay in step with ours.
                bool hasUfo = ufo != null && ufo.IsAlive;
                w.WriteValueSafe(hasUfo);
                if (hasUfo)
                {
                    w.WriteValueSafe(ufo.Position.x);
                    w.WriteValueSafe(ufo.Position.y);
                }
            }, false);
        }

        void SendInput()
        {
            int seat = NetAuthority.LocalSeat;
            // Nothing is sent unless the local seat indexes an existing ship.
            if (seat >= match.Ships.Count || match.Ships[seat] == null)
                return;
            ShipInput input = match.Ships[seat].GetComponent<ShipController>().CurrentInput;
            lastInput = input;
            session.Send(PacketType.Input, writer => WriteInput(writer, input), false);
        }

        static void WriteInput(FastBufferWriter writer, ShipInput input)
        {
            writer.WriteValueSafe(input.thrust);
            writer.WriteValueSafe(input.turn);
            // Packs the buttons as fire 1, special 2 and shield 4, so fire plus shield gives 5;
            // ReadInput unpacks the same bits.
            byte bits = (byte)((input.fire ? 1 : 0) | (input.special ? 2 : 0) | (input.shield ? 4 : 0));
            writer.WriteValueSafe(bits);
        }

        static ShipInput ReadInput(FastBufferReader reader)
        {
            reader.ReadValueSafe(out float thrust);
            reader.ReadValueSafe(out float turn);
            reader.ReadValueSafe(out byte bits);
            return new ShipInput { thrust = thrust, turn = turn, fire = (bits & 1) != 0, special = (bits & 2) != 0, shield = (bits & 4) != 0 };
        }

        // --- receive ---------------------------------------------------------

        void HandlePacket(PacketType type, FastBufferReader reader)
        {
            // Role checks sit inside each case: Input is used only on the host, and Snapshot,
            // Voxels and Scooped only on the replica. Ready is applied on both peers, but TryStart
            // acts only on the host.
            switch (type)
            {
                case PacketType.Loadout:
                    ReceiveLoadout(reader);
                    break;
                case PacketType.Ready:
                    reader.ReadValueSafe(out bool ready);
                    RemoteReady = ready;
                    TryStart();
                    break;
                case PacketType.RoundStart:
                    ReceiveRoundStart(reader);
                    break;
                case PacketType.RoundEnd:
                    // The winner is read whatever the role, and only a replica whose match is
                    // Running ends it.
                    reader.ReadValueSafe(out int winner);
                    if (NetAuthority.IsReplica && match != null && match.State == MatchState.Running)
                        match.EndMatch(winner);
                    break;
                case PacketType.ToSetup:
                    if (NetAuthority.IsReplica && match != null && match.State != MatchState.Setup)
                        match.ReturnToSetup();
                    // Readiness is cleared on both peers, whether or not the match was moved back
                    // to setup.
                    LocalReady = false;
                    RemoteReady = false;
                    break;
                case PacketType.Input:
                    if (NetAuthority.IsHost)
                        RemoteShipInput.Latest = ReadInput(reader);
                    break;
                case PacketType.Snapshot:
                    if (NetAuthority.IsReplica)
                        ReceiveSnapshot(reader);
                    break;
                case PacketType.Voxels:
                    if (NetAuthority.IsReplica)
                        ReceiveVoxels(reader);
                    break;
                case PacketType.Scooped:
                    if (NetAuthority.IsReplica)
                        ReceiveScooped(reader);
                    break;
            }
        }

        void ReceiveLoadout(FastBufferReader reader)
        {
            // The string is read with two-byte characters, matching the writer's default. All
            // three fields are read before the JSON is parsed, and a blueprint that fails to parse
            // is dropped without changing the remote seat.
            reader.ReadValueSafe(out string json, false);
            reader.ReadValueSafe(out byte prim);
            reader.ReadValueSafe(out byte spec);
            if (!BlueprintJson.TryFromJson(json, out ShipBlueprint blueprint))
                return;
            chooser.ApplyRemote(NetAuthority.RemoteSeat, blueprint,
                new ShipArmament((PrimaryWeapon)prim, (SpecialAbility)spec));
        }

        void ReceiveRoundStart(FastBufferReader reader)
        {
            reader.ReadValueSafe(out int seed);
            reader.ReadValueSafe(out float angle);
            // The payload is always consumed, but only a replica with a match acts on it.
            if (!NetAuthority.IsReplica || match == null)
                return;
            LocalReady = false;
            RemoteReady = false;
            // AllowRoundStart is raised only for the duration of the Launch or StartMatch call
            // below and lowered again straight after.
            NetAuthority.AllowRoundStart = true;
            match.SetStartAngle(angle);
            // Keep the random stream identical on both peers from here on.
            Random.InitState(seed);
            // This one discarded draw advances the seeded stream by one value before the match
            // starts.
            Random.Range(0f, 360f);
            // A set's first round starts from the chooser, which launches; later rounds, with the
            // chooser hidden, start the match directly.
            if (chooser.Screen != ChooserScreen.Hidden)
                chooser.Launch();
            else
                match.StartMatch();
            NetAuthority.AllowRoundStart = false;
        }

        void ReceiveSnapshot(FastBufferReader reader)
        {
            // Snapshots arriving outside a Running match are ignored and not counted.
            if (match == null || match.State != MatchState.Running)
                return;
            snapshotsApplied++;
            reader.ReadValueSafe(out byte count);
            for (int i = 0; i < count; i++)
            {
                // Every field of a slot is read before any of the skip checks below, so later
                // slots and the Ufo fields stay aligned.
                reader.ReadValueSafe(out bool alive);
                if (!alive)
                    continue;
                reader.ReadValueSafe(out float px);
                reader.ReadValueSafe(out float py);
                reader.ReadValueSafe(out float rz);
                reader.ReadValueSafe(out float vx);
                reader.ReadValueSafe(out float vy);
                reader.ReadValueSafe(out float wz);
                ShipInput input = ReadInput(reader);
                // The host's input for the remote seat's ship is stored whenever that slot is
                // alive, even if the local ship there cannot be corrected.
                if (i == NetAuthority.RemoteSeat)
                    RemoteShipInput.Latest = input;
                if (i >= match.Ships.Count)
                    continue;
                ShipVoxelBody ship = match.Ships[i];
                if (ship == null || ship.IsDestroyed || ship.Body == null)
                    continue;
                Correct(ship.Body, new Vector2(px, py), rz, new Vector2(vx, vy), wz);
                // Error statistics come only from ships that were actually corrected.
                errorSum += lastError;
                errorCount++;
                errorMax = Mathf.Max(errorMax, lastError);
            }

            reader.ReadValueSafe(out bool hasUfo);
            if (!hasUfo)
                return;
            reader.ReadValueSafe(out float ux);
            reader.ReadValueSafe(out float uy);
            AlienUfo ufo = match.Ufo;
            // The Ufo is moved only when it is more than 2 units away (squared distance above 4);
            // smaller differences are left alone.
            if (ufo != null && ufo.IsAlive && (ufo.Position - new Vector2(ux, uy)).sqrMagnitude > 4f)
                ufo.Teleport(new Vector2(ux, uy));
        }

        // Small errors blend; only large drift snaps. The target is led by the
        // velocity to cover the network delay.
        static void RecordError(float value)
        {
            // Keeps the magnitude for ReceiveSnapshot to read immediately after Correct returns.
            lastError = value;
        }

        static void Correct(Rigidbody body, Vector2 position, float rotationZ, Vector2 velocity, float spin)
        {
            // Example: host at (10,0) moving (5,0) gives a target of (10.3,0). A replica at (10,0)
            // has an error of 0.3 and moves 0.105 to (10.105,0), while one at (3,0) has an error
            // of 7.3, beyond 6, and snaps.
            Vector2 target = position + velocity * LeadSeconds;
            Vector2 error = target - (Vector2)body.position;
            RecordError(error.magnitude);

            float currentZ = body.rotation.eulerAngles.z;
            // DeltaAngle takes the shortest way round: from 350 to 10 it gives +20, so a blend
            // turns the body to 357 instead of spinning it back through 180.
            float turn = Mathf.DeltaAngle(currentZ, rotationZ);

            if (error.magnitude > SnapDistance)
            {
                // A snap sets position, rotation and both velocities straight to the host's
                // values, keeping only the body's own z.
                body.position = new Vector3(target.x, target.y, body.position.z);
                body.rotation = Quaternion.Euler(0f, 0f, rotationZ);
                body.linearVelocity = new Vector3(velocity.x, velocity.y, 0f);
                body.angularVelocity = new Vector3(0f, 0f, spin);
                return;
            }

            body.position = body.position + new Vector3(error.x, error.y, 0f) * PositionBlend;
            body.rotation = Quaternion.Euler(0f, 0f, currentZ + turn * PositionBlend);
            body.linearVelocity = Vector3.Lerp(body.linearVelocity, new Vector3(velocity.x, velocity.y, 0f), VelocityBlend);
            body.angularVelocity = Vector3.Lerp(body.angularVelocity, new Vector3(0f, 0f, spin), VelocityBlend);
        }

        void ReceiveVoxels(FastBufferReader reader)
        {
            // Every field of an event is read before the ship checks, so a skipped event does not
            // misalign the ones after it.
            reader.ReadValueSafe(out ushort count);
            for (int e = 0; e < count; e++)
            {
                reader.ReadValueSafe(out byte ship);
                reader.ReadValueSafe(out byte kind);
                reader.ReadValueSafe(out sbyte x);
                reader.ReadValueSafe(out sbyte y);
                reader.ReadValueSafe(out sbyte z);
                reader.ReadValueSafe(out float health);
                reader.ReadValueSafe(out float px);
                reader.ReadValueSafe(out float py);

                if (match == null || ship >= match.Ships.Count)
                    continue;
                ShipVoxelBody body = match.Ships[ship];
                if (body == null || body.Grid == null)
                    continue;

                var cell = new Vector3Int(x, y, z);
                Vector3 position = new Vector3(px, py, 0f);
                // The count includes Health events that end up changing nothing.
                voxelEventsApplied++;

                // The flag is raised around each single event and reset in finally, so an
                // exception while applying one event never leaves it set.
                NetAuthority.ApplyingRemote = true;
                try
                {
                    switch ((EventKind)kind)
                    {
                        case EventKind.Health:
                            // Apply only the difference down to the host's remaining health.
                            if (body.Grid.TryGet(cell, out Voxel voxel) && voxel.health > health)
                                body.ApplyDamage(cell, voxel.health - health, position);
                            break;
                        case EventKind.Destroyed:
                            body.DestroyVoxel(cell, position);
                            break;
                        case EventKind.Killed:
                            body.Kill();
                            break;
                    }
                }
                finally
                {
                    NetAuthority.ApplyingRemote = false;
                }
            }
        }

        void ReceiveScooped(FastBufferReader reader)
        {
            // All four fields are read before the ship is checked; scoopsSeen counts the event
            // even when the ship has no DebrisScoop.
            reader.ReadValueSafe(out byte ship);
            reader.ReadValueSafe(out byte type);
            reader.ReadValueSafe(out float x);
            reader.ReadValueSafe(out float y);
            if (match == null || ship >= match.Ships.Count || match.Ships[ship] == null)
                return;
            DebrisScoop scoop = match.Ships[ship].GetComponent<DebrisScoop>();
            scoopsSeen++;
            if (scoop != null)
                scoop.Replay((VoxelType)type, new Vector3(x, y, 0f));
        }

        /// <summary>
        /// The declaration order sets the wire codes (Health 0, Destroyed 1, Killed 2), so both
        /// peers must share it; ReceiveVoxels ignores any other value.
        /// </summary>
        enum EventKind : byte
        {
            Health,
            Destroyed,
            Killed
        }

        /// <summary>
        /// The compact form of one queued voxel event; FlushVoxels writes its fields in declaration
        /// order, with only position x and y.
        /// </summary>
        struct VoxelEvent
        {
            public byte ship;
            public EventKind kind;
            public sbyte x, y, z;
            public float health;
            public Vector2 position;
        }
    }
}
