using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace TorteRo;

/// <summary>
/// A player's voice level, read from the game's voice state.
/// </summary>
public static class TelvaVioVoiceActivity
{
    private static readonly Dictionary<PlayerControllerB, float> lastSpoke = new Dictionary<PlayerControllerB, float>();

    /// <summary>
    /// The voice amplitude while the player is speaking, otherwise 0. Each read while speaking
    /// also notes the time for SpokeWithin.
    /// </summary>
    public static float Level(PlayerControllerB player)
    {
        var state = player ? player.voicePlayerState : null;
        if (state == null || !state.IsSpeaking) return 0f;
        lastSpoke[player] = Time.unscaledTime;
        return Mathf.Max(0f, state.Amplitude);
    }

    /// <summary>
    /// True while the player speaks and for seconds after, so short pauses between words still
    /// count as talking.
    /// </summary>
    public static bool SpokeWithin(PlayerControllerB player, float seconds)
    {
        Level(player);
        return player && lastSpoke.TryGetValue(player, out var at) && Time.unscaledTime - at <= seconds;
    }

    public static void Clear() => lastSpoke.Clear();
}

/// <summary>
/// Blinks, moves the mouth with the wearer's voice and turns the eyes toward what the wearer
/// attends to. Runs before TelvaVioReactionFace (270), whose mixer reads the blink and
/// speech_open weights written here.
/// </summary>
[DefaultExecutionOrder(260)]
public sealed class TelvaVioFace : MonoBehaviour
{
    private sealed class Shapes { public SkinnedMeshRenderer Renderer; public int Blink, Open, Round; }

    public PlayerControllerB Player;
    private static readonly System.Random random = new System.Random();
    private readonly List<Shapes> shapes = new List<Shapes>();
    private GarneNexFaceBudget budget;
    private NaturalEyeSockets eyes;
    private TelvaVioReactionFace reaction;
    private float nextBlink, blinkUntil, level, average, eyeWeight;
    private Vector3 eyeDirection;

    /// <summary>
    /// Bound in Start, since the reaction face is added after this component.
    /// </summary>
    private void Start()
    {
        eyes = GetComponent<NaturalEyeSockets>();
        reaction = GetComponent<TelvaVioReactionFace>();
        foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Ink outlines copy their parent's weights themselves.
            if (!renderer.sharedMesh || TelvaVioInkOutline.IsInk(renderer)) continue;
            var mesh = renderer.sharedMesh;
            var entry = new Shapes { Renderer = renderer, Blink = mesh.GetBlendShapeIndex("blink"), Open = mesh.GetBlendShapeIndex("speech_open"), Round = mesh.GetBlendShapeIndex("speech_round") };
            if (entry.Blink >= 0 || entry.Open >= 0 || entry.Round >= 0) shapes.Add(entry);
        }
        nextBlink = Time.time + Interval();
        eyeDirection = transform.forward;
    }

    private static float Interval() => 2f + (float)random.NextDouble() * 4f;

    private void Write(float blink, float open, float round)
    {
        foreach (var entry in shapes)
        {
            if (!entry.Renderer) continue;
            if (entry.Blink >= 0) entry.Renderer.SetBlendShapeWeight(entry.Blink, blink);
            if (entry.Open >= 0) entry.Renderer.SetBlendShapeWeight(entry.Open, open);
            if (entry.Round >= 0) entry.Renderer.SetBlendShapeWeight(entry.Round, round);
        }
    }

    private void LateUpdate()
    {
        if (!Player) return;
        var dt = Time.deltaTime;
        // A suspended face is left with its eyes open and mouth closed, written once.
        if (!budget.Begin(this, ref dt, out var suspended)) { if (suspended) Write(0f, 0f, 0f); return; }
        var now = Time.time;
        // Each blink closes the lids for about 0.12 s, 2 to 6 s apart.
        if (now >= nextBlink) { blinkUntil = now + .12f; nextBlink = now + Interval(); }
        // The opening follows the voice quickly; the rounding follows a slower average, so long
        // vowels round the lips while quick syllables only open them.
        var voice = Plugin.Mouth.Value ? TelvaVioVoiceActivity.Level(Player) : 0f;
        level = Mathf.Lerp(level, voice, 1f - Mathf.Exp(-dt * 20f));
        average = Mathf.Lerp(average, voice, 1f - Mathf.Exp(-dt * 4f));
        var gain = Plugin.VoiceGain.Value * 100f;
        Write(Plugin.Blink.Value && now < blinkUntil ? 100f : 0f, Mathf.Clamp(level * gain, 0f, 100f), Mathf.Clamp(average * gain, 0f, 100f));

        if (!eyes) return;
        var origin = Player.playerEye ? Player.playerEye.position : Player.transform.position + Vector3.up * 1.6f;
        var target = false;
        var direction = transform.forward;
        if (Plugin.Eyes.Value)
        {
            if (TelvaVioAttention.Target(Player, out var point, out _)) { direction = point - origin; target = true; }
            // Lamy's hearts take the eyes toward the nearby player's chest instead.
            if (reaction && reaction.EyeDirection(origin, direction, out var gaze)) { direction = gaze; target = true; }
        }
        // With no target the weight eases to 0, which returns the eyes to rest.
        var k = 1f - Mathf.Exp(-dt * 10f);
        eyeWeight = Mathf.Lerp(eyeWeight, target ? 1f : 0f, k);
        if (direction.sqrMagnitude > 1e-8f) eyeDirection = Vector3.Slerp(eyeDirection, direction.normalized, k);
        eyes.Look(eyeDirection, eyeWeight);
    }
}
