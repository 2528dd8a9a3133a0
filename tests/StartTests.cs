/*
 * Checks plugin start-up and shutdown. Loading needs two dependencies, and start writes and
 * rereads the config. Start also loads the embedded bundle through TelvaVioBundleCache and
 * registers the suits. Each suit must build a model with its components, and quitting must remove
 * the Harmony patches and static lists. Unreadable is a Harmony prefix that fakes a failed bundle
 * load. Cache drains the cache's Load enumerator synchronously, so the bundle cache can be checked
 * without a running game.
 */
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using TorteRo;
using UnityEngine;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void Plugin_loads_only_with_both_hard_dependencies()
    {
        // load: false leaves the plugin unloaded, so the test calls LoadPlugin itself with and
        // without dependencies.
        using var game = new Game(load: false);
        Assert.Null(game.World.LoadPlugin(withDependencies: false));
        Assert.Contains("missing dependencies: meow.ModelReplacementAPI, x753.More_Suits", game.Log.ToString());
        Assert.NotNull(game.World.LoadPlugin());
    }

    [Fact]
    public void Start_writes_the_config_loads_the_bundle_and_registers_the_suits()
    {
        var folder = Path.Combine(Path.GetTempPath(), "torteros-tests", System.Guid.NewGuid().ToString("N"));
        var config = Path.Combine(folder, "BepInEx", "config", "GarneNex.hololive.5thGeneration.TelvaVio.cfg");
        using (var game = new Game(folder: folder))
        {
            var log = game.Log.ToString();
            Assert.Contains("[Warning: hololive 5th Generation] Embedded model checksum differs; loading directly.", log);
            Assert.Contains("All four hololive 5th Generation suits loaded and registered.", log);
            Assert.Equal(4, TorteRo.Plugin.Models.Count);
            // The cache folder is made, and the staging copies are gone again.
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "BepInEx", "cache", "GarneNex.TorteRo")));
        }
        var text = File.ReadAllText(config);
        foreach (var section in new[] { "[Face]", "[Attention]", "[Performance]", "[Loot expressions]", "[Lamy expressions]", "[Outfits.OmaruPolka]" })
            Assert.Contains(section, text);
        // Edits two values in the written file. The next game must read them, so existing values
        // win over defaults.
        File.WriteAllText(config, text.Replace("VoiceGain = 18", "VoiceGain = 30").Replace("ItemsRange = 3", "ItemsRange = 5"));
        using (new Game(folder: folder))
        {
            Assert.Equal(30f, TorteRo.Plugin.VoiceGain.Value);
            Assert.Equal(5f, TorteRo.Plugin.ItemsRange.Value);
        }
    }

    /// <summary>
    /// Setting __result and returning false skips the original method, so every load gets an empty
    /// request with no bundle.
    /// </summary>
    private static bool Unreadable(ref AssetBundleCreateRequest __result) { __result = new AssetBundleCreateRequest(); return false; }

    [Fact]
    public void An_unreadable_bundle_is_reported_and_registers_nothing()
    {
        var harmony = new Harmony("tests.unreadable");
        harmony.Patch(AccessTools.Method(typeof(AssetBundle), nameof(AssetBundle.LoadFromStreamAsync)), prefix: new HarmonyMethod(typeof(StartTests), nameof(Unreadable)));
        try
        {
            using var game = new Game(load: false);
            game.World.LoadPlugin();
            // Half a second lets the faked load finish and report before the assertions.
            game.Run(.5f);
            Assert.Contains("TelvaVio asset bundle failed to load.", game.Log.ToString());
            Assert.Empty(TorteRo.Plugin.Models);
            game.Do(.2f, "suit 0 Omaru Polka");
            Assert.Null(game.Body(0));
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }

    [Fact]
    public void Each_suit_builds_its_model_and_Default_takes_it_off()
    {
        using var game = new Game();
        // Names and Ids are paired by position, so their orders must match.
        foreach (var (name, id) in TorteRo.Plugin.Names.Zip(TorteRo.Plugin.Ids))
        {
            game.Do(.1f, "suit 0 " + name);
            var model = game.Model(0);
            Assert.Equal(id, game.Body(0).CharacterId);
            Assert.Same(game.P(0).transform, model.transform.parent);
            Assert.NotNull(model.GetComponent<GarneNexLod>());
            Assert.NotNull(model.GetComponent<NaturalEyeSockets>());
            Assert.NotNull(model.GetComponent<TelvaVioHeadTracking>());
            Assert.NotNull(model.GetComponent<TelvaVioFace>());
            Assert.NotNull(model.GetComponent<TelvaVioToonFrame>());
            Assert.Equal(id, game.Face(0).Character);
            Assert.False(model.GetComponent<Animator>().enabled);
        }
        var last = game.Model(0);
        game.Do(.1f, "suit 0 Default");
        Assert.Null(game.Body(0));
        // Unity's bool conversion is false for a destroyed object, so this checks the old model
        // was destroyed, not just detached.
        Assert.False(last);
    }

    [Fact]
    public void Quitting_unpatches_and_clears()
    {
        using var game = new Game();
        game.Do(.1f, "suit 0 Omaru Polka");
        // DestroyImmediate runs the plugin's teardown inside this call, so the checks below see it
        // at once.
        Object.DestroyImmediate(game.World.Plugin.gameObject);
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(UnlockableSuit), nameof(UnlockableSuit.SwitchSuitForPlayer)));
        // GetPatchInfo gives null when the method has no patches at all, so either null or no
        // owner matching the plugin id passes.
        Assert.True(patches == null || !patches.Owners.Contains("GarneNex.hololive.5thGeneration.TelvaVio"));
        Assert.Empty(TorteRo.Plugin.Models);
        Assert.Empty(TelvaVioReactionFace.Players);
    }

    private static TelvaVioBundleCache Cache(Stream source, string directory)
    {
        var cache = new TelvaVioBundleCache();
        var steps = cache.Load(source, directory);
        // Load yields steps. Draining the enumerator runs the whole load in place of a coroutine.
        while (steps.MoveNext()) { }
        return cache;
    }

    private static Stream Embedded() => typeof(TorteRo.Plugin).Assembly.GetManifestResourceStream("TorteRo.torteros");

    [Fact]
    public void Bundle_cache_sets_one_outcome_and_leaves_no_staging_files()
    {
        var directory = Path.Combine(Path.GetTempPath(), "torteros-tests", System.Guid.NewGuid().ToString("N"));
        var direct = Cache(Embedded(), directory);
        // A first load into an empty folder gets the bundle through the direct fallback, with no
        // cache hit and no rebuild.
        Assert.True(direct.Bundle && direct.UsedFallback && !direct.CacheHit && !direct.Rebuilt);
        Assert.Equal("Embedded model checksum differs; loading directly.", direct.Warning);
        Assert.Empty(Directory.GetFiles(directory));

        // A cache file already in place is loaded as it is.
        using (var file = File.Create(direct.CachePath)) Embedded().CopyTo(file);
        var warm = Cache(Embedded(), directory);
        Assert.True(warm.Bundle && warm.CacheHit && !warm.Rebuilt && !warm.UsedFallback);

        // An unreadable cache falls through to the stream; a stream that is no bundle gives none.
        File.WriteAllText(direct.CachePath, "not a bundle");
        Assert.True(Cache(Embedded(), directory).UsedFallback);
        var broken = Cache(new MemoryStream(new byte[] { 1, 2, 3 }), directory);
        Assert.False(broken.Bundle);
        // Neither the fallback load nor the failed load leaves staging files: only the unreadable
        // cache file remains.
        Assert.Equal(new[] { direct.CachePath }, Directory.GetFiles(directory));
    }
}
