/*
 * Builds a simulated round: a StartOfRound whose unlockables list holds the Suits names in order,
 * four players with eyes, cameras, body animators and skinned first-person arm rigs, and a
 * NetworkManager started as host or client. After construction the caller loads the plugin, calls
 * Step once per frame and passes typed lines to Execute, which splits them and dispatches through
 * Apply to change players, spawn items, enemies, ladders and chairs, or print a line from Show.
 * MarkControlled is hooked to the start of every engine frame to refresh which players are
 * controlled and which is local. Close removes that hook and clears the plugin, network and shared
 * static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Dissonance;
using GameNetcodeStuff;
using ModelReplacement;
using TorteRo;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example;

/// <summary>
/// The game's part: the round with four players and a suit rack, the network, the plugin loaded
/// through the Chainloader, and the commands a person types.
/// </summary>
public sealed class World
{
    public const float FrameSeconds = .02f;
    /// <summary>
    /// A suit's index in this array is its suit ID, because the constructor adds them to the
    /// unlockables list in this order; the suit command and Show map between names and IDs through
    /// it.
    /// </summary>
    public static readonly string[] Suits =
        { "Default", "Orange suit", "Green suit", "Momosuzu Nene", "Omaru Polka", "Shishiro Botan", "Yukihana Lamy", "Pajama suit" };

    public readonly PlayerControllerB[] Players = new PlayerControllerB[4];
    public readonly StartOfRound Round;
    public readonly NetworkManager Network;
    public BaseUnityPlugin Plugin { get; private set; }
    /// <summary>
    /// Seconds left before Program takes more commands; the wait command sets it and Program, not
    /// Step, counts it down by FrameSeconds per frame.
    /// </summary>
    public float Waiting;
    private readonly TextWriter output;
    private readonly bool solo;
    /// <summary>
    /// Callbacks a command queues to run once after the next engine frame; Step takes and clears it
    /// before invoking, so a callback that queues another makes it wait for the following frame.
    /// </summary>
    private Action afterFrame;

    /// <summary>mode: solo, host or client; port: loopback TCP port of the host.</summary>
    public World(string mode, int port, string gameFolder, TextWriter output)
    {
        this.output = output;
        // Set before the plugin loads, because BaseUnityPlugin builds its config path from
        // Paths.ConfigPath, so the plugin's .cfg lands under GAME_FOLDER/BepInEx/config.
        Paths.GameRootPath = gameFolder;
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        Round.unlockablesList = new UnlockablesList();
        foreach (var suit in Suits) Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = suit });
        // Players are built before allPlayerScripts is assigned, so the round sees all four from
        // the start; player N gets client ID N.
        for (var i = 0; i < Players.Length; i++) Players[i] = BuildPlayer(i);
        Round.allPlayerScripts = Players;
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // Program has already checked that the port fits a ushort, so this cast keeps the value.
        Network.Port = (ushort)port;
        // Solo play is a host with no clients, as in the game; its four players are all present.
        solo = mode == "solo";
        // Solo and host both call StartHost; a false result from either start throws instead of
        // running a round with no network.
        if (!(mode == "client" ? Network.StartClient() : Network.StartHost()))
            throw new InvalidOperationException("The network did not start on port " + port + ".");
        // Hooked for every frame and also run once now, so the local player and cameras are set
        // before LoadPlugin.
        EngineLoop.FrameStarted += MarkControlled;
        MarkControlled();
    }

    /// <summary>Loads the plugin as BepInEx would, with stand-in entries for its two hard dependencies.</summary>
    public BaseUnityPlugin LoadPlugin(bool withDependencies = true)
    {
        // With dependencies left out, the Chainloader finds the hard dependencies missing, logs an
        // error and returns null, so Plugin ends up null.
        if (withDependencies)
            foreach (var guid in new[] { "meow.ModelReplacementAPI", "x753.More_Suits" })
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
        return Plugin = Chainloader.LoadPlugin(typeof(TorteRo.Plugin));
    }

    /// <summary>Ends the session: the plugin unloads, the network stops and the scene empties.</summary>
    public void Close()
    {
        EngineLoop.FrameStarted -= MarkControlled;
        // Unity's bool conversion is false for a null or destroyed object, so this is skipped when
        // the plugin failed to load.
        if (Plugin) UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
        if (Network.IsListening) Network.Shutdown();
        EngineLoop.Reset();
        Chainloader.PluginInfos.Clear();
        ModelReplacementAPI.Reset();
    }

    // Player N belongs to client N; the players of connected clients are controlled, and in solo
    // all four are present.
    private void MarkControlled()
    {
        foreach (var p in Players)
            p.isPlayerControlled = solo || Network.ConnectedClientsIds.Contains(p.playerClientId);
        // A local client ID above 3 is clamped to the last player, so a fifth client (ID 4) takes
        // over player 3's view.
        var local = Players[(int)Math.Min(Network.LocalClientId, 3)];
        Round.localPlayerController = local;
        // Only the local player's camera stays enabled, so exactly one gameplay camera renders.
        foreach (var p in Players) p.gameplayCamera.enabled = p == local;
    }

    private PlayerControllerB BuildPlayer(int index)
    {
        var go = new GameObject("Player " + index);
        // Players stand 2 m apart along x, from 0 to 6.
        go.transform.position = new Vector3(index * 2f, 0f, 0f);
        var player = go.AddComponent<PlayerControllerB>();
        player.playerClientId = (ulong)index;
        player.OwnerClientId = (ulong)index;
        player.voicePlayerState = new VoicePlayerState();
        player.quickMenuManager = go.AddComponent<QuickMenuManager>();
        player.playerEye = Child(go.transform, "PlayerEye", new Vector3(0f, 1.6f, 0f));
        player.gameplayCamera = Child(player.playerEye, "MainCamera", Vector3.zero).gameObject.AddComponent<Camera>();
        player.playerBodyAnimator = Child(go.transform, "ScavengerModel", Vector3.zero).gameObject.AddComponent<Animator>();
        // The first-person arms: a metarig below the camera and a renderer skinned to its bones.
        var rig = Child(player.gameplayCamera.transform, "metarig", new Vector3(0f, -.2f, .1f));
        var bones = new List<Transform>();
        // x is -1 for the left arm and 1 for the right, mirroring every x offset across the
        // camera.
        foreach (var (side, x) in new[] { ("L", -1f), ("R", 1f) })
        {
            var shoulder = Child(rig, "shoulder." + side, new Vector3(.05f * x, 0f, 0f));
            var upper = Child(shoulder, "arm." + side + "_upper", new Vector3(.1f * x, 0f, 0f));
            var lower = Child(upper, "arm." + side + "_lower", new Vector3(.25f * x, 0f, 0f));
            var hand = Child(lower, "hand." + side, new Vector3(.25f * x, 0f, 0f));
            bones.AddRange(new[] { shoulder, upper, lower, hand });
            // Base offsets of the five fingers from the hand; only the x part is mirrored per
            // side.
            var bases = new[] { new Vector3(.03f, -.01f, .04f), new Vector3(.08f, 0f, .03f), new Vector3(.085f, 0f, .01f), new Vector3(.08f, 0f, -.01f), new Vector3(.07f, 0f, -.03f) };
            // Each finger gets two bones, so a side has 4 arm bones plus 10 finger bones, 28 bones
            // in all, listed shoulder, upper, lower, hand, then each finger's base and tip.
            for (var f = 0; f < 5; f++)
            {
                var finger = Child(hand, "finger" + (f + 1) + "." + side, new Vector3(bases[f].x * x, bases[f].y, bases[f].z));
                bones.Add(finger);
                bones.Add(Child(finger, "finger" + (f + 1) + "." + side + ".001", new Vector3(.03f * x, 0f, 0f)));
            }
        }
        var arms = Child(player.gameplayCamera.transform, "ScavengerModelArms", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        arms.bones = bones.ToArray();
        // Each bindpose is that bone's world-to-local matrix times the renderer's local-to-world
        // matrix, so the pose at build time is the rest pose; the mesh carries only a name and
        // these bindposes, indexed like bones.
        arms.sharedMesh = new Mesh { name = "arms", bindposes = bones.Select(b => b.worldToLocalMatrix * arms.transform.localToWorldMatrix).ToArray() };
        player.thisPlayerModelArms = arms;
        player.playerModelArmsMetarig = rig;
        return player;
    }

    private static Transform Child(Transform parent, string name, Vector3 local)
    {
        var t = new GameObject(name).transform;
        // Passing false keeps the new transform's local values, so the localPosition set next is
        // relative to the parent.
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    /// <summary>Runs one frame of 0.02 s.</summary>
    public void Step()
    {
        // The engine frame runs first, so a queued callback sees what that frame changed.
        EngineLoop.Frame(FrameSeconds);
        var then = afterFrame;
        afterFrame = null;
        then?.Invoke();
    }

    /// <summary>
    /// Runs seconds / FrameSeconds frames, rounded to the nearest whole number: Run(1) is 50
    /// frames.
    /// </summary>
    public void Run(float seconds) { for (var i = 0; i < Mathf.RoundToInt(seconds / FrameSeconds); i++) Step(); }

    /// <summary>Applies one command line; a bad one prints an error and changes nothing.</summary>
    public bool Execute(string line)
    {
        // Splits on single spaces and drops empty pieces, so extra spaces are ignored; a blank
        // line returns true and does nothing.
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return true;
        try { return Apply(a); }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or OverflowException)
        {
            output.WriteLine("error: " + line.Trim() + ": " + e.Message);
            return true;
        }
    }

    /// <summary>
    /// The invariant culture means a decimal point is always read as a dot.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private PlayerControllerB P(string s)
    {
        var i = int.Parse(s, CultureInfo.InvariantCulture);
        // Player numbers run 0 to 3; an out-of-range number is reported through Execute as an
        // error.
        if (i < 0 || i >= Players.Length) throw new ArgumentException("no player " + s);
        return Players[i];
    }

    private bool Apply(string[] a)
    {
        // Joins the remaining tokens with single spaces, so names that contain spaces can be typed
        // as they are.
        string Rest(int from) => string.Join(" ", a.Skip(from));
        bool On(string s) => s == "on" ? true : s == "off" ? false : throw new ArgumentException("say on or off");
        switch (a[0])
        {
            case "quit": return false;
            case "wait": Waiting = F(a[1]); break;
            case "suit":
                var player = P(a[1]);
                // Matched case-insensitively, so "suit 1 orange suit" selects index 1.
                var suit = Array.FindIndex(Suits, s => s.Equals(Rest(2), StringComparison.OrdinalIgnoreCase));
                if (suit < 0) throw new ArgumentException("no suit named " + Rest(2));
                UnlockableSuit.SwitchSuitForPlayer(player, suit);
                break;
            // The key name is parsed without regard to case.
            case "key": Keyboard.current.Press(Enum.Parse<Key>(a[1], true)); break;
            case "damage": P(a[1]).DamagePlayer(int.Parse(a[2])); break;
            case "hit":
                var victim = P(a[1]);
                // Arguments are victim, attacker and amount; the last value is the victim's
                // current health minus the amount, e.g. 100 - 30 = 70.
                victim.DamagePlayerFromOtherClientClientRpc(int.Parse(a[3]), victim.transform.forward, (int)P(a[2]).playerClientId, victim.health - int.Parse(a[3]));
                break;
            case "shoot":
                var shooter = P(a[1]);
                // Reuses a shotgun already under the shooter; otherwise spawns one at the
                // shooter's position.
                var gun = shooter.GetComponentInChildren<ShotgunItem>() ?? Item<ShotgunItem>("Shotgun", 0, shooter.transform.position);
                // Keeps the gun's world position while parenting it, then fires from the eye along
                // the body's forward.
                gun.transform.SetParent(shooter.transform, true);
                gun.isHeld = true; gun.playerHeldBy = shooter;
                gun.ShootGun(shooter.playerEye.position, shooter.transform.forward);
                break;
            // Always centred on the local player, whichever player typed it.
            case "stun": StunGrenadeItem.StunExplosion(Round.localPlayerController.transform.position, F(a[1])); break;
            case "kill": P(a[1]).KillPlayer(); break;
            // Revive resets only the dead flag and health to 100.
            case "revive": var revived = P(a[1]); revived.isPlayerDead = false; revived.health = 100; break;
            case "move":
                var mover = P(a[1]);
                mover.transform.position = new Vector3(F(a[2]), F(a[3]), F(a[4]));
                // An optional sixth token turns the player about the vertical axis, in degrees.
                if (a.Length > 5) mover.transform.rotation = Quaternion.Euler(0f, F(a[5]), 0f);
                break;
            case "enemy":
                var enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
                enemy.transform.position = new Vector3(F(a[1]), 0f, F(a[2]));
                // An optional third argument gives the enemy a player to move towards.
                if (a.Length > 3) { enemy.targetPlayer = P(a[3]); enemy.movingTowardsTargetPlayer = true; }
                break;
            case "scrap":
                // Scrap sits at height 0.5 and counts as scrap only when its value is above 0; a
                // fifth token of "ship" marks it as inside the ship room.
                var scrap = Item<GrabbableObject>("Scrap", int.Parse(a[1]), new Vector3(F(a[2]), .5f, F(a[3])));
                scrap.isInShipRoom = a.Length > 4 && a[4] == "ship";
                break;
            case "gun": Item<ShotgunItem>("Shotgun", 0, new Vector3(F(a[1]), .5f, F(a[2]))); break;
            case "pickup": Pickup(P(a[1])); break;
            case "ladder":
                var climber = P(a[1]);
                // Any word but off enables climbing, and that word is then read as the ladder's x.
                climber.isClimbingLadder = a[2] != "off";
                climber.currentTriggerInAnimationWith = climber.isClimbingLadder ? Ladder(F(a[2]), F(a[3])) : null;
                // The player is moved onto the ladder's x and z but keeps its height.
                if (climber.isClimbingLadder) climber.transform.position = new Vector3(F(a[2]), climber.transform.position.y, F(a[3]));
                break;
            case "emote":
                var dancer = P(a[1]);
                dancer.performingEmote = On(a[2]);
                // Layer 1 of the body animator plays the emote or returns to Idle.
                dancer.playerBodyAnimator.Play(dancer.performingEmote ? "Emotes.Emote1" : "Idle", 1);
                break;
            case "sit":
                var sitter = P(a[1]);
                sitter.inSpecialInteractAnimation = On(a[2]);
                sitter.currentTriggerInAnimationWith = sitter.inSpecialInteractAnimation ? Chair() : null;
                break;
            case "talk":
                var talker = P(a[1]);
                talker.voicePlayerState.Amplitude = F(a[2]);
                // A player counts as speaking exactly when the typed amplitude is above 0.
                talker.voicePlayerState.IsSpeaking = talker.voicePlayerState.Amplitude > 0f;
                break;
            case "masked":
                var mimicked = P(a[1]);
                // Reuses the masked enemy already mimicking this player; only when none exists is
                // one made 4 m in front of the player.
                var masked = UnityEngine.Object.FindObjectsByType<MaskedPlayerEnemy>(FindObjectsSortMode.None).FirstOrDefault(m => m.mimickingPlayer == mimicked);
                if (!masked)
                {
                    masked = new GameObject("Masked").AddComponent<MaskedPlayerEnemy>();
                    masked.transform.position = mimicked.transform.position + mimicked.transform.forward * 4f;
                    masked.mimickingPlayer = mimicked;
                }
                // The enemy takes the player's current suit each time the command runs, not only
                // when it is created.
                masked.SetSuit(mimicked.currentSuitID);
                // A replaced copy goes during the next frame, so what the enemy shows is read once that frame has ended.
                afterFrame += () =>
                {
                    // Only outfit states on direct children of the enemy count, and the last one
                    // in hierarchy order is reported.
                    var shown = masked.GetComponentsInChildren<TelvaVioOutfitState>().LastOrDefault(o => o.transform.parent == masked.transform);
                    output.WriteLine($"masked enemy of P{mimicked.playerClientId} shows {(shown ? shown.name + " mask=" + shown.AlternateMask : "its own suit")}");
                };
                break;
            // Sets a public field of the player by name from the rest of the line, e.g. "set 2
            // health 40".
            case "set": SetField(P(a[1]), a[2], Rest(3)); break;
            case "world":
                // A name that StartOfRound declares publicly is set on the round; any other name
                // goes to HUDManager.Instance.
                object target = typeof(StartOfRound).GetField(a[1]) != null ? Round : HUDManager.Instance;
                SetField(target, a[1], Rest(2));
                break;
            case "show": output.WriteLine(Show(P(a[1]))); break;
            default: throw new ArgumentException("unknown command");
        }
        return true;
    }

    private static void SetField(object target, string name, string text)
    {
        // Only public instance fields are found; an unknown name gives an ArgumentException that
        // Execute reports.
        var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public) ?? throw new ArgumentException("no field " + name);
        // The text is converted with the invariant culture to the field's type, so "40" becomes an
        // int for an int field.
        field.SetValue(target, Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture));
    }

    private static T Item<T>(string name, int value, Vector3 position) where T : GrabbableObject
    {
        var item = new GameObject(name).AddComponent<T>();
        item.transform.position = position;
        item.scrapValue = value;
        // Every item gets its own Item properties, with isScrap true only for a positive value, so
        // a gun made with value 0 is not scrap.
        item.itemProperties = new Item { isScrap = value > 0 };
        return item;
    }

    private static void Pickup(PlayerControllerB player)
    {
        // Picks the nearest item not already held, compared by squared distance.
        var item = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
            .Where(i => !i.isHeld).OrderBy(i => (i.transform.position - player.transform.position).sqrMagnitude).FirstOrDefault();
        // The first empty slot is used; a full inventory or no free item gives an
        // ArgumentException that Execute reports.
        var slot = Array.FindIndex(player.ItemSlots, s => !s);
        if (!item || slot < 0) throw new ArgumentException("nothing to pick up");
        player.ItemSlots[slot] = item;
        player.currentItemSlot = slot;
        player.currentlyHeldObjectServer = item;
        item.isHeld = true; item.playerHeldBy = player;
        item.transform.SetParent(player.transform, true);
    }

    private static InteractTrigger Ladder(float x, float z)
    {
        var ladder = UnityEngine.Object.FindObjectsByType<InteractTrigger>(FindObjectsSortMode.None)
            .FirstOrDefault(t => t.isLadder && t.ladderHorizontalPosition.position == new Vector3(x, 0f, z));
        if (ladder) return ladder;
        ladder = new GameObject("Ladder").AddComponent<InteractTrigger>();
        ladder.isLadder = true;
        ladder.transform.position = new Vector3(x, 0f, z);
        // The bottom and horizontal reference are both the ladder's own transform; the top is a
        // child 10 m higher.
        ladder.ladderHorizontalPosition = ladder.bottomOfLadderPosition = ladder.transform;
        ladder.topOfLadderPosition = Child(ladder.transform, "Top", new Vector3(0f, 10f, 0f));
        return ladder;
    }

    private static InteractTrigger Chair()
    {
        // The single chair is found by its name, so every sit command shares it.
        var chair = UnityEngine.Object.FindObjectsByType<InteractTrigger>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == "Chair");
        if (chair) return chair;
        chair = new GameObject("Chair").AddComponent<InteractTrigger>();
        chair.animationString = "SitDown";
        return chair;
    }

    /// <summary>One line of what a wearer shows.</summary>
    public string Show(PlayerControllerB player)
    {
        var i = player.currentSuitID;
        // A suit ID outside the Suits range prints as ?.
        var line = $"P{player.playerClientId} suit={(i >= 0 && i < Suits.Length ? Suits[i] : "?")} health={player.health}";
        var body = player.GetComponent<TelvaVioBody>();
        // Players without a TelvaVioBody or without a replacement model stop after suit and
        // health.
        if (!body || !body.replacementModel) return line + " body=none";
        var model = body.replacementModel;
        var face = model.GetComponent<TelvaVioReactionFace>();
        var state = face ? face.State : default;
        TelvaVioRuntimeMembers.TryRead(face, "gazeWeight", out float gaze);
        var asset = TorteRo.Plugin.Models[body.CharacterId].GetComponent<Animator>();
        var animator = model.GetComponent<Animator>();
        // Angle in degrees between a bone's local rotation on the model and the same bone on the
        // loaded asset; head is the sum of the head and neck angles.
        float Turn(HumanBodyBones b) => Quaternion.Angle(animator.GetBoneTransform(b).localRotation, asset.GetBoneTransform(b).localRotation);
        var renderer = model.transform.Find("Body").GetComponent<SkinnedMeshRenderer>();
        // Lists only blend shapes weighted above 0.5, each rounded to a whole number.
        var shapes = Enumerable.Range(0, renderer.sharedMesh.blendShapeCount).Where(s => renderer.GetBlendShapeWeight(s) > .5f)
            .Select(s => renderer.sharedMesh.GetBlendShapeName(s) + "=" + Mathf.RoundToInt(renderer.GetBlendShapeWeight(s)));
        var attention = TelvaVioAttention.Target(player, out var point, out var kind) ? kind + "@" + point : "none";
        var view = body.replacementViewModel ? body.replacementViewModel.GetComponent<TelvaVioViewModelPose>() : null;
        // The view model, shadow and lighting parts are optional and print none, 0 or -1 when
        // absent; the outfit state, LOD, secondary motion and Body renderer are read without a
        // check, so show expects the model to have them.
        var shadow = body.replacementModelShadow ? body.replacementModelShadow.GetComponent<TelvaVioShadowPose>() : null;
        var lighting = model.GetComponent<TelvaVioAdaptiveLighting>();
        // The first bone of the first chain; its angle from identity is printed as chain.
        var chain = model.GetComponent<TelvaVioSecondaryMotion>().chains[0].bones[0];
        return line + $" expr={state.Expression} reaction={state.Reaction} strength={state.Strength}"
            + $" mask={model.GetComponent<TelvaVioOutfitState>().AlternateMask} stars={state.Reaction == TelvaVioReaction.Stars}"
            + $" hearts={state.Reaction == TelvaVioReaction.Hearts} gaze={attention} weight={gaze:F2}"
            + $" head={Turn(HumanBodyBones.Head) + Turn(HumanBodyBones.Neck):F1} eyes={Turn(HumanBodyBones.LeftEye):F1}"
            + $" lod={model.GetComponent<GarneNexLod>().Tier} face=[{string.Join(",", shapes)}]"
            + $" view={(view ? view.BindingStatus : "none")} shadow={(shadow ? shadow.CopiedBones : 0)}"
            + $" light={(lighting ? lighting.Context : -1)} chain={Quaternion.Angle(chain.localRotation, Quaternion.identity):F1}";
    }
}
