using System;
using TorteRo;
using Unity.Collections;
using Unity.Netcode;
using Xunit;

namespace Tests;

/// <summary>
/// The host is the example in its own process; this test process joins as client 1, and a second
/// example process joins as client 2 where a test needs one. Messages cross the stand-in TCP transport.
/// </summary>
public class SyncTests
{
    private const string Outfits = "GarneNex.TelvaVio.Outfits1", Expressions = "GarneNex.TelvaVio.Expressions2";

    /// <summary>Sends a hand-made message from this client to the host.</summary>
    private static void Packet(string channel, params object[] values)
    {
        using var writer = new FastBufferWriter(64, Allocator.Temp);
        foreach (var value in values)
            switch (value)
            {
                case byte b: writer.WriteValueSafe(b); break;
                case ulong u: writer.WriteValueSafe(u); break;
                case uint r: writer.WriteValueSafe(r); break;
                case float f: writer.WriteValueSafe(f); break;
                default: throw new ArgumentException(value.GetType().Name);
            }
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(channel, NetworkManager.ServerClientId, writer);
    }

    private static object[] Outfit(byte version, ulong player, ulong owner, byte character, byte mask, uint revision) =>
        new object[] { version, (byte)0, player, owner, character, mask, revision };

    private static object[] Face(byte version, byte character, TelvaVioExpression expression, TelvaVioReaction reaction, uint revision) =>
        new object[] { version, (byte)0, 1UL, 1UL, character, (byte)expression, revision, (byte)reaction, (byte)(reaction == TelvaVioReaction.None ? 0 : 255), ulong.MaxValue, 0f };

    private static readonly string[] Suits = { "wait 0.1", "suit 0 Omaru Polka", "suit 1 Shishiro Botan", "suit 2 Omaru Polka" };

    [Fact]
    public void Outfit_toggles_reach_the_host_other_clients_and_late_joiners_and_leave_with_their_client()
    {
        var port = Peer.FreePort();
        using var host = new Peer("host", port, Suits);
        using var game = new Game(mode: "client", port: port);
        game.Do(.2f, Suits);
        // The hotkeys work once this client controls its player and wears the suit.
        Assert.True(game.Live(() => game.P(1).isPlayerControlled && game.Model(1), 3f));
        game.Do(.1f, "key F7");
        Assert.True(game.Live(() => host.Show(1).Contains(" mask=2 "), 3f));
        host.Send("key F6");
        Assert.True(game.Live(() => game.Model(0).GetComponent<TelvaVioOutfitState>().AlternateMask == 1, 3f));
        using (var late = new Peer("client", port, Suits))
        {
            Assert.True(game.Live(() => late.Show(1).Contains(" mask=2 ") && late.Show(0).Contains(" mask=1 "), 4f));
            Assert.True(game.Live(() => TelvaVioOutfitNetwork.Mask(2, "OmaruPolka", 99) == 0, 3f));
            game.Do(.1f, "key F7");
            Assert.True(game.Live(() => late.Show(1).Contains(" mask=0 "), 3f));
        }
        // The host tells the remaining clients that client 2's records are gone.
        Assert.True(game.Live(() => TelvaVioOutfitNetwork.Mask(2, "OmaruPolka", 99) == 99, 3f));
    }

    [Fact]
    public void Host_drops_outfit_packets_that_are_forged_invalid_or_of_another_version()
    {
        var port = Peer.FreePort();
        using var host = new Peer("host", port, Suits);
        using var game = new Game(mode: "client", port: port);
        // The host's outfits reach this client once the host listens.
        Assert.True(game.Live(() => TelvaVioOutfitNetwork.Mask(0, "OmaruPolka", 99) != 99, 3f));
        Packet(Outfits, Outfit(1, 2, 1, 1, 1, 5));      // player 2 belongs to client 2
        Packet(Outfits, Outfit(1, 1, 1, 2, 32, 5));     // Botan's counter has no 8th state
        Packet(Outfits, Outfit(2, 1, 1, 2, 2, 5));      // another version
        // A face sent after them on the same connection shows once the host has handled them.
        Packet(Expressions, Face(2, 2, TelvaVioExpression.Happy, TelvaVioReaction.Firing, 1));
        Assert.True(game.Live(() => host.Show(1).Contains(" reaction=Firing "), 3f));
        Assert.Contains(" mask=0 ", host.Show(2));
        Assert.Contains(" mask=0 ", host.Show(1));
        Packet(Outfits, Outfit(1, 1, 1, 2, 2, 5));
        Assert.True(game.Live(() => host.Show(1).Contains(" mask=2 "), 3f));
    }

    [Fact]
    public void Faces_reach_the_other_players_and_stale_foreign_dead_or_malformed_records_do_not_show()
    {
        var port = Peer.FreePort();
        using var host = new Peer("host", port, Suits);
        using var game = new Game(mode: "client", port: port);
        game.Do(.2f, Suits);
        // The host's wearer shows the suit's face before the damage.
        Assert.True(game.Live(() => host.Show(0).Contains(" expr=Neutral "), 3f));
        host.Send("damage 0 20");
        Assert.True(game.Live(() => game.Face(0).State.Expression == TelvaVioExpression.Hurt, 3f));
        // Client 1's own face goes to the host while its wearer lives; then this client goes quiet.
        game.Do(.1f, "suit 1 Default");
        Assert.True(game.Live(() => !game.Body(1), 1f));
        Packet(Expressions, Face(2, 1, TelvaVioExpression.Happy, TelvaVioReaction.None, 100));            // Polka's record on Botan
        Packet(Expressions, Face(2, 2, TelvaVioExpression.Dead, TelvaVioReaction.None, 101));             // dead on a living body
        Packet(Expressions, Face(1, 2, TelvaVioExpression.Surprised, TelvaVioReaction.None, 102));        // another version
        // An outfit sent after them on the same connection shows once the host has handled them.
        Packet(Outfits, Outfit(1, 1, 1, 2, 2, 5));
        Assert.True(game.Live(() => host.Show(1).Contains(" mask=2 "), 3f));
        Assert.Contains(" expr=Neutral reaction=None ", host.Show(1));
        Packet(Expressions, Face(2, 2, TelvaVioExpression.Happy, TelvaVioReaction.Firing, 104));
        Assert.True(game.Live(() => host.Show(1).Contains(" reaction=Firing "), 3f));
        // Without a heartbeat the record is stale after 5 s.
        Assert.True(game.Live(() => host.Show(1).Contains(" reaction=None "), 7f));
    }

    [Fact]
    public void Fear_and_teammate_hits_reach_the_players_who_react()
    {
        var port = Peer.FreePort();
        using var host = new Peer("host", port, "wait 0.1", "suit 0 Shishiro Botan", "move 1 0 0 3");
        using var game = new Game(mode: "client", port: port);
        game.Do(.2f, "world fearLevel 0.5");
        Assert.True(game.Live(() => host.Show(0).Contains(" reaction=Laughing "), 4f));
        game.Do(.2f, "world fearLevel 0");
        Assert.True(game.Live(() => host.Show(0).Contains(" reaction=None "), 5f));
        game.Do(.1f, "hit 1 0 10");
        Assert.True(game.Live(() => host.Show(0).Contains(" reaction=Smug "), 3f));
    }
}
