/*
 * Exercises bone-chain motion and lighting on suited player models in a simulated game. Tests
 * drive players with text commands through game.Do and game.World.Execute, advance frames, then
 * read back bone rotations, LOD tiers, component state and renderer property blocks. Swing is the
 * shared probe. It walks a player one small step per frame and keeps the largest deviation of the
 * chain's first bone from its rest rotation, so a result of exactly zero means the chain never
 * moved. The budget test builds its own bare rig and calls Begin and Capture directly to check
 * pacing, pose replay and reset counts.
 */
using System.Globalization;
using TorteRo;
using UnityEngine;
using Xunit;

namespace Tests;

public class MotionLightingTests
{
    private static Transform Hair(GameObject model) => model.transform.Find("Hips/Spine/Chest/Neck/Head/Hair1");

    /// <summary>Walks player p along x for the frames; returns the largest swing of the chain's first bone.</summary>
    private static float Swing(Game game, int p, int frames)
    {
        var most = 0f;
        // The walk is measured from where the player starts, so frame i puts it 0.06·i along x.
        // After 25 frames it is 1.5 units away, with y at 0 and z unchanged.
        var start = game.P(p).transform.position;
        for (var i = 1; i <= frames; i++)
        {
            // InvariantCulture keeps the decimal separator a dot, so the command text parses the
            // same under any locale.
            game.World.Execute(string.Format(CultureInfo.InvariantCulture, "move {0} {1} 0 {2}", p, start.x + i * .06f, start.z));
            game.World.Step();
            // Only the peak is kept, so a chain that swings and then settles still reports its
            // largest angle.
            most = Mathf.Max(most, Quaternion.Angle(Hair(game.Model(p)).localRotation, Quaternion.identity));
        }
        return most;
    }

