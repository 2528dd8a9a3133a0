using UnityEngine;

namespace TorteRo;

/// <summary>
/// Turns both eyes from their rest rotations toward a world direction, within the range a real
/// eye can reach in its socket.
/// </summary>
public sealed class NaturalEyeSockets : MonoBehaviour
{
    private const float Sideways = 25f, Vertical = 15f;
    private Transform left, right;
    private Quaternion leftRest, rightRest;
    /// <summary>
    /// The model's facing expressed in each eye's rest frame, so limits are measured from where
    /// the face looks rather than from the eye bone's own axes.
    /// </summary>
    private Quaternion leftFace, rightFace;

    /// <summary>
    /// Reuses an existing component so repeated replacement never stacks duplicates, and always
    /// takes the eyes and rest rotations again.
    /// </summary>
    public static NaturalEyeSockets Ensure(GameObject model)
    {
        if (model.GetComponent<NaturalEyeSockets>() is not { } sockets) sockets = model.AddComponent<NaturalEyeSockets>();
        var animator = model.GetComponentInChildren<Animator>();
        sockets.left = animator ? animator.GetBoneTransform(HumanBodyBones.LeftEye) : null;
        sockets.right = animator ? animator.GetBoneTransform(HumanBodyBones.RightEye) : null;
        if (sockets.left) { sockets.leftRest = sockets.left.localRotation; sockets.leftFace = Quaternion.Inverse(sockets.left.rotation) * model.transform.rotation; }
        if (sockets.right) { sockets.rightRest = sockets.right.localRotation; sockets.rightFace = Quaternion.Inverse(sockets.right.rotation) * model.transform.rotation; }
        return sockets;
    }

    /// <summary>
    /// Weight 0 leaves both eyes at rest, weight 1 turns them fully toward direction as far as
    /// the limits allow.
    /// </summary>
    public void Look(Vector3 direction, float weight)
    {
        Turn(left, leftRest, leftFace, direction, weight);
        Turn(right, rightRest, rightFace, direction, weight);
    }

    private static void Turn(Transform eye, Quaternion rest, Quaternion face, Vector3 direction, float weight)
    {
        if (!eye) return;
        eye.localRotation = rest;
        if (weight <= 0f || direction.sqrMagnitude < 1e-8f) return;
        var frame = eye.rotation * face;
        var local = Quaternion.Inverse(frame) * direction;
        // Yaw and pitch are taken in the face frame and clamped separately, e.g. a target 40
        // degrees to the side turns the eye 25.
        var yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -Sideways, Sideways);
        var pitch = Mathf.Clamp(Mathf.Atan2(local.y, Mathf.Sqrt(local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg, -Vertical, Vertical);
        var turn = frame * Quaternion.Euler(-pitch, yaw, 0f) * Quaternion.Inverse(frame);
        eye.rotation = Quaternion.Slerp(Quaternion.identity, turn, Mathf.Clamp01(weight)) * eye.rotation;
    }
}
