using UnityEngine;

namespace TorteRo;

/// <summary>
/// Moves the model's hands onto the game's first-person hands, so the model's grip meets the
/// held item.
/// </summary>
public sealed class TelvaVioHandAlignment : MonoBehaviour
{
    private Transform left, right, sourceLeft, sourceRight;
    private SkinnedMeshRenderer source;
    private bool bound;

    public void Align(SkinnedMeshRenderer sourceMesh)
    {
        if (!sourceMesh) return;
        if (!bound)
        {
            bound = true;
            var animator = GetComponentInChildren<Animator>();
            left = animator ? animator.GetBoneTransform(HumanBodyBones.LeftHand) : null;
            right = animator ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
        }
        // The source hands are looked up again only when another mesh is passed in.
        if (source != sourceMesh)
        {
            source = sourceMesh;
            sourceLeft = sourceRight = null;
            foreach (var bone in sourceMesh.bones)
            {
                if (!bone) continue;
                if (bone.name == "hand.L") sourceLeft = bone;
                else if (bone.name == "hand.R") sourceRight = bone;
            }
        }
        if (left && sourceLeft) left.position = sourceLeft.position;
        if (right && sourceRight) right.position = sourceRight.position;
    }
}
