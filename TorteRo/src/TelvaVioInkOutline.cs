using UnityEngine;

namespace TorteRo;

/// <summary>
/// Marks an ink outline renderer: a child SkinnedMeshRenderer that duplicates its parent's mesh.
/// Runs after the face, shadow and outfit writers so the outline copies their final weights.
/// </summary>
[DefaultExecutionOrder(600)]
public sealed class TelvaVioInkOutline : MonoBehaviour
{
    private SkinnedMeshRenderer ink, face;

    /// <summary>
    /// Ink renderers follow their parent's shape weights, so shadow copies and the mixer skip them.
    /// </summary>
    public static bool IsInk(SkinnedMeshRenderer renderer) => renderer && renderer.GetComponent<TelvaVioInkOutline>();

    private void LateUpdate()
    {
        if (!ink) ink = GetComponent<SkinnedMeshRenderer>();
        if (!face && transform.parent) face = transform.parent.GetComponent<SkinnedMeshRenderer>();
        if (!ink || !face || !ink.sharedMesh || !face.sharedMesh) return;
        // Both renderers carry the same mesh, so shape indices line up; the shorter count bounds
        // the copy in case the outline mesh was trimmed.
        var count = Mathf.Min(ink.sharedMesh.blendShapeCount, face.sharedMesh.blendShapeCount);
        for (var i = 0; i < count; i++)
        {
            var weight = face.GetBlendShapeWeight(i);
            // Only changed weights are written, so a still face does not dirty the outline.
            if (ink.GetBlendShapeWeight(i) != weight) ink.SetBlendShapeWeight(i, weight);
        }
    }
}
