/*
 * Exercises head attention through Game, driven by a duration and text commands, and checks which
 * kind of target TelvaVioAttention picks and how far the head bone has turned from the model's
 * root. The first two tests run a scripted sequence of a talker, loot and an enemy, then targets
 * that must be ignored. The third shows that a box between the looker and loot withholds the Stars
 * reaction. The last calls InView and Visible directly against the stub physics, which only hits
 * box colliders.
 */
using TorteRo;
using UnityEngine;
using Xunit;

namespace Tests;

public class AttentionTests
{
    /// <summary>
    /// Angle in degrees between the head bone and the model root, so near zero means the head faces
    /// where the body does.
    /// </summary>
    private static float HeadTurn(Game game) => Quaternion.Angle(Game.Bone(game.Model(0), HumanBodyBones.Head).rotation, game.Model(0).transform.rotation);

    /// <summary>
    /// Null when Target finds nothing; the target position is discarded.
    /// </summary>
    private static AttentionKind? Kind(Game game) => TelvaVioAttention.Target(game.P(0), out _, out var kind) ? kind : null;

    [Fact]
    public void Head_follows_a_talker_with_a_hold_then_an_enemy_then_an_item_and_eases_back()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka");
        game.Do(.6f, "move 1 2 0 3", "talk 1 0.05");
        Assert.Equal(AttentionKind.Player, Kind(game));
        Assert.True(HeadTurn(game) > 20f);
        // Talking stops, yet Player is kept through a hold; it is gone 0.6 seconds later, and the
        // head is back under one degree after 1.5 more.
        game.Do(.8f, "talk 1 0");
        Assert.Equal(AttentionKind.Player, Kind(game));
        game.Run(.6f);
        Assert.Null(Kind(game));
        game.Run(1.5f);
        Assert.True(HeadTurn(game) < 1f);
        game.Do(.5f, "scrap 5 -1 1.5");
        Assert.True(game.Until(() => Kind(game) == AttentionKind.Item, 1.2f));
        game.Do(.5f, "enemy 2 4");
        Assert.True(game.Until(() => Kind(game) == AttentionKind.Enemy, 1.2f));
        // Speaking again outranks the enemy at once.
        game.Do(.5f, "talk 1 0.05");
        Assert.Equal(AttentionKind.Player, Kind(game));
    }

    [Fact]
    public void Targets_behind_out_of_range_or_with_tracking_off_leave_the_head_at_rest()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka");
        // The talker is placed behind the model and the enemy is far off, so neither is attended.
        game.Do(1f, "move 1 1 0 -3", "talk 1 0.05", "enemy 0 20");
        Assert.Null(Kind(game));
        Assert.True(HeadTurn(game) < 1f);
        // With tracking off a target is still chosen, but the head is not turned toward it.
        TorteRo.Plugin.HeadTracking.Value = false;
        game.Do(1f, "move 1 2 0 3");
        Assert.Equal(AttentionKind.Player, Kind(game));
        Assert.True(HeadTurn(game) < 1f);
    }

    private static BoxCollider Wall(Vector3 at)
    {
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = at;
        // Wide and tall but thin along z, so it lies across a ray running along the z axis.
        wall.size = new Vector3(4f, 4f, .2f);
        return wall;
    }

    [Fact]
    public void Loot_behind_a_wall_gives_no_stars_until_the_wall_is_gone()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka");
        // The wall at z 1 stands between the eyes and the loot at z 2.
        var wall = Wall(new Vector3(0f, 1f, 1f));
        game.Do(1.2f, "scrap 150 0 2");
        Assert.NotEqual(TelvaVioReaction.Stars, game.Face(0).State.Reaction);
        Object.Destroy(wall);
        game.Run(.3f);
        Assert.Equal(TelvaVioReaction.Stars, game.Face(0).State.Reaction);
    }

    [Fact]
    public void InView_and_Visible_rules()
    {
        var eye = new Vector3(0f, 1f, 0f);
        // 79 degrees off forward at 2.9 units is inside a 3 unit range; 81 degrees, or 3.1 units
        // straight ahead, is outside.
        Assert.True(TelvaVioAttentionSelection.InView(eye, Vector3.forward, eye + Quaternion.Euler(0f, 79f, 0f) * Vector3.forward * 2.9f, 3f));
        Assert.False(TelvaVioAttentionSelection.InView(eye, Vector3.forward, eye + Quaternion.Euler(0f, 81f, 0f) * Vector3.forward, 3f));
        Assert.False(TelvaVioAttentionSelection.InView(eye, Vector3.forward, eye + Vector3.forward * 3.1f, 3f));

        using var game = new Game(load: false);
        var hits = new RaycastHit[8];
        var self = new GameObject("Self").transform;
        var model = new GameObject("Model").transform;
        var target = new GameObject("Target").transform;
        target.position = new Vector3(0f, 1f, 5f);
        var point = target.position;
        // Mask -5 clears only the bit for layer 2.
        Assert.True(TelvaVioAttentionSelection.Visible(eye, point, -5, self, model, target, hits));
        // Colliders of the looker, its model and the target itself never block.
        foreach (var owner in new[] { self, model, target })
        {
            var part = Wall(new Vector3(0f, 1f, 2.5f));
            part.transform.SetParent(owner, true);
            Assert.True(TelvaVioAttentionSelection.Visible(eye, point, -5, self, model, target, hits));
            Object.DestroyImmediate(part.gameObject);
        }
        var wall = Wall(new Vector3(0f, 1f, 2.5f));
        Assert.False(TelvaVioAttentionSelection.Visible(eye, point, -5, self, model, target, hits));
        // Another layer is outside the mask.
        wall.gameObject.layer = 3;
        // Mask 1 holds only layer 0, so the wall on layer 3 is skipped.
        Assert.True(TelvaVioAttentionSelection.Visible(eye, point, 1, self, model, target, hits));
    }
}
