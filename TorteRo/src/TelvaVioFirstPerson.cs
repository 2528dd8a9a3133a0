using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace TorteRo;

/// <summary>
/// Records which of a model's skinned renderers are arm renderers, so the first-person view can
/// show only the arms.
/// </summary>
public static class TelvaVioFirstPersonMesh
{
    /// <summary>
    /// Arm renderers of each primed model, by their path under the model root; instances copy the
    /// hierarchy, so the same paths find them there.
    /// </summary>
    private static readonly Dictionary<GameObject, HashSet<string>> arms = new Dictionary<GameObject, HashSet<string>>();

    /// <summary>
    /// Checks one renderer a frame. A renderer counts as an arm renderer when every bone it uses
    /// sits at or below a shoulder.
    /// </summary>
    public static IEnumerator PrimeIncremental(GameObject model)
    {
        var found = new HashSet<string>();
        var animator = model.GetComponentInChildren<Animator>();
        var left = animator ? animator.GetBoneTransform(HumanBodyBones.LeftShoulder) : null;
        var right = animator ? animator.GetBoneTransform(HumanBodyBones.RightShoulder) : null;
        foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var bones = renderer ? renderer.bones : null;
            var arm = bones != null && bones.Length > 0;
            if (arm)
                foreach (var bone in bones)
                    if (!bone || !(left && bone.IsChildOf(left)) && !(right && bone.IsChildOf(right))) { arm = false; break; }
            if (arm) found.Add(Path(model.transform, renderer.transform));
            yield return null;
        }
        arms[model] = found;
    }

    /// <summary>
    /// Whether renderer, inside instance, is at the path of a primed arm renderer of model.
    /// </summary>
    public static bool IsArmRenderer(GameObject model, GameObject instance, Renderer renderer) =>
        model && instance && renderer && arms.TryGetValue(model, out var paths) && paths.Contains(Path(instance.transform, renderer.transform));

    private static string Path(Transform root, Transform node)
    {
        var path = "";
        for (var t = node; t && t != root; t = t.parent) path = "/" + t.name + path;
        return path;
    }

    public static void Clear() => arms.Clear();
}

/// <summary>
/// Joins the shadow and first-person models of a TelvaVio body to their pose drivers.
/// </summary>
internal static class TelvaVioFirstPersonPatch
{
    /// <summary>
    /// The Awake postfix runs at low priority, after TelvaVioOutfitControl and
    /// TelvaVioLightingControl have registered the body that AttachView looks up.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "Awake"),
            postfix: new HarmonyMethod(typeof(TelvaVioFirstPersonPatch), nameof(Created)) { priority = Priority.Low });
        harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "LateUpdate"),
            postfix: new HarmonyMethod(typeof(TelvaVioFirstPersonPatch), nameof(Posed)));
    }

    private static void Created(BodyReplacementBase __instance)
    {
        if (!(__instance is TelvaVioBody body) || !body.replacementModel) return;
        var shadow = body.replacementModelShadow;
        if (shadow)
        {
            var copy = shadow.GetComponent<TelvaVioShadowPose>();
            if (!copy) copy = shadow.AddComponent<TelvaVioShadowPose>();
            copy.Initialize(body.replacementModel);
        }
        var view = body.replacementViewModel;
        var controller = body.controller;
        // Only the owner sees the first-person arms.
        if (!view || !controller || !controller.IsOwner) return;
        Plugin.Models.TryGetValue(body.CharacterId, out var model);
        foreach (var renderer in view.GetComponentsInChildren<Renderer>(true))
            if (!TelvaVioFirstPersonMesh.IsArmRenderer(model, view, renderer)) renderer.enabled = false;
        var pose = view.GetComponent<TelvaVioViewModelPose>();
        if (!pose) pose = view.AddComponent<TelvaVioViewModelPose>();
        pose.Bind(controller.thisPlayerModelArms, controller.playerModelArmsMetarig);
        TelvaVioOutfitControl.AttachView(controller.gameObject, view);
    }

    /// <summary>
    /// The view pose follows the game's arms after the body is posed each frame.
    /// </summary>
    private static void Posed(BodyReplacementBase __instance)
    {
        if (!(__instance is TelvaVioBody) || !__instance.replacementViewModel) return;
        var pose = __instance.replacementViewModel.GetComponent<TelvaVioViewModelPose>();
        if (pose) pose.Step();
    }
}
