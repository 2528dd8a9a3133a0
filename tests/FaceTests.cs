/*
 * Drives the face system end to end: game events set the player's expression and reaction, and the
 * mixer turns them into blend-shape weights. Blinks, speech, eye turn, the ink outline, the head
 * frame and the corpse face are all checked on those weights. Two tests call the personality
 * selection and profile validation directly with chosen times and flags, so their timers can be
 * traced without running frames. The last test steps the expression mixer by hand to check easing
 * and the blink and speech masks.
 */
using System;
using System.Linq;
using TorteRo;
using UnityEngine;
using Xunit;

namespace Tests;

public class FaceTests
{
    /// <summary>
    /// Reads the face state of player 0 only; every test below looks at that player.
    /// </summary>
    private static TelvaVioFaceState State(Game game) => game.Face(0).State;

    [Fact]
    public void Damage_critical_and_death_drive_the_face_and_the_corpse()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka");
        game.Do(.3f, "damage 0 20");
        Assert.Equal(TelvaVioExpression.Hurt, State(game).Expression);
        // The hurt row is the hurt face, not the frightened one.
        Assert.True(Game.Shape(game.Model(0), "expr_triangle") > 20f);
        Assert.Equal(0f, Game.Shape(game.Model(0), "expr_focus"), 1);
        // The hurt face is expected to fall back to neutral within 2 s.
        game.Run(2f);
        Assert.Equal(TelvaVioExpression.Neutral, State(game).Expression);
        game.Do(.2f, "set 0 health 5");
        Assert.Equal(TelvaVioReaction.Critical, State(game).Reaction);
        game.Do(.2f, "kill 0");
        Assert.Equal(TelvaVioExpression.Dead, State(game).Expression);
        // Exactly one death-face component must exist, on the corpse, and it holds the final face.
        var corpse = UnityEngine.Object.FindObjectsByType<TelvaVioDeathFace>(FindObjectsSortMode.None).Single().gameObject;
        Assert.Equal(100f, Game.Shape(corpse, "blink"));
        Assert.True(Game.Shape(corpse, "expr_worry") > 60f);
        // The live face scripts are disabled on the corpse, so nothing overwrites the closed eyes
        // and worry set at death.
        Assert.False(corpse.GetComponent<TelvaVioFace>().enabled);
        Assert.False(corpse.GetComponent<TelvaVioReactionFace>().enabled);
    }

    /// <summary>
    /// Opacity of the anger mark's slot material; 1 while angry and 0 once anger ends.
    /// </summary>
    private static float AngerOpacity(GameObject model) => Game.SlotFloat(model, "_AngerMark_", "_GflOpacity");

    [Fact]
    public void Botan_gets_angry_fires_loves_guns_and_laughs()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Shishiro Botan");
        game.Do(.2f, "damage 0 10");
        // Anger starts at full strength, 255.
        Assert.Equal((TelvaVioReaction.Angry, (byte)255), (State(game).Reaction, State(game).Strength));
        Assert.Equal(1f, AngerOpacity(game.Model(0)));
        game.Run(3.3f);
        // 3.3 s later the strength has decayed to roughly half, which is why the range is wide
        // rather than exact.
        Assert.InRange(State(game).Strength, 100, 160);
        game.Run(.6f);
        // 3.9 s after the damage the anger is over and the mark hides with it.
        Assert.Equal(TelvaVioReaction.None, State(game).Reaction);
        Assert.Equal(0f, AngerOpacity(game.Model(0)));
        game.Do(.1f, "shoot 0");
        Assert.Equal(TelvaVioReaction.Firing, State(game).Reaction);
        game.Do(1f, "gun 0 1.5");
        // Loose items are rescanned once a second.
        Assert.True(game.Until(() => State(game).Reaction == TelvaVioReaction.GunLove, 1.2f));
        game.Do(1.5f, "enemy 1 1");
        // Enemy contact gives this suit laughter and a very happy face rather than fear.
        Assert.Equal((TelvaVioExpression.VeryHappy, TelvaVioReaction.Laughing), (State(game).Expression, State(game).Reaction));
    }

    [Fact]
    public void Stun_fear_pickups_emotes_and_sitting_pick_their_faces()
    {
        using var game = new Game();
        // Star eyes are switched off so the pickups below show only the pickup expression.
        TelvaVioLootLamyContext.StarsEnabled.Value = false;
        game.Do(.1f, "suit 0 Shishiro Botan", "suit 1 Omaru Polka");
        game.Do(.1f, "stun 1");
        Assert.Equal(TelvaVioReaction.Stunned, State(game).Reaction);
        game.Run(.3f);
        // Ears-up is read 0.3 s after the stun so the eased weight has time to rise.
        Assert.True(Game.Shape(game.Model(0), "expr_ears_up") > 50f);
        game.Run(3f);
        // The 3 s run lets the stun expire before the suit change and the fear level are checked.
        game.Do(.3f, "suit 0 Omaru Polka", "world fearLevel 0.5");
        Assert.Equal((TelvaVioExpression.Frightened, TelvaVioReaction.Panic), (State(game).Expression, State(game).Reaction));
        // Scrap placed behind the player is not seen, so only the pickup counts; a value of 100
        // leaves the face neutral.
        game.Do(.2f, "world fearLevel 0", "scrap 100 0 -1", "pickup 0");
        Assert.Equal(TelvaVioExpression.Neutral, State(game).Expression);
        game.Do(.2f, "scrap 150 0 -1", "pickup 0");
        Assert.Equal(TelvaVioExpression.Surprised, State(game).Expression);
        game.Do(.2f, "scrap 150 0 -1", "pickup 0");
        // Two 150 pickups in a row escalate from surprised to very happy.
        Assert.Equal(TelvaVioExpression.VeryHappy, State(game).Expression);
        game.Do(3.6f, "emote 0 on");
        Assert.Equal(TelvaVioReaction.Performing, State(game).Reaction);
        game.Do(.2f, "emote 0 off", "sit 0 on");
        // Switching the emote off and sitting in the same step leaves only the seated reaction.
        Assert.Equal((TelvaVioExpression.Neutral, TelvaVioReaction.Relaxed), (State(game).Expression, State(game).Reaction));
    }

    [Fact]
    public void Blinks_voice_mouth_and_eyes_follow_their_inputs_and_switches()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka", "move 1 2 0 3");
        var model = game.Model(0);
        // Counts 0.02 s frames with the lid fully shut, not blinks: 2 to 6 blinks of about six
        // frames each give roughly 12 to 36 frames, inside 4 to 40.
        int Blinks(float seconds)
        {
            var closed = 0;
            for (var t = 0f; t < seconds; t += .02f) { game.World.Step(); if (Game.Shape(model, "blink") == 100f) closed++; }
            return closed;
        }
        // Angle between the live left eye and the same bone on the unspawned prefab, i.e. how far
        // the eye has turned from rest.
        float EyeTurn() => Quaternion.Angle(Game.Bone(model, HumanBodyBones.LeftEye).localRotation, Game.Bone(TorteRo.Plugin.Models["OmaruPolka"], HumanBodyBones.LeftEye).localRotation);
        // Each blink holds about 0.12 s, at 2 to 6 s intervals.
        Assert.InRange(Blinks(12.5f), 4, 40);
        game.Do(.5f, "talk 0 0.05");
        // Open and round speech shapes rise from the voice level alone, within 0.5 s.
        Assert.True(Game.Shape(model, "speech_open") > 70f);
        Assert.True(Game.Shape(model, "speech_round") > 20f);
        TorteRo.Plugin.HeadTracking.Value = false;
        // Player 0 goes silent while player 1 talks, so the mouth must close while the eyes still
        // turn toward the speaker with head tracking off.
        game.Do(.5f, "talk 0 0", "talk 1 0.05");
        Assert.True(Game.Shape(model, "speech_open") < 5f);
        Assert.True(EyeTurn() > 10f);

        // All three switches off at once: no blinks, no mouth while talking, and the eyes back at
        // rest.
        TorteRo.Plugin.Blink.Value = TorteRo.Plugin.Mouth.Value = TorteRo.Plugin.Eyes.Value = false;
        game.Do(1f, "talk 0 0.05");
        Assert.Equal(0, Blinks(7f));
        Assert.True(Game.Shape(model, "speech_open") < .01f);
        Assert.True(EyeTurn() < 1f);
    }

    [Fact]
    public void Ink_outline_follows_the_face_and_renderers_carry_the_head_frame()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka");
        // Damage, a talking neighbour and a move together give the face a nonzero worry weight and
        // turn the head, so the copies below compare real values.
        game.Do(.3f, "move 1 2 0 2", "talk 1 0.1", "damage 0 30");
        var model = game.Model(0);
        var face = Game.Renderer(model);
        var ink = Game.Renderer(model, "Body/BodyInk");
        Assert.True(face.GetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex("expr_worry")) > 10f);
        // The ink mesh must carry every blend-shape weight of the face mesh, index by index.
        for (var i = 0; i < face.sharedMesh.blendShapeCount; i++) Assert.Equal(face.GetBlendShapeWeight(i), ink.GetBlendShapeWeight(i));
        var head = Game.Bone(model, HumanBodyBones.Head);
        // The head must have turned more than 5° so the frame check below is not trivially the
        // model's own forward.
        Assert.True(Vector3.Angle(head.forward, model.transform.forward) > 5f);
        var block = new MaterialPropertyBlock();
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            renderer.GetPropertyBlock(block);
            // Every renderer, the inactive ones included, receives the head's forward and right
            // axes through its property block.
            Assert.True(Vector3.Angle(block.GetVector("_TelvaVioHeadForward"), head.forward) < .5f);
            Assert.True(Vector3.Angle(block.GetVector("_TelvaVioHeadRight"), head.right) < .5f);
        }
    }

    /// <summary>
    /// Builds a selection input with every flag off unless named; unsafe_ fills Common.Fear.
    /// </summary>
    private static TelvaVioPersonalityContext Context(bool dead = false, bool critical = false, bool unsafe_ = false, bool dancing = false,
        bool stunned = false, bool seated = false, bool scaredFriend = false, bool stars = false, bool hearts = false, bool cheeky = false) =>
        new TelvaVioPersonalityContext
        {
            Common = new TelvaVioExpressionContext { Dead = dead, Critical = critical, Fear = unsafe_, Dancing = dancing },
            Stunned = stunned, Seated = seated, ScaredFriend = scaredFriend, Stars = stars, Hearts = hearts, Cheeky = cheeky,
        };

    [Fact]
    public void Personality_selection_keeps_its_priorities_and_timers()
    {
        var s = new TelvaVioPersonalitySelection();
        // Death outranks stun and critical.
        Assert.Equal(TelvaVioExpression.Dead, s.Choose("ShishiroBotan", Context(dead: true, stunned: true, critical: true), 0).Expression);
        // Stun outranks critical.
        Assert.Equal(TelvaVioReaction.Stunned, s.Choose("OmaruPolka", Context(stunned: true, critical: true), 0).Reaction);
        // Critical outranks fear.
        Assert.Equal(TelvaVioReaction.Critical, s.Choose("OmaruPolka", Context(critical: true, unsafe_: true), 0).Reaction);
        s.Damage(10);
        // Damage at 10 s: 3.5 s later this profile is still hurt and angry, with anger at about
        // half of 255.
        Assert.Equal(new TelvaVioFaceState(TelvaVioExpression.Hurt, TelvaVioReaction.Angry, 127), s.Choose("ShishiroBotan", Context(), 13.5));
        // Within 2 s of the damage, hurt masks the fear reaction; at 12.1 s panic appears.
        Assert.Equal(new TelvaVioFaceState(TelvaVioExpression.Hurt), s.Choose("OmaruPolka", Context(unsafe_: true), 11.9));
        Assert.Equal(TelvaVioReaction.Panic, s.Choose("OmaruPolka", Context(unsafe_: true), 12.1).Reaction);
        // At 14.1 s the anger is over and, under fear, this profile laughs instead of panicking.
        Assert.Equal(TelvaVioReaction.Laughing, s.Choose("ShishiroBotan", Context(unsafe_: true), 14.1).Reaction);
        // Smug beats gun love and laughing; its face is the content one.
        s.SawGun(7, 20); s.HurtTeammate(20);
        Assert.Equal(new TelvaVioFaceState(TelvaVioExpression.Happy, TelvaVioReaction.Smug), s.Choose("ShishiroBotan", Context(unsafe_: true), 20.5));
        // The same hurt-teammate event is cheeky for one profile and sheepish for another.
        Assert.Equal(TelvaVioReaction.Cheeky, s.Choose("YukihanaLamy", Context(), 20.5).Reaction);
        Assert.Equal(TelvaVioReaction.Sheepish, s.Choose("MomosuzuNene", Context(), 20.5).Reaction);
        // 3.1 s after the events this profile shows no reaction.
        Assert.Equal(TelvaVioReaction.None, s.Choose("OmaruPolka", Context(), 23.1).Reaction);
        // A new gun within the 6 s cooldown is no love; a shot cancels love.
        s.SawGun(8, 22);
        Assert.Equal(TelvaVioReaction.None, s.Choose("ShishiroBotan", Context(), 23.1).Reaction);
        s.SawGun(9, 26.5); s.Shot(26.6);
        Assert.Equal(TelvaVioReaction.Firing, s.Choose("ShishiroBotan", Context(), 27).Reaction);
        // The firing reaction lasts more than 0.4 s and less than 1 s after the shot.
        Assert.Equal(TelvaVioReaction.None, s.Choose("ShishiroBotan", Context(), 27.6).Reaction);
        // Treasure alternates; the order below stars goes hearts, cheeky, dancing, seated.
        s.PickedUp(100, 30);
        // Exactly 100 is not above the threshold, so the face stays neutral.
        Assert.Equal(TelvaVioExpression.Neutral, s.Choose("OmaruPolka", Context(), 30.1).Expression);
        s.PickedUp(101, 30);
        Assert.Equal(TelvaVioExpression.Surprised, s.Choose("OmaruPolka", Context(), 30.1).Expression);
        s.PickedUp(500, 31);
        // A second valuable pickup escalates to very happy.
        Assert.Equal(TelvaVioExpression.VeryHappy, s.Choose("OmaruPolka", Context(), 31.1).Expression);
        Assert.Equal(TelvaVioReaction.Stars, s.Choose("YukihanaLamy", Context(stars: true, hearts: true), 40).Reaction);
        Assert.Equal(TelvaVioReaction.Hearts, s.Choose("YukihanaLamy", Context(hearts: true, cheeky: true), 40).Reaction);
        // Hearts and cheeky give this profile nothing.
        Assert.Equal(TelvaVioReaction.None, s.Choose("OmaruPolka", Context(hearts: true, cheeky: true), 40).Reaction);
        Assert.Equal(TelvaVioReaction.Performing, s.Choose("OmaruPolka", Context(dancing: true, seated: true), 40).Reaction);
        Assert.Equal(TelvaVioReaction.Relaxed, s.Choose("OmaruPolka", Context(seated: true), 40).Reaction);
        s.Reset();
        // Reset clears all timers and leaves only the neutral face.
        Assert.Equal(new TelvaVioFaceState(TelvaVioExpression.Neutral), s.Choose("ShishiroBotan", Context(), 40));
    }

    [Fact]
    public void Profiles_accept_only_faces_the_selection_can_produce()
    {
        // A reaction may carry a strength.
        Assert.True(TelvaVioPersonalityProfiles.Valid(2, new TelvaVioFaceState(TelvaVioExpression.Hurt, TelvaVioReaction.Angry, 1)));
        Assert.True(TelvaVioPersonalityProfiles.Valid(3, new TelvaVioFaceState(TelvaVioExpression.Happy, TelvaVioReaction.Hearts)));
        Assert.True(TelvaVioPersonalityProfiles.Valid(0, new TelvaVioFaceState(TelvaVioExpression.Dead)));
        // Profile 4 is refused even with the plain neutral face.
        Assert.False(TelvaVioPersonalityProfiles.Valid(4, new TelvaVioFaceState(TelvaVioExpression.Neutral)));
        Assert.False(TelvaVioPersonalityProfiles.Valid(0, new TelvaVioFaceState { Expression = (TelvaVioExpression)7 }));
        Assert.False(TelvaVioPersonalityProfiles.Valid(0, new TelvaVioFaceState { Reaction = (TelvaVioReaction)15, Strength = 1 }));
        // A dead face takes no reaction.
        Assert.False(TelvaVioPersonalityProfiles.Valid(0, new TelvaVioFaceState { Expression = TelvaVioExpression.Dead, Reaction = TelvaVioReaction.Stars, Strength = 9 }));
        Assert.False(TelvaVioPersonalityProfiles.Valid(1, new TelvaVioFaceState { Reaction = TelvaVioReaction.Stars }));
        // A strength without a reaction is refused.
        Assert.False(TelvaVioPersonalityProfiles.Valid(1, new TelvaVioFaceState { Strength = 4 }));
        Assert.False(TelvaVioPersonalityProfiles.Valid(1, new TelvaVioFaceState(TelvaVioExpression.Happy, TelvaVioReaction.GunLove)));
        Assert.False(TelvaVioPersonalityProfiles.Valid(2, new TelvaVioFaceState(TelvaVioExpression.Happy, TelvaVioReaction.Cheeky)));
    }

    [Fact]
    public void Mixer_eases_and_fades_eye_and_mouth_shapes_under_blink_and_speech()
    {
        using var game = new Game();
        var model = UnityEngine.Object.Instantiate(TorteRo.Plugin.Models["OmaruPolka"]);
        var mixer = new TelvaVioExpressionMixer(model);
        float Weight(string shape) => Game.Shape(model, shape);
        mixer.Step(TelvaVioExpression.Happy, .02f);
        // One 0.02 s step toward 85 eases by 1 − e^(−0.26), a rate of 13 per second.
        Assert.Equal(85f * (1f - Mathf.Exp(-.26f)), Weight("expr_smile"), 2);
        mixer.Step(TelvaVioExpression.Happy, 5f);
        // The 5 s step moves only as far as 0.1 s would, e^(−1.3), so long steps are capped.
        Assert.Equal(85f * (1f - Mathf.Exp(-.26f) * Mathf.Exp(-1.3f)), Weight("expr_smile"), 2);
        var face = Game.Renderer(model);
        face.SetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex("blink"), 100f);
        face.SetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex("speech_open"), 85f);
        // With the eyes shut and the mouth open, eye shapes drop to 0 and the smile keeps 45% of
        // 85, while the brows land on 45.
        mixer.Step(TelvaVioExpression.Happy, 0f, immediate: true);
        Assert.Equal(0f, Weight("expr_smile_eyes"));
        Assert.Equal(85f * .45f, Weight("expr_smile"), 2);
        Assert.Equal(45f, Weight("expr_happy_brows"), 2);
        mixer.Step(TelvaVioExpression.Dead, .02f);
        // The dead face applies at once: eyes shut, mouth and smile cleared, worry at 70.
        Assert.Equal((100f, 0f, 0f, 70f), (Weight("blink"), Weight("speech_open"), Weight("expr_smile"), Weight("expr_worry")));
    }
}
