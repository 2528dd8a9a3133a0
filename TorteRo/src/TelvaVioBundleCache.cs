/*
 * Loads the embedded model asset bundle as a Unity coroutine, preferring a recompressed cache on
 * disk. Load first tries the cache file named after the expected packed hash. On a miss it copies
 * the embedded stream to a uniquely named staging file, one 2 MiB chunk per frame, while hashing
 * it. It then checks the hash, recompresses to LZ4 into a second temporary file, moves that over
 * the cache file and loads it. Any failure leaves a message in Warning and falls back to loading
 * straight from the stream, and the temporary files are deleted when the coroutine ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;

namespace TorteRo
{
    public sealed class TelvaVioBundleCache
    {
        /// <summary>
        /// Expected lowercase hex SHA-256 of the embedded stream; it also names the cache and
        /// temporary files, so a different embedded bundle gets its own cache file.
        /// </summary>
        public const string PackedSHA256 = "f65e8a6b0a43d21dd47adaf07308de4127ee38c6f43fcf390595009219f7b76a";
        /// <summary>
        /// CRC that Unity checks when loading or recompressing the bundle; a mismatch makes that
        /// operation fail.
        /// </summary>
        public const uint ContentCRC = 1978709304;
        /// <summary>
        /// Per-instance temporary paths; output and digest exist only while staging.
        /// </summary>
        private string packedPath, pendingPath;
        private FileStream output;
        private SHA256 digest;

        public AssetBundle Bundle { get; private set; }
        public bool CacheHit { get; private set; }
        public bool Rebuilt { get; private set; }
        public bool UsedFallback { get; private set; }
        /// <summary>
        /// Only the latest failure message is kept, since each later failure overwrites it.
        /// </summary>
        public string Warning { get; private set; }
        public string CachePath { get; private set; }

        /// <summary>
        /// A new Guid in the temporary names keeps concurrent loaders from sharing staging files;
        /// only the .bundle path is shared between them.
        /// </summary>
        private bool Prepare(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                CachePath = Path.Combine(directory, PackedSHA256 + ".bundle");
                var id = Guid.NewGuid().ToString("N");
                packedPath = Path.Combine(directory, PackedSHA256 + "." + id + ".packed");
                pendingPath = Path.Combine(directory, PackedSHA256 + "." + id + ".pending");
                return true;
            }
            catch (Exception e)
            {
                Warning = "Model cache unavailable: " + e.Message;
                return false;
            }
        }

        private bool OpenOutput(Stream source)
        {
            try
            {
                // The stream is read from its start, wherever the caller left it.
                source.Position = 0;
                // CreateNew fails rather than overwrite an existing file at the staging path.
                output = new FileStream(packedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                digest = SHA256.Create();
                return true;
            }
            catch (Exception e)
            {
                Warning = "Model cache staging failed: " + e.Message;
                CloseOutput();
                return false;
            }
        }

        /// <summary>
        /// Returns the number of bytes copied, 0 at end of stream, or -1 after a failure that sets
        /// Warning.
        /// </summary>
        private int Copy(Stream source, byte[] buffer)
        {
            try
            {
                var n = source.Read(buffer, 0, buffer.Length);
                if (n > 0)
                {
                    output.Write(buffer, 0, n);
                    // Each chunk written is also fed to the hash, so the checked hash covers
                    // exactly the staged bytes.
                    digest.TransformBlock(buffer, 0, n, buffer, 0);
                }
                return n;
            }
            catch (Exception e) { Warning = "Model cache write failed: " + e.Message; return -1; }
        }

        /// <summary>
        /// Closes the staging file in every case so the recompressor can read it; a mismatch
        /// returns false and sends Load straight to the direct fallback.
        /// </summary>
        private bool FinishOutput()
        {
            try
            {
                digest.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // The hash bytes become lowercase hex without dashes to match the constant's
                // format.
                var actual = BitConverter.ToString(digest.Hash).Replace("-", "").ToLowerInvariant();
                if (actual != PackedSHA256)
                {
                    Warning = "Embedded model checksum differs; loading directly.";
                    return false;
                }
                return true;
            }
            catch (Exception e) { Warning = "Model checksum verification failed: " + e.Message; return false; }
            finally { CloseOutput(); }
        }

        private void CloseOutput()
        {
            output?.Dispose();
            output = null;
            digest?.Dispose();
            digest = null;
        }

        private void RemoveOwnedTemporaryFiles()
        {
            // Closes any open staging file first so that it can be deleted; delete errors are
            // ignored.
            CloseOutput();
            foreach (var p in new[] { packedPath, pendingPath })
            {
                if (string.IsNullOrEmpty(p)) continue;
                try { if (File.Exists(p)) File.Delete(p); }
                catch (Exception) { }
            }
        }

        private bool Commit()
        {
            try
            {
                // The old cache is deleted first because File.Move throws when the destination
                // exists.
                if (File.Exists(CachePath)) File.Delete(CachePath);
                File.Move(pendingPath, CachePath);
                return true;
            }
            catch (Exception e) { Warning = "Model cache commit failed: " + e.Message; return false; }
        }

        private AssetBundleCreateRequest LoadFile()
        {
            try { return AssetBundle.LoadFromFileAsync(CachePath, ContentCRC); }
            catch (Exception e) { Warning = "Model cache load failed: " + e.Message; return null; }
        }

        private AssetBundleRecompressOperation Recompress()
        {
            try
            {
                // Writes an LZ4 runtime-compressed copy of the staged file to the pending path.
                return AssetBundle.RecompressAssetBundleAsync(
                    packedPath,
                    pendingPath,
                    BuildCompression.LZ4Runtime,
                    ContentCRC);
            }
            catch (Exception e) { Warning = "Model cache conversion failed: " + e.Message; return null; }
        }

        private AssetBundleCreateRequest LoadDirect(Stream source)
        {
            try
            {
                source.Position = 0;
                return AssetBundle.LoadFromStreamAsync(source, ContentCRC);
            }
            catch (Exception e)
            {
                Warning = "Direct model load failed: " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// Runs as a coroutine, and the caller reads Bundle and the flags after it finishes; a null
        /// source stops at once with no flag set.
        /// </summary>
        public IEnumerator Load(Stream source, string directory)
        {
            if (source == null) { Warning = "Missing embedded models."; yield break; }
            // The helpers catch their own exceptions because C# forbids yield return inside a try
            // block that has a catch clause, so Load uses only try/finally.
            try
            {
                if (Prepare(directory))
                {
                    // A cache file that fails to load falls through to a full rebuild, which
                    // replaces it.
                    if (File.Exists(CachePath))
                    {
                        var warm = LoadFile();
                        if (warm != null)
                        {
                            yield return warm;
                            if (warm.assetBundle)
                            {
                                Bundle = warm.assetBundle;
                                CacheHit = true;
                                yield break;
                            }
                        }
                    }

                    var staged = OpenOutput(source);
                    if (staged)
                    {
                        // Yields after each 2 MiB chunk, so copying a large bundle is spread
                        // across frames.
                        var buffer = new byte[2097152];
                        while (true)
                        {
                            var n = Copy(source, buffer);
                            if (n < 0) { staged = false; break; }
                            if (n == 0) break;
                            yield return null;
                        }
                        // A failed copy still closes the staging file so that cleanup can delete
                        // it.
                        if (staged) staged = FinishOutput(); else CloseOutput();
                    }
                    if (staged)
                    {
                        var convert = Recompress();
                        if (convert != null)
                        {
                            yield return convert;
                            // The rebuilt cache is reloaded from disk with the CRC check; if that
                            // load fails, loading falls back to the stream.
                            if (convert.success && Commit())
                            {
                                var warm = LoadFile();
                                if (warm != null)
                                {
                                    yield return warm;
                                    if (warm.assetBundle)
                                    {
                                        Bundle = warm.assetBundle;
                                        Rebuilt = true;
                                        yield break;
                                    }
                                }
                            }
                            else if (!convert.success) Warning = "Model cache conversion did not complete: " + convert.humanReadableResult;
                        }
                    }
                }
                // Reached on every path that produced no bundle; Bundle may still be null if the
                // direct load also fails.
                UsedFallback = true;
                var direct = LoadDirect(source);
                if (direct != null) { yield return direct; Bundle = direct.assetBundle; }
            }
            finally { RemoveOwnedTemporaryFiles(); }
        }
    }
}
