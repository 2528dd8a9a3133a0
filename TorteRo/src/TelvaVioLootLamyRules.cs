/*
 * Tracks per-round visual cues for one wearer. It remembers which loot keys have already been
 * noticed above a value threshold, and it opens a one-time window right after the wearer enters
 * the ship in which a visible loot pile counts. It also keeps a smoothed gaze weight that rises
 * toward 1 once one target has been held long enough. NoticeLoot and Ship both push out the shared
 * starsUntil deadline that Stars checks. NewRound clears the discovered keys and the one-shot ship
 * flag for each round. Static helpers judge ladder closeness, pile thresholds and suit names by
 * normalized substring.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TorteRo
{
    public sealed class TelvaVioLootLamyRules
    {
        private readonly HashSet<int> discovered = new HashSet<int>();
        private bool seeded, inside, shipUsed;
        /// <summary>
        /// -100 marks a time as unset, so Stars and the ship window stay closed until a real time
        /// is stored.
        /// </summary>
        private double entry = -100, starsUntil = -100, nearStarted = -100;
        private int nearKey = int.MinValue;
        private float gaze;
        public bool ShipReactionUsed { get { return shipUsed; } }
        public float GazeWeight { get { return gaze; } }
        /// <summary>
        /// Only the first reading is taken, so the starting inside state is recorded without being
        /// treated as an entry.
        /// </summary>
        public void SeedShip(bool value) { if (!seeded) { seeded = true; inside = value; } }
        public void NewRound(bool isInside)
        {
            discovered.Clear(); shipUsed = false; starsUntil = entry = -100; inside = isInside; seeded = true;
            nearKey = int.MinValue; nearStarted = -100; gaze = 0;
        }
        public bool NoticeLoot(int key, int value, int threshold, double now, float seconds)
        {
            // The value must strictly exceed the threshold, and HashSet.Add returns false for a
            // key already seen, so each key triggers at most once per round.
            if (value <= threshold || !discovered.Add(key)) return false;
            starsUntil = Math.Max(starsUntil, now + seconds);
            return true;
        }
        public void Ship(bool isInside, bool seesPile, double now, float seconds)
        {
            if (!seeded) { SeedShip(isInside); return; }
            // The entry time is set only on an outside-to-inside change, so staying inside does
            // not restart the window.
            if (isInside && !inside) entry = now;
            inside = isInside;
            // Example: entry at 10 with seconds 3. Seeing the pile at 12 sets starsUntil to at
            // least 13, while seeing it at 13 is already outside the window.
            if (isInside && !shipUsed && seesPile && now >= entry && now < entry + seconds)
            { shipUsed = true; starsUntil = Math.Max(starsUntil, entry + seconds); }
        }
        public bool Stars(double now) { return now < starsUntil; }
        public void Near(int targetKey, bool eligible, double now, float delta, float dwell, float ramp)
        {
            if (!eligible) { nearKey = int.MinValue; nearStarted = -100; gaze = 0; return; }
            if (nearKey != targetKey) { nearKey = targetKey; nearStarted = now; gaze = 0; }
            float target = now - nearStarted >= dwell ? 1 : 0;
            // Exponential smoothing toward the target, with delta clamped to 0..0.1 and ramp to at
            // least 0.1. Example: delta 0.1 and ramp 0.5 give a factor of 1-e^-0.2, about 0.18, so
            // gaze moves from 0 to about 0.18.
            gaze += (target - gaze) * (1 - (float)Math.Exp(-Math.Min(Math.Max(delta, 0), .1f) / Math.Max(.1f, ramp)));
        }
        public void ResetTransient() { starsUntil = entry = -100; nearKey = int.MinValue; nearStarted = -100; gaze = 0; }
        public static bool Ladder(bool wearerClimbing, bool otherClimbing, bool sameLadder, float horizontalDistance, float aboveDistance, float maximumDistance)
        {
            // All three flags must hold, the horizontal gap must be at most 0.75, and the height
            // above must be over 0.25 and no more than maximumDistance.
            return wearerClimbing && otherClimbing && sameLadder && horizontalDistance <= .75f && aboveDistance > .25f && aboveDistance <= maximumDistance;
        }
        public static bool Pile(int count, int value, int minimumCount, int minimumValue) { return count >= minimumCount && value >= minimumValue; }
        public static string NormalizeSuit(string value)
        {
            // Null and empty input both give an empty string. Otherwise only letters and digits
            // survive, lower-cased invariantly.
            if (string.IsNullOrEmpty(value)) return "";
            StringBuilder builder = new StringBuilder();
            foreach (char c in value) if (char.IsLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c));
            return builder.ToString();
        }
        public static bool SuitMatches(string suit, string[] tokens)
        {
            string value = NormalizeSuit(suit);
            // Each token is trimmed and normalized, and empty results are skipped. Example: suit
            // "Lamy Suit" normalizes to "lamysuit", which contains token "Lamy" as "lamy".
            foreach (string token in tokens) { string normalized = NormalizeSuit(token.Trim()); if (normalized.Length > 0 && value.Contains(normalized)) return true; }
            return false;
        }
    }
}
