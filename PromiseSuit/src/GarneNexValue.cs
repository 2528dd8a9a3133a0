/*
 * Holds one value of any type, set once in the constructor and afterwards readable only, never
 * replaced.
 */
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace PromiseSuit
{
    internal sealed class GarneNexValue<T>
    {
        public T Value { get; }

        public GarneNexValue(T value)
        {
            Value = value;
        }
    }
}
