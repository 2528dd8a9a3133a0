/*
 * Binds face and attention settings, installs Harmony patches, then loads four character models
 * from an asset bundle embedded in the assembly and registers each one as a suit replacement.
 * Awake binds the config and applies the patches before it starts the Load coroutine, so the
 * settings exist before any model is loaded. Load stores each model in Models under its Ids entry
 * and registers the TelvaVioBody subclass at the same index under the matching Names entry. Ids,
 * Names and the types array must therefore stay in the same order. Update drives the per-frame
 * ticks of the helper systems, and OnDestroy removes the patches and empties the shared static
 * state.
 */
using BepInEx;
using BepInEx.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;

namespace TorteRo
{
    /// <summary>
    /// Both dependencies are hard, so BepInEx will not load this plugin unless both are present.
    /// </summary>
    [BepInPlugin("GarneNex.hololive.5thGeneration.TelvaVio", "hololive 5th Generation", "1.0.4")]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Load fills this as each asset resolves. LoadAssetsAndReturnModel indexes it directly, so
        /// a body can only be built after Load has stored that body's entry.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Models =
            new Dictionary<string, GameObject>();
        /// <summary>
        /// Index i of Ids, Names and the types array in Load describes the same character. Each Ids
        /// entry must equal a subclass's AssetId, and TelvaVio_ plus the entry must name an asset
        /// in the bundle.
        /// </summary>
        internal static readonly string[] Ids =
            new[] { "MomosuzuNene", "OmaruPolka", "ShishiroBotan", "YukihanaLamy" };
        internal static readonly string[] Names =
            new[] { "Momosuzu Nene", "Omaru Polka", "Shishiro Botan", "Yukihana Lamy" };

        internal static ConfigEntry<bool> Eyes, Mouth, Blink, HeadTracking;
        internal static ConfigEntry<float> TalkingPlayersRange, EnemiesRange,
            ItemsRange, SpeechPauseHold, VoiceGain;
        internal static AssetBundle Bundle;
        internal static Stream Resource;
        private Harmony harmony;

        private void Awake()
        {
            GarneNexPerformance.Install(Config, Logger);
            Eyes = Config.Bind("Face", "EyeTracking", true,
                "Look toward the current attention target.");
            Mouth = Config.Bind("Face", "AudioReactiveMouth", true,
                "Move the mouth using player voice amplitude.");
            Blink = Config.Bind("Face", "Blinking", true,
                "Blink at natural randomized intervals.");
            HeadTracking = Config.Bind("Face", "HeadTracking", true,
                "Look toward nearby speaking players, enemies, and items.");
            // The range makes BepInEx clamp any stored value outside 1 to 60 when it is read.
            VoiceGain = Config.Bind("Face", "VoiceGain", 18f,
                new ConfigDescription("Voice amplitude multiplier.",
                    new AcceptableValueRange<float>(1f, 60f)));
            // These settings bind without a range, so any float, including zero or a negative
            // value, reaches the code that reads them.
            TalkingPlayersRange = Config.Bind("Attention", "TalkingPlayersRange", 8f);
            EnemiesRange = Config.Bind("Attention", "EnemiesRange", 6f);
            ItemsRange = Config.Bind("Attention", "ItemsRange", 3f);
            SpeechPauseHold = Config.Bind("Attention", "SpeechPauseHold", 1.2f);
            TelvaVioLootLamyContext.Configure(Config);
            TelvaVioOutfitControl.Configure(Config);

            // All patches belong to this one Harmony instance, so UnpatchSelf in OnDestroy removes
            // them together.
            harmony = new Harmony("GarneNex.hololive.5thGeneration.TelvaVio");
            MaskedAppearanceCompatibility.Install(harmony);
            TorteRoAvailability.Install(harmony);
            TelvaVioTrackingPatch.Install(harmony);
            TelvaVioFirstPersonPatch.Install(harmony);
            TelvaVioOutfitControl.Install(harmony);
            TelvaVioLightingControl.Install(harmony);
            TelvaVioExpressionEvents.Install(harmony);
            // Loading runs as a coroutine, so the asynchronous bundle and asset loads span several
            // frames instead of blocking Awake.
            StartCoroutine(Load());
        }

