/*
 * Keeps per-player outfit bitmasks for four characters in step across a Netcode session, using one
 * named-message channel with the server as hub. Key presses on the owning client turn into a new
 * mask through the protocol rules. The mask is stored locally with a revision, sent to the server,
 * checked against the player's owning client and relayed to every other client. Joining clients
 * get a snapshot of every record. Harmony hooks on the body replacement lifecycle bind each model,
 * shadow, view and ragdoll to the player's stored mask. TelvaVioOutfitControl.Tick must run
 * regularly, because it drives network binding, input, periodic republishing and applying masks.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorteRo
{
    internal static class TelvaVioOutfitProtocol
    {
        /// <summary>
        /// A character's position in this array is the byte id sent on the wire, so the order must
        /// stay the same on every peer.
        /// </summary>
        public static readonly string[] Characters = { "MomosuzuNene", "OmaruPolka", "ShishiroBotan", "YukihanaLamy" };
        /// <summary>
        /// Controls[c][i] names the key for control i of character c. Null entries have no key, so
        /// character 3 only has control 2.
        /// </summary>
        public static readonly string[][] Controls = {
            new[] { "BearPaws", "BearEars", "BearPouch" },
            new[] { "ShrinkHat", "ShrinkLeftEar", "ShrinkRightEar" },
            new[] { "Jacket", "ShrinkBothSleeves", "EarPoseAndPuff" },
            new[] { null, null, "Jacket" }
        };
        public static int CharacterIndex(string id) { return Array.IndexOf(Characters, id); }
        /// <summary>
        /// Character 3 may only use bit 2 (4), character 2 bits 0-4 (31), and characters 0 and 1
        /// bits 0-2 (7). Any other index allows nothing.
        /// </summary>
        public static byte AllowedMask(int c) { return c == 3 ? (byte)4 : c == 2 ? (byte)31 : (c == 0 || c == 1) ? (byte)7 : (byte)0; }
        /// <summary>
        /// For character 2, bits 2-4 hold a counter that must stay below 5. Example: mask 28 puts 7
        /// in the counter and is rejected.
        /// </summary>
        public static bool Valid(byte c, byte mask) { return c < Characters.Length && (mask & ~AllowedMask(c)) == 0 && (c != 2 || ((mask >> 2) & 7) < 5); }
        /// <summary>
        /// Bits outside the allowed set are dropped first. A result that is still invalid, or an
        /// out-of-range character, falls back to 0.
        /// </summary>
        public static byte Normalize(int c, byte mask) { byte value = (byte)(mask & AllowedMask(c)); return c >= 0 && c < Characters.Length && Valid((byte)c, value) ? value : (byte)0; }
        public static bool Authorized(ulong sender, ulong owner, byte c, byte mask) { return sender == owner && Valid(c, mask); }
        public static byte Next(int c, int control, byte state)
        {
            // An unknown character, an out-of-range control or a control with no name returns the
            // state untouched, without normalizing it.
            if (c < 0 || c >= Characters.Length || control < 0 || control >= Controls[c].Length || string.IsNullOrEmpty(Controls[c][control])) return state;
            state = Normalize(c, state);
            // For character 2, control 2 advances the bits 2-4 counter modulo 5 and keeps bits
            // 0-1. Example: 17 has counter 4 and becomes 1.
            if (c == 2 && control == 2) return (byte)((state & ~28) | (((((state >> 2) & 7) + 1) % 5) << 2));
            // Every other control flips its own bit, for example control 1 turns 5 into 7.
            return (byte)(state ^ (1 << control));
        }
        public static bool Matches(int state, int mask, int value) { return (state & mask) == value; }
    }

    public sealed class TelvaVioOutfitStore
    {
        /// <summary>
        /// Keyed by player id, then by character byte, so each player keeps a separate record per
        /// character.
        /// </summary>
        private readonly Dictionary<ulong, Dictionary<byte, TelvaVioOutfitRecord>> states = new Dictionary<ulong, Dictionary<byte, TelvaVioOutfitRecord>>();
        public bool TryGet(ulong player, byte character, out TelvaVioOutfitRecord record) { record = default; Dictionary<byte, TelvaVioOutfitRecord> values; return states.TryGetValue(player, out values) && values.TryGetValue(character, out record); }
        /// <summary>
        /// Returns fallback for an unknown character name or when no record is stored.
        /// </summary>
        public byte Mask(ulong player, string character, byte fallback = 0) { int c = TelvaVioOutfitProtocol.CharacterIndex(character); return c >= 0 && TryGet(player, (byte)c, out TelvaVioOutfitRecord record) ? record.Mask : fallback; }
        public bool Accept(ulong sender, ulong owner, TelvaVioOutfitRecord record)
        {
            if (!TelvaVioOutfitProtocol.Authorized(sender, owner, record.Character, record.Mask)) return false;
            // Against a stored record from the same owner, a lower revision is refused, and so is
            // an equal revision carrying a different mask. An equal revision with the same mask is
            // taken again. A stored record from a different owner is overwritten.
            if (TryGet(record.PlayerId, record.Character, out TelvaVioOutfitRecord current) && current.Owner == owner && (current.Revision > record.Revision || (current.Revision == record.Revision && current.Mask != record.Mask))) return false;
            // Owner is stamped from the authorized owner argument, not from whatever the record
            // carried.
            record.Owner = owner;
            Dictionary<byte, TelvaVioOutfitRecord> values;
            if (!states.TryGetValue(record.PlayerId, out values)) { values = new Dictionary<byte, TelvaVioOutfitRecord>(); states.Add(record.PlayerId, values); }
            values[record.Character] = record;
            return true;
        }
        public TelvaVioOutfitRecord[] Snapshot()
        {
            List<TelvaVioOutfitRecord> result = new List<TelvaVioOutfitRecord>();
            foreach (Dictionary<byte, TelvaVioOutfitRecord> values in states.Values)
                foreach (TelvaVioOutfitRecord record in values.Values) result.Add(record);
            // Ordered by player id, then character, so snapshots go out in a fixed order.
            result.Sort((a, b) => a.PlayerId == b.PlayerId ? a.Character.CompareTo(b.Character) : a.PlayerId.CompareTo(b.PlayerId));
            return result.ToArray();
        }
        public void RemoveOwner(ulong owner)
        {
            // Keys are copied first because removing from a Dictionary while enumerating it
            // throws.
            foreach (ulong player in new List<ulong>(states.Keys))
            {
                Dictionary<byte, TelvaVioOutfitRecord> values = states[player];
                foreach (byte character in new List<byte>(values.Keys)) if (values[character].Owner == owner) values.Remove(character);
                // Players left with no records are dropped entirely.
                if (values.Count == 0) states.Remove(player);
            }
        }
        public void Clear() { states.Clear(); }
    }

    public static class TelvaVioOutfitNetwork
    {
        /// <summary>
        /// Static, so every caller in the process shares one store and one bound manager.
        /// </summary>
        private static readonly TelvaVioOutfitStore store = new TelvaVioOutfitStore();
        private static NetworkManager manager;
        private static float nextCheck;
        /// <summary>
        /// Peers must use the same channel name and Version byte to exchange messages; Receive
        /// ignores any other version.
        /// </summary>
        private const string Channel = "GarneNex.TelvaVio.Outfits1";
        private const byte Version = 1, StateMessage = 0, SnapshotRequest = 1, OwnerRemoved = 2;
        /// <summary>
        /// 1+1+8+8+1+1+4 bytes: version, kind, player, owner, character, mask and revision.
        /// </summary>
        private const int PacketBytes = 24;
        public static byte Mask(ulong player, string character, byte fallback = 0) { int c = TelvaVioOutfitProtocol.CharacterIndex(character); return c >= 0 && store.TryGet(player, (byte)c, out TelvaVioOutfitRecord record) ? record.Mask : fallback; }

        public static void Tick()
        {
            // Rebinding is checked at most four times per second of unscaled time.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.25f;
            NetworkManager active = NetworkManager.Singleton;
            // Nothing changes while the same manager is still listening.
            if (active == manager && active && active.IsListening) return;
            // Any other case drops the old handlers and all stored records before rebinding, so no
            // state carries across sessions.
            Clear();
            if (!active || !active.IsListening || active.CustomMessagingManager == null) return;
            manager = active;
            manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
            manager.OnClientConnectedCallback += Connected;
            manager.OnClientDisconnectCallback += Disconnected;
            // A client asks the server for every current record as soon as it binds.
            if (!manager.IsServer) Send(SnapshotRequest, new TelvaVioOutfitRecord(), NetworkManager.ServerClientId);
        }
        /// <summary>
        /// The server pushes a snapshot to each newly connected remote client.
        /// </summary>
        private static void Connected(ulong client) { if (manager && manager.IsServer && client != NetworkManager.ServerClientId) Snapshot(client); }
        private static void Disconnected(ulong client)
        {
            // Runs on every peer and drops all records owned by the disconnected client. The
            // server then tells the remaining remote clients to do the same.
            store.RemoveOwner(client);
            if (!manager || !manager.IsServer) return;
            foreach (ulong remaining in manager.ConnectedClientsIds)
                if (remaining != NetworkManager.ServerClientId && remaining != client) Send(OwnerRemoved, new TelvaVioOutfitRecord { Owner = client }, remaining);
        }
        private static PlayerControllerB Player(ulong id)
        {
            StartOfRound round = StartOfRound.Instance;
            if (!round || round.allPlayerScripts == null) return null;
            foreach (PlayerControllerB player in round.allPlayerScripts) if (player && player.playerClientId == id) return player;
            return null;
        }
        private static void Receive(ulong sender, FastBufferReader reader)
        {
            // Packets shorter than PacketBytes are dropped. Fields are read in the same order Send
            // writes them.
            if (!manager || !reader.TryBeginRead(PacketBytes)) return;
            reader.ReadValueSafe(out byte version); reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out ulong player); reader.ReadValueSafe(out ulong owner);
            reader.ReadValueSafe(out byte character); reader.ReadValueSafe(out byte mask);
            reader.ReadValueSafe(out uint revision);
            if (version != Version) return;
            if (kind == SnapshotRequest)
            {
                // Only the server answers, and only to a sender it lists as connected.
                if (manager.IsServer && manager.ConnectedClients.ContainsKey(sender)) Snapshot(sender);
                return;
            }
            // Clients act on owner removal only when it comes from the server.
            if (kind == OwnerRemoved) { if (!manager.IsServer && sender == NetworkManager.ServerClientId) store.RemoveOwner(owner); return; }
            if (kind != StateMessage || !TelvaVioOutfitProtocol.Valid(character, mask)) return;
            TelvaVioOutfitRecord record = new TelvaVioOutfitRecord { PlayerId = player, Owner = owner, Character = character, Mask = mask, Revision = revision };
            // The server requires the owner field to match the body's owning client, and Accept
            // requires sender to equal that owner. A client can therefore only set records for a
            // body it owns, and accepted records are relayed to every remote client.
            if (manager.IsServer)
            {
                PlayerControllerB body = Player(player);
                if (!body || owner != body.OwnerClientId || !store.Accept(sender, body.OwnerClientId, record)) return;
                Broadcast(record);
            }
            else if (sender == NetworkManager.ServerClientId)
            {
                PlayerControllerB body = Player(player);
                if (body && body.OwnerClientId == owner) store.Accept(owner, owner, record);
            }
        }
        private static void Send(byte kind, TelvaVioOutfitRecord record, ulong client)
        {
            if (!manager || !manager.IsListening || manager.CustomMessagingManager == null) return;
            // The Temp-allocated writer is disposed by the using block once the message has been
            // sent.
            using (FastBufferWriter writer = new FastBufferWriter(PacketBytes, Allocator.Temp))
            {
                byte version = Version;
                writer.WriteValueSafe(ref version); writer.WriteValueSafe(ref kind);
                writer.WriteValueSafe(ref record.PlayerId); writer.WriteValueSafe(ref record.Owner);
                writer.WriteValueSafe(ref record.Character); writer.WriteValueSafe(ref record.Mask);
                writer.WriteValueSafe(ref record.Revision);
                // Reliable sequenced delivery keeps one peer's updates in send order.
                manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }
        /// <summary>
        /// The server's own client id is skipped, since it already shares the server's store.
        /// </summary>
        private static void Broadcast(TelvaVioOutfitRecord record) { foreach (ulong client in manager.ConnectedClientsIds) if (client != NetworkManager.ServerClientId) Send(StateMessage, record, client); }
        private static void Snapshot(ulong client) { foreach (TelvaVioOutfitRecord record in store.Snapshot()) Send(StateMessage, record, client); }
        public static void Publish(PlayerControllerB player, string character, byte mask, bool changed)
        {
            Tick();
            if (!player || !player.IsOwner) return;
            int index = TelvaVioOutfitProtocol.CharacterIndex(character);
            if (index < 0 || !TelvaVioOutfitProtocol.Valid((byte)index, mask)) return;
            // The revision grows only when changed is set. Example: stored revision 3 and a key
            // press give revision 4. A periodic republish with the same mask sends 3 again, which
            // Accept takes because the mask matches.
            uint revision = (store.TryGet(player.playerClientId, (byte)index, out TelvaVioOutfitRecord old) ? old.Revision : 0) + (changed ? 1U : 0U);
            TelvaVioOutfitRecord record = new TelvaVioOutfitRecord { PlayerId = player.playerClientId, Owner = player.OwnerClientId, Character = (byte)index, Mask = mask, Revision = revision };
            // Stored locally first, so Mask reads return the new value at once.
            store.Accept(player.OwnerClientId, player.OwnerClientId, record);
            if (!manager) return;
            // The server broadcasts directly. A client sends to the server, which checks the
            // record and relays it.
            if (manager.IsServer) Broadcast(record); else Send(StateMessage, record, NetworkManager.ServerClientId);
        }
        public static void Clear()
        {
            // Handlers are removed only from the manager they were added to.
            if (manager) { manager.OnClientConnectedCallback -= Connected; manager.OnClientDisconnectCallback -= Disconnected; if (manager.CustomMessagingManager != null) manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel); }
            manager = null; store.Clear();
        }
    }

    public static class TelvaVioOutfitControl
    {
        /// <summary>
        /// Per-player tracking. Source is the main model's outfit state, and NextPublish schedules
        /// the periodic republish.
        /// </summary>
        private sealed class Entry { public TelvaVioBody Body; public PlayerControllerB Player; public TelvaVioOutfitState Source; public string Character; public float NextPublish; }
        private static readonly Dictionary<PlayerControllerB, Entry> players = new Dictionary<PlayerControllerB, Entry>();
        private static readonly List<PlayerControllerB> stale = new List<PlayerControllerB>();
        /// <summary>
        /// Private fields read by reflection. They may be missing, which is why they are read with
        /// ?. later.
        /// </summary>
        private static readonly FieldInfo sourceField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModel");
        private static readonly FieldInfo shadowField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModelShadow");
        private static readonly FieldInfo viewField = AccessTools.Field(typeof(BodyReplacementBase), "replacementViewModel");
        /// <summary>
        /// keys[character][control], left null where the control has no name.
        /// </summary>
        private static ConfigEntry<Key>[][] keys;

        public static void Configure(ConfigFile config)
        {
            keys = new ConfigEntry<Key>[TelvaVioOutfitProtocol.Characters.Length][];
            Key[] defaults = { Key.F6, Key.F7, Key.F8 };
            // Removes obsolete key entries from every character's section.
            foreach (string character in TelvaVioOutfitProtocol.Characters)
                foreach (string old in new[] { "TeethKey", "HideTeethKey" })
                    config.Remove(config.Bind("Outfits." + character, old, Key.None, (ConfigDescription)null).Definition);
            config.Remove(config.Bind("Outfits.YukihanaLamy", "RaisedEarsKey", Key.F6, (ConfigDescription)null).Definition);
            ConfigEntry<Key> oldJacket = config.Bind("Outfits.YukihanaLamy", "JacketKey", Key.F8, (ConfigDescription)null);
            // A Lamy JacketKey still at its F8 default moves to an F6 default. A user-set value
            // carries over as the default of JacketToggleKey.
            Key defaultJacket = oldJacket.Value == Key.F8 ? Key.F6 : oldJacket.Value;
            config.Remove(oldJacket.Definition);
            for (int c = 0; c < keys.Length; c++)
            {
                string[] names = TelvaVioOutfitProtocol.Controls[c];
                keys[c] = new ConfigEntry<Key>[names.Length];
                // Character 3 gets the combined JacketToggleKey. The others get one entry per
                // named control, with F6, F7 and F8 as defaults by index.
                for (int i = 0; i < names.Length; i++) if (!string.IsNullOrEmpty(names[i])) { bool combinedJacket = c == 3; string entry = combinedJacket ? "JacketToggleKey" : names[i] + "Key"; string text = combinedJacket ? "Toggle Lamy's jacket, coat fur and gold arm buttons together. Default: F6. None disables this shortcut." : "Cycle or toggle " + names[i] + " for the locally worn member. None disables this shortcut."; keys[c][i] = config.Bind("Outfits." + TelvaVioOutfitProtocol.Characters[c], entry, combinedJacket ? defaultJacket : defaults[i], text); }
            }
        }
        public static void Install(Harmony harmony)
        {
            // The Awake postfix is always installed. OnDestroy and LoadRagdollReplacement are
            // patched only if they exist.
            harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "Awake"), postfix: new HarmonyMethod(typeof(TelvaVioOutfitControl), "Created"));
            MethodInfo destroyed = AccessTools.Method(typeof(BodyReplacementBase), "OnDestroy");
            if (destroyed != null) harmony.Patch(destroyed, prefix: new HarmonyMethod(typeof(TelvaVioOutfitControl), "Destroyed"));
            MethodInfo ragdoll = AccessTools.Method(typeof(BodyReplacementBase), "LoadRagdollReplacement");
            if (ragdoll != null) harmony.Patch(ragdoll, postfix: new HarmonyMethod(typeof(TelvaVioOutfitControl), "Ragdoll"));
        }
        public static void Attach(TelvaVioBody body)
        {
            if (!body || !body.controller) return;
            PlayerControllerB player = body.controller;
            GameObject source = sourceField?.GetValue(body) as GameObject;
            GameObject shadow = shadowField?.GetValue(body) as GameObject;
            GameObject view = viewField?.GetValue(body) as GameObject;
            if (!source) return;
            TelvaVioOutfitState info = source.GetComponent<TelvaVioOutfitState>();
            if (!info) return;
            // Uses the stored network mask when there is one, otherwise the model's AlternateMask.
            byte mask = TelvaVioOutfitNetwork.Mask(player.playerClientId, body.CharacterId, info.AlternateMask);
            // Every model gets the same mask. Shadow and view states point SourceState at the main
            // model's state.
            foreach (GameObject model in new[] { source, shadow, view }) { Bind(model, player.playerClientId, body.CharacterId, mask); if (model && model != source) { TelvaVioOutfitState state = model.GetComponent<TelvaVioOutfitState>(); if (state) state.SourceState = info; } }
            players[player] = new Entry { Body = body, Player = player, Source = info, Character = body.CharacterId };
            // Published with changed false, so the revision stays the same and an existing record
            // with a different mask is not replaced.
            if (player.IsOwner) TelvaVioOutfitNetwork.Publish(player, body.CharacterId, mask, false);
        }
        public static void Bind(GameObject model, ulong player, string character, byte mask)
        {
            if (!model) return;
            TelvaVioOutfitState info = model.GetComponent<TelvaVioOutfitState>();
            if (!info) return;
            // Order matters: the player binding comes first, then Rebind, then the mask is
            // applied.
            info.BindPlayer(player, character); info.Rebind(); info.Apply(mask);
        }
        private static void Created(BodyReplacementBase __instance) { if (__instance is TelvaVioBody body) Attach(body); }
        private static void Destroyed(BodyReplacementBase __instance)
        {
            if (!(__instance is TelvaVioBody body) || !body.controller) return;
            // Removed only if this body is the one registered, so destroying an older body does
            // not evict a newer one.
            if (players.TryGetValue(body.controller, out Entry entry) && entry.Body == body) players.Remove(body.controller);
        }
        private static void Ragdoll(BodyReplacementBase __instance, GameObject __result)
        {
            if (!(__instance is TelvaVioBody body) || !body.controller) return;
            Bind(__result, body.controller.playerClientId, body.CharacterId, TelvaVioOutfitNetwork.Mask(body.controller.playerClientId, body.CharacterId));
            // The ragdoll is marked as a corpse, unlinked from the source, and then forced to its
            // AlternateMask, which overrides the stored mask it was just bound with.
            if (__result) { TelvaVioOutfitState info = __result.GetComponent<TelvaVioOutfitState>(); if (info) { info.Corpse = true; info.SourceState = null; info.Apply(info.AlternateMask); } }
        }
        public static void AttachView(GameObject playerObject, GameObject view)
        {
            if (!playerObject || !view) return;
            TelvaVioLightingControl.AttachView(playerObject, view);
            PlayerControllerB player = playerObject.GetComponent<PlayerControllerB>();
            if (player && players.TryGetValue(player, out Entry entry))
            {
                // The view is bound to the stored mask, falling back to the source state's
                // AlternateMask.
                Bind(view, player.playerClientId, entry.Character, TelvaVioOutfitNetwork.Mask(player.playerClientId, entry.Character, entry.Source.AlternateMask));
                TelvaVioOutfitState state = view.GetComponent<TelvaVioOutfitState>(); if (state) state.SourceState = entry.Source;
            }
        }
        private static bool CanInput(PlayerControllerB player)
        {
            if (!player || !player.IsOwner || !player.isPlayerControlled || player.isPlayerDead || player.isTypingChat || player.inTerminalMenu) return false;
            // Input is blocked while the quick menu is open. If the flag cannot be read, input is
            // allowed.
            return !TelvaVioRuntimeMembers.TryRead(TelvaVioRuntimeMembers.Read(player, "quickMenuManager"), "isMenuOpen", out bool menu) || !menu;
        }
        public static void Tick()
        {
            TelvaVioOutfitNetwork.Tick();
            Keyboard keyboard = Keyboard.current;
            // Dead entries are collected and removed after the loop, because the dictionary cannot
            // change while it is being enumerated.
            stale.Clear();
            foreach (KeyValuePair<PlayerControllerB, Entry> pair in players)
            {
                Entry entry = pair.Value; PlayerControllerB player = pair.Key;
                if (!player || !entry.Body || !entry.Source) { stale.Add(player); continue; }
                // The mask is re-read from the store every tick, so relayed remote changes show up
                // here.
                byte mask = TelvaVioOutfitNetwork.Mask(player.playerClientId, entry.Character, entry.Source.AlternateMask);
                bool changed = false;
                int id = TelvaVioOutfitProtocol.CharacterIndex(entry.Character);
                // Each pressed key applies Next in control order, so two keys pressed in the same
                // frame both take effect.
                if (keys != null && keyboard != null && id >= 0 && CanInput(player))
                    for (int c = 0; c < keys[id].Length; c++)
                        if (keys[id][c] != null && keys[id][c].Value != Key.None && keyboard[keys[id][c].Value].wasPressedThisFrame)
                        { mask = TelvaVioOutfitProtocol.Next(id, c, mask); changed = true; }
                // The owner publishes right away on a change, and otherwise once a second to
                // resend its current state.
                if (player.IsOwner && (changed || Time.unscaledTime >= entry.NextPublish)) { TelvaVioOutfitNetwork.Publish(player, entry.Character, mask, changed); entry.NextPublish = Time.unscaledTime + 1f; }
                // Applied every tick for every tracked player, remote players included.
                entry.Source.Apply(mask);
            }
            foreach (PlayerControllerB player in stale) players.Remove(player);
        }
        public static void Clear() { players.Clear(); stale.Clear(); TelvaVioOutfitNetwork.Clear(); }
    }
}
