using System.Collections.Generic;
using UnityEngine;

namespace TorteRo
{
    /// <summary>
    /// Copies the bone pose and face shape weights of another TelvaVio suit
    /// onto this body every frame.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public class TelvaVioShadowPose : MonoBehaviour
    {
        /// <summary>
        /// Each pair of entries at the same index forms one pair; the bone arrays stay equal in
        /// length, and so do the face arrays.
        /// </summary>
        private Transform[] sourceBones, targetBones;
        private SkinnedMeshRenderer[] sourceFaces, targetFaces;
        private int[] shapeCounts;

        public int CopiedBones => sourceBones == null ? 0 : sourceBones.Length;

        public void Initialize(GameObject source)
        {
            // Inherit the source's lighting context first.
            GetComponent<TelvaVioAdaptiveLighting>()?.InheritContext(
                source.GetComponent<TelvaVioAdaptiveLighting>());
            // Bones on this body, keyed by name. The first bone found with a given name wins, so a
            // duplicate name deeper in the hierarchy is never driven.
            var targetBoneCandidates = new Dictionary<string, Transform>();
            foreach (var bone in GetComponentsInChildren<Transform>(true))
                if (!targetBoneCandidates.ContainsKey(bone.name))
                    targetBoneCandidates[bone.name] = bone;
            var sourceUsed = new List<Transform>();
            var targetUsed = new List<Transform>();
            var pairedBones = new HashSet<Transform>();
            // Every bone a source renderer uses, and its parents up to the
            // source root, is paired with the same-named bone on this body.
            foreach (var renderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (var bone in renderer.bones)
                {
                    // The walk stops at the source root, so the root's own transform is never
                    // copied and this body keeps its own placement.
                    for (var node = bone; node && node != source.transform;
                        node = node.parent)
                    {
                        // Once a node has been paired, all of its parents have been handled too,
                        // so the walk up the chain can stop early.
                        if (!pairedBones.Add(node)) break;
                        if (targetBoneCandidates.TryGetValue(node.name, out var counterpart))
                        {
                            sourceUsed.Add(node);
                            targetUsed.Add(counterpart);
                        }
                    }
                }
            sourceBones = sourceUsed.ToArray();
            targetBones = targetUsed.ToArray();

            // Shapes are copied only between renderers that share a name and mesh.
            var targetCandidates = new Dictionary<string, SkinnedMeshRenderer>();
            foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                targetCandidates[renderer.name] = renderer;
            var faceSourcesList = new List<SkinnedMeshRenderer>();
            var faceTargetsList = new List<SkinnedMeshRenderer>();
            foreach (var renderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Ink outline copies duplicate a mesh and its shape weights;
                // driving them as targets would double-weight the expression.
                if (renderer.sharedMesh && !TelvaVioInkOutline.IsInk(renderer) &&
                    targetCandidates.TryGetValue(renderer.name, out var counterpart) &&
                    counterpart.sharedMesh == renderer.sharedMesh)
                {
                    faceSourcesList.Add(renderer);
                    faceTargetsList.Add(counterpart);
                }
            }
            sourceFaces = faceSourcesList.ToArray();
            targetFaces = faceTargetsList.ToArray();
            // Shape counts are cached once here; Step reads only this many indices, taken from the
            // source mesh, which is the same mesh as the target's.
            shapeCounts = new int[sourceFaces.Length];
            for (var i = 0; i < shapeCounts.Length; i++)
                shapeCounts[i] = sourceFaces[i].sharedMesh.blendShapeCount;
            Step();
        }

        public void Step()
        {
            // Step can run from OnEnable before Initialize has set the arrays; it does nothing
            // until then.
            if (sourceBones == null) return;
            for (var i = 0; i < sourceBones.Length; i++)
                if (sourceBones[i] && targetBones[i])
                {
                    targetBones[i].localPosition = sourceBones[i].localPosition;
                    targetBones[i].localRotation = sourceBones[i].localRotation;
                }
            if (sourceFaces != null)
                for (var f = 0; f < sourceFaces.Length; f++)
                    if (sourceFaces[f] && targetFaces[f])
                        for (var s = 0; s < shapeCounts[f]; s++)
                        {
                            var weight = sourceFaces[f].GetBlendShapeWeight(s);
                            // Writing only changed weights avoids dirtying the renderer when the
                            // expression is unchanged.
                            if (targetFaces[f].GetBlendShapeWeight(s) != weight)
                                targetFaces[f].SetBlendShapeWeight(s, weight);
                        }
        }

        private void LateUpdate() => Step();
        private void OnEnable() => Step();
    }
}
