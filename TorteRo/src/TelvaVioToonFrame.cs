using UnityEngine;

namespace TorteRo;

/// <summary>
/// Gives toon face shading its head frame: the head bone's forward and right vectors, written
/// into every renderer's property block after all pose writers have run.
/// </summary>
[DefaultExecutionOrder(600)]
public sealed class TelvaVioToonFrame : MonoBehaviour
{
    private static readonly int HeadForward = Shader.PropertyToID("_TelvaVioHeadForward");
    private static readonly int HeadRight = Shader.PropertyToID("_TelvaVioHeadRight");
    private Transform head;
    private Renderer[] renderers;
    private MaterialPropertyBlock block;

    private void Start()
    {
        var animator = GetComponentInChildren<Animator>();
        head = animator ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
        // Without a head bone the model root stands in, so shading still gets a frame.
        if (!head) head = transform;
        renderers = GetComponentsInChildren<Renderer>(true);
        block = new MaterialPropertyBlock();
    }

    private void LateUpdate()
    {
        if (renderers == null || !head) return;
        Vector4 forward = head.forward, right = head.right;
        foreach (var renderer in renderers)
        {
            if (!renderer) continue;
            // The existing block is read first so other properties on it survive.
            renderer.GetPropertyBlock(block);
            block.SetVector(HeadForward, forward);
            block.SetVector(HeadRight, right);
            renderer.SetPropertyBlock(block);
        }
    }
}
