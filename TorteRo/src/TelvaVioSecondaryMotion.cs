using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorteRo;

/// <summary>
/// Authored spring chains (hair, ears, cloth). Each bone's tail swings toward its rest direction
/// under stiffness, drag and gravity, in fixed 1/60 s steps paced by GarneNexPhysicsBudget. Runs
/// after the source rotation grants (275) and before the shadow copy (500).
/// </summary>
[DefaultExecutionOrder(300)]
public sealed class TelvaVioSecondaryMotion : MonoBehaviour
{
    /// <summary>
    /// A parent-to-child line of bones; the last bone's tail continues in its direction.
    /// </summary>
    [Serializable]
    public class Chain
    {
        public Transform[] bones = new Transform[0];
        public float stiffness = 8f, drag = .2f, gravity;
    }

    private sealed class Node
    {
        public Transform Bone;
        public Chain Chain;
        public Quaternion Rest;
        /// <summary>The rest tail in the bone's own frame; its length is kept while swinging.</summary>
        public Vector3 Offset;
        public Vector3 Tail, Previous;
    }

    private const float FixedStep = 1f / 60f;
    public Chain[] chains = new Chain[0];
    /// <summary>Keeps simulating while no renderer of the model is visible.</summary>
    public bool ForceVisible;
    private readonly List<Node> nodes = new List<Node>();
    private TelvaVioSourceRotationGrant.Grant[] grants;
    private Renderer[] renderers;
    private GarneNexPhysicsBudget budget;
    private float accumulated;

    public void ConfigureSourceRotationGrants(TelvaVioSourceRotationGrant.Grant[] source) => grants = source;

    /// <summary>
    /// Built in Start, after AddModelScripts has given the model its level-of-detail component.
    /// </summary>
    private void Start()
    {
        var bones = new List<Transform>();
        foreach (var chain in chains)
        {
            if (chain?.bones == null) continue;
            for (var i = 0; i < chain.bones.Length; i++)
            {
                var bone = chain.bones[i];
                if (!bone) continue;
                Vector3 tail;
                if (i + 1 < chain.bones.Length && chain.bones[i + 1]) tail = chain.bones[i + 1].position - bone.position;
                else
                {
                    var from = i > 0 && chain.bones[i - 1] ? chain.bones[i - 1] : bone.parent;
                    tail = from ? bone.position - from.position : Vector3.zero;
                }
                // A zero-length tail has no direction to swing.
                if (tail.sqrMagnitude < 1e-8f) continue;
                nodes.Add(new Node { Bone = bone, Chain = chain, Rest = bone.localRotation, Offset = Quaternion.Inverse(bone.rotation) * tail });
                bones.Add(bone);
            }
        }
        renderers = GetComponentsInChildren<Renderer>(true);
        budget = new GarneNexPhysicsBudget(this, bones, ResetTails);
        ResetTails();
    }

    /// <summary>
    /// Puts every bone and tail back at rest with no motion left over.
    /// </summary>
    private void ResetTails()
    {
        foreach (var node in nodes) if (node.Bone) node.Bone.localRotation = node.Rest;
        foreach (var node in nodes) if (node.Bone) node.Tail = node.Previous = node.Bone.position + node.Bone.rotation * node.Offset;
        accumulated = 0f;
    }

    private bool Visible()
    {
        if (ForceVisible) return true;
        foreach (var renderer in renderers) if (renderer && renderer.isVisible) return true;
        return false;
    }

    private void LateUpdate()
    {
        if (budget == null || !Visible()) return;
        var elapsed = Time.deltaTime;
        if (!budget.Begin(ref elapsed)) return;
        // Time beyond the step budget is dropped rather than carried into later frames.
        accumulated = Mathf.Min(accumulated + elapsed, FixedStep * budget.FixedStepBudget);
        var steps = 0;
        for (; accumulated >= FixedStep; accumulated -= FixedStep, steps++) Solve(FixedStep);
        // With no step due, the bones are still re-aimed at the held tails, since the body moved.
        if (steps == 0) Solve(0f);
        budget.Capture();
    }

    /// <summary>
    /// Bones go back to rest and the grants are applied, then each bone, parent first, is turned
    /// from its rest tail toward its simulated tail; dt 0 only re-aims.
    /// </summary>
    private void Solve(float dt)
    {
        foreach (var node in nodes) if (node.Bone) node.Bone.localRotation = node.Rest;
        TelvaVioSourceRotationGrant.Apply(grants);
        foreach (var node in nodes)
        {
            if (!node.Bone) continue;
            var head = node.Bone.position;
            var rest = node.Bone.rotation * node.Offset;
            if (dt > 0f)
            {
                var chain = node.Chain;
                // Verlet: carry the last motion less drag, pull toward the rest tail by
                // stiffness, and fall by gravity.
                var next = node.Tail + (node.Tail - node.Previous) * (1f - chain.drag)
                    + (head + rest - node.Tail) * Mathf.Clamp01(chain.stiffness * dt)
                    + Vector3.down * (chain.gravity * dt * dt);
                node.Previous = node.Tail;
                node.Tail = head + (next - head).normalized * rest.magnitude;
            }
            node.Bone.rotation = Quaternion.FromToRotation(rest, node.Tail - head) * node.Bone.rotation;
        }
    }
}
