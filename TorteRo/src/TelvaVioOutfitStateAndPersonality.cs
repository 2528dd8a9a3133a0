/*
 * Drives a character's outfit variant from one byte mask, and picks facial expressions with timed
 * reactions. TelvaVioOutfitState binds once: it collects the material slots that SlotBinding rules
 * match and the blend-shape indices of each non-ink skinned mesh. Each Apply then writes per-slot
 * visibility through property blocks and sets the toggle blend shapes. LateUpdate re-applies every
 * frame, taking the mask from TelvaVioOutfitNetwork when a player is bound.
 * TelvaVioPersonalitySelection turns event timers plus a context into a TelvaVioFaceState by a
 * fixed priority, and TelvaVioPersonalityProfiles maps that state to weight tables and checks
 * received states against per-character rules.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorteRo
{
    /// <summary>
    /// Runs in edit mode as well, so toggles preview in the editor: OnEnable rebinds there, while
    /// Awake applies the stored mask in play mode.
    /// </summary>
    [ExecuteAlways, DefaultExecutionOrder(550)]
    public sealed class TelvaVioOutfitState : MonoBehaviour
    {
        /// <summary>
        /// One rule: material slots on Renderer, and on its direct ink-outline children, whose
        /// material name starts with MaterialName (case-insensitive) are shown only when the mask
        /// satisfies TelvaVioOutfitProtocol.Matches with ConditionMask and ConditionValue.
        /// </summary>
        [Serializable]
        public class SlotBinding
        {
            public SkinnedMeshRenderer Renderer;
            public string MaterialName;
            public int ConditionMask;
            public int ConditionValue;
        }

        /// <summary>
        /// Blend-shape names toggled by Apply; the array position is the case number in Apply's
        /// switch, so reordering entries changes which condition drives each shape.
        /// </summary>
        static readonly string[] Names =
        {
            "opt_teeth", "opt_lower_teeth", "opt_hat", "opt_ear_left", "opt_ear_right",
            "opt_ears_up", "opt_ears_down", "opt_ears_side", "opt_puff",
            "opt_sleeve_left", "opt_sleeve_right"
        };

        static readonly int Visibility = Shader.PropertyToID("_TelvaVioOutfitVisibility");
        static readonly int Bits = Shader.PropertyToID("_TelvaVioOutfitBits");
        /// <summary>
        /// Rules are read only by Initialize, so changes after the first bind take effect only
        /// after Rebind.
        /// </summary>
        public SlotBinding[] slots = new SlotBinding[0];

        /// <summary>
        /// Last normalized mask; Apply overwrites it, so with a player binding in play mode it ends
        /// up holding the networked value.
        /// </summary>
        [SerializeField] byte alternateMask;
        public string CharacterId;
        public bool HasPlayerBinding;
        public bool Corpse;
        public ulong PlayerClientId;
        [NonSerialized] public TelvaVioOutfitState SourceState;
        [NonSerialized] public bool AutomaticEars;
        public byte AlternateMask { get { return alternateMask; } }
        /// <summary>
        /// Forces the one-time binding before counting, so the count is valid even before any
        /// Apply.
        /// </summary>
        public int BoundDraws { get { Initialize(); return draws.Count; } }

        /// <summary>
        /// One material slot index on one renderer, with the rule that decides its visibility.
        /// </summary>
        sealed class Draw
        {
            public SkinnedMeshRenderer Renderer;
            public int Slot;
            public SlotBinding Rule;
        }

        /// <summary>
        /// Blend-shape indices for each entry of Names on one mesh, -1 where the mesh lacks that
        /// shape.
        /// </summary>
        sealed class Skin
        {
            public SkinnedMeshRenderer Renderer;
            public int[] Indices;
        }

        readonly List<Draw> draws = new List<Draw>();
        readonly List<Skin> skins = new List<Skin>();
        /// <summary>
        /// Scratch list reused by Add so each renderer's materials are read without a new list.
        /// </summary>
        readonly List<Material> materials = new List<Material>();
        MaterialPropertyBlock block;
        /// <summary>
        /// Makes Initialize build draws and skins only once; Rebind clears it to force a rebuild.
        /// </summary>
        bool ready;

        /// <summary>
        /// Adds one draw per material slot whose name starts with the rule's prefix, so a renderer
        /// with several matching slots yields several draws; a missing renderer or mesh adds
        /// nothing.
        /// </summary>
        void Add(SlotBinding rule, SkinnedMeshRenderer renderer)
        {
            if (!renderer || !renderer.sharedMesh) return;
            materials.Clear();
            renderer.GetSharedMaterials(materials);
            for (int i = 0; i < materials.Count; ++i)
                if (materials[i] && materials[i].name.StartsWith(rule.MaterialName, StringComparison.OrdinalIgnoreCase))
                    draws.Add(new Draw { Renderer = renderer, Slot = i, Rule = rule });
        }

        public void Initialize()
        {
            if (ready) return;
            // Set before scanning, so every later call returns at once until Rebind resets it.
            ready = true;
            if (block == null) block = new MaterialPropertyBlock();
            foreach (SlotBinding rule in slots)
            {
                if (rule == null || !rule.Renderer) continue;
                Add(rule, rule.Renderer);
                // GetComponentsInChildren includes inactive objects and the renderer itself; the
                // parent check keeps only ink outlines parented directly to the rule's renderer,
                // so they share its visibility.
                foreach (SkinnedMeshRenderer child in rule.Renderer.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (TelvaVioInkOutline.IsInk(child) && child.transform.parent == rule.Renderer.transform)
                        Add(rule, child);
            }
            // Every non-ink skinned mesh under this object is scanned, not only rule renderers, so
            // any part carrying the toggle shapes follows the mask.
            foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!renderer.sharedMesh || TelvaVioInkOutline.IsInk(renderer)) continue;
                Skin skin = new Skin { Renderer = renderer, Indices = new int[Names.Length] };
                for (int i = 0; i < Names.Length; ++i)
                    skin.Indices[i] = renderer.sharedMesh.GetBlendShapeIndex(Names[i]);
                skins.Add(skin);
            }
        }

        public void Rebind()
        {
            ready = false;
            draws.Clear();
            skins.Clear();
            Initialize();
            Apply(alternateMask);
        }

        public void BindPlayer(ulong player, string character)
        {
            HasPlayerBinding = true;
            PlayerClientId = player;
            CharacterId = character;
        }

        /// <summary>
        /// Normalizes the requested mask for the character, stores it, then writes visibility to
        /// each bound slot and drives each found toggle shape to 0 or 100.
        /// </summary>
        public void Apply(byte state)
        {
            int character = TelvaVioOutfitProtocol.CharacterIndex(CharacterId);
            alternateMask = TelvaVioOutfitProtocol.Normalize(character, state);
            Initialize();
            foreach (Draw draw in draws)
            {
                if (!draw.Renderer) continue;
                // Reads the slot's current block first so other properties on it survive; only the
                // two outfit properties are replaced.
                draw.Renderer.GetPropertyBlock(block, draw.Slot);
                int visible = TelvaVioOutfitProtocol.Matches(alternateMask, draw.Rule.ConditionMask, draw.Rule.ConditionValue) ? 1 : 0;
                block.SetFloat(Visibility, visible);
                // The whole mask is also handed to the shader, as a float.
                block.SetFloat(Bits, alternateMask);
                draw.Renderer.SetPropertyBlock(block, draw.Slot);
            }
            // Ear expression is suppressed for corpses, or when this state or its source asks for
            // automatic ears.
            bool autoEars = Corpse || AutomaticEars || (SourceState && SourceState.AutomaticEars);
            // Bits 2 to 4 carry the ear choice, for character 2 only; shift binds tighter than &,
            // so mask 12 gives 12>>2=3, 3&7=3, selecting opt_ears_side. Otherwise it is 0 and no
            // ear shape is on.
            int earExpression = character == 2 && !autoEars ? alternateMask >> 2 & 7 : 0;
            foreach (Skin skin in skins)
            {
                if (!skin.Renderer) continue;
                for (int shape = 0; shape < Names.Length; ++shape)
                {
                    int index = skin.Indices[shape];
                    // Shapes the mesh lacks are skipped.
                    if (index < 0) continue;
                    bool active = false;
                    switch (shape)
                    {
                        // Both teeth shapes are always driven to 0.
                        case 0: case 1: active = false; break;
                        case 2: active = character == 1 && (alternateMask & 1) != 0; break;
                        case 3: active = character == 1 && (alternateMask & 2) != 0; break;
                        case 4: active = character == 1 && (alternateMask & 4) != 0; break;
                        case 5: active = character == 2 && earExpression == 1; break;
                        // earExpression is nonzero only for character 2, so cases 6 to 8 need no
                        // separate character check.
                        case 6: active = earExpression == 2; break;
                        case 7: active = earExpression == 3; break;
                        case 8: active = earExpression == 4; break;
                        // Both sleeves share bit 1 for character 2; for character 1 the same bit
                        // drives opt_ear_left instead.
                        case 9: case 10: active = character == 2 && (alternateMask & 2) != 0; break;
                    }
                    skin.Renderer.SetBlendShapeWeight(index, active ? 100f : 0f);
                }
            }
        }

        /// <summary>
        /// In play mode the serialized mask is applied once on load, before the first LateUpdate.
        /// </summary>
        void Awake() { if (Application.isPlaying) Apply(alternateMask); }
        /// <summary>
        /// In the editor, enabling rebuilds the bindings so added renderers or changed rules are
        /// picked up.
        /// </summary>
        void OnEnable() { if (!Application.isPlaying) Rebind(); }

        /// <summary>
        /// Applies every frame; with a player binding the network mask is fetched, with the current
        /// mask passed in as the value to fall back on.
        /// </summary>
        void LateUpdate()
        {
            byte state = alternateMask;
            if (Application.isPlaying && HasPlayerBinding)
                state = TelvaVioOutfitNetwork.Mask(PlayerClientId, CharacterId, state);
            Apply(state);
        }
    }
    /// <summary>
    /// Strength 0 always goes with Reaction None: the constructor forces it, and Valid rejects any
    /// other pairing.
    /// </summary>
    [Serializable] public struct TelvaVioFaceState
    {
        public TelvaVioExpression Expression;
        public TelvaVioReaction Reaction;
        public byte Strength;
        public TelvaVioFaceState(TelvaVioExpression expression, TelvaVioReaction reaction = TelvaVioReaction.None, byte strength = 255)
        { Expression = expression; Reaction = reaction; Strength = reaction == TelvaVioReaction.None ? (byte)0 : strength; }
        public bool Same(TelvaVioFaceState other)
        { return Expression == other.Expression && Reaction == other.Reaction && Strength == other.Strength; }
    }
    /// <summary>
    /// Adds timed, per-character reactions on top of TelvaVioExpressionSelection. Times are seconds
    /// on the caller's clock, and -100 marks a timer as already expired.
    /// </summary>
    public sealed class TelvaVioPersonalitySelection
    {
        readonly TelvaVioExpressionSelection common = new TelvaVioExpressionSelection();
        int visibleGun;
        double damageAt=-100, firingUntil=-100, loveUntil=-100, smugUntil=-100, nextGun=-100;
        public void Damage(double now) { damageAt = now; common.Damage(now); }
        /// <summary>
        /// Firing lasts 0.9 s and cancels any running gun-love window.
        /// </summary>
        public void Shot(double now) { firingUntil = now + .9; loveUntil = -100; }
        public void HurtTeammate(double now) { smugUntil = now + 3; }
        /// <summary>
        /// Key 0 means no gun is visible. A pickup always starts a 1.35 s love window, while a
        /// newly seen gun does so only after the 6 s cooldown, and each trigger restarts that
        /// cooldown. Example: gun A at 0 s starts one, gun B at 4 s does not, gun C at 7 s does.
        /// </summary>
        public void SawGun(int key, double now, bool pickedUp = false)
        {
            if (key == 0) { visibleGun = 0; return; }
            bool changed = key != visibleGun;
            visibleGun = key;
            if (pickedUp || (changed && now >= nextGun)) { loveUntil = now + 1.35; nextGun = now + 6; }
        }
        public void PickedUp(int value, double now) { common.PickedUp(value, now); }
        public void Reset()
        { common.Reset(); damageAt=firingUntil=loveUntil=smugUntil=nextGun=-100; visibleGun=0; }
        /// <summary>
        /// Checks run in strict priority and the first match wins, so moving a line changes which
        /// reaction overrides which. The common selection is queried first on every call, even when
        /// an earlier branch returns.
        /// </summary>
        public TelvaVioFaceState Choose(string character, TelvaVioPersonalityContext c, double now)
        {
            TelvaVioExpression common = this.common.Choose(c.Common, now);
            bool botan = character == "ShishiroBotan";
            if (c.Common.Dead) return new TelvaVioFaceState(TelvaVioExpression.Dead);
            if (c.Stunned) return new TelvaVioFaceState(TelvaVioExpression.Surprised, TelvaVioReaction.Stunned);
            if (c.Common.Critical) return new TelvaVioFaceState(TelvaVioExpression.Hurt, TelvaVioReaction.Critical);
            // Angry lasts 4 s after damage: full strength for 3 s, then a linear fade. At 3.5 s,
            // (4-3.5)*255=127.5 truncates to 127. The floor of 1 keeps strength nonzero, as Valid
            // requires when a reaction is set.
            if (botan && now >= damageAt && now < damageAt + 4)
            { byte strength = now < damageAt + 3 ? (byte)255 : (byte)Math.Max(1, Math.Min(255, (damageAt + 4 - now) * 255)); return new TelvaVioFaceState(TelvaVioExpression.Hurt, TelvaVioReaction.Angry, strength); }
            if (common == TelvaVioExpression.Hurt) return new TelvaVioFaceState(common);
            if (!botan && c.Common.Unsafe) return new TelvaVioFaceState(TelvaVioExpression.Frightened, TelvaVioReaction.Panic);
            if (botan && now < firingUntil) return new TelvaVioFaceState(TelvaVioExpression.Happy, TelvaVioReaction.Firing);
            // The smug timer applies to every character, with the reaction chosen by character
            // name.
            if (now < smugUntil) return new TelvaVioFaceState(TelvaVioExpression.Content, botan ? TelvaVioReaction.Smug : character == "YukihanaLamy" ? TelvaVioReaction.Cheeky : TelvaVioReaction.Sheepish);
            if (botan && now < loveUntil) return new TelvaVioFaceState(TelvaVioExpression.Happy, TelvaVioReaction.GunLove);
            if (botan && (c.Common.Unsafe || c.ScaredFriend)) return new TelvaVioFaceState(TelvaVioExpression.VeryHappy, TelvaVioReaction.Laughing);
            if (c.Stars) return new TelvaVioFaceState(TelvaVioExpression.VeryHappy, TelvaVioReaction.Stars);
            if (character == "YukihanaLamy" && c.Hearts) return new TelvaVioFaceState(TelvaVioExpression.Happy, TelvaVioReaction.Hearts);
            if (character == "YukihanaLamy" && c.Cheeky) return new TelvaVioFaceState(TelvaVioExpression.Happy, TelvaVioReaction.Cheeky);
            if (c.Common.Dancing) return new TelvaVioFaceState(TelvaVioExpression.Happy, TelvaVioReaction.Performing);
            if (c.Seated) return new TelvaVioFaceState(TelvaVioExpression.Neutral, TelvaVioReaction.Relaxed);
            // Falls back to the common expression with no reaction.
            return new TelvaVioFaceState(common);
        }
    }
    public static class TelvaVioPersonalityProfiles
    {
        public static readonly TelvaVioExpressionWeight[] Managed = { B("angry_brows",1),E("hearts",1),E("sparkles",1),E("spirals",1),E("despair",1),E("relaxed",1),E("jaded",1),E("white",1),E("star_pupil",1),M("cat_mouth",1),M("tehepero",1),B("blush",1),B("tears",1),B("sweat",1),B("blue",1),B("anger_mark",1),B("ears_up",1),B("ears_side",1)};
        /// <summary>
        /// B, E and M differ only in the two flags: E sets the first, M the second, B neither.
        /// </summary>
        static TelvaVioExpressionWeight B(string n,float w)=>new TelvaVioExpressionWeight(n,w,false,false);
        static TelvaVioExpressionWeight E(string n,float w)=>new TelvaVioExpressionWeight(n,w,true,false);
        static TelvaVioExpressionWeight M(string n,float w)=>new TelvaVioExpressionWeight(n,w,false,true);
        static readonly TelvaVioExpressionWeight[] angry={B("angry_brows",.9f),E("focus",.45f),M("clench",.7f),B("anger_mark",1)};
        static readonly TelvaVioExpressionWeight[] critical={B("worry",.95f),M("clench",.75f),E("despair",1)};
        static readonly TelvaVioExpressionWeight[] stun={B("brow_up",.8f),E("spirals",1),M("o",.55f)};
        static readonly TelvaVioExpressionWeight[] love={B("happy_brows",.55f),E("hearts",1),M("smile",.85f)};
        static readonly TelvaVioExpressionWeight[] firing={B("happy_brows",.55f),E("sparkles",1),M("smile",.85f)};
        static readonly TelvaVioExpressionWeight[] smug={E("jaded",.85f),M("cat_mouth",.9f)};
        static readonly TelvaVioExpressionWeight[] relaxed={E("relaxed",.9f),M("smile",.25f)};
        static readonly TelvaVioExpressionWeight[] stars={B("brow_up",.4f),E("sparkles",1),M("smile",.9f)};
        static readonly TelvaVioExpressionWeight[] polkaStars={B("happy_brows",.65f),E("star_pupil",1),M("laugh",.65f)};
        static readonly TelvaVioExpressionWeight[] hearts={B("happy_brows",.4f),E("hearts",1),M("smile",.7f),B("blush",.65f)};
        static readonly TelvaVioExpressionWeight[] cheeky={B("happy_brows",.3f),E("jaded",.75f),M("cat_mouth",.8f),B("blush",.7f)};
        static readonly TelvaVioExpressionWeight[] sheepish={B("worry",.4f),E("jaded",.35f),M("tehepero",.7f),B("blush",.45f),B("sweat",.55f)};
        static readonly TelvaVioExpressionWeight[] nenePanic={B("worry",.85f),B("brow_up",.15f),E("surprise",.95f),M("triangle",.85f),B("sweat",1)};
        static readonly TelvaVioExpressionWeight[] polkaPanic={B("worry",.9f),E("white",.8f),M("triangle",.85f),B("sweat",1)};
        static readonly TelvaVioExpressionWeight[] lamyPanic={B("worry",.9f),E("surprise",.85f),M("triangle",.8f),B("tears",1),B("blue",1)};
        /// <summary>
        /// Reaction picks the table, with per-character variants for Stars, Panic and Performing.
        /// Laughing and Performing reuse expression profiles, and None or any unlisted reaction
        /// falls back to the expression's own profile. Returned arrays are shared static instances.
        /// </summary>
        public static TelvaVioExpressionWeight[] Weights(string character,TelvaVioFaceState state)
        { switch(state.Reaction){case TelvaVioReaction.Angry:return angry;case TelvaVioReaction.Critical:return critical;case TelvaVioReaction.Stunned:return stun;case TelvaVioReaction.GunLove:return love;case TelvaVioReaction.Firing:return firing;case TelvaVioReaction.Smug:return smug;case TelvaVioReaction.Relaxed:return relaxed;case TelvaVioReaction.Stars:return character=="OmaruPolka"?polkaStars:stars;case TelvaVioReaction.Hearts:return hearts;case TelvaVioReaction.Cheeky:return cheeky;case TelvaVioReaction.Sheepish:return sheepish;case TelvaVioReaction.Panic:return character=="OmaruPolka"?polkaPanic:character=="YukihanaLamy"?lamyPanic:nenePanic;case TelvaVioReaction.Laughing:return TelvaVioExpressionProfiles.Weights(TelvaVioExpression.VeryHappy);case TelvaVioReaction.Performing:return character=="OmaruPolka"?polkaStars:TelvaVioExpressionProfiles.Weights(character=="MomosuzuNene"?TelvaVioExpression.VeryHappy:TelvaVioExpression.Happy);}return TelvaVioExpressionProfiles.Weights(state.Expression); }
        /// <summary>
        /// Rejects: a character index outside Plugin.Ids; Expression above Dead or Reaction above
        /// Performing; Dead with a reaction; a mismatch between Reaction None and Strength 0.
        /// Angry, GunLove, Firing, Smug and Laughing are allowed only for index 2, and Hearts and
        /// Cheeky only for index 3.
        /// </summary>
        public static bool Valid(byte character, TelvaVioFaceState s)
        { if(character>=Plugin.Ids.Length||s.Expression>TelvaVioExpression.Dead||s.Reaction>TelvaVioReaction.Performing)return false; if(s.Expression==TelvaVioExpression.Dead&&s.Reaction!=TelvaVioReaction.None)return false; if((s.Reaction==TelvaVioReaction.None)!=(s.Strength==0))return false; if((s.Reaction==TelvaVioReaction.Angry||s.Reaction==TelvaVioReaction.GunLove||s.Reaction==TelvaVioReaction.Firing||s.Reaction==TelvaVioReaction.Smug||s.Reaction==TelvaVioReaction.Laughing)&&character!=2)return false; if((s.Reaction==TelvaVioReaction.Hearts||s.Reaction==TelvaVioReaction.Cheeky)&&character!=3)return false; return true; }
    }
}
