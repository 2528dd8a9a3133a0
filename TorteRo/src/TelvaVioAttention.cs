using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace TorteRo;

/// <summary>
/// Shared view tests for attention, expressions and loot reactions.
/// </summary>
public static class TelvaVioAttentionSelection
{
    /// <summary>
    /// Within range and in front of the eye: under 80 degrees from forward, so targets at the
    /// side still count but nothing behind the head does.
    /// </summary>
    public static bool InView(Vector3 eye, Vector3 forward, Vector3 point, float range)
    {
        var to = point - eye;
        return to.sqrMagnitude <= range * range && Vector3.Angle(forward, to) < 80f;
    }

    /// <summary>
    /// A clear line from `from` to `point`: hits on the looker (self), its model or the target
    /// itself are ignored, any other hit blocks. hits is caller-owned so no ray allocates.
    /// </summary>
    public static bool Visible(Vector3 from, Vector3 point, int mask, Transform self, Transform model, Transform target, RaycastHit[] hits)
    {
        var to = point - from;
        var distance = to.magnitude;
        if (distance < 1e-4f) return true;
        var count = Physics.RaycastNonAlloc(from, to / distance, hits, distance, mask);
        for (var i = 0; i < count && i < hits.Length; i++)
        {
            var hit = hits[i].transform;
            if (!hit || Inside(hit, self) || Inside(hit, model) || Inside(hit, target)) continue;
            return false;
        }
        return true;
    }

    private static bool Inside(Transform hit, Transform root) => root && hit.IsChildOf(root);
}

/// <summary>
/// Picks what a wearer looks at: a talking player, else a living enemy, else a loose item; the
/// nearest of the first kind that has one in view.
/// </summary>
public static class TelvaVioAttention
{
    private sealed class Pick { public int Frame = -1; public bool Found; public Vector3 Point; public AttentionKind Kind; }
    private static readonly Dictionary<PlayerControllerB, Pick> picks = new Dictionary<PlayerControllerB, Pick>();

    /// <summary>
    /// The wearer's current target, chosen at most once per frame however many callers ask.
    /// </summary>
    public static bool Target(PlayerControllerB wearer, out Vector3 point, out AttentionKind kind)
    {
        point = default; kind = default;
        if (!wearer) return false;
        if (!picks.TryGetValue(wearer, out var pick)) picks[wearer] = pick = new Pick();
        if (pick.Frame != Time.frameCount) { pick.Frame = Time.frameCount; pick.Found = Choose(wearer, out pick.Point, out pick.Kind); }
        point = pick.Point; kind = pick.Kind;
        return pick.Found;
    }

    private static bool Choose(PlayerControllerB wearer, out Vector3 point, out AttentionKind kind)
    {
        var eye = wearer.playerEye ? wearer.playerEye.position : wearer.transform.position + Vector3.up * 1.6f;
        var forward = wearer.transform.forward;
        var now = Time.unscaledTime;
        point = default; kind = AttentionKind.Player;
        var best = float.MaxValue;
        var round = StartOfRound.Instance;
        if (round && round.allPlayerScripts != null)
            foreach (var other in round.allPlayerScripts)
                if (other && other != wearer && TelvaVioVoiceActivity.SpokeWithin(other, Plugin.SpeechPauseHold.Value))
                    Nearest(eye, forward, other.playerEye ? other.playerEye.position : other.transform.position + Vector3.up * 1.6f, Plugin.TalkingPlayersRange.Value, ref best, ref point);
        if (best < float.MaxValue) return true;
        kind = AttentionKind.Enemy;
        foreach (var enemy in TelvaVioSceneCache.Enemies(now))
            if (enemy && !enemy.isEnemyDead) Nearest(eye, forward, enemy.transform.position, Plugin.EnemiesRange.Value, ref best, ref point);
        if (best < float.MaxValue) return true;
        kind = AttentionKind.Item;
        TelvaVioLootLamyContext.ScanObjects(now);
        foreach (var item in TelvaVioLootLamyContext.items)
            if (item && !item.isHeld && !item.isPocketed && !item.isHeldByEnemy) Nearest(eye, forward, item.transform.position, Plugin.ItemsRange.Value, ref best, ref point);
        return best < float.MaxValue;
    }

    private static void Nearest(Vector3 eye, Vector3 forward, Vector3 candidate, float range, ref float best, ref Vector3 point)
    {
        var distance = (candidate - eye).sqrMagnitude;
        if (distance < best && TelvaVioAttentionSelection.InView(eye, forward, candidate, range)) { best = distance; point = candidate; }
    }

    public static void ClearSceneCache() => picks.Clear();
}
