/*
 * Tests the first-person view model and the body shadow. The view model binds to the game's arm
 * rig, shows only the arms and copies the arm pose and the outfit mask. The shadow copies bones by
 * name and the face weights onto its body and ink meshes each frame. Binding needs every finger
 * and a usable palm, and rebinding the same pair keeps the earlier result.
 */
using System.Linq;
using TorteRo;
using UnityEngine;
using Xunit;

namespace Tests;

public class FirstPersonTests
{
    /// <summary>
    /// Finds a rig bone by name, inactive ones included; First throws if the bone was destroyed.
    /// </summary>
    private static Transform Rig(Game game, int player, string bone) =>
        game.P(player).playerModelArmsMetarig.GetComponentsInChildren<Transform>(true).First(t => t.name == bone);

    [Fact]
    public void View_model_shows_the_arms_and_follows_the_game_arms_and_outfit()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka", "suit 1 Omaru Polka");
        var view = game.Body(0).replacementViewModel;
        // Of all renderers on the view model, only the one named Arms stays enabled.
        Assert.Equal(new[] { "Arms" }, view.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).Select(r => r.name));
        var pose = view.GetComponent<TelvaVioViewModelPose>();
        Assert.Equal("ready=True, arms=6, palms=2, fingers=10", pose.BindingStatus);
        // Turning the game's left forearm 30° must show on the view model after two frames.
        Rig(game, 0, "arm.L_lower").localRotation = Quaternion.Euler(0f, 30f, 0f);
        game.Run(.04f);
        var forearm = Game.Bone(view, HumanBodyBones.LeftLowerArm);
        Assert.InRange(Quaternion.Angle(forearm.rotation, view.transform.rotation), 29f, 31f);
        // The view hand sits on the game hand within 1 mm.
        Assert.True((Game.Bone(view, HumanBodyBones.LeftHand).position - Rig(game, 0, "hand.L").position).magnitude < 1e-3f);
        game.Do(.1f, "key F6");
        Assert.Equal(1, view.GetComponent<TelvaVioOutfitState>().AlternateMask);
        // Only player 0 gets a view model here, although player 1 wears the same suit.
        Assert.Null(game.Body(1).replacementViewModel);
    }

    [Fact]
    public void Shadow_copies_the_body_pose_and_face_each_frame()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka");
        game.Do(.5f, "move 1 2 0 3", "talk 1 0.05", "damage 0 30");
        var model = game.Model(0);
        var shadow = game.Body(0).replacementModelShadow;
        // More than 40 bones were paired between model and shadow.
        Assert.True(shadow.GetComponent<TelvaVioShadowPose>().CopiedBones > 40);
        var head = Game.Bone(model, HumanBodyBones.Head);
        // The head must be turned, so the equal rotation below copies a real pose and not the rest
        // pose.
        Assert.True(Quaternion.Angle(head.localRotation, Quaternion.identity) > 5f);
        Assert.Equal(0f, Quaternion.Angle(head.localRotation, Game.Bone(shadow, HumanBodyBones.Head).localRotation), 2);
        Assert.True(Game.Shape(model, "expr_worry") > 10f);
        foreach (var shape in new[] { "expr_worry", "expr_surprise", "blink" })
        {
            Assert.Equal(Game.Shape(model, shape), Game.Shape(shadow, shape));
            // The shadow's ink mesh mirrors its body mesh for each shape.
            Assert.Equal(Game.Shape(shadow, shape), Game.Shape(shadow, shape, "Body/BodyInk"));
        }
    }

    [Fact]
    public void Binding_needs_every_finger_and_a_real_palm_and_the_same_pair_binds_once()
    {
        using var game = new Game();
        var view = Object.Instantiate(TorteRo.Plugin.Models["OmaruPolka"]);
        var pose = view.AddComponent<TelvaVioViewModelPose>();
        pose.Bind(game.P(0).thisPlayerModelArms, game.P(0).playerModelArmsMetarig);
        Assert.StartsWith("ready=True", pose.BindingStatus);
        // The same pair again keeps the binding even though a finger is gone meanwhile.
        Object.DestroyImmediate(Rig(game, 0, "finger4.L").gameObject);
        pose.Bind(game.P(0).thisPlayerModelArms, game.P(0).playerModelArmsMetarig);
        Assert.StartsWith("ready=True", pose.BindingStatus);
        // Another pair is bound afresh: a missing finger leaves it not ready.
        Object.DestroyImmediate(Rig(game, 1, "finger3.R.001").gameObject);
        pose.Bind(game.P(1).thisPlayerModelArms, game.P(1).playerModelArmsMetarig);
        Assert.Equal("ready=False, arms=6, palms=2, fingers=9", pose.BindingStatus);
        // Step returns false while the binding is not ready.
        Assert.False(pose.Step());
        // A palm whose index and little fingers sit together has no frame.
        var arms = game.P(2).thisPlayerModelArms;
        var bones = arms.bones.Select(b => b.name).ToList();
        var binds = arms.sharedMesh.bindposes;
        // Copying the little finger's bind pose onto the index finger puts both at one point,
        // which leaves the left palm without a frame.
        binds[bones.IndexOf("finger2.L")] = binds[bones.IndexOf("finger5.L")];
        arms.sharedMesh.bindposes = binds;
        pose.Bind(arms, game.P(2).playerModelArmsMetarig);
        // Losing the left palm also drops its five fingers from the count.
        Assert.Equal("ready=False, arms=6, palms=1, fingers=5", pose.BindingStatus);
        Assert.False(pose.Step());
    }

    [Fact]
    public void Shadow_pairs_bones_by_name_below_the_root_and_skips_ink()
    {
        using var game = new Game();
        var source = Object.Instantiate(TorteRo.Plugin.Models["OmaruPolka"]);
        var target = Object.Instantiate(TorteRo.Plugin.Models["OmaruPolka"]);
        // A renamed bone has no namesake in the source and must stay unchanged.
        target.transform.Find("Hips/Spine/Chest/Neck/Head/Hair1/Hair2").name = "Tail";
        var shadow = target.AddComponent<TelvaVioShadowPose>();
        shadow.Initialize(source);
        source.transform.position = new Vector3(5f, 0f, 0f);
        Game.Bone(source, HumanBodyBones.Head).localRotation = Quaternion.Euler(0f, 40f, 0f);
        source.transform.Find("Hips/Spine/Chest/Neck/Head/Hair1/Hair2").localRotation = Quaternion.Euler(30f, 0f, 0f);
        var face = Game.Renderer(source);
        face.SetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex("expr_smile"), 60f);
        shadow.Step();
        // The source root moved to x = 5, but the target root stays put: only bones below the root
        // are copied.
        Assert.Equal(Vector3.zero, target.transform.position);
        Assert.Equal(40f, Quaternion.Angle(Game.Bone(target, HumanBodyBones.Head).localRotation, Quaternion.identity), 1);
        Assert.Equal(0f, Quaternion.Angle(target.transform.Find("Hips/Spine/Chest/Neck/Head/Hair1/Tail").localRotation, Quaternion.identity));
        Assert.Equal(60f, Game.Shape(target, "expr_smile"));
        // The smile reaches the target body mesh but not its ink mesh.
        Assert.Equal(0f, Game.Shape(target, "expr_smile", "Body/BodyInk"));
    }
}
