/*
 * Declares the shared data shapes for per-player face state: byte-backed expression and reaction
 * enums, and plain structs that pair a player id and owner id with a revision counter and a
 * payload such as expression, fear level or outfit mask.
 */
using System;
using System.Collections.Concurrent;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TorteRo;

public enum AttentionKind { Player, Enemy, Item }

public enum TelvaVioExpression : byte
{
    // Keep persisted/network bucket identities stable.
    Neutral, Frightened, Hurt, Happy, Surprised, VeryHappy, Dead,
    /// <summary>
    /// Content is an alias with Happy's value, 3, so both names send the same byte and cannot both
    /// label one switch.
    /// </summary>
    Content = Happy
}

/// <summary>
/// A default record has Expression Neutral and Reaction None, since both are the zero value.
/// </summary>
public struct TelvaVioExpressionRecord
{
    public ulong PlayerId;
    public ulong Owner;
    public byte Character;
    public TelvaVioExpression Expression;
    public uint Revision;
    public TelvaVioReaction Reaction;
    public byte Strength;
    public ulong GazePlayerId;
    public float GazeWeight;
}

public struct TelvaVioFearRecord
{
    public ulong PlayerId;
    public ulong Owner;
    public uint Revision;
    public byte Fear;
}

/// <summary>
/// Marked serializable so serializers that require the attribute, such as Unity's, can write its
/// public fields.
/// </summary>
[Serializable]
public struct TelvaVioOutfitRecord
{
    public ulong PlayerId;
    public ulong Owner;
    public byte Character;
    public byte Mask;
    public uint Revision;
}

public struct TelvaVioPersonalityContext
{
    /// <summary>
    /// Holds the shared expression context as one field rather than inheriting from it.
    /// </summary>
    public TelvaVioExpressionContext Common;
    public bool Stunned;
    public bool Seated;
    public bool ScaredFriend;
    public bool Stars;
    public bool Hearts;
    public bool Cheeky;
}

/// <summary>
/// Sent as a byte, so member order must stay fixed between players.
/// </summary>
public enum TelvaVioReaction : byte
{
    None, Angry, Critical, Stunned, GunLove, Firing, Smug, Relaxed, Laughing,
    Stars, Hearts, Sheepish, Cheeky, Panic, Performing
}
