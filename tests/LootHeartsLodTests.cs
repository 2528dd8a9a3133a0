/*
 * Tests star eyes for valuable scrap, hearts near a matching suit or ladder partner, and distance
 * tiers for remote models. Each feature is checked in the running game and then through its pure
 * rule methods. The loot rules count each item once per round and keep a timed window. The ship
 * rule needs an entry into the ship and a pile within that window. The tier selector widens
 * boundaries to avoid flicker, and a slot guard keeps out-of-range item slots from moving the held
 * item.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TorteRo;
using UnityEngine;
using Xunit;
using Rules = TorteRo.TelvaVioLootLamyRules;

namespace Tests;

public class LootHeartsLodTests
{
    private static bool Stars(Game game) => game.Face(0).State.Reaction == TelvaVioReaction.Stars;
    private static bool Hearts(Game game) => game.Face(0).State.Reaction == TelvaVioReaction.Hearts;

    // Six ship scrap items in a 1 m by 0.5 m cluster 3 m ahead of player 0.
    private static string[] Pile(int value) => Enumerable.Range(0, 6).Select(i => $"scrap {value} {(i % 3 - 1) * .5f} {3f + i / 3 * .5f} ship").ToArray();

    [Fact]
    public void Star_eyes_for_valuable_scrap_in_view_a_pickup_and_a_ship_pile()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka", "scrap 150 0 2");
        // Stars need up to 1.2 s to appear because scrap in view is found by a rescan rather than
        // at once.
        Assert.True(game.Until(() => Stars(game), 1.2f));
        var start = Time.unscaledTime;
        game.Run(.3f);
        Assert.True(Game.Shape(game.Model(0), "expr_star_pupil") > 50f);
        Assert.True(game.Until(() => !Stars(game), 4f));
        // Stars last the 3.5 s window, give or take a frame.
        Assert.InRange(Time.unscaledTime - start, 3.4f, 3.6f);
        // Still in view, the same item gives nothing more this round.
        Assert.False(game.Until(() => Stars(game), 1.2f));
        // Scrap behind is not seen, but picking it up counts.
        game.Do(0f, "scrap 150 0 -1");
        Assert.False(game.Until(() => Stars(game), 1.2f));
        game.Do(.1f, "pickup 0");
        Assert.True(Stars(game));
        game.Run(3.6f);
        // Six ship items worth 100 each total 600, a pile, but nothing fires until the player
        // enters the ship.
        game.Do(0f, Pile(100));
        Assert.False(game.Until(() => Stars(game), 1.2f));
        game.Do(.2f, "set 0 isInHangarShipRoom True");
        Assert.True(Stars(game));
    }

    [Fact]
    public void Threshold_or_distant_scrap_gives_no_stars_and_StarEyes_off_stops_all_three()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka", "scrap 100 0 2", "scrap 150 0 4");
        // At exactly 100 the near item is not above the threshold, and the 150 item 4 m away is
        // too far to count.
        Assert.False(game.Until(() => Stars(game), 1.2f));
        game.Do(0f, "pickup 0");
        Assert.False(game.Until(() => Stars(game), .3f));
        TelvaVioLootLamyContext.StarsEnabled.Value = false;
        // With star eyes off, the view, the pickup and the ship entry below must all stay silent.
        game.Do(0f, Pile(100).Append("scrap 150 0 2").ToArray());
        Assert.False(game.Until(() => Stars(game), 1.2f));
        game.Do(0f, "pickup 0", "set 0 isInHangarShipRoom True");
        Assert.False(game.Until(() => Stars(game), 1.2f));
    }

    [Fact]
    public void Ship_pile_fires_once_a_round_and_landing_starts_one_new_round()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka", "scrap 150 0 2");
        Assert.True(game.Until(() => Stars(game), 1.2f));
        game.Run(3.6f);
        // Five clustered and one 3.5 m away make no pile; a sixth in the cluster does.
        game.Do(1.2f, Pile(100).Skip(1).Append("scrap 100 3.5 3 ship").ToArray());
        game.Do(0f, "set 0 isInHangarShipRoom True");
        Assert.False(game.Until(() => Stars(game), 1.2f));
        // Leaving the ship and adding the sixth item makes the next entry a fresh entry with a
        // pile.
        game.Do(1.2f, "set 0 isInHangarShipRoom False", Pile(100)[0]);
        game.Do(.2f, "set 0 isInHangarShipRoom True");
        Assert.True(Stars(game));
        game.Run(3.6f);
        game.Do(.3f, "set 0 isInHangarShipRoom False");
        game.Do(0f, "set 0 isInHangarShipRoom True");
        // A second entry in the same round does nothing, although the pile is still there.
        Assert.False(game.Until(() => Stars(game), 1.2f));
        // Landing clears the round: the scrap seen before counts again, once.
        game.Do(0f, "world inShipPhase False");
        // The 150 scrap still in view is noticed again after landing.
        Assert.True(game.Until(() => Stars(game), .3f));
        game.Run(3.6f);
        Assert.False(game.Until(() => Stars(game), 1.2f));
        game.Do(.3f, "set 0 isInHangarShipRoom False");
        game.Do(.2f, "set 0 isInHangarShipRoom True");
        Assert.True(Stars(game));
    }

    [Fact]
    public void Loot_counts_once_per_key_and_round_strictly_above_the_threshold()
    {
        var rules = new Rules();
        // Arguments are key, value, threshold, time and window; 100 is not strictly above 100.
        Assert.False(rules.NoticeLoot(1, 100, 100, 0, 3.5f));
        Assert.True(rules.NoticeLoot(1, 101, 100, 0, 3.5f));
        // Key 1 has already counted this round, so a higher value is ignored.
        Assert.False(rules.NoticeLoot(1, 500, 100, 1, 3.5f));
        // A later, shorter window does not cut the open one.
        Assert.True(rules.NoticeLoot(2, 200, 100, 1, 1f));
        Assert.True(rules.Stars(3.49));
        Assert.False(rules.Stars(3.5));
        // Revival ends the window but keeps the round's keys; a new round clears both.
        rules.NoticeLoot(3, 200, 100, 4, 3.5f);
        rules.ResetTransient();
        Assert.False(rules.Stars(4));
        // Key 1 stays used after ResetTransient.
        Assert.False(rules.NoticeLoot(1, 200, 100, 5, 3.5f));
        rules.NewRound(false);
        Assert.True(rules.NoticeLoot(1, 200, 100, 6, 3.5f));
    }

    [Fact]
    public void Ship_needs_an_entry_and_a_pile_within_the_window_once_a_round()
    {
        var rules = new Rules();
        void Ship(bool inside, bool pile, double now) => rules.Ship(inside, pile, now, 3.5f);
        // The first position only seeds; being inside already is no entry.
        Ship(true, true, 0);
        Ship(true, true, 1);
        Assert.False(rules.Stars(1));
        Ship(false, false, 2);
        // Entry at 10 s, still without a pile.
        Ship(true, false, 10);
        // A pile seen 2 s after entry: the window still ends 3.5 s after entry.
        Ship(true, true, 12);
        Assert.True(rules.Stars(13.49));
        Assert.False(rules.Stars(13.5));
        // Exit and re-entry with a pile in the same round do nothing, because the ship reaction is
        // used.
        Ship(false, true, 20);
        Ship(true, true, 21);
        Assert.False(rules.Stars(21));
        rules.NewRound(false);
        Ship(true, false, 30);
        // 33.5 s is exactly 3.5 s after 30 s, so any window would already have closed at that
        // instant.
        Ship(true, true, 33.5);
        Assert.False(rules.ShipReactionUsed);
        rules.NewRound(true);
        // After NewRound(true), being inside at the first report still fires nothing.
        Ship(true, true, 40);
        Assert.False(rules.ShipReactionUsed);
        // Arguments are count, total value, minimum count and minimum total; both minimums must be
        // met.
        Assert.True(Rules.Pile(6, 500, 6, 500));
        Assert.False(Rules.Pile(5, 5000, 6, 500));
        Assert.False(Rules.Pile(60, 499, 6, 500));
    }

    private static Vector3 Look(Game game)
    {
        // The left eye's turn from rest, applied to the face's forward.
        var eye = Game.Bone(game.Model(0), HumanBodyBones.LeftEye);
        // Rest rotation of the left eye in world space, taken from the prefab's local rotation
        // under the live parent.
        var rest = eye.parent.rotation * Game.Bone(TorteRo.Plugin.Models["YukihanaLamy"], HumanBodyBones.LeftEye).localRotation;
        return eye.rotation * Quaternion.Inverse(rest) * game.Model(0).transform.forward;
    }

    [Fact]
    public void Lamy_has_hearts_beside_a_matching_suit_eyes_on_the_chest_and_below_a_climber()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Yukihana Lamy", "suit 1 Shishiro Botan");
        game.Do(1.5f, "move 1 0 0 1");
        // A matching suit 1 m ahead gives hearts within 1.5 s.
        Assert.True(Hearts(game));
        Assert.True(Game.Shape(game.Model(0), "expr_hearts") > 50f);
        var forward = game.Model(0).transform.forward;
        // At first the gaze is straight ahead.
        Assert.True(Vector3.Angle(Look(game), forward) < .5f);
        game.Run(2.5f);
        var chest = TelvaVioLootLamyContext.ChestPoint(game.P(1)) - game.P(0).playerEye.position;
        // 2.5 s later the gaze has turned more than 5° toward the other player's chest.
        Assert.True(Vector3.Angle(Look(game), chest) < Vector3.Angle(forward, chest) - 5f);
        game.Do(.3f, "move 1 2 0 0");
        Assert.False(Hearts(game));
        game.Do(.3f, "ladder 0 5 5", "ladder 1 5 5", "move 1 5 2 5");
        // On the same ladder with the climber 2 m above, hearts return.
        Assert.True(Hearts(game));
    }

    [Fact]
    public void Hearts_need_a_living_matching_player_close_in_front_and_in_sight()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Yukihana Lamy", "suit 1 Shishiro Botan");
        // Behind the player, or 1.3 m ahead, is out of range.
        foreach (var place in new[] { "0 0 -1", "0 0 1.3" })
        {
            game.Do(.3f, "move 1 " + place);
            Assert.False(Hearts(game));
        }
        // A wall between the two blocks the line of sight.
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(0f, 1f, .5f);
        wall.size = new Vector3(4f, 4f, .2f);
        game.Do(.3f, "move 1 0 0 1");
        Assert.False(Hearts(game));
        Object.DestroyImmediate(wall.gameObject);
        game.Run(.3f);
        Assert.True(Hearts(game));
        game.Do(.3f, "kill 1");
        Assert.False(Hearts(game));
        game.Do(.3f, "revive 1", "suit 1 Omaru Polka");
        // Revived in a suit that does not match, the partner gives no hearts.
        Assert.False(Hearts(game));
    }

    [Fact]
    public void Empty_suit_list_keeps_ladder_hearts_from_above_and_other_wearers_get_none()
    {
        using var game = new Game();
        // With an empty suit list, no suit matches.
        TelvaVioLootLamyContext.HeartSuits.Value = "";
        game.Do(.1f, "suit 0 Yukihana Lamy", "suit 1 Shishiro Botan");
        game.Do(.3f, "move 1 0 0 1");
        Assert.False(Hearts(game));
        game.Do(.3f, "ladder 0 5 5", "ladder 1 5 5", "move 1 5 2 5");
        Assert.True(Hearts(game));
        game.Do(.3f, "move 0 5 2 5", "move 1 5 0 5");
        // Swapping heights so the other player is below gives nothing: only the one below a
        // climber gets hearts.
        Assert.False(Hearts(game));
        // Botan 0.5 m ahead and 1 m up the ladder would give Lamy hearts both ways.
        TelvaVioLootLamyContext.HeartSuits.Value = "Botan";
        game.Do(.4f, "suit 0 Omaru Polka", "move 0 5 0 5", "move 1 5 1 5.5");
        // The wearer is no longer in that suit, so no hearts, even with a match above on the
        // ladder.
        Assert.False(Hearts(game));
    }

    [Fact]
    public void Ladder_limits_and_suit_name_matching()
    {
        // (horizontal, above, expected) on one ladder, limit 2.5 m.
        foreach (var (side, up, ok) in new[] { (.75f, 2.5f, true), (0f, .26f, true), (.76f, 1f, false), (0f, .25f, false), (0f, 2.51f, false) })
            Assert.Equal(ok, Rules.Ladder(true, true, true, side, up, 2.5f));
        foreach (var (wearer, other, same) in new[] { (false, true, true), (true, false, true), (true, true, false) })
            Assert.False(Rules.Ladder(wearer, other, same, 0f, 1f, 2.5f));
        string[] tokens = { "Kronii", " shishiro-BOTAN " };
        // Matching ignores case, spaces and hyphens and looks for the token within the suit name,
        // so "Botan" alone does not match the two-word token.
        foreach (var (suit, ok) in new[] { ("Shishiro Botan (v2)", true), ("OURO KRONII", true), ("Omaru Polka", false), ("Botan", false), ("", false) })
            Assert.Equal((suit, ok), (suit, Rules.SuitMatches(suit, tokens)));
        // Tokens empty after normalising never match everything.
        Assert.False(Rules.SuitMatches("Omaru Polka", new[] { "", " ", "-." }));
    }

    [Fact]
    public void Remote_models_drop_tiers_faces_slow_then_stop_and_the_owner_stays_exact()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka", "suit 1 Shishiro Botan");
        var lod = game.Model(1).GetComponent<GarneNexLod>();
        // Frames in which the remote face's mixer wrote its shapes.
        int Steps(float seconds)
        {
            var body = Game.Renderer(game.Model(1));
            var shape = body.sharedMesh.GetBlendShapeIndex("expr_worry");
            var steps = 0;
            // Sets 42 before each frame; any other value afterwards means the mixer wrote that
            // frame.
            for (var i = 0; i < seconds * 50; i++) { body.SetBlendShapeWeight(shape, 42f); game.World.Step(); if (body.GetBlendShapeWeight(shape) != 42f) steps++; }
            return steps;
        }
        game.Do(.3f, "move 1 13 0 0");
        Assert.Equal(0, lod.Tier);
        // At 13 m, tier 0 updates all 50 frames.
        Assert.Equal(50, Steps(1f));
        game.Do(.3f, "move 1 14 0 0");
        Assert.Equal(1, lod.Tier);
        // Tier 1 updates roughly 10 times a second, 18 to 26 frames over 2 s.
        Assert.InRange(Steps(2f), 18, 26);
        game.Do(.3f, "move 1 27 0 0");
        Assert.Equal(2, lod.Tier);
        Assert.Equal(0, Steps(1f));
        // Moving player 0 to x = 20 puts the other model 7 m away, back to tier 0; the owner's own
        // model is always 0.
        game.Do(.3f, "move 0 20 0 0");
        Assert.Equal(0, lod.Tier);
        Assert.Equal(0, game.Model(0).GetComponent<GarneNexLod>().Tier);
    }

    [Fact]
    public void SelectTier_widens_each_boundary_only_from_its_nearer_side()
    {
        // (distance, previous tier, expected) with near 12 and far 25.
        var cases = new[] { (13.5f, 0, 0), (13.6f, 0, 1), (26.6f, 0, 2), (12.1f, 1, 1), (12f, 1, 0), (26.5f, 1, 1), (26.6f, 1, 2),
            (25.1f, 2, 2), (25f, 2, 1), (12.1f, 2, 1), (12f, 2, 0) };
        foreach (var (distance, previous, tier) in cases)
            Assert.Equal((distance, previous, tier), (distance, previous, GarneNexLod.SelectTier(distance * distance, previous, 12f, 25f)));
    }

    [Fact]
    public void Tier_counts_cameras_keeps_far_past_near_and_ignores_the_owner()
    {
        using var game = new Game();
        var root = new GameObject("Rig");
        root.transform.position = new Vector3(0f, 0f, 100f);
        var lod = GarneNexLod.Ensure(root, game.P(1));
        game.Run(.3f);
        // The rig is 100 m away, tier 2.
        Assert.Equal(2, lod.Tier);
        var camera = new GameObject("Spectator").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 0f, 95f);
        game.Run(.3f);
        // An enabled spectator camera 5 m away counts as a viewer.
        Assert.Equal(0, lod.Tier);
        camera.enabled = false;
        game.Run(.3f);
        Assert.Equal(2, lod.Tier);
        lod.Player = game.P(0);
        // For the owner the tier drops to 0 at once, without a frame.
        Assert.Equal(0, lod.Tier);
        lod.Player = game.P(1);
        // Near 20 with far 15 runs with far 24.
        GarneNexPerformance.Near.Value = 20f;
        GarneNexPerformance.Far.Value = 15f;
        root.transform.position = new Vector3(0f, 0f, 22f);
        game.Run(.3f);
        // Coming from tier 2, 22 m is within far 24 but beyond near 20, so tier 1.
        Assert.Equal(1, lod.Tier);
    }

    [Fact]
    public void Debug_logs_each_model_once_and_a_summary_every_30_seconds()
    {
        using var game = new Game();
        GarneNexPerformance.Debug.Value = true;
        game.Do(.1f, "suit 0 Omaru Polka", "suit 1 Shishiro Botan", "move 1 14 0 0");
        // The first summary may take up to 31 s.
        Assert.True(game.Until(() => game.Log.ToString().Contains("GarneNex performance interval"), 31f));
        game.Run(.1f);
        for (var i = 0; i < 2; i++)
        {
            var summary = Assert.Single(Regex.Matches(game.Do(30f), "GarneNex performance interval: .*")).Value;
            Assert.Contains("replacementInstances=2 modelRoots=2 near=1 mid=1 far=0", summary);
            // Two face scripts each: the owner's every frame, the remote's at tier 1.
            var faces = int.Parse(Regex.Match(summary, @"cosmeticFaceTicks=(\d+)").Groups[1].Value);
            // Subtracting the owner's 3000 ticks leaves the remote's: about 9 to 13 a second per
            // script for 30 s.
            Assert.InRange(faces - 2 * 50 * 30, 2 * 9 * 30, 2 * 13 * 30);
        }
        // Each model is logged once, although several summaries were written.
        Assert.Equal(2, Regex.Matches(game.Log.ToString(), "GarneNex model ").Count);
    }

    [Fact]
    public void Item_slot_guard_skips_an_out_of_range_slot_except_for_a_belt_bag()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka", "scrap 5 0 -1", "pickup 0");
        var hand = Game.Bone(game.Model(0), HumanBodyBones.RightHand);
        var item = game.P(0).currentlyHeldObjectServer;
        // The picked-up item sits in the right hand.
        Assert.Equal(0f, Vector3.Distance(hand.position, item.transform.position), 4);
        var away = new Vector3(50f, 0f, 50f);
        // Unguarded, the stand-in would throw.
        foreach (var slot in new[] { "4", "-1" })
        {
            item.transform.position = away;
            Assert.DoesNotContain("Exception", game.Do(.1f, "set 0 currentItemSlot " + slot));
            // With an out-of-range slot, the item is not moved and no exception is logged.
            Assert.Equal(away, item.transform.position);
        }
        var bag = new GameObject("BeltBag").AddComponent<BeltBagItem>();
        bag.transform.position = away;
        game.P(0).currentlyHeldObjectServer = bag;
        Assert.DoesNotContain("Exception", game.Do(.1f));
        // A belt bag is placed in the hand anyway.
        Assert.Equal(0f, Vector3.Distance(hand.position, bag.transform.position), 4);
    }
}