        private IEnumerator Load()
        {
            Resource = typeof(Plugin).Assembly.GetManifestResourceStream(
                "TorteRo.torteros");
            if (Resource == null)
            {
                Logger.LogError("Missing embedded TelvaVio models. Reinstall TorteRo.dll.");
                yield break;
            }
            var modelsCache = new TelvaVioBundleCache();
            // Waits for the cache to finish loading, which is why Bundle is read only after this
            // yield.
            yield return modelsCache.Load(Resource, Path.Combine(Paths.CachePath,
                "GarneNex.TorteRo"));
            Bundle = modelsCache.Bundle;
            if (modelsCache.UsedFallback && !string.IsNullOrEmpty(modelsCache.Warning))
                Logger.LogWarning(modelsCache.Warning);
            // Unity's bool conversion treats a destroyed bundle the same as null.
            if (!Bundle)
            {
                Logger.LogError("TelvaVio asset bundle failed to load.");
                yield break;
            }
            var types = new[] { typeof(Nene), typeof(Polka), typeof(Botan), typeof(Lamy) };
            for (var i = 0; i < Ids.Length; i++)
            {
                // For index i the asset name is TelvaVio_ plus Ids[i], and the model is later
                // registered under Names[i] with types[i].
                var asset = Bundle.LoadAssetAsync<GameObject>("TelvaVio_" + Ids[i]);
                yield return asset;
                // A missing asset, or one that is not a GameObject, ends the loop. Characters
                // already registered stay registered, and the ones after it never are.
                if (!(asset.asset is GameObject model) || !model)
                {
                    Logger.LogError("Missing model " + Ids[i]);
                    yield break;
                }
                Models[Ids[i]] = model;
                // Registration happens only after priming for this model has finished.
                yield return TelvaVioFirstPersonMesh.PrimeIncremental(model);
                ModelReplacementAPI.RegisterSuitModelReplacement(Names[i], types[i]);
                // Waits one frame between characters, so the per-model work is spread out.
                yield return null;
            }
            Logger.LogInfo("All four hololive 5th Generation suits loaded and registered.");
        }

        private void Update()
        {
            GarneNexPerformance.Tick();
            TelvaVioExpressionNetwork.Tick();
            TelvaVioOutfitControl.Tick();
            TelvaVioSocialNetwork.Tick();
            TelvaVioLootLamyContext.Tick();
        }

        /// <summary>
        /// Removes this instance's patches, then clears each helper's static state and the model
        /// table. The social channel's Clear also detaches its network handlers.
        /// </summary>
        private void OnDestroy()
        {
            GarneNexPerformance.Shutdown();
            harmony?.UnpatchSelf();
            TelvaVioLightingControl.Clear();
            TelvaVioExpressionNetwork.Clear();
            TelvaVioSocialNetwork.Clear();
            TelvaVioLootLamyContext.Clear();
            TelvaVioReactionFace.Clear();
            TelvaVioOutfitControl.Clear();
            TelvaVioFirstPersonMesh.Clear();
            TelvaVioRuntimeMembers.Clear();
            TelvaVioVoiceActivity.Clear();
            TelvaVioAttention.ClearSceneCache();
            TelvaVioSceneCache.Clear();
            Models.Clear();
        }
    }

    /// <summary>
    /// Base for the four suits. Subclasses supply only AssetId, which picks the model out of
    /// Plugin.Models.
    /// </summary>
    public abstract class TelvaVioBody : BodyReplacementBase
    {
        protected abstract string AssetId { get; }
        public string CharacterId => AssetId;

        protected override GameObject LoadAssetsAndReturnModel() => Plugin.Models[AssetId];

        /// <summary>
        /// The Animator is disabled so that the model's own controller does not drive its bones.
        /// ForceVisible is true only when a controller exists and this client owns it.
        /// </summary>
        protected override void AddModelScripts()
        {
            GarneNexLod.Ensure(replacementModel, controller);
            NaturalEyeSockets.Ensure(replacementModel);
            replacementModel.GetComponentInChildren<Animator>().enabled = false;
            var motion = replacementModel.GetComponent<TelvaVioSecondaryMotion>();
            if (motion) motion.ForceVisible = controller && controller.IsOwner;
            replacementModel.AddComponent<TelvaVioHeadTracking>().Player = controller;
            replacementModel.AddComponent<TelvaVioFace>().Player = controller;
            replacementModel.AddComponent<TelvaVioToonFrame>();
            replacementModel.AddComponent<TelvaVioReactionFace>()
                .Initialize(this, controller, CharacterId);
        }
    }

    /// <summary>
    /// Each AssetId must match an entry in Plugin.Ids, or the Models lookup finds no model for that
    /// suit.
    /// </summary>
    public class Nene : TelvaVioBody { protected override string AssetId => "MomosuzuNene"; }
    public class Polka : TelvaVioBody { protected override string AssetId => "OmaruPolka"; }
    public class Botan : TelvaVioBody { protected override string AssetId => "ShishiroBotan"; }
    public class Lamy : TelvaVioBody { protected override string AssetId => "YukihanaLamy"; }
}
