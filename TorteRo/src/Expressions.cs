/*
 * Turns game state into facial blend-shape weights for a replaced player model and keeps
 * per-player expression records from the network. TelvaVioExpressionSelection picks one expression
 * from a set of context flags plus timed hurt and treasure windows. TelvaVioExpressionProfiles
 * maps each expression to prefixed shape weights. TelvaVioExpressionMixer gathers every shape that
 * those profiles and the personality profiles can name and binds them to each renderer. Each step
 * it eases the current weights toward the target and writes them out, scaled down by the mesh's
 * own blink and speech shapes. TelvaVioDeathFace reapplies the dead face every late update, and
 * TelvaVioExpressionStore accepts, expires and snapshots records by owner and revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace TorteRo
{
    public struct TelvaVioExpressionContext
    {
        public bool Dead;
        public bool Critical;
        public bool EnemyNear;
        public bool Fear;
        public bool Chased;
        public bool Dancing;
        /// <summary>
        /// True when any threat flag is set; Choose ranks it below death and hurt but above
        /// treasure and dancing.
        /// </summary>
        public bool Unsafe => EnemyNear || Fear || Chased;
    }

    public sealed class TelvaVioExpressionSelection
    {
        /// <summary>
        /// Timestamps in the caller's clock units, starting at -1 so that no window is active for
        /// any now of zero or more.
        /// </summary>
        private double hurtUntil = -1, treasureUntil = -1;
        private int pickups;
        /// <summary>
        /// Starts true so that the first qualifying pickup shows Surprised.
        /// </summary>
        private bool surprised = true;

        /// <summary>
        /// Opens a hurt window two time units long from now; a later call moves its end to the new
        /// now + 2.
        /// </summary>
        public void Damage(double now) { hurtUntil = now + 2; }
        public void PickedUp(int value, double now)
        {
            // Pickups worth 100 or less leave both the treasure window and the alternation count
            // untouched.
            if (value <= 100) return;
            treasureUntil = now + 3.5;
            // Alternates by pickup count: the first counted pickup (pickups 0) gives Surprised,
            // the second gives VeryHappy and the third gives Surprised again.
            surprised = (pickups++ % 2) == 0;
        }
        /// <summary>
        /// Restores the starting state, so the next pickup is Surprised again.
        /// </summary>
        public void Reset() { hurtUntil = treasureUntil = -1; pickups = 0; surprised = true; }

        /// <summary>
        /// Checks in strict priority: dead, then critical or an open hurt window, then any unsafe
        /// flag, then an open treasure window, then dancing, else Neutral. Example: at now 5 after
        /// Damage(4), the result is Hurt even with a fresh treasure window, since 5 &lt; 6.
        /// </summary>
        public TelvaVioExpression Choose(TelvaVioExpressionContext c, double now)
        {
            if (c.Dead) return TelvaVioExpression.Dead;
            if (c.Critical || now < hurtUntil) return TelvaVioExpression.Hurt;
            if (c.Unsafe) return TelvaVioExpression.Frightened;
            if (now < treasureUntil) return surprised ? TelvaVioExpression.Surprised : TelvaVioExpression.VeryHappy;
            return c.Dancing ? TelvaVioExpression.Happy : TelvaVioExpression.Neutral;
        }
    }

    /// <summary>
    /// One blend shape with its target weight in 0..1; Eyes and Mouth mark shapes that the mixer
    /// fades while blinking or speaking.
    /// </summary>
    public struct TelvaVioExpressionWeight
    {
        public string Shape;
        public float Weight;
        public bool Eyes, Mouth;

        public TelvaVioExpressionWeight(string shape, float weight, bool eyes = false, bool mouth = false)
        {
            // Every managed shape carries the expr_ prefix, so profile names are given without it.
            Shape = "expr_" + shape;
            Weight = weight;
            Eyes = eyes;
            Mouth = mouth;
        }
    }

    public static class TelvaVioExpressionProfiles
    {
        /// <summary>
        /// B, E and M build a weight with no flag, the eye flag or the mouth flag respectively.
        /// </summary>
        private static TelvaVioExpressionWeight B(string n, float w) { return new TelvaVioExpressionWeight(n, w); }
        private static TelvaVioExpressionWeight E(string n, float w) { return new TelvaVioExpressionWeight(n, w, eyes: true); }
        private static TelvaVioExpressionWeight M(string n, float w) { return new TelvaVioExpressionWeight(n, w, mouth: true); }

        /// <summary>
        /// Indexes by the enum's integer value, so the rows below must follow the enum's values in
        /// order.
        /// </summary>
        public static TelvaVioExpressionWeight[] Weights(TelvaVioExpression state) { return profiles[(int)state]; }

        /// <summary>
        /// Row 0 is empty, so the state with value 0 sets no expression shapes.
        /// </summary>
        private static readonly TelvaVioExpressionWeight[][] profiles = new[]
        {
            new TelvaVioExpressionWeight[0],
            new[]{B("worry",.85f),B("serious",.25f),E("focus",.45f),M("clench",.8f)}, // frightened
            new[]{B("worry",.75f),B("brow_up",.25f),E("surprise",.85f),M("triangle",.6f)}, // hurt
            new[]{B("happy_brows",.45f),E("smile_eyes",.65f),M("smile",.85f)}, // happy
            new[]{B("brow_up",.65f),E("surprise",.9f),M("o",.65f)}, // surprised
            new[]{B("happy_brows",.65f),E("smile_eyes",.85f),M("laugh",.85f)}, // veryHappy
            new[]{B("worry",.7f),M("clench",.55f)}, // dead
        };
    }

    /// <summary>
    /// Owns the eased weight of every managed shape and pushes it to every bound renderer of one
    /// model, so it must be built after that model's renderers exist.
    /// </summary>
    public sealed class TelvaVioExpressionMixer
    {
        /// <summary>
        /// Indices maps each slot to this mesh's blend-shape index, or -1 when the mesh lacks the
        /// shape; Blink, Open and Round hold the blink and speech shape indices, which are also -1
        /// when absent.
        /// </summary>
        private sealed class Binding { public SkinnedMeshRenderer Renderer; public int[] Indices; public int Blink, Open, Round; }
        private readonly System.Collections.Generic.List<string> shapes = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Maps a shape name to its slot; slot i lines up across shapes, values, target, eyes and
        /// mouth.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> slots = new System.Collections.Generic.Dictionary<string, int>();
        private readonly System.Collections.Generic.List<Binding> bindings = new System.Collections.Generic.List<Binding>();
        /// <summary>
        /// values holds the current eased weights and target holds this step's wanted weights, both
        /// in 0..1 per slot.
        /// </summary>
        private float[] values, target;
        private bool[] eyes, mouth;

        /// <summary>
        /// Renderer and material-slot pairs whose material name contains _AngerMark_; their opacity
        /// is driven through angerBlock rather than through a blend shape.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Tuple<SkinnedMeshRenderer, int>> angerDraws = new System.Collections.Generic.List<System.Tuple<SkinnedMeshRenderer, int>>();
        private readonly MaterialPropertyBlock angerBlock = new MaterialPropertyBlock();

        public TelvaVioExpressionMixer(GameObject model)
        {
            // Slots are assigned in first-seen order over every expression profile and then the
            // personality managed list, so a repeated shape shares one slot.
            foreach (var state in System.Enum.GetValues(typeof(TelvaVioExpression)))
                foreach (var e in TelvaVioExpressionProfiles.Weights((TelvaVioExpression)state))
                    if (!slots.ContainsKey(e.Shape)) { slots[e.Shape] = shapes.Count; shapes.Add(e.Shape); }
            foreach (var e in TelvaVioPersonalityProfiles.Managed)
                if (!slots.ContainsKey(e.Shape)) { slots[e.Shape] = shapes.Count; shapes.Add(e.Shape); }
            values = new float[shapes.Count]; target = new float[shapes.Count]; eyes = new bool[shapes.Count]; mouth = new bool[shapes.Count];
            // A slot counts as an eye or mouth shape if any profile that names it sets that flag.
            foreach (var state in System.Enum.GetValues(typeof(TelvaVioExpression)))
                foreach (var e in TelvaVioExpressionProfiles.Weights((TelvaVioExpression)state)) { var i = slots[e.Shape]; eyes[i] |= e.Eyes; mouth[i] |= e.Mouth; }
            foreach (var e in TelvaVioPersonalityProfiles.Managed) { var i = slots[e.Shape]; eyes[i] |= e.Eyes; mouth[i] |= e.Mouth; }
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers with no mesh, or that TelvaVioInkOutline reports as ink, get no
                // binding and are never written to.
                if (!renderer.sharedMesh || TelvaVioInkOutline.IsInk(renderer)) continue;
                var binding = new Binding { Renderer = renderer, Indices = new int[shapes.Count] };
                for (var i = 0; i < shapes.Count; ++i)
                    binding.Indices[i] = renderer.sharedMesh.GetBlendShapeIndex(shapes[i]);
                binding.Blink = renderer.sharedMesh.GetBlendShapeIndex("blink");
                binding.Open = renderer.sharedMesh.GetBlendShapeIndex("speech_open");
                binding.Round = renderer.sharedMesh.GetBlendShapeIndex("speech_round");
                bindings.Add(binding);
                var mats = renderer.sharedMaterials;
                for (var s = 0; s < mats.Length; s++)
                    if (mats[s] && mats[s].name.Contains("_AngerMark_"))
                        angerDraws.Add(System.Tuple.Create(renderer, s));
            }
        }

        public void Step(TelvaVioExpression state, float delta, bool immediate = false)
        {
            // Wraps a bare expression as a face with no reaction and full strength, under an empty
            // character name.
            Step("", new TelvaVioFaceState(state, TelvaVioReaction.None, 255), delta, immediate);
        }

        public void Step(string character, TelvaVioFaceState face, float delta, bool immediate = false)
        {
            var state = face.Expression;
            // Every slot not named by this frame's weights eases back toward zero.
            Array.Clear(target, 0, target.Length);
            // A reaction scales the weights by Strength/255, so 128 gives about 0.5; with no
            // reaction the profile weights apply in full. Every shape returned by the personality
            // weights must already have a slot, or the indexer throws.
            var strength = face.Reaction == TelvaVioReaction.None ? 1f : face.Strength / 255f;
            foreach (var e in TelvaVioPersonalityProfiles.Weights(character, face))
                target[slots[e.Shape]] = e.Weight * ((e.Shape == "expr_anger_mark") ? 1f : strength);
            // For one named character, the critical and stunned reactions also force an ear shape
            // to full; those keys must be among the managed slots.
            if (character == "ShishiroBotan" && face.Reaction == TelvaVioReaction.Critical) target[slots["expr_ears_side"]] = 1f;
            if (character == "ShishiroBotan" && face.Reaction == TelvaVioReaction.Stunned) target[slots["expr_ears_up"]] = 1f;

            // The anger mark's material opacity follows strength only during the Angry reaction
            // and is zero otherwise; reading the block first keeps the other properties already
            // set on that slot.
            foreach (var draw in angerDraws)
            {
                if (!draw.Item1) continue;
                draw.Item1.GetPropertyBlock(angerBlock, draw.Item2);
                angerBlock.SetFloat("_GflOpacity", face.Reaction == TelvaVioReaction.Angry ? strength : 0f);
                draw.Item1.SetPropertyBlock(angerBlock, draw.Item2);
            }

            // Frame-rate-independent easing: delta is clamped to 0..0.1, so at 60 fps k = 1 -
            // e^(-13/60) ≈ 0.195, and at 0.1 or more k ≈ 0.727. Immediate steps and the dead state
            // snap with k = 1.
            var k = immediate || state == TelvaVioExpression.Dead
                ? 1f
                : 1f - Mathf.Exp(-Mathf.Clamp(delta, 0f, 0.1f) * 13f);
            for (var i = 0; i < values.Length; ++i)
                values[i] = Mathf.Lerp(values[i], target[i], k);

            foreach (var b in bindings)
            {
                if (!b.Renderer) continue;
                // Blink and speech weights are read back from the renderer as other code left them
                // this frame; blink maps 0..100 to 0..1, and speech_open reaches 1 at 85.
                var blink = b.Blink < 0 ? 0f : Mathf.Clamp01(b.Renderer.GetBlendShapeWeight(b.Blink) / 100f);
                var open = b.Open < 0 ? 0f : Mathf.Clamp01(b.Renderer.GetBlendShapeWeight(b.Open) / 85f);
                // The dead face forces the eyes shut and the mouth closed on the mesh itself, and
                // the local blink of 1 zeroes every eye-flagged shape.
                if (state == TelvaVioExpression.Dead)
                {
                    blink = 1f; open = 0;
                    if (b.Blink >= 0) b.Renderer.SetBlendShapeWeight(b.Blink, 100);
                    if (b.Open >= 0) b.Renderer.SetBlendShapeWeight(b.Open, 0);
                    if (b.Round >= 0) b.Renderer.SetBlendShapeWeight(b.Round, 0);
                }
                for (var i = 0; i < values.Length; ++i)
                {
                    if (b.Indices[i] < 0) continue;
                    var v = values[i];
                    // Eye shapes fade as the lids close, so a half blink halves them.
                    if (eyes[i]) v *= 1f - blink;
                    // Leave most of the closed-lip frame visible while speaking.
                    if (mouth[i]) v *= 1f - open * 0.55f;
                    // Weights stay in 0..1 internally and are scaled to Unity's 0..100 blend-shape
                    // range here.
                    b.Renderer.SetBlendShapeWeight(b.Indices[i], v * 100f);
                }
            }
        }
    }

    /// <summary>Applies the dead expression directly every frame.</summary>
    [DefaultExecutionOrder(280)]
    public sealed class TelvaVioDeathFace : MonoBehaviour
    {
        private TelvaVioExpressionMixer mixer;

        /// <summary>
        /// Builds the mixer from this object's hierarchy and snaps to the dead face at once.
        /// </summary>
        public void Initialize() { mixer = new TelvaVioExpressionMixer(gameObject); mixer.Step(TelvaVioExpression.Dead, 0, true); }

        /// <summary>
        /// With execution order 280, this runs after lower-ordered scripts, so the forced blink and
        /// closed mouth override the weights they set this frame.
        /// </summary>
        private void LateUpdate()
        {
            // Creates the mixer lazily when Initialize was not called first.
            if (mixer == null) Initialize();
            mixer.Step(TelvaVioExpression.Dead, 0, true);
        }
    }

    /// <summary>
    /// Holds the latest accepted record for each player id together with the time it was accepted;
    /// every caller must pass now from the same clock.
    /// </summary>
    public sealed class TelvaVioExpressionStore
    {
        private sealed class Entry { public TelvaVioExpressionRecord Record; public double At; }
        private readonly System.Collections.Generic.Dictionary<ulong, Entry> records = new System.Collections.Generic.Dictionary<ulong, Entry>();

        public bool Accept(ulong sender, ulong actualOwner, TelvaVioExpressionRecord value, double now)
        {
            // Rejects a record if the sender is not its owning client or it names another owner.
            // It also rejects faces the personality profiles refuse and gaze weights that are not
            // finite or fall outside 0..1. A nonzero gaze is allowed only for character 3 with the
            // Hearts reaction, looking at another player.
            if (sender != actualOwner || value.Owner != actualOwner ||
                !TelvaVioPersonalityProfiles.Valid(value.Character, new TelvaVioFaceState { Expression = value.Expression, Reaction = value.Reaction, Strength = value.Strength }) ||
                float.IsNaN(value.GazeWeight) || float.IsInfinity(value.GazeWeight) ||
                value.GazeWeight < 0 || value.GazeWeight > 1 ||
                value.GazeWeight > 0 && (value.Character != 3 || value.Reaction != TelvaVioReaction.Hearts || value.GazePlayerId == value.PlayerId) ||
                double.IsNaN(now) || double.IsInfinity(now))
            {
                return false;
            }
            Entry old;
            // Ordering is enforced only against a record from the same owner; a record stored
            // under a different owner is replaced outright.
            if (records.TryGetValue(value.PlayerId, out old) && old.Record.Owner == actualOwner)
            {
                // Older revisions are dropped, and a repeat of the same revision must match the
                // stored content exactly; an identical repeat is accepted and only refreshes its
                // time.
                if (value.Revision < old.Record.Revision ||
                    value.Revision == old.Record.Revision &&
                    (value.Character != old.Record.Character || value.Expression != old.Record.Expression || value.Reaction != old.Record.Reaction || value.Strength != old.Record.Strength ||
                     value.GazePlayerId != old.Record.GazePlayerId || value.GazeWeight != old.Record.GazeWeight))
                    return false;
            }
            records[value.PlayerId] = new Entry { Record = value, At = now };
            return true;
        }

        public bool TryGet(ulong id, double now, out TelvaVioExpressionRecord value)
        {
            value = default(TelvaVioExpressionRecord);
            Entry entry;
            // Records more than five time units old, or stamped after now, read as absent but stay
            // stored.
            if (!records.TryGetValue(id, out entry) || now - entry.At > 5 || now < entry.At) return false;
            value = entry.Record;
            return true;
        }

        /// <summary>
        /// Gives 1 for an unknown id or one stored under another owner, otherwise the stored
        /// revision plus one.
        /// </summary>
        public uint NextRevision(ulong id, ulong owner)
        {
            Entry entry;
            return records.TryGetValue(id, out entry) && entry.Record.Owner == owner ? entry.Record.Revision + 1 : 1;
        }

        /// <summary>
        /// Returns the same fresh records that TryGet would, ordered by player id.
        /// </summary>
        public TelvaVioExpressionRecord[] Snapshot(double now)
        {
            var values = new System.Collections.Generic.List<TelvaVioExpressionRecord>();
            foreach (var entry in records.Values)
                if (now >= entry.At && now - entry.At <= 5) values.Add(entry.Record);
            values.Sort((a, b) => a.PlayerId.CompareTo(b.PlayerId));
            return values.ToArray();
        }

        public void RemoveOwner(ulong owner)
        {
            // Ids are gathered first because a Dictionary can't be modified while it is being
            // enumerated.
            var ids = new System.Collections.Generic.List<ulong>();
            foreach (var pair in records) if (pair.Value.Record.Owner == owner) ids.Add(pair.Key);
            foreach (var id in ids) records.Remove(id);
        }

        public void Clear() { records.Clear(); }
    }
}
