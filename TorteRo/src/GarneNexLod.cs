/*
 * Throttles per-avatar simulation by distance. GarneNexLod turns the squared distance from
 * GarneNexPerformance.DistanceSquared into tier 0, 1 or 2, rechecks it at most every 0.2 seconds,
 * and keeps itself in GarneNexPerformance.Instances while enabled. GarneNexPhysicsBudget and
 * GarneNexFaceBudget find that component on their owner and check its tier in Begin: tier 0 runs
 * every frame, tier 1 runs at a lower fixed rate, and tier 2 skips the work. Physics callers
 * simulate only when Begin returns true and then call Capture, and Begin reapplies that snapshot
 * on skipped frames.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TorteRo;

[DefaultExecutionOrder(-1000)]
public sealed class GarneNexLod : MonoBehaviour
{
    internal PlayerControllerB Player;
    float nextCheck;
    int tier;
    bool reported;

    internal static GarneNexLod Ensure(GameObject model, PlayerControllerB player)
    {
        // An existing component is reused, so repeated calls never add a second one, and the
        // player reference is updated either way.
        if (model.GetComponent<GarneNexLod>() is not { } lod) lod = model.AddComponent<GarneNexLod>();
        lod.Player = player;
        return lod;
    }

    internal int Tier
    {
        get
        {
            // Owner-local avatars stay exact.
            if (GarneNexPerformance.Enabled is null || !GarneNexPerformance.Enabled.Value ||
                (Player && Player.IsOwner))
                return 0;
            // Unscaled time keeps the rechecks running even when the time scale is zero.
            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + .2f;
                var near = GarneNexPerformance.Near.Value;
                // Far is kept at least 4 beyond near, so the middle band never collapses: near 10
                // with a Far setting of 12 gives 14.
                var far = Mathf.Max(near + 4f, GarneNexPerformance.Far.Value);
                tier = SelectTier(GarneNexPerformance.DistanceSquared(transform.position), tier, near, far);
            }
            return tier;
        }
    }

    internal static int SelectTier(float squared, int previous, float near, float far)
    {
        // The current tier's boundary is pushed 1.5 further out, which stops the tier flickering.
        // With near 10 and far 20, a squared distance of 125 stays tier 0 when the previous tier
        // was 0 (limit 11.5², or 132.25). It gives tier 1 when the previous tier was 1 (limit
        // 100).
        float nextNear = near + (previous == 0 ? 1.5f : 0), nextFar = far + (previous < 2 ? 1.5f : 0);
        return squared <= nextNear * nextNear ? 0 : squared <= nextFar * nextFar ? 1 : 2;
    }

    void OnEnable() => GarneNexPerformance.Instances.Add(this);
    void OnDisable() => GarneNexPerformance.Instances.Remove(this);

    void Update()
    {
        // Reports once per component, and only while debug logging is on.
        if (reported || GarneNexPerformance.Debug is null || !GarneNexPerformance.Debug.Value) return;
        reported = true;
        var skinned = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        var bones = new HashSet<Transform>();
        int blendShapes = 0, enabledUpdateWhenOffscreen = 0;
        foreach (var renderer in skinned)
        {
            // The set counts bones shared between renderers only once.
            foreach (var bone in renderer.bones) if (bone) bones.Add(bone);
            if (renderer.sharedMesh) blendShapes += renderer.sharedMesh.blendShapeCount;
            if (renderer.updateWhenOffscreen) enabledUpdateWhenOffscreen++;
        }
        GarneNexPerformance.Log.LogInfo($"GarneNex model {name}: renderers={skinned.Length} uniqueSkinBones={bones.Count} blendshapeSlots={blendShapes} updateWhenOffscreen={enabledUpdateWhenOffscreen} scripts={GetComponents<MonoBehaviour>().Length}");
    }
}

internal sealed class GarneNexPhysicsBudget
{
    readonly GarneNexLod lod;
    readonly Transform[] bones;
    readonly Vector3[] rest, positions;
    readonly Quaternion[] neutral, rotations;
    readonly System.Action reset;
    bool suspended;
    int frame = -1;
    float next, last;
    Vector3 origin;
    long started;

    internal int FixedStepBudget => lod && lod.Tier == 1 ? 2 : 4;

    internal GarneNexPhysicsBudget(Component owner, IEnumerable<Transform> transforms, System.Action resetSimulation)
    {
        lod = owner.GetComponent<GarneNexLod>();
        reset = resetSimulation;
        var unique = new HashSet<Transform>();
        var roots = new List<Transform>();
        // Null and repeated transforms are dropped in first-seen order, so the arrays below hold
        // one slot per bone.
        foreach (var bone in transforms) if (bone && unique.Add(bone)) roots.Add(bone);
        bones = roots.ToArray();
        rest = new Vector3[bones.Length]; positions = new Vector3[bones.Length];
        neutral = new Quaternion[bones.Length]; rotations = new Quaternion[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            // The pose at construction becomes the rest pose used while suspended, and it also
            // seeds the snapshot that is replayed.
            rest[i] = positions[i] = bones[i].localPosition;
            neutral[i] = rotations[i] = bones[i].localRotation;
        }
        origin = owner.transform.position;
    }

    internal bool Begin(ref float elapsed)
    {
        int tier = lod ? lod.Tier : 0;
        float time = Time.time;
        if (tier == 2)
        {
            // Suppression is a real state change, so stale live motion is removed before restored rests rejoin physics.
            if (!suspended) { reset?.Invoke(); suspended = true; }
            Replay(true);
            last = time;
            return false;
        }
        // Moving more than 2 units (squared 4) since the last simulated frame counts as a teleport
        // and resets the simulation.
        bool teleported = lod && (lod.transform.position - origin).sqrMagnitude > 4f;
        if (suspended || teleported) { reset?.Invoke(); suspended = false; frame = -1; next = 0; last = time; }
        // Simulation runs at most once per frame, and at tier 1 it also waits for next. Skipped
        // calls reapply the last captured pose instead.
        if (frame == Time.frameCount || tier == 1 && time + .0001f < next) { Replay(false); return false; }
        frame = Time.frameCount;
        origin = lod ? lod.transform.position : origin;
        // At tier 1, the real gap since the last step replaces elapsed, capped at 0.067 s, so a
        // 0.2 s hitch feeds 0.067. No gap is measured before the first step.
        if (tier == 1 && last > 0) elapsed = Mathf.Clamp(time - last, 0, .067f);
        last = time; next = time + (tier == 1 ? .05f : 0);
        GarneNexPerformance.CountPhysics();
        if (GarneNexPerformance.Debug != null && GarneNexPerformance.Debug.Value)
            started = System.Diagnostics.Stopwatch.GetTimestamp();
        return true;
    }

    void Replay(bool resting)
    {
        for (int i = 0; i < bones.Length; i++) if (bones[i])
        {
            bones[i].localPosition = resting ? rest[i] : positions[i];
            bones[i].localRotation = resting ? neutral[i] : rotations[i];
        }
    }

    internal void Capture()
    {
        for (int i = 0; i < bones.Length; i++) if (bones[i]) { positions[i] = bones[i].localPosition; rotations[i] = bones[i].localRotation; }
        // started is nonzero only after Begin took a debug timestamp, so each simulated step is
        // timed once.
        if (started != 0) { GarneNexPerformance.RecordPhysics(System.Diagnostics.Stopwatch.GetTimestamp() - started); started = 0; }
    }
}

// Resolves the level-of-detail component once and then reads its tier.
internal struct GarneNexFaceBudget
{
    GarneNexLod lod;
    bool resolved;
    float next, last;
    int tier;

    internal bool Begin(Component owner, ref float delta, out bool suspended)
    {
        if (!resolved) { lod = owner.GetComponent<GarneNexLod>(); resolved = true; }
        int nextTier = lod ? lod.Tier : 0;
        // suspended is true only on the call where the tier first reaches 2, so a caller sees the
        // transition once.
        suspended = nextTier == 2 && tier != 2;
        tier = nextTier;
        if (nextTier == 2) return false;
        float time = Time.time;
        if (nextTier == 1 && time + .0001f < next) return false;
        // delta is overwritten only after an earlier run: a 1/12 s step at tier 1 stays under the
        // 0.1 s cap.
        if (last > 0) delta = Mathf.Clamp(time - last, 0, .1f);
        last = time; next = time + (nextTier == 1 ? 1f / 12f : 0);
        GarneNexPerformance.CountFace();
        return true;
    }
}