    [Fact]
    public void Chain_swings_while_the_hidden_owner_walks_and_settles_at_rest()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka");
        // The owner's own renderer is not visible, yet the chain must still swing. This shows the
        // local wearer's chain is simulated regardless of visibility.
        Assert.False(Game.Renderer(game.Model(0)).isVisible);
        Assert.True(Swing(game, 0, 25) > 3f);
        // After four seconds of standing still, the first bone must be back within half a degree
        // of rest.
        game.Run(4f);
        Assert.True(Quaternion.Angle(Hair(game.Model(0)).localRotation, Quaternion.identity) < .5f);
    }

    [Fact]
    public void Far_or_hidden_remote_chains_rest_unless_local_lod_is_off()
    {
        using var game = new Game();
        game.Do(.3f, "suit 1 Omaru Polka", "move 1 40 0 0");
        // At 40 units away the remote model sits at tier 2, and the walk below then gives exactly
        // zero swing.
        Assert.Equal(2, game.Model(1).GetComponent<GarneNexLod>().Tier);
        Assert.Equal(0f, Swing(game, 1, 25));
        // Turning the performance setting off lifts the distance limit, so the same walk must
        // swing the far chain again.
        GarneNexPerformance.Enabled.Value = false;
        Assert.True(Swing(game, 1, 25) > 3f);
        game.Do(4f, "move 1 3 0 0");
        // Brings the remote player back to 3 units and hides it by disabling every renderer. The
        // last assertion expects zero swing with the setting still off.
        foreach (var renderer in game.Model(1).GetComponentsInChildren<Renderer>()) renderer.enabled = false;
        Assert.Equal(0f, Swing(game, 1, 25));
    }

    [Fact]
    public void Chain_applies_source_rotation_grants_before_each_step()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka");
        var model = game.Model(0);
        var head = Game.Bone(model, HumanBodyBones.Head);
        var grants = model.AddComponent<TelvaVioSourceRotationGrant>();
        grants.Configure(new[] { new TelvaVioSourceRotationGrant.Grant { Bone = Hair(model), Source = head, Weight = 1f } });
        // The head is turned by the tracking each frame, so the grant carries its turn to the chain.
        game.Do(1.5f, "move 1 2 0 2", "talk 1 0.05");
        var granted = Quaternion.Angle(Hair(model).localRotation, Quaternion.identity);
        Assert.True(granted > 10f);
        // With weight 1 the chain's bone must carry the head's whole turn, equal to the nearest
        // degree.
        Assert.Equal(Quaternion.Angle(head.localRotation, Quaternion.identity), granted, 0);
    }

    [Fact]
    public void Physics_budget_paces_tiers_replays_and_resets_on_teleport()
    {
        using var game = new Game();
        var root = new GameObject("Rig");
        var bone = new GameObject("Bone").transform;
        bone.SetParent(root.transform, false);
        var lod = GarneNexLod.Ensure(root, game.P(1));
        var resets = 0;
        // The bone list holds a duplicate and a null entry, so the budget must tolerate both. The
        // callback only counts resets.
        var budget = new GarneNexPhysicsBudget(root.transform, new[] { bone, bone, null }, () => resets++);
        var elapsed = .02f;
        // After one 0.02 s frame at tier 0, the first Begin of the frame steps with a budget of 4
        // fixed steps.
        game.Run(.02f);
        Assert.True(budget.Begin(ref elapsed));
        Assert.Equal(4, budget.FixedStepBudget);
        bone.localRotation = Quaternion.Euler(10f, 0f, 0f);
        // Capture stores the 10° pose. Putting the bone back to identity afterwards proves that
        // the next Begin restores the captured pose, not leaving identity.
        budget.Capture();
        bone.localRotation = Quaternion.identity;
        // A second call in the frame replays the captured pose instead of stepping.
        Assert.False(budget.Begin(ref elapsed));
        Assert.Equal(10f, Quaternion.Angle(bone.localRotation, Quaternion.identity), 1);
        // A jump of over 2 m resets; tier 1 halves the steps and runs at most every 0.05 s,
        // covering the time since its last run.
        root.transform.position = new Vector3(20f, 0f, 0f);
        game.Run(.22f);
        Assert.Equal(1, lod.Tier);
        // The 20 m jump counts one reset, and at tier 1 the step budget drops from 4 to 2.
        Assert.True(budget.Begin(ref elapsed));
        Assert.Equal((1, 2), (resets, budget.FixedStepBudget));
        game.Run(.02f);
        // Only 0.02 s after tier 1's last run, Begin declines to step.
        Assert.False(budget.Begin(ref elapsed));
        game.Run(.2f);
        Assert.True(budget.Begin(ref elapsed));
        // elapsed is overwritten by Begin. Although 0.22 s of game time passed since tier 1's
        // previous run, the value handed back is 0.067.
        Assert.Equal(.067f, elapsed, 3);
        // Tier 2 puts the bones at rest and resets once.
        root.transform.position = new Vector3(40f, 0f, 0f);
        game.Run(.22f);
        Assert.False(budget.Begin(ref elapsed));
        Assert.False(budget.Begin(ref elapsed));
        // Both tier-2 calls return false, yet only one more reset is counted, giving 2 in total,
        // and the bone is left exactly at rest.
        Assert.Equal((2, 0f), (resets, Quaternion.Angle(bone.localRotation, Quaternion.identity)));
    }

    [Fact]
    public void Lighting_context_follows_the_wearer_into_the_ship_and_the_facility()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka");
        var body = game.Body(0);
        var block = new MaterialPropertyBlock();
        // Each pair sets one flag and names the expected context. The third entry clears the
        // factory flag, and its second command clears the ship flag, expecting context 0.
        foreach (var (field, context) in new[] { ("isInHangarShipRoom", 1), ("isInsideFactory", 2), ("isInsideFactory", 0) })
        {
            // For the first two cases "wait 0" is only a second command paired with the flag
            // change.
            game.Do(.1f, $"set 0 {field} {context > 0}", context == 0 ? "set 0 isInHangarShipRoom False" : "wait 0");
            // Body, shadow and view model must all agree, both in the component's Context and in
            // the shader float their renderer receives.
            foreach (var model in new[] { body.replacementModel, body.replacementModelShadow, body.replacementViewModel })
            {
                Assert.Equal(context, model.GetComponent<TelvaVioAdaptiveLighting>().Context);
                Game.Renderer(model).GetPropertyBlock(block);
                Assert.Equal(context, block.GetFloat("_TelvaVioLightContext"));
            }
        }
    }
}
