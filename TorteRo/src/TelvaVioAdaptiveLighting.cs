using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace TorteRo;

/// <summary>
/// The wearer's lighting context, written each frame as _TelvaVioLightContext into the property
/// blocks of the model's renderers for the toon shading to pick its ramp.
/// </summary>
public sealed class TelvaVioAdaptiveLighting : MonoBehaviour
{
    private static readonly int LightContext = Shader.PropertyToID("_TelvaVioLightContext");
    public PlayerControllerB Player;
    private TelvaVioAdaptiveLighting source;
    private Renderer[] renderers;
    private MaterialPropertyBlock block;

    /// <summary>0 outside, 1 in the ship, 2 inside the facility.</summary>
    public int Context { get; private set; }

    /// <summary>
    /// Shadow and view models follow the body's wearer and so its context.
    /// </summary>
    public void InheritContext(TelvaVioAdaptiveLighting from)
    {
        source = from;
        if (from) { Player = from.Player; Context = from.Context; }
    }

    private void Start()
    {
        renderers = GetComponentsInChildren<Renderer>(true);
        block = new MaterialPropertyBlock();
    }

    private void LateUpdate()
    {
        if (source) Player = source.Player;
        if (Player) Context = Player.isInsideFactory ? 2 : Player.isInHangarShipRoom ? 1 : 0;
        if (renderers == null) return;
        foreach (var renderer in renderers)
        {
            if (!renderer) continue;
            // The existing block is read first so other properties on it survive.
            renderer.GetPropertyBlock(block);
            block.SetFloat(LightContext, Context);
            renderer.SetPropertyBlock(block);
        }
    }
}

/// <summary>
/// Gives each TelvaVio body, its shadow and its first-person view one shared lighting context.
/// </summary>
public static class TelvaVioLightingControl
{
    /// <summary>Body lighting by player object, for AttachView.</summary>
    private static readonly Dictionary<GameObject, TelvaVioAdaptiveLighting> bodies = new Dictionary<GameObject, TelvaVioAdaptiveLighting>();

    public static void Install(Harmony harmony) =>
        harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "Awake"), postfix: new HarmonyMethod(typeof(TelvaVioLightingControl), nameof(Created)));

    private static TelvaVioAdaptiveLighting Ensure(GameObject model)
    {
        if (model.GetComponent<TelvaVioAdaptiveLighting>() is not { } lighting) lighting = model.AddComponent<TelvaVioAdaptiveLighting>();
        return lighting;
    }

    private static void Created(BodyReplacementBase __instance)
    {
        if (!(__instance is TelvaVioBody body) || !body.replacementModel || !body.controller) return;
        var lighting = Ensure(body.replacementModel);
        lighting.Player = body.controller;
        if (body.replacementModelShadow) Ensure(body.replacementModelShadow).InheritContext(lighting);
        bodies[body.controller.gameObject] = lighting;
    }

    /// <summary>
    /// The view model's lighting inherits that player's body lighting; a player with no
    /// registered body leaves the view unchanged.
    /// </summary>
    public static void AttachView(GameObject playerObject, GameObject view)
    {
        if (!playerObject || !view || !bodies.TryGetValue(playerObject, out var lighting) || !lighting) return;
        Ensure(view).InheritContext(lighting);
    }

    public static void Clear() => bodies.Clear();
}
