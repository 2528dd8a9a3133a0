using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;

namespace TorteRo;

/// <summary>First-person wielding stance: drives the model's shoulders, arms, palms and
/// fingers from the game's first-person arm rig. Offsets are captured from the bind poses
/// of both rigs, only on a fully bound chain.</summary>
public sealed class TelvaVioViewModelPose : MonoBehaviour
{
    /// <summary>
    /// Pairs one arm-rig bone with one model bone. Step sets Target.rotation to Source.rotation
    /// times Offset, so Offset carries the bind-pose difference between the two rigs.
    /// </summary>
    private sealed class Binding
    {
        public Transform Source;
        public Transform Target;
        /// <summary>
        /// Inverse of the source bind rotation times the target bind rotation, each in its own
        /// rig's root space. A source bone at its bind rotation therefore puts the target at its
        /// own bind rotation.
        /// </summary>
        public Quaternion Offset;
    }

    /// <summary>
    /// Drives one model finger. The proximal and middle joints follow the source finger's first two
    /// bones through the owning palm, and the tip is posed only from the middle joint's bend.
    /// </summary>
    private sealed class Finger
    {
        public Transform Source;
        public Transform SourceMiddle;
        public Transform Proximal;
        public Transform Middle;
        public Transform Tip;
        /// <summary>
        /// Both offsets compare the source bone, expressed in the source palm bind frame, with the
        /// target bone, expressed in the target palm bind frame. A finger's bend relative to its
        /// palm then carries over even though the two rigs' bone axes differ.
        /// </summary>
        public Quaternion ProximalOffset;
        public Quaternion MiddleOffset;
        /// <summary>
        /// Local rotations read when Bind runs. Step measures and scales the middle and tip bends
        /// against these.
        /// </summary>
        public Quaternion MiddleRest;
        public Quaternion TipRest;
        public Palm Palm;
    }

    /// <summary>
    /// Per-hand state. A palm frame is built from the wrist-to-middle-knuckle direction (forward)
    /// and the little-to-index direction (across), and it rotates the model's hand, lower arm and
    /// upper arm.
    /// </summary>
    private sealed class Palm
    {
        public Transform Target;
        public Transform Upper;
        public Transform Lower;
        public Transform SourceLower;
        public Transform SourceHand;
        public Transform SourceMiddle;
        public Transform SourceIndex;
        public Transform SourceLittle;
        /// <summary>
        /// Each of these three is the inverse of a bone's bind rotation times a wanted bind-pose
        /// frame. Step recovers the bone's rotation as a live world frame times the inverse of the
        /// stored value.
        /// </summary>
        public Quaternion NativeFrame;
        public Quaternion UpperFrame;
        public Quaternion LowerFrame;
        public Quaternion SourceBindFrame;
        public Quaternion TargetBindFrame;
        /// <summary>
        /// Written by Step from the live source palm whenever that palm's frame is valid. Fingers
        /// read it to carry source rotations into the target palm.
        /// </summary>
        public Quaternion CurrentFrame;
    }

    /// <summary>
    /// Passed to TelvaVioSourceRotationGrant.Apply at the end of every Step that returns true,
    /// after all posing.
    /// </summary>
    public TelvaVioSourceRotationGrant.Grant[]? SourceGrants;

    private readonly List<Binding> bindings = new List<Binding>();
    private readonly List<Finger> fingers = new List<Finger>();
    private readonly List<Palm> palms = new List<Palm>();
    /// <summary>
    /// Model bones' bind matrices in this object's local space, filled by Initialize from Neutral.
    /// </summary>
    private readonly Dictionary<Transform, Matrix4x4> targetNeutral = new Dictionary<Transform, Matrix4x4>();
    /// <summary>
    /// Index 0 is the left side and 1 the right, in all four of these arrays.
    /// </summary>
    private readonly Transform[] shoulders = new Transform[2];
    private readonly Transform[] uppers = new Transform[2];
    private readonly Transform[] sourceShoulders = new Transform[2];
    private readonly Transform[] sourceUppers = new Transform[2];
    private Animator? avatar;
    private TelvaVioHandAlignment? alignment;
    private Transform? sourceRoot;
    private SkinnedMeshRenderer? sourceMesh;
    /// <summary>
    /// True only after Bind found the full chain. Step returns false while it is false.
    /// </summary>
    private bool ready;

