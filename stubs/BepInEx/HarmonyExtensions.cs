// Stand-in for HarmonyX's `Harmony.UnpatchSelf`, which Lib.Harmony (the real package used here) lacks.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    /// <summary>Removes every patch made by this Harmony instance's id.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
