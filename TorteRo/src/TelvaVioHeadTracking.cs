using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace TorteRo;

/// <summary>
/// Turns the neck and head from their rest rotations toward the wearer's attention target. It has
/// no Update of its own: TelvaVioTrackingPatch steps it right after the body is posed.
/// </summary>
public sealed class TelvaVioHeadTracking : MonoBehaviour
{
    private const float Sideways = 60f, Vertical = 30f;
    public PlayerControllerB Player;
    private Transform neck, head;
    private Quaternion neckRest, headRest;
    private bool bound;
    private float yaw, pitch;

    public void Step()
    {
        if (!Player) return;
        if (!bound)
        {
            bound = true;
            var animator = GetComponentInChildren<Animator>();
            neck = animator ? animator.GetBoneTransform(HumanBodyBones.Neck) : null;
            head = animator ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (neck) neckRest = neck.localRotation;
            if (head) headRest = head.localRotation;
        }
        float goalYaw = 0f, goalPitch = 0f;
        if (Plugin.HeadTracking.Value && TelvaVioAttention.Target(Player, out var point, out _))
        {
            var eye = Player.playerEye ? Player.playerEye.position : Player.transform.position + Vector3.up * 1.6f;
            var local = Quaternion.Inverse(Player.transform.rotation) * (point - eye);
            goalYaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -Sideways, Sideways);
            goalPitch = Mathf.Clamp(Mathf.Atan2(local.y, Mathf.Sqrt(local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg, -Vertical, Vertical);
        }
        // Switched off, the head still eases home and is then left alone.
        else if (!Plugin.HeadTracking.Value && Mathf.Abs(yaw) + Mathf.Abs(pitch) < .01f) return;
        var k = 1f - Mathf.Exp(-Time.deltaTime * 6f);
        yaw = Mathf.Lerp(yaw, goalYaw, k);
        pitch = Mathf.Lerp(pitch, goalPitch, k);
        // The neck takes 40% of the turn and the head the rest; the neck goes first because the
        // head hangs from it.
        Turn(neck, neckRest, .4f);
        Turn(head, headRest, .6f);
    }

    private void Turn(Transform bone, Quaternion rest, float share)
    {
        if (!bone) return;
        bone.localRotation = rest;
        var body = Player.transform.rotation;
        bone.rotation = body * Quaternion.Euler(-pitch * share, yaw * share, 0f) * Quaternion.Inverse(body) * bone.rotation;
    }
}

internal static class TelvaVioTrackingPatch
{
    /// <summary>
    /// The head turn lands after BodyReplacementBase.LateUpdate has posed the body this frame.
    /// </summary>
    internal static void Install(Harmony harmony) =>
        harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "LateUpdate"), postfix: new HarmonyMethod(typeof(TelvaVioTrackingPatch), nameof(Posed)));

    private static void Posed(BodyReplacementBase __instance)
    {
        if (!(__instance is TelvaVioBody) || !__instance.replacementModel) return;
        var tracking = __instance.replacementModel.GetComponent<TelvaVioHeadTracking>();
        if (tracking) tracking.Step();
    }
}