    /// <summary>
    /// For every bone referenced by a skinned renderer under root, stores its bind-pose matrix in
    /// root-local space. The inverse bind pose places the bone in mesh space, and toRoot maps mesh
    /// space into root space. The first renderer listing a bone wins, and renderers without a mesh
    /// are skipped.
    /// </summary>
    private static Dictionary<Transform, Matrix4x4> Neutral(GameObject root)
    {
        var map = new Dictionary<Transform, Matrix4x4>();
        foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!renderer.sharedMesh) continue;
            var bones = renderer.bones;
            var bindposes = renderer.sharedMesh.bindposes;
            var toRoot = root.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            // Stops at the shorter of the bone and bindpose arrays, so a mismatched mesh cannot
            // index past either.
            for (var i = 0; i < bones.Length && i < bindposes.Length; i++)
            {
                if (bones[i] && !map.ContainsKey(bones[i])) map.Add(bones[i], toRoot * bindposes[i].inverse);
            }
        }
        return map;
    }

    /// <summary>
    /// Translation column of an affine matrix, which is the bone's origin.
    /// </summary>
    private static Vector3 Position(Matrix4x4 m) => m.GetColumn(3);

    /// <summary>
    /// Forward is the given forward, and up is perpendicular to both inputs. The right axis then
    /// points along the part of across that is perpendicular to forward.
    /// </summary>
    private static Quaternion Frame(Vector3 forward, Vector3 across) =>
        Quaternion.LookRotation(forward, Vector3.Cross(forward, across));

    /// <summary>
    /// Rejects a zero forward, and an across parallel to forward, where Frame's up vector would
    /// vanish. The 1e-12 threshold is on squared length.
    /// </summary>
    private static bool ValidFrame(Vector3 forward, Vector3 across) =>
        forward.sqrMagnitude > 1e-12f && Vector3.Cross(forward, across).sqrMagnitude > 1e-12f;

    /// <summary>
    /// Does nothing once an Animator has been found. Otherwise it reads the model's bind matrices
    /// and makes sure a TelvaVioHandAlignment exists. Without an Animator, avatar stays unset and
    /// the next call tries again.
    /// </summary>
    public void Initialize()
    {
        if (avatar) return;
        avatar = GetComponent<Animator>();
        alignment = GetComponent<TelvaVioHandAlignment>() ?? gameObject.AddComponent<TelvaVioHandAlignment>();
        foreach (var pair in Neutral(gameObject)) targetNeutral[pair.Key] = pair.Value;
    }

    /// <summary>
    /// Takes the game's first-person arm mesh and its metarig root. Binding the same pair again
    /// after a success returns early. Any other valid call clears all state and rebuilds, leaving
    /// ready false if any part of the chain is missing.
    /// </summary>
    public void Bind(SkinnedMeshRenderer playerArms, Transform armsMetarig)
    {
        Initialize();
        if (!avatar || !playerArms || !playerArms.sharedMesh || !armsMetarig) return;
        if (ready && sourceMesh == playerArms && sourceRoot == armsMetarig) return;

        ready = false;
        bindings.Clear();
        fingers.Clear();
        palms.Clear();
        sourceMesh = playerArms;
        sourceRoot = armsMetarig;

        // Source bones by name. When names repeat, the first in hierarchy order is kept.
        var source = new Dictionary<string, Transform>();
        foreach (var transform in armsMetarig.GetComponentsInChildren<Transform>(true))
            if (!source.ContainsKey(transform.name)) source.Add(transform.name, transform);

        // Built the same way as Neutral, but relative to armsMetarig. Source and target bind
        // frames are then each in their own rig's root space.
        var neutral = new Dictionary<Transform, Matrix4x4>();
        var bindposes = playerArms.sharedMesh.bindposes;
        var bones = playerArms.bones;
        var toRoot = armsMetarig.worldToLocalMatrix * playerArms.transform.localToWorldMatrix;
        for (var i = 0; i < bones.Length && i < bindposes.Length; i++)
        {
            if (bones[i] && !neutral.ContainsKey(bones[i])) neutral.Add(bones[i], toRoot * bindposes[i].inverse);
        }

        // s = 0 is the left side and s = 1 the right. Source bone names carry the matching L or R
        // suffix.
        for (var s = 0; s < 2; s++)
        {
            var left = s == 0;
            var suffix = left ? "L" : "R";
            shoulders[s] = avatar.GetBoneTransform(left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder);
            uppers[s] = avatar.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
            source.TryGetValue("shoulder." + suffix, out sourceShoulders[s]);
            source.TryGetValue("arm." + suffix + "_upper", out sourceUppers[s]);

            // Three arm bindings per side: shoulder, upper arm and lower arm.
            Add(source, neutral, "shoulder." + suffix, left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder);
            Add(source, neutral, "arm." + suffix + "_upper", left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
            Add(source, neutral, "arm." + suffix + "_lower", left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);

            // Five entries each, in thumb, index, middle, ring, little order. Indices 1, 2 and 4
            // serve below as the palm's index, middle and little bones, matching source finger2,
            // finger3 and finger5.
            var firstFinger = left
                ? new[] { HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftMiddleProximal,
                          HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftLittleProximal }
                : new[] { HumanBodyBones.RightThumbProximal, HumanBodyBones.RightIndexProximal, HumanBodyBones.RightMiddleProximal,
                          HumanBodyBones.RightRingProximal, HumanBodyBones.RightLittleProximal };
            var secondFinger = left
                ? new[] { HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftMiddleIntermediate,
                          HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftLittleIntermediate }
                : new[] { HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightMiddleIntermediate,
                          HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightLittleIntermediate };
            var thirdFinger = left
                ? new[] { HumanBodyBones.LeftThumbDistal, HumanBodyBones.LeftIndexDistal, HumanBodyBones.LeftMiddleDistal,
                          HumanBodyBones.LeftRingDistal, HumanBodyBones.LeftLittleDistal }
                : new[] { HumanBodyBones.RightThumbDistal, HumanBodyBones.RightIndexDistal, HumanBodyBones.RightMiddleDistal,
                          HumanBodyBones.RightRingDistal, HumanBodyBones.RightLittleDistal };

            var targetHand = avatar.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            var targetLower = avatar.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            var targetMiddle = avatar.GetBoneTransform(firstFinger[2]);
            var targetIndex = avatar.GetBoneTransform(firstFinger[1]);
            var targetLittle = avatar.GetBoneTransform(firstFinger[4]);
            // A palm and its fingers are built only when all five target bones and all five source
            // bones exist and have bind matrices. sourceLower is looked up by name only.
            if (targetHand && targetLower && targetMiddle && targetIndex && targetLittle
                && source.TryGetValue("hand." + suffix, out var sourceHand)
                && source.TryGetValue("arm." + suffix + "_lower", out var sourceLower)
                && source.TryGetValue("finger3." + suffix, out var sourceMiddle)
                && source.TryGetValue("finger2." + suffix, out var sourceIndex)
                && source.TryGetValue("finger5." + suffix, out var sourceLittle)
                && targetNeutral.ContainsKey(targetHand) && targetNeutral.ContainsKey(targetLower)
                && targetNeutral.ContainsKey(targetMiddle) && targetNeutral.ContainsKey(targetIndex)
                && targetNeutral.ContainsKey(targetLittle) && neutral.ContainsKey(sourceHand)
                && neutral.ContainsKey(sourceMiddle) && neutral.ContainsKey(sourceIndex)
                && neutral.ContainsKey(sourceLittle))
            {
                // Bind-pose axes. Across runs from the little to the index knuckle, forward from
                // the wrist to the middle knuckle, and upperToward along the forearm from the
                // lower arm to the hand.
                var targetAcross = Position(targetNeutral[targetIndex]) - Position(targetNeutral[targetLittle]);
                var targetForward = Position(targetNeutral[targetMiddle]) - Position(targetNeutral[targetHand]);
                var sourceAcross = Position(neutral[sourceIndex]) - Position(neutral[sourceLittle]);
                var sourceForward = Position(neutral[sourceMiddle]) - Position(neutral[sourceHand]);
                var upperToward = Position(targetNeutral[targetHand]) - Position(targetNeutral[targetLower]);
                if (ValidFrame(targetForward, targetAcross) && ValidFrame(sourceForward, sourceAcross)
                    && ValidFrame(upperToward, targetAcross))
                {
                    var upper = uppers[s];
                    if (upper && targetNeutral.ContainsKey(upper))
                    {
                        var palm = new Palm
                        {
                            Target = targetHand,
                            Upper = upper,
                            Lower = targetLower,
                            SourceLower = sourceLower,
                            SourceHand = sourceHand,
                            SourceMiddle = sourceMiddle,
                            SourceIndex = sourceIndex,
                            SourceLittle = sourceLittle,
                            TargetBindFrame = Frame(targetForward, targetAcross),
                            SourceBindFrame = Frame(sourceForward, sourceAcross)
                        };
                        // Hand bone rotation relative to the palm frame, so Step can set the hand
                        // to the live palm frame times Inverse(NativeFrame).
                        palm.NativeFrame = Quaternion.Inverse(targetNeutral[targetHand].rotation) * palm.TargetBindFrame;
                        // Lower-arm frame aimed along the forearm and rolled by the palm's across
                        // axis, stored relative to the lower arm's bind rotation.
                        palm.LowerFrame = Quaternion.Inverse(targetNeutral[targetLower].rotation)
                            * Frame(upperToward, palm.TargetBindFrame * Vector3.right);
                        // Upper-arm direction from the shoulder joint to the elbow. The forearm's
                        // across axis is turned by the rotation from the forearm direction to this
                        // one, so the upper arm rolls with the palm. Step repeats this
                        // construction with live positions.
                        var currentUpperToward = Position(targetNeutral[targetLower]) - Position(targetNeutral[upper]);
                        var driveAcross = Quaternion.FromToRotation(upperToward, currentUpperToward)
                            * (Frame(upperToward, palm.TargetBindFrame * Vector3.right) * Vector3.right);
                        palm.UpperFrame = Quaternion.Inverse(targetNeutral[upper].rotation)
                            * Frame(currentUpperToward, driveAcross);
                        palms.Add(palm);

                        // A finger is skipped if any of its target joints, its first two source
                        // bones (the second named with ".001"), or their bind matrices are
                        // missing. The count then falls short of ten and ready stays false.
                        for (var digit = 0; digit < 5; digit++)
                        {
                            var proximal = avatar.GetBoneTransform(firstFinger[digit]);
                            var middle = avatar.GetBoneTransform(secondFinger[digit]);
                            var tip = avatar.GetBoneTransform(thirdFinger[digit]);
                            if (!proximal || !middle || !tip) continue;
                            if (!source.TryGetValue("finger" + (digit + 1) + "." + suffix, out var sourceFinger)
                                || !source.TryGetValue("finger" + (digit + 1) + "." + suffix + ".001", out var sourceFingerMiddle)
                                || !neutral.ContainsKey(sourceFinger) || !neutral.ContainsKey(sourceFingerMiddle)
                                || !targetNeutral.ContainsKey(proximal) || !targetNeutral.ContainsKey(middle)) continue;

                            var sourcePalmFrame = palm.SourceBindFrame;
                            var targetPalmFrame = palm.TargetBindFrame;
                            fingers.Add(new Finger
                            {
                                Source = sourceFinger,
                                SourceMiddle = sourceFingerMiddle,
                                Proximal = proximal,
                                Middle = middle,
                                Tip = tip,
                                Palm = palm,
                                MiddleRest = middle.localRotation,
                                TipRest = tip.localRotation,
                                ProximalOffset = Quaternion.Inverse(Quaternion.Inverse(sourcePalmFrame)
                                    * neutral[sourceFinger].rotation) * (Quaternion.Inverse(targetPalmFrame)
                                    * targetNeutral[proximal].rotation),
                                MiddleOffset = Quaternion.Inverse(Quaternion.Inverse(sourcePalmFrame)
                                    * neutral[sourceFingerMiddle].rotation) * (Quaternion.Inverse(targetPalmFrame)
                                    * targetNeutral[middle].rotation)
                            });
                        }
                    }
                }
            }
        }
        // Six arm bindings (three per side), two palms, ten fingers (five per side) and both
        // source upper arms are required.
        ready = bindings.Count == 6 && palms.Count == 2 && fingers.Count == 10
            && sourceUppers[0] && sourceUppers[1];
        if (!ready)
            Debug.LogWarning("TelvaVio first-person anatomical binding failed: arms=" + bindings.Count
                + ", palms=" + palms.Count + ", fingers=" + fingers.Count);
    }

    /// <summary>
    /// Adds one bone binding, or returns false without adding when the target, the source bone or
    /// its bind matrix is missing. A target without a bind matrix falls back to its current pose
    /// relative to this object.
    /// </summary>
    private bool Add(Dictionary<string, Transform> source, Dictionary<Transform, Matrix4x4> neutral,
        string name, HumanBodyBones human)
    {
        var target = avatar.GetBoneTransform(human);
        if (!target || !source.TryGetValue(name, out var sourceBone) || !neutral.TryGetValue(sourceBone, out var sourceNeutral))
            return false;
        if (!targetNeutral.TryGetValue(target, out var targetMatrix))
            targetMatrix = transform.worldToLocalMatrix * target.localToWorldMatrix;
        bindings.Add(new Binding
        {
            Source = sourceBone,
            Target = target,
            Offset = Quaternion.Inverse(sourceNeutral.rotation) * targetMatrix.rotation
        });
        return true;
    }

    /// <summary>
    /// Poses the model for one frame from the live arm rig, and returns false until Bind has
    /// succeeded. The steps run in order: root, then shoulder and upper-arm positions, then arm
    /// rotations, then alignment, then palms override arm and hand rotations, then fingers read the
    /// palm frames, and last the grants.
    /// </summary>
    public bool Step()
    {
        if (!ready || !sourceRoot || !sourceMesh) return false;

        // Puts this model root on the metarig, so root-space bind offsets line up with the source
        // in world space.
        transform.SetPositionAndRotation(sourceRoot.position, sourceRoot.rotation);
        // Only positions are copied, so the model's shoulders and upper arms sit on the source
        // joints. Their rotations come from the bindings.
        for (var side = 0; side < 2; side++)
            if (shoulders[side] && sourceShoulders[side]) shoulders[side].position = sourceShoulders[side].position;
        for (var side = 0; side < 2; side++)
            if (uppers[side] && sourceUppers[side]) uppers[side].position = sourceUppers[side].position;
        foreach (var binding in bindings) binding.Target.rotation = binding.Source.rotation * binding.Offset;

        alignment.Align(sourceMesh);
        foreach (var palm in palms)
        {
            // Live source palm vectors, built the same way as the bind-pose ones. A degenerate
            // palm leaves the hand and arm as the bindings set them.
            var sourceForward = palm.SourceMiddle.position - palm.SourceHand.position;
            var sourceAcross = palm.SourceIndex.position - palm.SourceLittle.position;
            var sourceUpperToward = palm.SourceHand.position - palm.SourceLower.position;
            if (!ValidFrame(sourceForward, sourceAcross)) continue;

            palm.CurrentFrame = Frame(sourceForward, sourceAcross);
            var adjustedAcross = palm.CurrentFrame * Vector3.right;
            if (ValidFrame(sourceUpperToward, adjustedAcross))
            {
                // Reads model joint positions after the arm bindings moved them this frame.
                var currentUpperToward = palm.Lower.position - palm.Upper.position;
                var driveFrame = Frame(sourceUpperToward, adjustedAcross);
                // Same roll transfer as in Bind. The forearm's across axis is turned onto the
                // current upper-arm direction.
                var driveAcross = Quaternion.FromToRotation(sourceUpperToward, currentUpperToward) * (driveFrame * Vector3.right);
                if (ValidFrame(currentUpperToward, driveAcross))
                    palm.Upper.rotation = Frame(currentUpperToward, driveAcross) * Quaternion.Inverse(palm.UpperFrame);
                palm.Lower.rotation = driveFrame * Quaternion.Inverse(palm.LowerFrame);
            }
            // The hand follows the palm whenever the palm frame is valid, even if the forearm step
            // was skipped.
            palm.Target.rotation = palm.CurrentFrame * Quaternion.Inverse(palm.NativeFrame);
        }

        foreach (var finger in fingers)
        {
            var frame = Frame(finger.Palm.SourceMiddle.position - finger.Palm.SourceHand.position,
                finger.Palm.SourceIndex.position - finger.Palm.SourceLittle.position);
            // CurrentFrame is built from the same live vectors as frame, so this is identity when
            // the palm updated this Step. If the palm was skipped, CurrentFrame holds the value
            // from the last Step that passed the check.
            var toTarget = finger.Palm.CurrentFrame * Quaternion.Inverse(frame);
            finger.Proximal.rotation = toTarget * finger.Source.rotation * finger.ProximalOffset;

            finger.Middle.rotation = toTarget * finger.SourceMiddle.rotation * finger.MiddleOffset;
            // The middle joint's bend relative to its rest rotation, after the source-driven
            // rotation was applied.
            var carried = Quaternion.Inverse(finger.MiddleRest) * finger.Middle.localRotation;
            // Keeps 65% of that bend by slerping from identity. For example, a 90-degree bend
            // becomes 58.5 degrees.
            finger.Middle.localRotation = finger.MiddleRest * Quaternion.SlerpUnclamped(Quaternion.identity, carried, 0.65f);
            // The distal joint takes part of the same bend, expressed in its own rest frame.
            var tipCarried = Quaternion.Inverse(finger.TipRest) * carried * finger.TipRest;
            // The tip takes 35% of the middle joint's full bend, not the reduced one. A 90-degree
            // source bend gives 31.5 degrees at the tip.
            finger.Tip.localRotation = finger.TipRest * Quaternion.SlerpUnclamped(Quaternion.identity, tipCarried, 0.35f);
        }

        TelvaVioSourceRotationGrant.Apply(SourceGrants);
        return true;
    }

    /// <summary>
    /// Number of bound fingers, up to ten.
    /// </summary>
    public int DrivenFingerTips => fingers.Count;
    public string BindingStatus => "ready=" + ready + ", arms=" + bindings.Count + ", palms=" + palms.Count + ", fingers=" + fingers.Count;
}

