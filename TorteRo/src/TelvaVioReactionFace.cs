/*
 * Chooses and animates a per-player face from gameplay evidence, and keeps that choice in step
 * across the session. On the wearer's own client, the component tracks damage, stuns, new items,
 * nearby threats, fear, emotes, seating, frightened friends, guns and close onlookers. Each frame
 * it turns these into a context, asks the selection object for a face state, and publishes changes
 * through the static network class. Other clients use the replicated record when one is valid and
 * otherwise fall back to their own local choice. LateUpdate then steps the mixer under a visual
 * budget. The network class registers a named message channel while a NetworkManager is listening.
 * Client updates go to the server, which accepts them through a shared store and rebroadcasts
 * them; joining clients receive a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
namespace TorteRo;
/// <summary>
/// Order 270 makes Update and LateUpdate run after scripts at the default order 0, so player state
/// read here has already been updated by those scripts this frame.
/// </summary>
[DefaultExecutionOrder(270)]
public sealed class TelvaVioReactionFace : MonoBehaviour
{
    /// <summary>
    /// One face per player controller. Initialize overwrites the entry, and OnDestroy removes it
    /// only while it still points at this instance, so a newer face for the same player is never
    /// evicted by an older one being destroyed.
    /// </summary>
    internal static readonly Dictionary<PlayerControllerB, TelvaVioReactionFace> Players = new Dictionary<PlayerControllerB, TelvaVioReactionFace>();
    private readonly TelvaVioPersonalitySelection selection = new TelvaVioPersonalitySelection();
    /// <summary>
    /// Baseline of item instance IDs from the last owner frame; an ID in the slots but not in this
    /// set counts as a fresh pickup.
    /// </summary>
    private readonly HashSet<int> inventory = new HashSet<int>();
    private readonly HashSet<int> currentInventory = new HashSet<int>();
    /// <summary>
    /// A single 24-entry hit buffer that is passed to every line-of-sight test and reused between
    /// calls.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[24];
    private GarneNexFaceBudget visualBudget;
    /// <summary>
    /// ulong.MaxValue means there is no gaze target; sentGazeId starts the same, so the first
    /// publish compares like with like.
    /// </summary>
    private ulong gazePlayerId = ulong.MaxValue;
    private ulong sentGazeId = ulong.MaxValue;
    public TelvaVioExpression Current => State.Expression;
    public TelvaVioFaceState State { get; private set; }
    public PlayerControllerB Player;
    public string Character;
    private TelvaVioBody body;
    private TelvaVioExpressionMixer mixer;
    private int health;
    private ulong owner;
    private float nextContext, nextHeartbeat, nextEmoteLookup, stunnedUntil;
    private bool wasDead;
    private TelvaVioPersonalityContext context;
    private TelvaVioFaceState sent;
    private bool hasSent;
    private Component customEmotes;
    private static Type emoteType;
    private static bool emoteResolved;
    private TelvaVioLootLamyContext loot;
    private TelvaVioOutfitState outfit;
    private float nextPublish, gazeWeight, sentGaze, cheekyUntil, nextCheeky, nearSince;
    private int nearKey;

    /// <summary>
    /// Must run before Update or LateUpdate do anything, because both return early while mixer is
    /// null. The owner ID recorded here also stops both methods once the player's ownership
    /// changes.
    /// </summary>
    public void Initialize(TelvaVioBody source, PlayerControllerB player, string character)
    {
        body = source;
        outfit = GetComponent<TelvaVioOutfitState>();
        Player = player;
        owner = player.OwnerClientId;
        Character = character;
        health = player.health;
        wasDead = player.isPlayerDead;
        SeedInventory();
        mixer = new TelvaVioExpressionMixer(gameObject);
        Players[player] = this;
        // Only the owning client gets a loot context, so Stars, Hearts and loot gaze exist only
        // there; the flag is true only for the "YukihanaLamy" character.
        if (player.IsOwner) loot = new TelvaVioLootLamyContext(player, transform, character == "YukihanaLamy");
    }

    /// <summary>
    /// Reseeding from the current slots means items already held at setup or on revival are not
    /// reported as pickups.
    /// </summary>
    private void SeedInventory()
    {
        inventory.Clear();
        if (Player.ItemSlots == null) return;
        foreach (GrabbableObject item in Player.ItemSlots) if (item) inventory.Add(item.GetInstanceID());
    }

    /// <summary>
    /// Event entry points act only on the alive owner. Damage also refreshes the health baseline so
    /// that the health-drop check in Update does not count the same hit a second time.
    /// </summary>
    internal void Damage() { if (Player && Player.IsOwner && !Player.isPlayerDead) { health = Player.health; selection.Damage(Time.unscaledTime); } }
    internal void Shot() { if (Player && Player.IsOwner && !Player.isPlayerDead) selection.Shot(Time.unscaledTime); }
    internal void HurtTeammate() { if (Player && Player.IsOwner && !Player.isPlayerDead) selection.HurtTeammate(Time.unscaledTime); }
    /// <summary>
    /// Severity at or below .12 is ignored, and the stun lasts severity×3 seconds clamped to .7–4.
    /// For example, .5 gives 1.5 s and .2 gives .6, which is raised to .7. Max keeps a longer
    /// window that is already running.
    /// </summary>
    internal void Stunned(float severity) { if (Player && Player.IsOwner && !Player.isPlayerDead && severity > .12f) stunnedUntil = Mathf.Max(stunnedUntil, Time.unscaledTime + Mathf.Clamp(severity * 3f, .7f, 4f)); }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, an enemy within 6 m (36 squared) always counts.
    /// Beyond that range it counts only if it targets the wearer and is either pursuing or in a
    /// behaviour state above 0. The two named types are never threats.
    /// </summary>
    public static bool Threat(bool alive, bool active, string type, float squaredDistance, bool targetsWearer, bool pursuing, int behaviour) => alive && active && type != "DocileLocustBeesAI" && type != "DoublewingAI" && (squaredDistance <= 36f || targetsWearer && (pursuing || behaviour > 0));

    private bool Danger()
    {
        // Returns at the first qualifying enemy from the cached scene list and skips destroyed
        // entries.
        foreach (var enemy in TelvaVioSceneCache.Enemies(Time.unscaledTime))
        {
            if (!enemy || !Threat(!enemy.isEnemyDead, enemy.isActiveAndEnabled, enemy.GetType().Name, (enemy.transform.position - Player.transform.position).sqrMagnitude, enemy.targetPlayer == Player, enemy.movingTowardsTargetPlayer, enemy.currentBehaviourStateIndex)) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The lookup scans the loaded assemblies at most once per process. emoteResolved is set before
    /// the scan, so an absent type stays null without being searched again, and assemblies that
    /// throw TypeLoadException are skipped.
    /// </summary>
    private static Type OptionalEmotes()
    {
        if (emoteResolved) return emoteType;
        emoteResolved = true;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) try { Type found = assembly.GetType("TooManyEmotes.EmoteControllerPlayer", false); if (found != null) { emoteType = found; break; } } catch (TypeLoadException) { }
        return emoteType;
    }

    private bool Dancing()
    {
        // The emote component is fetched again at most every 2 s; Seated reuses this cached
        // reference, and Update calls Dancing before Seated.
        if (Time.unscaledTime >= nextEmoteLookup) { nextEmoteLookup = Time.unscaledTime + 2f; Type type = OptionalEmotes(); customEmotes = type != null ? Player.GetComponent(type) : null; }
        // A custom emote counts as dancing unless its current emote reports isPose true; if isPose
        // cannot be read, it is still treated as dancing.
        if (customEmotes && TelvaVioRuntimeMembers.TryRead(customEmotes, "isPerformingEmote", out bool custom) && custom)
            return !TelvaVioRuntimeMembers.TryRead(TelvaVioRuntimeMembers.Read(customEmotes, "performingEmote"), "isPose", out bool pose) || !pose;
        if (!Player.performingEmote) return false;
        // Respect the vanilla/morph body contract first. Some compatible
        // models retain Lethal Bodies' byte dance controller, while others
        // store this already-resolved value directly. Accept that explicit
        // signal without depending on TooManyEmotes or matching compatibility
        // GameObject names. Native TME clips still use the generic path.
        if (TelvaVioRuntimeMembers.TryRead(body, "danceNumber", out int danceNumber) && danceNumber == 1) return true;
        // Layer index 1 only exists when there are at least two layers, so the count check guards
        // the state query.
        return Player.playerBodyAnimator && Player.playerBodyAnimator.layerCount >= 2 && Player.playerBodyAnimator.GetCurrentAnimatorStateInfo(1).IsName("Emotes.Emote1");
    }

    private bool Seated()
    {
        // A ladder overrides every other seated signal, and a vehicle animation always counts as
        // seated.
        if (Player.isClimbingLadder) return false;
        if (Player.inVehicleAnimation) return true;
        InteractTrigger trigger = Player.currentTriggerInAnimationWith;
        if (Player.inSpecialInteractAnimation && trigger)
        {
            string key = (trigger.animationString + " " + trigger.name).ToLowerInvariant();
            if (key.StartsWith("sit") || key.Contains("chair") || key.Contains("seat")) return true;
        }
        // While a custom emote is playing, its name alone decides the result. A missing or
        // non-string name becomes empty and matches nothing; note that this branch tests "seated",
        // not "seat".
        if (customEmotes && TelvaVioRuntimeMembers.TryRead(customEmotes, "isPerformingEmote", out bool custom) && custom)
        {
            string key = (TelvaVioRuntimeMembers.Read(TelvaVioRuntimeMembers.Read(customEmotes, "performingEmote"), "emoteName") as string ?? "").ToLowerInvariant();
            return key.StartsWith("sit") || key.Contains("chair") || key.Contains("seated");
        }
        return false;
    }

    private bool Visible(Vector3 point, Transform target, float range)
    {
        Camera camera = Player.gameplayCamera;
        // The eye position falls back from the gameplay camera to playerEye and then to a point
        // 1.6 m above the feet. The direction falls back from the camera to the body's forward.
        Vector3 from = camera ? camera.transform.position : Player.playerEye ? Player.playerEye.position : Player.transform.position + Vector3.up * 1.6f;
        Vector3 forward = camera ? camera.transform.forward : Player.transform.forward;
        // A cheap view-cone and range test runs before the line-of-sight cast, so most targets out
        // of view never reach the raycast.
        if (!TelvaVioAttentionSelection.InView(from, forward, point, range)) return false;
        return TelvaVioAttentionSelection.Visible(from, point, StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5, Player.transform, transform, target, hits);
    }

    /// <summary>
    /// True when any other alive, controlled player is reported as afraid and is visible within 8
    /// m; this is sampled only for the "ShishiroBotan" character.
    /// </summary>
    private bool ScaredFriend()
    {
        if (!StartOfRound.Instance || StartOfRound.Instance.allPlayerScripts == null) return false;
        foreach (PlayerControllerB friend in StartOfRound.Instance.allPlayerScripts)
            if (friend && friend != Player && friend.isPlayerControlled && !friend.isPlayerDead && TelvaVioSocialNetwork.Afraid(friend) && Visible(friend.playerEye ? friend.playerEye.position : friend.transform.position + Vector3.up * 1.5f, friend.transform, 8f)) return true;
        return false;
    }

    private void ObserveGun(float now)
    {
        // The starting limit is 3 m squared (9). Each closer visible shotgun lowers it, so the
        // loop ends with the nearest loose gun the wearer is not holding, or 0 if none qualifies.
        int gun = 0; float shortest = 3f * 3f;
        // Refreshes the shared item list before it is iterated.
        TelvaVioLootLamyContext.ScanObjects(now);
        foreach (GrabbableObject item in TelvaVioLootLamyContext.items)
        {
            if (item is not ShotgunItem shotgun || !shotgun.isActiveAndEnabled || shotgun.isPocketed || shotgun.playerHeldBy == Player) continue;
            float distance = (shotgun.transform.position - Player.transform.position).sqrMagnitude;
            if (distance < shortest && Visible(shotgun.transform.position, shotgun.transform, 3f)) { gun = shotgun.GetInstanceID(); shortest = distance; }
        }
        selection.SawGun(gun, now);
    }

    /// <summary>
    /// Looks for another alive, controlled player within 1.5 m (2.25 squared) who is visible and
    /// facing the wearer, with a dot product above .55, about 57°. Only the first such player is
    /// taken.
    /// </summary>
    private bool Cheeky(float now)
    {
        int near = 0;
        if (StartOfRound.Instance && StartOfRound.Instance.allPlayerScripts != null)
            foreach (PlayerControllerB other in StartOfRound.Instance.allPlayerScripts)
            {
                if (!other || other == Player || other.isPlayerDead || !other.isPlayerControlled || (other.transform.position - Player.transform.position).sqrMagnitude > 2.25f) continue;
                Transform eye = other.playerEye;
                if (!eye || !Player.playerEye || !Visible(eye.position, other.transform, 2.5f) || Vector3.Dot(eye.forward, (Player.playerEye.position - eye.position).normalized) <= .55f) continue;
                near = other.GetInstanceID();
                break;
            }
        // Changing who is near, including leaving, restarts the dwell timer.
        if (near != nearKey) { nearKey = near; nearSince = now; }
        // After .8 s of the same onlooker, and once the cooldown has passed, this opens a 2 s
        // window and sets a 10 s cooldown. For example, someone arriving at t=5 triggers at t=5.9,
        // the window lasts until 7.9, and the next trigger can come at 15.9.
        if (near != 0 && now - nearSince > .8f && now >= nextCheeky) { cheekyUntil = now + 2f; nextCheeky = now + 10f; }
        return near != 0 && now < cheekyUntil;
    }

    private void Update()
    {
        // Skips work before Initialize, after the player is gone, or once ownership has moved away
        // from the recorded owner.
        if (!Player || mixer == null || Player.OwnerClientId != owner) return;
        float now = Time.unscaledTime;
        // A revived, reused wearer must not inherit the previous apparition's latched
        // death effects or an old inventory baseline. This lives in the ordinary
        // simulation path so replicated wearers are corrected too.
        if (wasDead && !Player.isPlayerDead)
        {
            // Runs on every client at the alive transition, so remote copies of a revived player
            // also drop latched state. hasSent=false forces an immediate publish on the owner.
            selection.Reset();
            loot?.Revived();
            health = Player.health; SeedInventory(); context = default; nextContext = 0f; hasSent = false;
            stunnedUntil = cheekyUntil = nextCheeky = 0f; nearKey = 0;
        }
        wasDead = Player.isPlayerDead;
        if (Player.IsOwner)
        {
            // Catches health loss that was not reported through Damage(); the baseline is updated
            // every frame so that each drop is seen once.
            if (Player.health < health && !Player.isPlayerDead) selection.Damage(now);
            health = Player.health;
            currentInventory.Clear();
            if (Player.ItemSlots != null)
                foreach (GrabbableObject item in Player.ItemSlots)
                    if (item)
                    {
                        int id = item.GetInstanceID();
                        currentInventory.Add(id);
                        // Only IDs absent from the last baseline fire pickup events. Because the
                        // baseline is replaced afterwards, an item that is dropped and picked up
                        // again fires again.
                        if (!inventory.Contains(id))
                        {
                            loot?.Pickup(item, now);
                            selection.PickedUp(item.scrapValue, now);
                            // For this character, picking up a shotgun is also reported as seeing
                            // that gun, with the extra flag set.
                            if (Character == "ShishiroBotan" && item is ShotgunItem) selection.SawGun(id, now, true);
                        }
                    }
            inventory.Clear(); foreach (int id in currentInventory) inventory.Add(id);

            if (now >= nextContext)
            {
                // Sampling every 0.1 s limits the enemy scans, raycasts and reflection. Between
                // samples the previous context fields carry over, while Stars, Hearts, Stunned,
                // Dead and Critical are still refreshed every frame below.
                nextContext = now + .1f;
                context.Common = new TelvaVioExpressionContext { EnemyNear = Danger(), Fear = StartOfRound.Instance && (StartOfRound.Instance.fearLevel > .01f || StartOfRound.Instance.fearLevelIncreasing), Dancing = Dancing() };
                context.Seated = Seated();
                context.ScaredFriend = Character == "ShishiroBotan" && ScaredFriend();
                context.Cheeky = Character == "YukihanaLamy" && Cheeky(now);
                if (Character == "ShishiroBotan") ObserveGun(now);
            }
        }
        else context = default;
        // Materialisation is already propagated with the actual item message; the
        // heart-memory window is a bounded two-second local behaviour and need not
        // travel through the rich facial packet. Ownership remains enforced above.
        loot?.Evaluate(now, Time.deltaTime);
        // loot exists only on the owner, so these flags are always false on other clients.
        context.Stars = loot != null && loot.Stars;
        context.Hearts = loot != null && loot.Heart;
        // Wearer-local only, lapsing a few seconds after each hit / near miss.
        context.Stunned = Player.IsOwner && (now < stunnedUntil || (HUDManager.Instance && HUDManager.Instance.flashFilter > .12f));
        // Critical holds when the game flags a critical injury or health is below 10.
        context.Common.Dead = Player.isPlayerDead;
        context.Common.Critical = Player.criticallyInjured || Player.health < 10;
        // Every client makes a local choice first. On non-owners it is replaced below when a valid
        // remote record exists, so it only applies when no such record is found.
        State = selection.Choose(Character, context, now);
        gazePlayerId = ulong.MaxValue; gazeWeight = 0f;
        // A remote record is adopted only while the player is alive and the record is not Dead.
        // Gaze is copied only for the Hearts reaction; otherwise it stays at the cleared values.
        if (!Player.IsOwner && TelvaVioExpressionNetwork.TryRecord(Player, Character, out TelvaVioExpressionRecord remote) && !Player.isPlayerDead && remote.Expression != TelvaVioExpression.Dead)
        {
            State = new TelvaVioFaceState { Expression = remote.Expression, Reaction = remote.Reaction, Strength = remote.Strength };
            if (State.Reaction == TelvaVioReaction.Hearts) { gazePlayerId = remote.GazePlayerId; gazeWeight = remote.GazeWeight; }
        }
        // Death overrides every other source, at full strength 255.
        if (Player.isPlayerDead) State = new TelvaVioFaceState(TelvaVioExpression.Dead, TelvaVioReaction.None, 255);
        if (loot != null)
        {
            // Only the current owner's material publishes hearts. The very short gaze
            // hold makes visible-screen-space switching stable when ownership changes.
            if (State.Reaction == TelvaVioReaction.Hearts) { gazePlayerId = loot.GazePlayerId; gazeWeight = loot.GazeWeight; }
            else loot.SuppressGaze();
        }
        // gazeChanged covers any state difference plus a new gaze target or a weight shift above
        // .01. expressionChanged reacts only to the expression or reaction.
        bool gazeChanged = !hasSent || !State.Same(sent) || gazePlayerId != sentGazeId || Mathf.Abs(gazeWeight - sentGaze) > .01f;
        bool expressionChanged = !hasSent || State.Expression != sent.Expression || State.Reaction != sent.Reaction;
        // Only the replicated owner publishes, even though every client can
        // locally reproduce the same public evidence above for render-only trackers.
        if (Player.IsOwner && (expressionChanged || (gazeChanged && now >= nextPublish) || now >= nextHeartbeat))
        {
            // An expression or reaction change publishes immediately. Other changes, such as
            // strength or gaze, publish at most once per 0.1 s, and an unchanged state is resent
            // every 2 s as a heartbeat.
            TelvaVioExpressionNetwork.Publish(Player, Character, State, gazePlayerId, gazeWeight);
            sent = State; hasSent = true; sentGaze = gazeWeight; sentGazeId = gazePlayerId; nextHeartbeat = now + 2f; nextPublish = now + .1f;
        }
    }

    private void LateUpdate()
    {
        if (!Player || mixer == null || Player.OwnerClientId != owner) return;
        // Repeated here so the mixer always renders death, even if State was set differently
        // earlier in the frame.
        if (Player.isPlayerDead) { State = new TelvaVioFaceState(TelvaVioExpression.Dead, TelvaVioReaction.None, 255); gazeWeight = 0f; }
        // Match the vanilla head's physical release for the brief shock/expiry windows,
        // while still unconditionally clearing for death.
        if (outfit) outfit.AutomaticEars = State.Expression == TelvaVioExpression.Dead || State.Reaction == TelvaVioReaction.Critical || State.Reaction == TelvaVioReaction.Stunned;
        float dt = Time.deltaTime;
        // Begin receives dt by reference and decides whether the mixer steps this frame.
        if (visualBudget.Begin(this, ref dt, out _)) mixer.Step(Character, State, dt, false);
    }

    /// <summary>
    /// direction defaults to the baseline; only the Hearts reaction can redirect it, through the
    /// loot gaze helper.
    /// </summary>
    internal bool EyeDirection(Vector3 origin, Vector3 baseline, out Vector3 direction)
    { direction = baseline; return State.Reaction == TelvaVioReaction.Hearts && TelvaVioLootLamyContext.Gaze(Player, gazePlayerId, gazeWeight, origin, baseline, out direction); }

    private void OnDestroy() { if (Player && Players.TryGetValue(Player, out TelvaVioReactionFace current) && current == this) Players.Remove(Player); }
    internal static void Clear() => Players.Clear();
}
/// <summary>
/// Relays face states over a named custom message. Every message is a fixed 38-byte record, and its
/// kind byte selects between a state, a snapshot request and an owner removal. The server is the
/// single point that accepts and fans out records.
/// </summary>
internal static class TelvaVioExpressionNetwork
{
    private const string Channel = "GarneNex.TelvaVio.Expressions2";
    private const byte Version = 2, State = 0, SnapshotRequest = 1, OwnerRemoved = 2;
    /// <summary>
    /// 1 version + 1 kind + 8 player + 8 owner + 1 character + 1 expression + 4 revision + 1
    /// reaction + 1 strength + 8 gaze player + 4 gaze weight = 38 bytes. Send and Receive must keep
    /// this exact order.
    /// </summary>
    const int Bytes = 38;

    static readonly TelvaVioExpressionStore store = new TelvaVioExpressionStore();
    static NetworkManager manager;
    static StartOfRound round;
    static float nextCheck;


    /// <summary>
    /// Matches on playerClientId, the slot identity, not OwnerClientId; null when no round is
    /// loaded.
    /// </summary>
    private static PlayerControllerB Player(ulong id)
    {
        if (!StartOfRound.Instance || StartOfRound.Instance.allPlayerScripts == null) return null;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            if (player && player.playerClientId == id) return player;
        return null;
    }

    internal static void Tick()
    {
        // A new StartOfRound instance discards the old registration and store.
        if (round != StartOfRound.Instance) { Clear(); round = StartOfRound.Instance; nextCheck = 0f; }
        if (UnityEngine.Time.unscaledTime < nextCheck) return;
        nextCheck = UnityEngine.Time.unscaledTime + .25f;
        NetworkManager m = NetworkManager.Singleton;
        // Checked every 0.25 s; a manager that is unchanged and still listening needs nothing.
        // Otherwise the old handlers are removed and the new manager is registered once.
        if (m == manager && m && m.IsListening) return;
        Clear();
        if (!m || !m.IsListening || m.CustomMessagingManager == null) return;
        manager = m;
        manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
        manager.OnClientConnectedCallback += Connected;
        manager.OnClientDisconnectCallback += Disconnected;
        // A client that has just registered asks the server for every current record.
        if (!manager.IsServer) Send(SnapshotRequest, default, NetworkManager.ServerClientId);
    }

    /// <summary>
    /// New remote clients receive a full snapshot from the server; the host shares the server's own
    /// store.
    /// </summary>
    private static void Connected(ulong client) { if (manager && manager.IsServer && client != NetworkManager.ServerClientId) Snapshot(client); }

    private static void Disconnected(ulong client)
    {
        store.RemoveOwner(client); TelvaVioLootLamyContext.RemoveOwner(client);
        // The server tells each remaining remote client to drop the departed owner's records.
        if (manager && manager.IsServer) foreach (ulong other in manager.ConnectedClientsIds) if (other != NetworkManager.ServerClientId && other != client) Send(OwnerRemoved, new TelvaVioExpressionRecord { Owner = client }, other);
    }

    private static void Receive(ulong sender, FastBufferReader reader)
    {
        // Messages shorter than 38 bytes are dropped. All fields are read before the version check
        // because the layout is fixed.
        if (!manager || !reader.TryBeginRead(Bytes)) return;
        reader.ReadValueSafe(out byte version); reader.ReadValueSafe(out byte kind); reader.ReadValueSafe(out ulong player);
        reader.ReadValueSafe(out ulong owner); reader.ReadValueSafe(out byte character); reader.ReadValueSafe(out byte expression);
        reader.ReadValueSafe(out uint revision); reader.ReadValueSafe(out byte reaction); reader.ReadValueSafe(out byte strength);
        reader.ReadValueSafe(out ulong gazePlayer); reader.ReadValueSafe(out float gazeWeight);
        if (version != Version) return;
        // Snapshots are sent only to senders the server knows as connected clients.
        if (kind == SnapshotRequest) { if (manager.IsServer && manager.ConnectedClients.ContainsKey(sender)) Snapshot(sender); return; }
        // Clients accept owner removals only from the server.
        if (kind == OwnerRemoved) { if (!manager.IsServer && sender == NetworkManager.ServerClientId) { store.RemoveOwner(owner); TelvaVioLootLamyContext.RemoveOwner(owner); } return; }
        if (kind != State) return;
        var record = new TelvaVioExpressionRecord { PlayerId = player, Owner = owner, Character = character, Expression = (TelvaVioExpression)expression,
            Revision = revision, Reaction = (TelvaVioReaction)reaction, Strength = strength, GazePlayerId = gazePlayer, GazeWeight = gazeWeight };
        PlayerControllerB ownerPlayer = Player(player);
        // Rejects records for an unknown player. With a positive gaze weight, it also rejects a
        // gaze target that is unknown or equal to the player itself.
        if (!ownerPlayer || gazeWeight > 0f && (!Player(gazePlayer) || gazePlayer == player)) return;
        // The server passes the actual sender and the player's current owner to the store; only
        // accepted records are rebroadcast, including back to the sender.
        if (manager.IsServer) { if (!store.Accept(sender, ownerPlayer.OwnerClientId, record, UnityEngine.Time.unscaledTime)) return; Broadcast(record); return; }
        // Clients take state only when the server relays it.
        if (sender == NetworkManager.ServerClientId) store.Accept(owner, ownerPlayer.OwnerClientId, record, UnityEngine.Time.unscaledTime);
    }

    private static void Send(byte kind, TelvaVioExpressionRecord record, ulong recipient)
    {
        if (!manager || !manager.IsListening || manager.CustomMessagingManager == null) return;
        using var writer = new FastBufferWriter(Bytes, Unity.Collections.Allocator.Temp);
        byte version = Version, expression = (byte)record.Expression, reaction = (byte)record.Reaction;
        writer.WriteValueSafe(ref version); writer.WriteValueSafe(ref kind); writer.WriteValueSafe(ref record.PlayerId); writer.WriteValueSafe(ref record.Owner);
        writer.WriteValueSafe(ref record.Character); writer.WriteValueSafe(ref expression); writer.WriteValueSafe(ref record.Revision); writer.WriteValueSafe(ref reaction);
        writer.WriteValueSafe(ref record.Strength); writer.WriteValueSafe(ref record.GazePlayerId); writer.WriteValueSafe(ref record.GazeWeight);
        // ReliableSequenced delivery keeps the order of each sender's updates.
        manager.CustomMessagingManager.SendNamedMessage(Channel, recipient, writer, NetworkDelivery.ReliableSequenced);
    }

    private static void Broadcast(TelvaVioExpressionRecord record)
    { foreach (ulong client in manager.ConnectedClientsIds) if (client != NetworkManager.ServerClientId) Send(State, record, client); }

    private static void Snapshot(ulong client)
    { foreach (TelvaVioExpressionRecord record in store.Snapshot(UnityEngine.Time.unscaledTime)) Send(State, record, client); }

    internal static bool TryRecord(PlayerControllerB player, string character, out TelvaVioExpressionRecord value)
    {
        // The stored record must pass the store's time-based lookup and still belong to the
        // player's current owner. Its character byte must also index the same character ID as this
        // face.
        if (!store.TryGet(player.playerClientId, UnityEngine.Time.unscaledTime, out value) || value.Owner != player.OwnerClientId) return false;
        return value.Character < Plugin.Ids.Length && Plugin.Ids[value.Character] == character;
    }

    internal static void Publish(PlayerControllerB player, string character, TelvaVioFaceState state, ulong gazePlayer, float gazeWeight)
    {
        Tick();
        if (!player || !player.IsOwner) return;
        // Characters missing from Plugin.Ids are never published.
        int index = Array.IndexOf(Plugin.Ids, character); if (index < 0) return;
        var record = new TelvaVioExpressionRecord { PlayerId = player.playerClientId, Owner = player.OwnerClientId, Character = (byte)index,
            Expression = state.Expression, Reaction = state.Reaction, Strength = state.Strength,
            Revision = store.NextRevision(player.playerClientId, player.OwnerClientId), GazePlayerId = gazePlayer, GazeWeight = gazeWeight };
        // The owner records its own state through the same store first; the revision comes from
        // that store as well. The record then goes to every client from the host, or to the server
        // from a client.
        if (!store.Accept(player.OwnerClientId, player.OwnerClientId, record, UnityEngine.Time.unscaledTime) || !manager) return;
        if (manager.IsServer) Broadcast(record); else Send(State, record, NetworkManager.ServerClientId);
    }

    internal static void Clear()
    {
        // Unhooks the callbacks and the channel before the manager reference is dropped, so a
        // later Tick can register cleanly.
        if (manager)
        {
            manager.OnClientConnectedCallback -= Connected;
            manager.OnClientDisconnectCallback -= Disconnected;
            manager.CustomMessagingManager?.UnregisterNamedMessageHandler(Channel);
        }
        manager = null;
        store.Clear();
    }
}
