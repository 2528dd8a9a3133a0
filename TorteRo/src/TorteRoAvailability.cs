using System;
using HarmonyLib;
using UnityEngine;

namespace TorteRo;

/// <summary>
/// Keeps a TelvaVio suit off a player until its model has loaded, since a body cannot build its
/// model before its id is in Plugin.Models.
/// </summary>
internal static class TorteRoAvailability
{
    internal static void Install(Harmony harmony) =>
        harmony.Patch(AccessTools.Method(typeof(UnlockableSuit), nameof(UnlockableSuit.SwitchSuitForPlayer)),
            prefix: new HarmonyMethod(typeof(TorteRoAvailability), nameof(Allow)));

    /// <summary>
    /// Refuses only a suit named in Plugin.Names whose model of the same index is missing; any
    /// other suit, or an id outside the list, goes through.
    /// </summary>
    private static bool Allow(int suitID)
    {
        var suits = StartOfRound.Instance ? StartOfRound.Instance.unlockablesList?.unlockables : null;
        if (suits == null || suitID < 0 || suitID >= suits.Count) return true;
        var index = Array.IndexOf(Plugin.Names, suits[suitID].unlockableName);
        return index < 0 || Plugin.Models.ContainsKey(Plugin.Ids[index]);
    }
}

/// <summary>
/// A masked enemy that mimics a TelvaVio wearer shows that wearer's model and outfit.
/// </summary>
internal static class MaskedAppearanceCompatibility
{
    internal static void Install(Harmony harmony) =>
        harmony.Patch(AccessTools.Method(typeof(MaskedPlayerEnemy), nameof(MaskedPlayerEnemy.SetSuit)),
            postfix: new HarmonyMethod(typeof(MaskedAppearanceCompatibility), nameof(Suited)));

    private static void Suited(MaskedPlayerEnemy __instance)
    {
        // An earlier copy is found by its outfit state, which sits on the model root; it is
        // replaced, so the enemy never carries two.
        foreach (var state in __instance.GetComponentsInChildren<TelvaVioOutfitState>(true))
            if (state.transform.parent == __instance.transform) UnityEngine.Object.Destroy(state.gameObject);
        var player = __instance.mimickingPlayer;
        if (!player) return;
        var body = player.GetComponent<TelvaVioBody>();
        if (!body || !Plugin.Models.TryGetValue(body.CharacterId, out var model)) return;
        var copy = UnityEngine.Object.Instantiate(model, __instance.transform);
        TelvaVioOutfitControl.Bind(copy, player.playerClientId, body.CharacterId, TelvaVioOutfitNetwork.Mask(player.playerClientId, body.CharacterId));
    }
}
