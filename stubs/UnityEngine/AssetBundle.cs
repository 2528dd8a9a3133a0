// Stand-in for UnityEngine's AssetBundle API. It reads the stand-in's plain JSON bundle format:
//   { "format": "standin-bundle/1", "defs": {...}, "meshes": {...}, "assets": {...} }
// - "defs": named arrays; a string "$name" inside any array is replaced by that array's items.
// - "meshes": key -> { "shapes": [blend shape names], "bindposes": [[x,y,z] rest position of each bone] }.
// - "assets": asset name -> { "c": [root components], "o": [objects] }; an object is
//   { "n": name, "p": parent name (default: the root), "t": [local position], "c": [components] }.
// - a component is { "type": type name (UnityEngine's by short name), field: value, ... }; values
//   follow the field's type: a Transform or other Component field takes an object's name, a Mesh
//   a mesh key, a Material a material name, a Vector3 [x,y,z], a [Serializable] class an object.
// Loads finish at once; their AsyncOperation reports done. CRC arguments are accepted, not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine;

public class AsyncOperation : YieldInstruction
{
    public bool isDone { get; internal set; } = true;
}

public class AssetBundleCreateRequest : AsyncOperation
{
    public AssetBundle assetBundle { get; internal set; }
}

public class AssetBundleRequest : AsyncOperation
{
    public Object asset { get; internal set; }
}

public class AssetBundleRecompressOperation : AsyncOperation
{
    public bool success { get; internal set; }
    public string humanReadableResult { get; internal set; } = "";
}

public struct BuildCompression
{
    /// <summary>
    /// Unlike Unity, where this value selects LZ4 chunk-based compression, the stub's value is the
    /// empty default, and the copy below never reads it.
    /// </summary>
    public static readonly BuildCompression LZ4Runtime = default;
}

public enum ThreadPriority { Low, BelowNormal, Normal, High }

public sealed class AssetBundle : Object
{
    private const string Format = "standin-bundle/1";
    private JsonElement root;
    private readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
    private readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

