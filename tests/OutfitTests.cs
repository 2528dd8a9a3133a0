/*
 * Checks outfit toggles. Hotkeys change a per-player alternate bit mask that drives blend shapes
 * and a per-material visibility float. Keys are ignored while chatting, in the terminal, or when
 * bound to None, and old config keys are migrated. Game-level tests read the mask from the model's
 * TelvaVioOutfitState. The protocol and store tests call their helpers directly with hand-built
 * values and records. They check stepping, normalising and validating masks, and ordering records
 * by revision. Masks are written in binary where the bit pattern matters.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using TorteRo;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests;

public class OutfitTests
{
    private static int Mask(Game game) => game.Model(0).GetComponent<TelvaVioOutfitState>().AlternateMask;

    private static float Visibility(GameObject model, string material) => Game.SlotFloat(model, material, "_TelvaVioOutfitVisibility");

    [Fact]
    public void Hotkeys_change_the_mask_shapes_and_slots_and_the_corpse_keeps_the_outfit()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka");
        game.Do(.1f, "key F6");
        // F6 on the first suit sets bit 0, giving mask 1. The hat shape goes to full weight 100,
        // the hat material's visibility to 0, and the ear material stays at 1.
        Assert.Equal((1, 100f, 0f, 1f), (Mask(game), Game.Shape(game.Model(0), "opt_hat"), Visibility(game.Model(0), "ShrinkHat"), Visibility(game.Model(0), "ShrinkLeftEar")));
        game.Do(.1f, "key F8");
        // F8 adds bit 2: 1 | 4 = 5, and the right-ear shape reaches 100.
        Assert.Equal((5, 100f), (Mask(game), Game.Shape(game.Model(0), "opt_ear_right")));
        game.Do(.1f, "suit 0 Yukihana Lamy");
        game.Do(.1f, "key F7");
        // On another suit F7 leaves the mask at 0 while F6 sets 4, so the same key maps to
        // different bits per character.
        Assert.Equal(0, Mask(game));
        game.Do(.1f, "key F6");
        Assert.Equal(4, Mask(game));
        // Botan's third key walks the ear pose through its five states.
        game.Do(.1f, "suit 0 Shishiro Botan");
        // Each F8 press advances the ear state by 4: 4, 8, 12, 16, then wraps to 0. At each step
        // exactly the named shape is at 100 and the others at 0, with none shown at the last step.
        foreach (var (mask, shape) in new[] { (4, "opt_ears_up"), (8, "opt_ears_down"), (12, "opt_ears_side"), (16, "opt_puff"), (0, "") })
        {
            game.Do(.1f, "key F8");
            Assert.Equal(mask, Mask(game));
            foreach (var ear in new[] { "opt_ears_up", "opt_ears_down", "opt_ears_side", "opt_puff" })
                Assert.Equal(ear == shape ? 100f : 0f, Game.Shape(game.Model(0), ear));
        }
        // From mask 0, F8 gives 4 and F7 adds 2, so the mask is 6 at death. The corpse, found by
        // its TelvaVioDeathFace, must carry that mask and the matching shapes.
        game.Do(.1f, "key F8", "key F7");
        game.Do(.1f, "kill 0");
        var corpse = UnityEngine.Object.FindObjectsByType<TelvaVioDeathFace>(FindObjectsSortMode.None)[0].gameObject;
        Assert.Equal(6, corpse.GetComponent<TelvaVioOutfitState>().AlternateMask);
        Assert.Equal((100f, 0f), (Game.Shape(corpse, "opt_sleeve_left"), Game.Shape(corpse, "opt_ears_up")));
    }

    [Fact]
    public void Keys_do_nothing_while_typing_in_a_terminal_or_when_set_to_None()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka");
        // Each F6 press happens while one of the blocking flags is set, so the mask must still be
        // 0 afterwards.
        game.Do(.1f, "set 0 isTypingChat True", "key F6");
        game.Do(.1f, "set 0 isTypingChat False", "set 0 inTerminalMenu True", "key F6");
        Assert.Equal(0, Mask(game));
        // Config.Bind on an existing key returns the live entry, so setting its Value rebinds the
        // key to None. After that, F6 and a "None" press change nothing, while F7 still sets 2.
        game.World.Plugin.Config.Bind("Outfits.OmaruPolka", "ShrinkHatKey", Key.F6, "").Value = Key.None;
        game.Do(.1f, "set 0 inTerminalMenu False", "key F6", "key None");
        Assert.Equal(0, Mask(game));
        game.Do(.1f, "key F7");
        Assert.Equal(2, Mask(game));
    }

    [Fact]
    public void Old_keys_are_removed_and_a_changed_old_Lamy_jacket_key_carries_over()
    {
        // A fresh folder per run, so the config starts with exactly the old content written below.
        var folder = Path.Combine(Path.GetTempPath(), "torteros-tests", Guid.NewGuid().ToString("N"));
        var config = Path.Combine(folder, "BepInEx", "config", "GarneNex.hololive.5thGeneration.TelvaVio.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        // Old-format entries: a changed jacket key at F9 plus keys the migration must drop.
        File.WriteAllText(config, "[Outfits.YukihanaLamy]\nJacketKey = F9\nRaisedEarsKey = F6\n\n[Outfits.OmaruPolka]\nTeethKey = F5\nHideTeethKey = F4\n");
        using (var game = new Game(folder: folder))
            Assert.Equal(Key.F9, game.World.Plugin.Config.Bind("Outfits.YukihanaLamy", "JacketToggleKey", Key.F6, "").Value);
        // Read after the game is disposed, so the file on disk includes the migration.
        var text = File.ReadAllText(config);
        Assert.Contains("JacketToggleKey = F9", text);
        foreach (var old in new[] { "JacketKey = F9", "RaisedEarsKey", "TeethKey" }) Assert.DoesNotContain(old, text);
    }

    [Fact]
    public void Protocol_steps_normalizes_and_authorizes_masks()
    {
        Assert.Equal(3, TelvaVioOutfitProtocol.Next(0, 1, 1));
        // Same first two arguments but different input masks give different results: 0b10010
        // yields 2, while 0b01010 yields 0b01110.
        Assert.Equal(2, TelvaVioOutfitProtocol.Next(2, 2, 0b10010));
        Assert.Equal(0b01110, TelvaVioOutfitProtocol.Next(2, 2, 0b01010));
        Assert.Equal(4, TelvaVioOutfitProtocol.Next(3, 0, 4));
        Assert.Equal(0, TelvaVioOutfitProtocol.Next(3, 2, 4));
        Assert.Equal(9, TelvaVioOutfitProtocol.Next(4, 0, 9));
        // 0b1101 normalises to 5 (0b0101), dropping bit 3. A negative first argument always yields
        // 0 here.
        Assert.Equal(5, TelvaVioOutfitProtocol.Normalize(1, 0b1101));
        Assert.Equal(0, TelvaVioOutfitProtocol.Normalize(2, 0b10101));
        Assert.Equal(0, TelvaVioOutfitProtocol.Normalize(-1, 1));
        Assert.True(TelvaVioOutfitProtocol.Valid(2, 0b10011));
        Assert.False(TelvaVioOutfitProtocol.Valid(2, 0b10100));
        Assert.False(TelvaVioOutfitProtocol.Valid(3, 1));
        Assert.False(TelvaVioOutfitProtocol.Valid(4, 0));
        // The two calls differ only in the first argument, and only the one where it equals the
        // second is authorized.
        Assert.True(TelvaVioOutfitProtocol.Authorized(3, 3, 0, 7));
        Assert.False(TelvaVioOutfitProtocol.Authorized(2, 3, 0, 7));
    }

    [Fact]
    public void Outfit_store_orders_by_revision_per_owner_and_forgets_owners()
    {
        var store = new TelvaVioOutfitStore();
        TelvaVioOutfitRecord R(ulong player, byte mask, uint revision, byte character = 1) => new TelvaVioOutfitRecord { PlayerId = player, Character = character, Mask = mask, Revision = revision };
        // First record for player 1 at revision 5 is accepted.
        Assert.True(store.Accept(1, 1, R(1, 1, 5)));
        // A lower revision is rejected. The same revision with a different mask is rejected too.
        Assert.False(store.Accept(1, 1, R(1, 2, 4)));
        Assert.False(store.Accept(1, 1, R(1, 2, 5)));
        // Resending the identical record at the same revision is accepted.
        Assert.True(store.Accept(1, 1, R(1, 1, 5)));
        // A different first argument is rejected even at a higher revision. Mask 8 is rejected for
        // character 1.
        Assert.False(store.Accept(2, 1, R(1, 2, 6)));
        Assert.False(store.Accept(1, 1, R(1, 8, 6)));
        // Under arguments 3 and 3, revision 1 is accepted despite the earlier 5, so revisions are
        // ordered per owner. The store's mask for player 1 then reads 4.
        Assert.True(store.Accept(3, 3, R(1, 4, 1)));
        Assert.True(store.Accept(3, 3, R(1, 3, 1, 0)));
        Assert.Equal(4, store.Mask(1, "OmaruPolka"));
        Assert.True(store.Accept(1, 1, R(2, 6, 1)));
        // Snapshot lists two records for player 1 and one for player 2.
        Assert.Equal(new ulong[] { 1, 1, 2 }, Array.ConvertAll(store.Snapshot(), r => r.PlayerId));
        store.RemoveOwner(3);
        // After removing owner 3 the lookup falls back to the given default 9, and the snapshot
        // must hold a single record.
        Assert.Equal(9, store.Mask(1, "OmaruPolka", 9));
        Assert.Single(store.Snapshot());
    }

    [Fact]
    public void Face_and_fear_stores_check_owner_revision_gaze_and_freshness()
    {
        var faces = new TelvaVioExpressionStore();
        TelvaVioExpressionRecord F(uint revision, byte character = 2, TelvaVioReaction reaction = TelvaVioReaction.None, float gaze = 0f, ulong gazeAt = 9) =>
            new TelvaVioExpressionRecord { PlayerId = 1, Owner = 1, Character = character, Expression = TelvaVioExpression.Happy, Revision = revision,
                Reaction = reaction, Strength = (byte)(reaction == TelvaVioReaction.None ? 0 : 200), GazePlayerId = gazeAt, GazeWeight = gaze };
        // A mismatched first argument is rejected.
        Assert.False(faces.Accept(2, 1, F(1), 0));
        Assert.False(faces.Accept(1, 1, F(1, 2, TelvaVioReaction.Hearts), 0));
        // Gaze weight 1.5 is rejected, gaze at player 1 (the record's own player) is rejected, and
        // a gaze with reaction None is rejected.
        Assert.False(faces.Accept(1, 1, F(1, 3, TelvaVioReaction.Hearts, 1.5f), 0));
        Assert.False(faces.Accept(1, 1, F(1, 3, TelvaVioReaction.Hearts, .5f, 1), 0));
        Assert.False(faces.Accept(1, 1, F(1, 3, TelvaVioReaction.None, .5f), 0));
        // Accepted at time 10 with revision 4. A lower or equal revision then fails.
        Assert.True(faces.Accept(1, 1, F(4, 3, TelvaVioReaction.Hearts, .5f), 10));
        Assert.False(faces.Accept(1, 1, F(3, 3), 10));
        Assert.False(faces.Accept(1, 1, F(4, 3), 10));
        // NextRevision is one past the stored 4 for a known player, and 1 for an unknown one.
        Assert.Equal(5u, faces.NextRevision(1, 1));
        Assert.Equal(1u, faces.NextRevision(1, 2));
        // A face stays readable up to 5 s after acceptance. At 15 it is found, at 15.1 it is
        // stale, and at 9, before acceptance, it is not returned.
        Assert.True(faces.TryGet(1, 15, out _));
        Assert.False(faces.TryGet(1, 15.1, out _));
        Assert.False(faces.TryGet(1, 9, out _));
        Assert.Empty(faces.Snapshot(15.1));
        faces.RemoveOwner(1);
        Assert.False(faces.TryGet(1, 10, out _));

        var fear = new TelvaVioFearStore();
        TelvaVioFearRecord A(uint revision, byte value, ulong owner = 1) => new TelvaVioFearRecord { PlayerId = 1, Owner = owner, Revision = revision, Fear = value };
        // Fear value 2 is rejected. Revision 2 with value 1 is accepted, and the same or a lower
        // revision then fails.
        Assert.False(fear.Accept(1, 1, A(1, 2), 0));
        Assert.True(fear.Accept(1, 1, A(2, 1), 0));
        Assert.False(fear.Accept(1, 1, A(2, 0), 0));
        Assert.False(fear.Accept(1, 1, A(1, 0), 0));
        // Readable until 3 s after acceptance at time 0, and not under a different second
        // argument.
        Assert.True(fear.TryGet(1, 1, 3, out var afraid) && afraid);
        Assert.False(fear.TryGet(1, 1, 3.1, out _));
        Assert.False(fear.TryGet(1, 2, 1, out _));
        // Owner 2 stores its own record for player 1 at time 1, read back as not afraid.
        Assert.True(fear.Accept(2, 2, A(1, 0, 2), 1));
        Assert.True(fear.TryGet(1, 2, 1, out afraid) && !afraid);
        fear.Remove(2);
        // After Remove(2) the snapshot at time 1 must be empty.
        Assert.Empty(fear.Snapshot(1));
    }
}
