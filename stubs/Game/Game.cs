// Stand-in for the game's own classes (its Assembly-CSharp) and Dissonance's VoicePlayerState: plain
// data holders with the few behaviours the plugin observes (damage, death, suit switching, shotgun
// hits on the local player, stun grenade flashes). The host's part builds the objects and sets fields.
// Methods the plugin patches are NoInlining and have a single overload.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        /// <summary>
        /// Dissonance declares Amplitude and IsSpeaking as read-only abstract properties filled by
        /// its own voice pipeline; here they are plain settable values that only the host's part
        /// changes.
        /// </summary>
        public float Amplitude { get; set; }
        public bool IsSpeaking { get; set; }
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public int health = 100;
        public bool isPlayerDead, isPlayerControlled, criticallyInjured;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isTypingChat, inTerminalMenu;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public Transform playerEye;
        public bool performingEmote;
        public Animator playerBodyAnimator;
        public bool isClimbingLadder, inVehicleAnimation, inSpecialInteractAnimation;
        public InteractTrigger currentTriggerInAnimationWith;
        public bool isInHangarShipRoom, isInsideFactory;
        public int currentSuitID;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Transform playerModelArmsMetarig;
        public VoicePlayerState voicePlayerState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber)
        {
            if (isPlayerDead || damageNumber <= 0) return;
            health = Math.Max(0, health - damageNumber);
            if (health == 0) KillPlayer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerFromOtherClientClientRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit, int newHealthAmount)
            => DamagePlayer(damageAmount);

        public void KillPlayer() { health = 0; isPlayerDead = true; }
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public float fearLevel;
    public bool fearLevelIncreasing;
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11;
    public UnlockablesList unlockablesList;
    public bool inShipPhase = true;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public float flashFilter;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }
    /// <summary>A flash fades over about two seconds.</summary>
    private void Update() => flashFilter = Mathf.Max(0f, flashFilter - Time.deltaTime * .5f);
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public int currentBehaviourStateIndex;
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSuit(int suitId) { }
}

public class Item : UnityEngine.Object
{
    public bool isScrap;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isHeld, isPocketed, isHeldByEnemy, isInShipRoom;
    public PlayerControllerB playerHeldBy;
}

public class BeltBagItem : GrabbableObject { }

public class ShotgunItem : GrabbableObject
{
    /// <summary>Hits the local player in front of the barrel within 15 m and 30 degrees.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        var local = StartOfRound.Instance ? StartOfRound.Instance.localPlayerController : null;
        if (!local || local == playerHeldBy || local.isPlayerDead) return;
        var toPlayer = local.transform.position + Vector3.up - shotgunPosition;
        if (toPlayer.magnitude <= 15f && Vector3.Angle(shotgunForward, toPlayer) <= 30f) local.DamagePlayer(40);
    }
}

public class StunGrenadeItem : GrabbableObject
{
    /// <summary>Flashes the local player: full severity at the blast, none beyond 15 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StunExplosion(Vector3 explosionPosition, float flashSeverityMultiplier)
    {
        var local = StartOfRound.Instance ? StartOfRound.Instance.localPlayerController : null;
        if (!local || !HUDManager.Instance) return;
        var distance = Vector3.Distance(local.transform.position, explosionPosition);
        HUDManager.Instance.flashFilter = Mathf.Max(HUDManager.Instance.flashFilter,
            Mathf.Clamp01(flashSeverityMultiplier * (1f - distance / 15f)));
    }
}

public class InteractTrigger : MonoBehaviour
{
    public bool isLadder;
    public string animationString = "";
    public Transform ladderHorizontalPosition, bottomOfLadderPosition, topOfLadderPosition;
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
}

public class UnlockablesList : UnityEngine.Object
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableSuit : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true) => player.currentSuitID = suitID;
}