    public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc = 0)
    {
        // The file is read at once, so a missing path throws here; Unity instead logs an error and
        // leaves assetBundle null.
        return new AssetBundleCreateRequest { assetBundle = Parse(File.ReadAllBytes(path)) };
    }

    public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc = 0)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return new AssetBundleCreateRequest { assetBundle = Parse(copy.ToArray()) };
    }

    /// <summary>The stand-in keeps one format, so recompressing is a copy.</summary>
    public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath,
        BuildCompression method, uint expectedCRC = 0, ThreadPriority priority = ThreadPriority.Low)
    {
        File.Copy(inputPath, outputPath, true);
        return new AssetBundleRecompressOperation { success = true, humanReadableResult = "Success" };
    }

    private static AssetBundle Parse(byte[] data)
    {
        try
        {
            var doc = JsonDocument.Parse(data);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("format", out var f) && f.GetString() == Format)
                return new AssetBundle { root = doc.RootElement, name = "bundle" };
        }
        catch (JsonException) { }
        Debug.LogError("Failed to decompress data for the AssetBundle 'Memory'.");
        return null;
    }

    /// <summary>
    /// The type argument is ignored, so any name in "assets" gives the root GameObject built from
    /// it; Unity returns only an asset of type T.
    /// </summary>
    public AssetBundleRequest LoadAssetAsync<T>(string name) => new AssetBundleRequest { asset = LoadAsset(name) };

    public Object LoadAsset(string name)
    {
        if (!root.GetProperty("assets").TryGetProperty(name, out var spec)) return null;
        // Each call builds a fresh, separate GameObject tree, whereas Unity hands back the same
        // loaded asset object when one name is loaded again.
        var go = new GameObject(name);
        go.inScene = false;
        EngineLoop.scene.Remove(go);
        var byName = new Dictionary<string, GameObject> { [name] = go };
        var objects = Items(spec.GetProperty("o")).ToList();
        foreach (var o in objects)
        {
            var child = new GameObject(o.GetProperty("n").GetString()) { inScene = false };
            EngineLoop.scene.Remove(child);
            byName[child.name] = child;
        }
        foreach (var o in objects)
        {
            var child = byName[o.GetProperty("n").GetString()];
            child.transform.SetParent(byName[o.TryGetProperty("p", out var p) ? p.GetString() : name].transform, false);
            if (o.TryGetProperty("t", out var t)) child.transform.localPosition = (Vector3)Read(t, typeof(Vector3), byName);
        }
        // Every component exists before any field is set, so references between them resolve.
        var added = new List<(Component, JsonElement)>();
        AddComponents(go, spec, added);
        foreach (var o in objects) AddComponents(byName[o.GetProperty("n").GetString()], o, added);
        foreach (var (component, c) in added) SetFields(component, c, byName);
        return go;
    }

    private void AddComponents(GameObject go, JsonElement spec, List<(Component, JsonElement)> added)
    {
        if (!spec.TryGetProperty("c", out var list)) return;
        foreach (var c in Items(list))
        {
            var typeName = c.GetProperty("type").GetString();
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(typeName.Contains('.') ? typeName : "UnityEngine." + typeName, false))
                .FirstOrDefault(t => t != null) ?? throw new InvalidDataException("Unknown component type " + typeName);
            added.Add((go.AddComponent(type), c));
        }
    }

    private void SetFields(Component component, JsonElement c, Dictionary<string, GameObject> byName)
    {
        var typeName = c.GetProperty("type").GetString();
        var fields = Cloner.SerializedFields(component.GetType()).ToList();
        foreach (var property in c.EnumerateObject())
        {
            if (property.Name == "type") continue;
            var field = fields.FirstOrDefault(f => f.Name == property.Name) ?? throw new InvalidDataException(typeName + " has no field " + property.Name);
            var value = Read(property.Value, field.FieldType, byName);
            if (property.Name == "m_Mesh" && component is SkinnedMeshRenderer smr) smr.sharedMesh = (Mesh)value;
            else field.SetValue(component, value);
        }
    }

    // Items of an array, with "$name" entries spliced from defs.
    private IEnumerable<JsonElement> Items(JsonElement array)
    {
        foreach (var item in array.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String && item.GetString().StartsWith("$"))
                foreach (var spliced in Items(root.GetProperty("defs").GetProperty(item.GetString().Substring(1)))) yield return spliced;
            else yield return item;
    }

    private object Read(JsonElement v, Type type, Dictionary<string, GameObject> byName)
    {
        if (type == typeof(string)) return v.GetString();
        if (type == typeof(bool)) return v.GetBoolean();
        if (type.IsPrimitive) return Convert.ChangeType(v.GetDouble(), type, System.Globalization.CultureInfo.InvariantCulture);
        if (type == typeof(Vector3)) { var a = v.EnumerateArray().Select(e => e.GetSingle()).ToArray(); return new Vector3(a[0], a[1], a[2]); }
        if (type == typeof(Mesh)) return MeshOf(v.GetString(), byName);
        if (type == typeof(Material)) { var n = v.GetString(); return materials.TryGetValue(n, out var m) ? m : materials[n] = new Material(n); }
        if (typeof(Component).IsAssignableFrom(type)) return byName[v.GetString()].GetComponent(type);
        if (type.IsArray)
        {
            var items = Items(v).ToList();
            var array = Array.CreateInstance(type.GetElementType(), items.Count);
            for (var i = 0; i < items.Count; i++) array.SetValue(Read(items[i], type.GetElementType(), byName), i);
            return array;
        }
        var instance = Activator.CreateInstance(type, true);
        var fields = Cloner.SerializedFields(type).ToList();
        foreach (var property in v.EnumerateObject())
        {
            var field = fields.First(f => f.Name == property.Name);
            field.SetValue(instance, Read(property.Value, field.FieldType, byName));
        }
        return instance;
    }

    private Mesh MeshOf(string key, Dictionary<string, GameObject> byName)
    {
        if (meshes.TryGetValue(key, out var mesh)) return mesh;
        var spec = root.GetProperty("meshes").GetProperty(key);
        mesh = new Mesh { name = key };
        foreach (var shape in Items(spec.GetProperty("shapes"))) mesh.AddBlendShapeFrame(shape.GetString(), 100f, null, null, null);
        if (spec.TryGetProperty("bindposes", out var binds))
            mesh.bindposes = Items(binds).Select(b => Matrix4x4.TRS((Vector3)Read(b, typeof(Vector3), byName), Quaternion.identity, Vector3.one).inverse).ToArray();
        return meshes[key] = mesh;
    }
}
