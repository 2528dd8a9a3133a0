/*
 * Shares each player's afraid-or-calm bit and teammate-hit events over one named custom message,
 * with the host relaying between clients. Tick runs every frame but does its work at most every
 * 0.1 s. It registers the handlers once a listening NetworkManager appears, then publishes the
 * local player's fear when it changes and otherwise once a second. Clients send to the host, which
 * validates each record through TelvaVioFearStore and rebroadcasts it. All state is static, and
 * Clear drops it whenever the round or the manager changes.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace TorteRo
{
    internal static class TelvaVioSocialNetwork
    {
        private const string Channel = "GarneNex.TelvaVio.Social1";
        /// <summary>
        /// Packet size: version 1 + kind 1 + playerId 8 + owner 8 + revision 4 + fear 1 + target 8
        /// = 31 bytes, in the order Send writes and Receive reads.
        /// </summary>
        private const int Bytes = 31;
        private const byte Version = 1;
        /// <summary>
        /// Presence carries a fear record. Request asks the host for a snapshot. Removed drops a
        /// disconnected owner's records. TeammateHit carries the victim's record plus the
        /// attacker's id in target.
        /// </summary>
        private const byte Presence = 0;
        private const byte Request = 1;
        private const byte Removed = 2;
        private const byte TeammateHit = 3;
        private static readonly TelvaVioFearStore store = new TelvaVioFearStore();
        private static readonly Dictionary<ulong, float> lastHit = new Dictionary<ulong, float>();
        private static NetworkManager manager;
        private static StartOfRound round;
        private static float nextCheck, nextPresence;
        /// <summary>
        /// Stamped into each local record. The store rejects lower revisions, so this counter
        /// resets together with the store in Clear.
        /// </summary>
        private static uint revision;
        /// <summary>
        /// 255 lies outside the 0/1 range, so the first Tick after Clear always publishes.
        /// </summary>
        private static byte lastFear = 255;
        internal static PlayerControllerB Player(ulong id)
        {
            if (!StartOfRound.Instance || StartOfRound.Instance.allPlayerScripts == null)
                return null;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
                if (p && p.playerClientId == id) return p;
            return null;
        }
        internal static void Tick()
        {
            // A new StartOfRound instance resets all state and lifts the throttle.
            if (round != StartOfRound.Instance)
            {
                Clear();
                round = StartOfRound.Instance;
                nextCheck = 0;
            }
            var now = Time.unscaledTime;
            if (now < nextCheck) return;
            nextCheck = now + .1f;
            var current = NetworkManager.Singleton;
            // If the manager changed, was destroyed or stopped listening, the handlers are
            // detached from the old one. Registration on the current manager is retried on later
            // ticks until it is listening.
            if (manager != current || !manager || !manager.IsListening)
            {
                Clear();
                if (!current || !current.IsListening || current.CustomMessagingManager == null) return;
                manager = current;
                manager.CustomMessagingManager.RegisterNamedMessageHandler(
                    Channel, Receive);
                manager.OnClientConnectedCallback += Connected;
                manager.OnClientDisconnectCallback += Disconnected;
                // A joining client asks the host for the current records. The empty record only
                // fills the fixed packet layout.
                if (!manager.IsServer)
                    Send(Request, new TelvaVioFearRecord(), 0, NetworkManager.ServerClientId);
            }
            var local = StartOfRound.Instance ? StartOfRound.Instance.localPlayerController
                : null;
            if (!local || !local.IsOwner) return;
            // Fear is 1 only for a live, controlled local player while fearLevel is above 0.01 or
            // rising. For example, fearLevel 0.005 that is not increasing gives 0.
            byte fear = local.isPlayerDead || !local.isPlayerControlled ||
                !(StartOfRound.Instance.fearLevel > .01f ||
                  StartOfRound.Instance.fearLevelIncreasing) ? (byte)0 : (byte)1;
            // Publishes on a change, and otherwise sends a once-a-second heartbeat that keeps the
            // record inside the store's 3 s freshness window.
            if (fear == lastFear && now < nextPresence) return;
            lastFear = fear;
            nextPresence = now + 1;
            var value = new TelvaVioFearRecord {
                PlayerId = local.playerClientId,
                Owner = local.OwnerClientId,
                Revision = ++revision,
                Fear = fear,
            };
            store.Accept(value.Owner, value.Owner, value, now);
            if (manager.IsServer) Broadcast(Presence, value, 0);
            else Send(Presence, value, 0, NetworkManager.ServerClientId);
        }
        internal static bool Afraid(PlayerControllerB p)
            => p && store.TryGet(p.playerClientId, p.OwnerClientId,
                Time.unscaledTime, out var afraid) && afraid;
        internal static void ReportHit(PlayerControllerB victim,
            PlayerControllerB attacker)
        {
            // Only the victim's owning client reports a hit, and self-hits are ignored, so each
            // hit is sent from one place.
            if (!victim || !attacker || victim == attacker || !victim.IsOwner)
                return;
            Tick();
            var now = Time.unscaledTime;
            // Repeat reports for the same victim within 0.1 s are dropped. For example, hits at
            // 5.00 and 5.05 send only once.
            if (lastHit.TryGetValue(victim.playerClientId, out var at) &&
                now - at < .1f) return;
            lastHit[victim.playerClientId] = now;
            var value = new TelvaVioFearRecord {
                PlayerId = victim.playerClientId,
                Owner = victim.OwnerClientId,
            };
            if (manager && manager.IsServer)
            {
                ApplyHit(attacker.playerClientId);
                Broadcast(TeammateHit, value, attacker.playerClientId);
            }
            else if (manager) Send(TeammateHit, value, attacker.playerClientId, NetworkManager.ServerClientId);
        }
        /// <summary>
        /// The reaction plays only on the attacker's owning client, and only if that player is
        /// alive and has a registered face.
        /// </summary>
        private static void ApplyHit(ulong id)
        {
            var player = Player(id);
            if (player && player.IsOwner && !player.isPlayerDead &&
                TelvaVioReactionFace.Players.TryGetValue(player, out var face) && face)
                face.HurtTeammate();
        }
        private static void Receive(ulong sender, FastBufferReader reader)
        {
            // Packets shorter than 31 bytes are rejected before any read.
            if (!manager || !reader.TryBeginRead(Bytes)) return;
            reader.ReadValueSafe(out byte version);
            reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out ulong playerId);
            reader.ReadValueSafe(out ulong owner);
            reader.ReadValueSafe(out uint serial);
            reader.ReadValueSafe(out byte fear);
            reader.ReadValueSafe(out ulong target);
            if (version != Version) return;
            if (kind == Request)
            {
                if (manager.IsServer && manager.ConnectedClients.ContainsKey(sender))
                    Snapshot(sender);
                return;
            }
            if (kind == Removed)
            {
                if (!manager.IsServer && sender == NetworkManager.ServerClientId) store.Remove(owner);
                return;
            }
            var player = Player(playerId);
            // Records must name a known player whose current owner matches the packet, so records
            // for reassigned or empty slots are dropped.
            if (!player || player.OwnerClientId != owner) return;
            var value = new TelvaVioFearRecord {
                PlayerId = playerId, Owner = owner, Revision = serial,
                Fear = fear,
            };
            if (kind == Presence)
            {
                // The host stores a client's record only when the client speaks for itself, and
                // relays only records the store accepted. Clients take presence records only from
                // the host.
                if (manager.IsServer)
                {
                    if (store.Accept(sender, player.OwnerClientId, value,
                        Time.unscaledTime)) Broadcast(Presence, value, 0);
                }
                else if (sender == NetworkManager.ServerClientId)
                    store.Accept(owner, player.OwnerClientId, value,
                        Time.unscaledTime);
            }
            else if (kind == TeammateHit && target != playerId &&
                Player(target))
            {
                // The host accepts a hit only from the victim's owner, then applies it and relays
                // it. Clients act only on hits relayed by the host.
                if (manager.IsServer && sender == owner)
                {
                    ApplyHit(target);
                    Broadcast(TeammateHit, value, target);
                }
                else if (!manager.IsServer && sender == NetworkManager.ServerClientId) ApplyHit(target);
            }
        }
        /// <summary>
        /// Writes the fields in the same order Receive reads them. ReliableSequenced delivery keeps
        /// the packets in order for each recipient.
        /// </summary>
        private static void Send(byte kind, TelvaVioFearRecord value, ulong target,
            ulong recipient)
        {
            if (!manager || !manager.IsListening || manager.CustomMessagingManager == null)
                return;
            using var writer = new FastBufferWriter(Bytes, Unity.Collections.Allocator.Temp);
            byte version = Version;
            writer.WriteValueSafe(ref version);
            writer.WriteValueSafe(ref kind);
            writer.WriteValueSafe(ref value.PlayerId);
            writer.WriteValueSafe(ref value.Owner);
            writer.WriteValueSafe(ref value.Revision);
            writer.WriteValueSafe(ref value.Fear);
            writer.WriteValueSafe(ref target);
            manager.CustomMessagingManager.SendNamedMessage(Channel, recipient,
                writer, NetworkDelivery.ReliableSequenced);
        }
        private static void Broadcast(byte kind, TelvaVioFearRecord value, ulong target)
        {
            // Skips the host's own id, because the host has already applied the change locally.
            foreach (var id in manager.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId) Send(kind, value, target, id);
        }
        private static void Snapshot(ulong client)
        {
            foreach (var value in store.Snapshot(Time.unscaledTime))
                Send(Presence, value, 0, client);
        }
        private static void Connected(ulong client)
        {
            if (manager && manager.IsServer && client != NetworkManager.ServerClientId) Snapshot(client);
        }
        /// <summary>
        /// Drops the owner's records on every peer. The host also tells the clients to drop them.
        /// </summary>
        private static void Disconnected(ulong owner)
        {
            store.Remove(owner);
            if (manager && manager.IsServer)
                Broadcast(Removed, new TelvaVioFearRecord { Owner = owner }, 0);
        }
        internal static void Clear()
        {
            if (manager)
            {
                manager.OnClientConnectedCallback -= Connected;
                manager.OnClientDisconnectCallback -= Disconnected;
                manager.CustomMessagingManager?.UnregisterNamedMessageHandler(Channel);
            }
            manager = null;
            store.Clear();
            lastHit.Clear();
            lastFear = 255;
            revision = 0;
            nextPresence = 0;
        }
    }

    /// <summary>Host-time freshness and stale-packet rules, independent of netcode.</summary>
    public sealed class TelvaVioFearStore
    {
        private sealed class Entry
        {
            public TelvaVioFearRecord Record;
            public double At;
        }
        private readonly Dictionary<ulong, Entry> entries = new Dictionary<ulong, Entry>();
        /// <summary>
        /// Rejects a record that was not sent by its owner, has a fear value other than 0 or 1, or
        /// has a non-finite time. For the same player and owner, if the stored record has revision
        /// 7 and fear 1: revision 6 fails, revision 7 with fear 1 passes and refreshes the time,
        /// revision 7 with fear 0 fails, and revision 8 passes. A record under a different owner
        /// replaces the entry regardless of revision.
        /// </summary>
        public bool Accept(ulong sender, ulong owner, TelvaVioFearRecord value,
            double now)
        {
            if (sender != owner || value.Owner != owner || value.Fear > 1 ||
                double.IsNaN(now) || double.IsInfinity(now)) return false;
            if (entries.TryGetValue(value.PlayerId, out var previous) &&
                previous.Record.Owner == owner && (
                value.Revision < previous.Record.Revision ||
                value.Revision == previous.Record.Revision &&
                value.Fear != previous.Record.Fear)) return false;
            entries[value.PlayerId] = new Entry { Record = value, At = now };
            return true;
        }
        /// <summary>
        /// A record counts only while now lies between At and At + 3. For example, with At 10, a
        /// read at 12.5 succeeds and a read at 13.1 fails.
        /// </summary>
        public bool TryGet(ulong id, ulong owner, double now, out bool afraid)
        {
            afraid = false;
            if (!entries.TryGetValue(id, out var entry) ||
                entry.Record.Owner != owner || now < entry.At ||
                now - entry.At > 3) return false;
            afraid = entry.Record.Fear == 1;
            return true;
        }
        public TelvaVioFearRecord[] Snapshot(double now)
        {
            var values = new List<TelvaVioFearRecord>();
            foreach (var entry in entries.Values)
                if (now >= entry.At && now - entry.At <= 3)
                    values.Add(entry.Record);
            return values.ToArray();
        }
        /// <summary>
        /// Ids are collected first because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        public void Remove(ulong owner)
        {
            var ids = new List<ulong>();
            foreach (var pair in entries)
                if (pair.Value.Record.Owner == owner) ids.Add(pair.Key);
            foreach (var id in ids) entries.Remove(id);
        }
        public void Clear() => entries.Clear();
    }
}
