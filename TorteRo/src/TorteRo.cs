/*
 * Hooks game events with Harmony so that a player's reaction face and the shared hit reporting
 * respond to shots, damage, stuns and ragdolls, and supplies two caches used elsewhere. Each
 * damage and shot hook pairs a prefix that saves health into Harmony's __state with a postfix that
 * compares it afterwards, so a reaction fires only when health actually dropped.
 * TelvaVioRuntimeMembers compiles field, property and string-method access into delegates keyed by
 * runtime type and name, falling back to reflection when compiling fails. TelvaVioSceneCache
 * rescans enemies at most once per second and resets when the StartOfRound instance changes.
 */
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TorteRo
{
    internal static class TelvaVioExpressionEvents
    {
        /// <summary>
        /// BeforeDamage is shared as the prefix for both damage methods because both postfixes need
        /// only the saved health. The ragdoll hook is applied only when AccessTools finds
        /// LoadRagdollReplacement, so without that method the patch is skipped rather than
        /// attempted with null.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ShotgunItem), nameof(ShotgunItem.ShootGun)),
                prefix: new HarmonyMethod(typeof(TelvaVioExpressionEvents), nameof(BeforeShot)),
                postfix: new HarmonyMethod(typeof(TelvaVioExpressionEvents), nameof(AfterShot)));
            harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayerFromOtherClientClientRpc)),
                prefix: new HarmonyMethod(typeof(TelvaVioExpressionEvents), nameof(BeforeDamage)),
                postfix: new HarmonyMethod(typeof(TelvaVioExpressionEvents), nameof(AfterTeammateDamage)));
            harmony.Patch(AccessTools.Method(typeof(StunGrenadeItem), nameof(StunGrenadeItem.StunExplosion)),
                postfix: new HarmonyMethod(typeof(TelvaVioExpressionEvents), nameof(AfterStun)));
            harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer)),
                prefix: new HarmonyMethod(typeof(TelvaVioExpressionEvents), nameof(BeforeDamage)),
                postfix: new HarmonyMethod(typeof(TelvaVioExpressionEvents), nameof(AfterDamage)));
            MethodInfo ragdoll = AccessTools.Method(typeof(BodyReplacementBase), "LoadRagdollReplacement");
            if (ragdoll != null) harmony.Patch(ragdoll, postfix: new HarmonyMethod(typeof(TelvaVioExpressionEvents), nameof(Ragdoll)));
        }
        /// <summary>
        /// Harmony hands this out __state to the matching postfix, which is how AfterDamage and
        /// AfterTeammateDamage compare health before and after the call.
        /// </summary>
        private static void BeforeDamage(PlayerControllerB __instance, out int __state) { __state = __instance.health; }
        private static void AfterDamage(PlayerControllerB __instance, int __state)
        {
            // With health 100 before and 80 after, Damage runs; a call that leaves health at 100
            // does nothing. The trailing f check skips a destroyed component still held in the
            // map.
            if (__instance.health < __state && TelvaVioReactionFace.Players.TryGetValue(__instance, out TelvaVioReactionFace f) && f) f.Damage();
        }
        /// <summary>
        /// Carries the local victim, the holding shooter and the victim's health from BeforeShot to
        /// AfterShot.
        /// </summary>
        internal sealed class ShotState
        {
            internal PlayerControllerB Victim;
            internal PlayerControllerB Shooter;
            internal int Health;
        }
        private static void BeforeShot(ShotgunItem __instance, out ShotState __state)
        {
            // The victim recorded is the local player whoever shoots; with no StartOfRound
            // instance the victim is null and the saved health is 0.
            PlayerControllerB victim = StartOfRound.Instance ? StartOfRound.Instance.localPlayerController : null;
            __state = new ShotState { Victim = victim, Shooter = __instance.isHeld ? __instance.playerHeldBy : null, Health = victim ? victim.health : 0 };
        }
        private static void AfterShot(ShotgunItem __instance, ShotState __state)
        {
            // The shooter's face reacts on every shot, hit or miss, while a hit is reported only
            // when the local player's health fell across the call, for example 100 to 70.
            if (__state.Shooter && TelvaVioReactionFace.Players.TryGetValue(__state.Shooter, out TelvaVioReactionFace f) && f) f.Shot();
            if (__state.Victim && __state.Shooter && __state.Victim.health < __state.Health) TelvaVioSocialNetwork.ReportHit(__state.Victim, __state.Shooter);
        }
        private static void AfterTeammateDamage(PlayerControllerB __instance, int __state, int __2)
        {
            // __2 is the patched method's third argument, used as the attacker's client id and
            // cast to ulong only when it is zero or more. Only the client that owns the damaged
            // player reports the hit.
            if (__instance.IsOwner && __instance.health < __state && __2 >= 0) TelvaVioSocialNetwork.ReportHit(__instance, TelvaVioSocialNetwork.Player((ulong)__2));
        }
        private static void AfterStun()
        {
            PlayerControllerB player = StartOfRound.Instance ? StartOfRound.Instance.localPlayerController : null;
            // Passes the HUD flash filter to Stunned; without a local player or a HUDManager
            // nothing happens.
            if (player && HUDManager.Instance && TelvaVioReactionFace.Players.TryGetValue(player, out TelvaVioReactionFace f) && f) f.Stunned(HUDManager.Instance.flashFilter);
        }
        private static void Ragdoll(BodyReplacementBase __instance, GameObject __result)
        {
            // Only TelvaVioBody ragdolls are changed; other replacements and a null result are
            // left alone.
            if (!(__instance is TelvaVioBody) || !__result) return;
            // Live and reaction faces are disabled, inactive ones included, so they do not run
            // alongside the death face on the ragdoll.
            foreach (TelvaVioFace face in __result.GetComponentsInChildren<TelvaVioFace>(true)) face.enabled = false;
            foreach (TelvaVioReactionFace reaction in __result.GetComponentsInChildren<TelvaVioReactionFace>(true)) reaction.enabled = false;
            // Reusing an existing TelvaVioDeathFace avoids stacking a second component if a
            // ragdoll is loaded again.
            TelvaVioDeathFace death = __result.GetComponent<TelvaVioDeathFace>() ?? __result.AddComponent<TelvaVioDeathFace>();
            death.Initialize();
        }
    }

    // TelvaVioRuntimeMembers — caches compiled member access by type and name.
    public static class TelvaVioRuntimeMembers
    {
        /// <summary>
        /// Non-public instance members are included so private fields and properties can be read;
        /// static members are not found.
        /// </summary>
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Keyed by runtime type then method name; a null entry records a failed lookup so it is
        /// not built again.
        /// </summary>
        static readonly Dictionary<Type, Dictionary<string, Func<object, string, object>>> Calls = new Dictionary<Type, Dictionary<string, Func<object, string, object>>>();
        /// <summary>
        /// One dictionary set per result type T, so Getter&lt;int&gt; and Getter&lt;object&gt; for
        /// the same member cache separate delegates.
        /// </summary>
        static class Cache<T>
        {
            internal static readonly Dictionary<Type, Dictionary<string, Func<object, T>>> Types = new Dictionary<Type, Dictionary<string, Func<object, T>>>();
        }

        /// <summary>
        /// Builds on first request and caches the result, null included, so a member that cannot be
        /// read as T is looked up only once per type.
        /// </summary>
        public static Func<object, T> Getter<T>(Type type, string name)
        {
            if (!Cache<T>.Types.TryGetValue(type, out Dictionary<string, Func<object, T>> members))
            {
                members = new Dictionary<string, Func<object, T>>();
                Cache<T>.Types.Add(type, members);
            }
            if (members.TryGetValue(name, out Func<object, T> cached)) return cached;
            cached = Build<T>(type, name);
            members.Add(name, cached);
            return cached;
        }
        static Func<object, T> Build<T>(Type type, string name)
        {
            Func<object, T> result = null;
            // A field and a property with the same name can both be found and are combined below.
            FieldInfo field = type.GetField(name, Flags);
            PropertyInfo property = type.GetProperty(name, Flags);
            System.Linq.Expressions.ParameterExpression source = System.Linq.Expressions.Expression.Parameter(typeof(object), "target");
            System.Linq.Expressions.UnaryExpression typed = System.Linq.Expressions.Expression.Convert(source, type);
            System.Linq.Expressions.Expression body = null;
            if (field != null && typeof(T).IsAssignableFrom(field.FieldType)) body = System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Field(typed, field), typeof(T));
            // Indexers and write-only properties are skipped. When both match and T is a reference
            // type, the field value is used unless null, then the property; when T is a value type
            // the field alone is kept.
            if (property != null && property.GetIndexParameters().Length == 0 && property.GetGetMethod(true) != null && typeof(T).IsAssignableFrom(property.PropertyType)) {
                System.Linq.Expressions.UnaryExpression next = System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Property(typed, property), typeof(T));
                body = body == null ? next : (typeof(T).IsValueType ? body : System.Linq.Expressions.Expression.Coalesce(body, next));
            }
            if (body != null) {
                // If compiling fails, the fallback reads by reflection in the same
                // field-then-property order and returns default(T) when the value is not a T.
                try { result = System.Linq.Expressions.Expression.Lambda<Func<object, T>>(body, source).Compile(); } catch { result = o => { object value = field?.GetValue(o) ?? property?.GetValue(o, null); return value is T typedValue ? typedValue : default(T); }; }
            }
            return result;
        }
        /// <summary>
        /// Getter&lt;object&gt; accepts a member of any type, value types being boxed, and gives
        /// null for a null target or no such member.
        /// </summary>
        public static object Read(object target, string name) { if (target == null) return null; Func<object, object> read = Getter<object>(target.GetType(), name); return read?.Invoke(target); }
        /// <summary>
        /// True means a fitting member exists, even if its value is null or default; false for a
        /// null target or when no member's type fits T.
        /// </summary>
        public static bool TryRead<T>(object target, string name, out T value) { value = default(T); if (target == null) return false; Func<object, T> read = Getter<T>(target.GetType(), name); if (read == null) return false; value = read(target); return true; }
        public static object CallString(object target, string name, string argument)
        {
            if (target == null) return null;
            Type type = target.GetType();
            if (!Calls.TryGetValue(type, out Dictionary<string, Func<object, string, object>> members)) { members = new Dictionary<string, Func<object, string, object>>(); Calls.Add(type, members); }
            if (!members.TryGetValue(name, out Func<object, string, object> call)) { call = BuildCall(type, name); members.Add(name, call); }
            return call == null ? null : call(target, argument);
        }
        static Func<object, string, object> BuildCall(Type type, string name)
        {
            // Only public instance or static methods taking exactly one string are found; void
            // methods are rejected because the delegate must return a value.
            MethodInfo method = type.GetMethod(name, new[] { typeof(string) });
            if (method == null || method.ReturnType == typeof(void)) return null;
            System.Linq.Expressions.ParameterExpression target = System.Linq.Expressions.Expression.Parameter(typeof(object), "target");
            System.Linq.Expressions.ParameterExpression argument = System.Linq.Expressions.Expression.Parameter(typeof(string), "argument");
            try { return System.Linq.Expressions.Expression.Lambda<Func<object, string, object>>(System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Convert(target, type), method, argument), typeof(object)), target, argument).Compile(); } catch { return (o, s) => method.Invoke(o, new object[] { s }); }
        }
        /// <summary>
        /// Clears the object, bool, float and int getter caches and the call cache; getters built
        /// for other types stay cached.
        /// </summary>
        public static void Clear() { Cache<object>.Types.Clear(); Cache<bool>.Types.Clear(); Cache<float>.Types.Clear(); Cache<int>.Types.Clear(); Calls.Clear(); }
    }

    // TelvaVioSceneCache — shares expensive scene scans, refreshed at most once per second.
    internal static class TelvaVioSceneCache
    {
        static EnemyAI[] enemies = new EnemyAI[0];
        static StartOfRound scene;
        static float nextScan;
        internal static EnemyAI[] Enemies(float now)
        {
            // A different StartOfRound instance forces an immediate rescan.
            if (scene != StartOfRound.Instance) { scene = StartOfRound.Instance; nextScan = 0f; }
            // With now at 10.2 a scan runs and the next is set for 11.2; calls before then return
            // the same array.
            if (now >= nextScan) { nextScan = now + 1f; enemies = UnityEngine.Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None); }
            return enemies;
        }
        /// <summary>
        /// Resetting nextScan to 0 makes the next Enemies call scan immediately.
        /// </summary>
        internal static void Clear() { scene = null; nextScan = 0f; enemies = new EnemyAI[0]; }
    }
}