/// <summary>
/// Shared static state for the local LOD: config entries, camera positions gathered each frame,
/// debug counters, and a Harmony prefix guarding held-item updates.
/// </summary>
internal static class GarneNexPerformance
{
    /// <summary>
    /// Assigned by Install. Install must run before anything reads these.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> Debug = null!;
    internal static ConfigEntry<float> Near = null!;
    internal static ConfigEntry<float> Far = null!;
    internal static ManualLogSource Log = null!;
    internal static readonly HashSet<GarneNexLod> Instances = new HashSet<GarneNexLod>();
    /// <summary>
    /// Holds up to 32 game cameras per frame, and further cameras are ignored. Entries are matched
    /// by instance id.
    /// </summary>
    private static readonly Vector3[] observers = new Vector3[32];
    private static readonly int[] observerIds = new int[32];
    /// <summary>
    /// observerFrame starts at -100, so DistanceSquared ignores the empty observer list until a
    /// render has happened.
    /// </summary>
    private static int observerCount, observerFrame = -100;
    private static float nextReport;
    private static long solves, faces, guardSkips, physicsTicks;
    private const string GuardOwner = "GarneNex.Suits.ItemSlotGuard.v1";

    /// <summary>
    /// Binds four config entries and subscribes Observe to render events. It patches
    /// BodyReplacementBase.UpdateItemTransform only when a public, parameterless, void instance
    /// method of that name exists and the assembly version matches exactly. Otherwise it warns and
    /// returns without patching.
    /// </summary>
    internal static void Install(ConfigFile config, ManualLogSource log)
    {
        Log = log;
        Enabled = config.Bind("Performance", "EnableLocalLod", true, "Client-local secondary physics and cosmetic face LOD. Never changes networking or humanoid animation.");
        Debug = config.Bind("Performance", "DebugDiagnostics", false, "One-time model counts and a summary every 30 seconds. No per-frame logging.");
        Near = config.Bind("Performance", "FullQualityDistance", 12f, new ConfigDescription("Full quality within this many metres of any active rendering camera or the local player.", new AcceptableValueRange<float>(5f, 50f)));
        Far = config.Bind("Performance", "PhysicsSuspendDistance", 25f, new ConfigDescription("Beyond this distance secondary physics rests and cosmetic face updates stop. Must exceed FullQualityDistance; clamped at runtime.", new AcceptableValueRange<float>(15f, 100f)));
        RenderPipelineManager.beginContextRendering += Observe;
        var hold = typeof(BodyReplacementBase).GetMethod("UpdateItemTransform", System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        if (hold == null || hold.ReturnType != typeof(void)
            || typeof(BodyReplacementBase).Assembly.GetName().Version != new Version(2, 4, 20, 0))
        {
            // Never install the guard blind across an MRAPI rewrite that renamed or
            // retyped the guarded method.
            log.LogWarning("GarneNex item guard: MRAPI implementation differs from verified 2.4.20; guard not installed. Inspect the new implementation before updating this compatibility patch.");
            return;
        }
        var patched = HarmonyLib.Harmony.GetPatchInfo(hold);
        // Skips patching when a prefix under the same owner id is already installed, so several
        // loaded copies share one guard.
        if (patched != null && patched.Owners.Contains(GuardOwner)) return;
        new HarmonyLib.Harmony(GuardOwner).Patch(hold, prefix: new HarmonyLib.HarmonyMethod(typeof(GarneNexPerformance), nameof(GuardItemSlot)));
        log.LogInfo("GarneNex installed the shared MRAPI 2.4.20 item-slot guard.");
    }

    /// <summary>
    /// Harmony prefix: returning true runs the original method and false skips it. The original
    /// runs when nothing is held, when a belt bag is held with a controller, or when the
    /// controller's current slot is inside ItemSlots. Any other call is skipped and counted while
    /// Debug is on.
    /// </summary>
    private static bool GuardItemSlot(BodyReplacementBase __instance)
    {
        if (!__instance || !__instance.heldItem) return true;
        var controller = __instance.controller;
        if (controller && __instance.heldItem is BeltBagItem) return true;
        // The uint cast turns a negative slot into a large value, so one comparison checks 0 <=
        // slot < Length. For example, -1 becomes 4294967295 and fails.
        if (controller && controller.ItemSlots != null && (uint)controller.currentItemSlot < (uint)controller.ItemSlots.Length) return true;
        if (Debug != null && Debug.Value) guardSkips++;
        return false;
    }

    /// <summary>
    /// Runs at the start of each render context. Several contexts in one frame add to the same
    /// list, and the first call in a new frame resets it. A camera seen again in the same frame
    /// updates its entry.
    /// </summary>
    private static void Observe(ScriptableRenderContext context, List<Camera> cameras)
    {
        if (observerFrame != Time.frameCount) observerCount = 0;
        observerFrame = Time.frameCount;
        foreach (var camera in cameras)
        {
            if (!camera || camera.cameraType != CameraType.Game || observerCount >= observers.Length) continue;
            var id = camera.GetInstanceID();
            var known = false;
            for (var i = 0; i < observerCount; i++)
                if (observerIds[i] == id) { observers[i] = camera.transform.position; known = true; break; }
            if (!known)
            {
                observerIds[observerCount] = id;
                observers[observerCount++] = camera.transform.position;
            }
        }
    }

    /// <summary>
    /// Squared distance from point to the nearest of the local player, its active gameplay camera,
    /// and the observed cameras. Cameras count only if seen within the last two frames. Returns 0
    /// when nothing is known. Because the result is squared, a 12 m threshold compares as 144.
    /// </summary>
    internal static float DistanceSquared(Vector3 point)
    {
        var distance = float.PositiveInfinity;
        var round = StartOfRound.Instance;
        var player = round ? round.localPlayerController : null;
        if (player)
        {
            distance = (player.transform.position - point).sqrMagnitude;
            if (player.gameplayCamera && player.gameplayCamera.isActiveAndEnabled)
                distance = Mathf.Min(distance, (player.gameplayCamera.transform.position - point).sqrMagnitude);
        }
        if (Time.frameCount - observerFrame <= 2)
            for (var i = 0; i < observerCount; i++)
                distance = Mathf.Min(distance, (observers[i] - point).sqrMagnitude);
        return float.IsPositiveInfinity(distance) ? 0f : distance;
    }

    /// <summary>
    /// These two counters grow only while Debug is on. RecordPhysics adds its ticks regardless.
    /// </summary>
    internal static void CountPhysics() { if (Debug != null && Debug.Value) solves++; }
    internal static void RecordPhysics(long ticks) { physicsTicks += ticks; }
    internal static void CountFace() { if (Debug != null && Debug.Value) faces++; }

    /// <summary>
    /// At most once per 30 seconds of unscaled time, and only while Debug is on, it tallies live
    /// LOD instances by tier (0 near, 1 mid, anything else far). It also counts replacement bodies
    /// whose type shares GarneNexLod's namespace, logs the totals, and resets the counters so each
    /// report covers one interval.
    /// </summary>
    internal static void Tick()
    {
        if (Debug == null || !Debug.Value || Time.unscaledTime < nextReport) return;
        nextReport = Time.unscaledTime + 30f;
        var near = 0;
        var mid = 0;
        var far = 0;
        var suitOwned = 0;
        foreach (var lod in Instances)
        {
            if (!lod) continue;
            var tier = lod.Tier;
            if (tier == 0) near++; else if (tier == 1) mid++; else far++;
        }
        if (BodyReplacementBase.allBodies != null)
            foreach (var body in BodyReplacementBase.allBodies)
                if (body && body.GetType().Namespace == typeof(GarneNexLod).Namespace) suitOwned++;
        // Stopwatch ticks become milliseconds as ticks * 1000 / Frequency. For example, 20,000,000
        // ticks at 10 MHz gives 2000.00.
        Log.LogInfo("GarneNex performance interval: replacementInstances=" + suitOwned + " modelRoots=" + (near + mid + far)
            + " near=" + near + " mid=" + mid + " far=" + far
            + " physicsSolves=" + solves + " physicsCpuMs=" + (physicsTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("F2")
            + " cosmeticFaceTicks=" + faces + " guardedItemCalls=" + guardSkips + " (guard counts are reported by the first loaded suit).");
        physicsTicks = guardSkips = faces = solves = 0;
    }

    /// <summary>
    /// Unsubscribes Observe and clears the instances and observers. Config entries, counters and
    /// any installed patch are left as they are.
    /// </summary>
    internal static void Shutdown()
    {
        RenderPipelineManager.beginContextRendering -= Observe;
        Instances.Clear();
        observerCount = 0;
    }
}
