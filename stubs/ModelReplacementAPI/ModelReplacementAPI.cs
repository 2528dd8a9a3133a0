// Stand-in for ModelReplacementAPI (assembly version 2.4.20.0): suits registered by unlockable name
// give each player wearing them a body component, which instantiates the replacement model under the
// player, a shadow copy and, for the owner, a first-person view model; each frame it places them at
// the player and carries the held item; on death it loads the corpse model. Methods the plugin
// patches are NoInlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement;

public static class ModelReplacementAPI
{
    private static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
    private static bool hooked;

    public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementClass)
    {
        suits[suitNameToReplace] = bodyReplacementClass;
        if (!hooked) { hooked = true; EngineLoop.FrameStarted += Apply; }
    }

    /// <summary>Stand-in only: forgets every registration, as a restarted game would.</summary>
    public static void Reset() => suits.Clear();

    private static void Apply()
    {
        var round = StartOfRound.Instance;
        if (!round || round.unlockablesList == null) return;
        foreach (var player in round.allPlayerScripts)
        {
            if (!player) continue;
            var list = round.unlockablesList.unlockables;
            Type wanted = null;
            if (player.currentSuitID >= 0 && player.currentSuitID < list.Count) suits.TryGetValue(list[player.currentSuitID].unlockableName, out wanted);
            var current = player.GetComponent<BodyReplacementBase>();
            if (current && current.GetType() == wanted) continue;
            if (current) UnityEngine.Object.DestroyImmediate(current);
            if (wanted != null) player.gameObject.AddComponent(wanted);
        }
    }
}

public abstract class BodyReplacementBase : MonoBehaviour
{
    public static readonly List<BodyReplacementBase> allBodies = new List<BodyReplacementBase>();
    public PlayerControllerB controller;
    public GameObject replacementModel, replacementModelShadow, replacementViewModel;
    public GrabbableObject heldItem;
    private GameObject ragdoll;

    protected abstract GameObject LoadAssetsAndReturnModel();
    protected virtual void AddModelScripts() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        controller = GetComponent<PlayerControllerB>();
        var model = LoadAssetsAndReturnModel();
        replacementModel = Instantiate(model, transform);
        AddModelScripts();
        replacementModelShadow = Instantiate(model, transform);
        replacementModelShadow.name = model.name + "(Shadow)";
        if (controller.IsOwner)
        {
            // The owner sees the body only through its shadow and the first-person view model.
            foreach (var renderer in replacementModel.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = true;
            replacementViewModel = Instantiate(model, transform);
            replacementViewModel.name = model.name + "(View)";
        }
        allBodies.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        foreach (var model in new[] { replacementModel, replacementModelShadow })
            if (model) model.transform.SetPositionAndRotation(controller.transform.position, controller.transform.rotation);
        heldItem = controller.currentlyHeldObjectServer;
        if (heldItem) UpdateItemTransform();
        if (controller.isPlayerDead && !ragdoll) ragdoll = LoadRagdollReplacement();
        else if (!controller.isPlayerDead && ragdoll) Destroy(ragdoll);
    }

    /// <summary>Holds the item at the model's right hand; reads the held slot, as the game does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItemTransform()
    {
        var item = heldItem is BeltBagItem ? heldItem : controller.ItemSlots[controller.currentItemSlot];
        var hand = replacementModel.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.RightHand);
        if (item && hand) item.transform.position = hand.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject LoadRagdollReplacement()
    {
        // The corpse copies the live model, scripts included.
        var corpse = Instantiate(replacementModel);
        corpse.name = "Ragdoll";
        corpse.transform.SetPositionAndRotation(controller.transform.position, controller.transform.rotation);
        return corpse;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        foreach (var model in new[] { replacementModel, replacementModelShadow, replacementViewModel, ragdoll }) if (model) Destroy(model);
        allBodies.Remove(this);
    }
}
