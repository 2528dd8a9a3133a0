/*
 * Tests suit availability and masked-enemy mimicry through the Game harness. A suit whose model
 * has not registered yet is refused while other suits switch at once. A masked enemy mimicking a
 * wearer carries exactly one outfit state that follows that wearer's outfit.
 */
using System.Linq;
using TorteRo;
using UnityEngine;
using Xunit;

namespace Tests;

public class AvailabilityMaskedTests
{
    private static string Suit(Game game, int p) => Example.World.Suits[game.P(p).currentSuitID];

    [Fact]
    public void A_suit_is_refused_until_its_model_has_loaded_and_other_suits_always_go_through()
    {
        using var game = new Game(load: false);
        game.World.LoadPlugin();
        // Waits only for this one key, so the commands below run before the log reports
        // registration.
        Assert.True(game.Until(() => TorteRo.Plugin.Models.ContainsKey("MomosuzuNene"), 1f));
        game.Do(.02f, "suit 0 Yukihana Lamy", "suit 1 Momosuzu Nene", "suit 2 Orange suit");
        Assert.Equal(("Default", "Momosuzu Nene", "Orange suit"), (Suit(game, 0), Suit(game, 1), Suit(game, 2)));
        Assert.Null(game.Body(0));
        Assert.True(game.Until(() => game.Log.ToString().Contains("registered."), 2f));
        game.Do(.1f, "suit 0 Yukihana Lamy");
        Assert.Equal("YukihanaLamy", game.Body(0).CharacterId);
    }

    /// <summary>
    /// Only direct children of the enemy count, inactive ones included, so outfit states nested
    /// deeper are ignored.
    /// </summary>
    private static TelvaVioOutfitState[] MaskedModels(MaskedPlayerEnemy masked) =>
        masked.GetComponentsInChildren<TelvaVioOutfitState>(true).Where(s => s.transform.parent == masked.transform).ToArray();

    [Fact]
    public void A_masked_enemy_shows_the_mimicked_wearer_s_model_and_outfit_once()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka", "suit 1 Orange suit");
        game.Do(.1f, "masked 0", "masked 1");
        var enemies = Object.FindObjectsByType<MaskedPlayerEnemy>(FindObjectsSortMode.None);
        var wearer = enemies.Single(m => m.mimickingPlayer == game.P(0));
        var state = MaskedModels(wearer).Single();
        Assert.Equal(("OmaruPolka", 0UL, 0), (state.CharacterId, state.PlayerClientId, (int)state.AlternateMask));
        game.Do(.1f, "key F7");
        Assert.Equal(2, state.AlternateMask);
        game.Do(.1f, "masked 0");
        Assert.Equal(2, MaskedModels(wearer).Single().AlternateMask);
        // The replaced component was destroyed, and Unity's bool conversion reports a destroyed
        // object as false.
        Assert.False(state);
        // The Orange suit has no model, so its mimic gets none.
        Assert.Empty(MaskedModels(enemies.Single(m => m.mimickingPlayer == game.P(1))));
    }
}
