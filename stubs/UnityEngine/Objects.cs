// Stand-in for UnityEngine's object model: Object (with Unity's null rules), GameObject, Component,
// Transform, Behaviour and MonoBehaviour with their messages, Instantiate with Unity's serialization
// rules, and the frame loop (EngineLoop, stand-in only) that a host steps by hand. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) { this.order = order; }
    public int order { get; }
}

public enum FindObjectsSortMode { None, InstanceID }

public class Object
{
    private static int nextId;
    private readonly int id = ++nextId;
    internal bool destroyed;
    private string objectName = "";

    public virtual string name { get => objectName; set => objectName = value ?? ""; }
    public int GetInstanceID() => id;

    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b)
    {
        if (!a) return !b;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
    public override int GetHashCode() => id;

    /// <summary>Destruction happens after the current phase of the frame, as in Unity.</summary>
    public static void Destroy(Object obj) { if (obj) EngineLoop.pendingDestroy.Add(obj); }
    public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

    /// <summary>
    /// Unity also takes a component and returns the matching component on the copied GameObject;
    /// here any original that is not a GameObject reaches Clone as null.
    /// </summary>
    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
    /// <summary>Copies a GameObject, the only kind of original here.</summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)(Object)Cloner.Clone(original as GameObject, parent);

    /// <summary>
    /// The sort mode is ignored: results come in scene order, then component order, where Unity
    /// sorts by instance id when asked for InstanceID.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
    {
        var found = new List<T>();
        foreach (var go in EngineLoop.scene)
        {
            if (go.destroyed) continue;
            foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
        }
        return found.ToArray();
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    internal bool inScene = true;
    public int layer;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        EngineLoop.scene.Add(this);
    }

    public Transform transform { get; }
    /// <summary>Nothing here deactivates an object.</summary>
    public bool activeInHierarchy => true;

    internal void Attach(Component c)
    {
        c.gameObject = this;
        components.Add(c);
        if (c is Collider collider) EngineLoop.colliders.Add(collider);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (inScene) EngineLoop.Wake(c);
        return c;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
    public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(transform, found);
        return found.ToArray();
    }

    private static void Collect<T>(Transform t, List<T> found)
    {
        foreach (var c in t.gameObject.components) if (c is T v && !c.destroyed) found.Add(v);
        foreach (var child in t.children.ToArray()) Collect(child, found);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject ? gameObject.name : base.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    internal bool awoken;
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

    /// <summary>Finds a parameterless message the way Unity does: any visibility, base classes too.</summary>
    internal static MethodInfo Find(Type type, string message)
    {
        if (messages.TryGetValue((type, message), out var m)) return m;
        for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
        return messages[(type, message)] = m;
    }

    internal bool Message(string message)
    {
        if (this is not MonoBehaviour) return false;
        var m = Find(GetType(), message);
        if (m == null) return false;
        // Unity logs an exception thrown by a message and goes on with the next script; here
        // Invoke wraps it in TargetInvocationException, which leaves the frame loop.
        m.Invoke(this, null);
        return true;
    }
}

public class Behaviour : Component
{
    [SerializeField] private bool m_Enabled = true;
    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (!awoken || !gameObject.inScene) return;
            Message(value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => m_Enabled && !destroyed && gameObject.inScene;
}

public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    internal MonoBehaviour owner;
    internal object waiting;
    internal bool done;

    /// <summary>
    /// Only an AsyncOperation holds a coroutine back; any other yielded value, a Coroutine
    /// included, resumes it next frame, where Unity waits for a yielded Coroutine to finish.
    /// </summary>
    internal bool Ready => waiting switch
    {
        AsyncOperation op => op.isDone,
        _ => true,
    };

    /// <summary>Runs until the next yield; a yielded IEnumerator runs nested at once.</summary>
    internal void Advance()
    {
        while (stack.Count > 0)
        {
            var top = stack.Peek();
            if (!top.MoveNext()) { stack.Pop(); continue; }
            if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
            waiting = top.Current;
            return;
        }
        done = true;
    }
}

public class MonoBehaviour : Behaviour
{
    internal bool started;

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var c = new Coroutine { owner = this };
        c.stack.Push(routine);
        c.Advance();
        if (!c.done) EngineLoop.coroutines.Add(c);
        return c;
    }
}

public class Transform : Component
{
    internal readonly List<Transform> children = new List<Transform>();
    private Transform parentTransform;
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent { get => parentTransform; set => SetParent(value, true); }

    public void SetParent(Transform value, bool worldPositionStays = true)
    {
        Vector3 p = position; Quaternion r = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = value;
        value?.children.Add(this);
        // Unity's SetParent with worldPositionStays keeps world scale as well; here localScale is
        // left as it was, so under a scaled parent the world scale changes.
        if (worldPositionStays) { position = p; rotation = r; }
    }

    public Vector3 position
    {
        get => parentTransform ? parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
        set => localPosition = parentTransform ? parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
    }
    public Quaternion rotation
    {
        get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
        set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
    }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;

    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
            return parentTransform ? parentTransform.localToWorldMatrix * local : local;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public bool IsChildOf(Transform other)
    {
        for (var t = this; t; t = t.parentTransform) if (t == other) return true;
        return false;
    }

    /// <summary>A child by name, or a path of names separated by '/'.</summary>
    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
        {
            t = t.children.FirstOrDefault(c => c && c.name == part);
            if (!t) return null;
        }
        return t;
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Application
{
    public static bool isPlaying => true;
}

public static class Debug
{
    public static void LogWarning(object message) => Console.Out.WriteLine("[Warning: Unity] " + message);
    public static void LogError(object message) => Console.Out.WriteLine("[Error: Unity] " + message);
}

/// <summary>
/// Stand-in only: the player loop. A host calls Frame once per frame; Reset empties the scene.
/// </summary>
public static class EngineLoop
{
    internal static readonly List<GameObject> scene = new List<GameObject>();
    internal static readonly List<Collider> colliders = new List<Collider>();
    internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
    internal static readonly List<Object> pendingDestroy = new List<Object>();
    private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    private static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

    /// <summary>Raised on the main thread at the start of every frame, before Start and Update.</summary>
    public static event Action FrameStarted;

    internal static void Wake(Component c)
    {
        if (c.destroyed) return;
        if (!c.awoken)
        {
            c.awoken = true;
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            c.Message("Awake");
        }
        if (c is Behaviour b && b.enabled && !c.destroyed) c.Message("OnEnable");
    }

    private static int Order(Type t)
    {
        if (!orders.TryGetValue(t, out var o))
            orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        return o;
    }

    private static List<MonoBehaviour> Running() =>
        behaviours.Where(b => b.isActiveAndEnabled).OrderBy(b => Order(b.GetType())).ToList();

    private static void Run(string message, bool needsStart)
    {
        foreach (var b in Running())
            if (b.isActiveAndEnabled && (!needsStart || b.started)) b.Message(message);
        ProcessDestroys();
    }

    public static void Frame(float deltaTime)
    {
        Time.frameCount++;
        // Unity caps deltaTime at Time.maximumDeltaTime; here the host's step is taken as given,
        // and unscaledTime moves with time because there is no timeScale.
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.unscaledTime += deltaTime;
        InputSystem.Keyboard.current.BeginFrame();
        FrameStarted?.Invoke();
        ProcessDestroys();
        foreach (var b in Running())
            if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Message("Start"); }
        ProcessDestroys();
        Run("Update", true);
        foreach (var c in coroutines.ToList())
        {
            if (!c.owner) { c.done = true; coroutines.Remove(c); continue; }
            if (!c.Ready) continue;
            c.Advance();
            if (c.done) coroutines.Remove(c);
        }
        ProcessDestroys();
        Run("LateUpdate", true);
        var cameras = FindCameras();
        Rendering.RenderPipelineManager.Raise(cameras);
        InputSystem.Keyboard.current.EndFrame();
    }

    private static List<Camera> FindCameras() =>
        Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled).ToList();

    internal static void ProcessDestroys()
    {
        while (pendingDestroy.Count > 0)
        {
            var batch = pendingDestroy.ToList();
            pendingDestroy.Clear();
            foreach (var o in batch) DestroyNow(o);
        }
    }

    internal static void DestroyNow(Object obj)
    {
        if (!obj) return;
        if (obj is GameObject go)
        {
            foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
            foreach (var c in go.components.ToList()) if (c is not Transform) DestroyNow(c);
            go.transform.parent?.children.Remove(go.transform);
            go.transform.destroyed = true;
            go.destroyed = true;
            scene.Remove(go);
            return;
        }
        // Only GameObjects and components are destroyed here.
        var comp = (Component)obj;
        var live = comp.awoken && comp.gameObject.inScene;
        if (live && comp is Behaviour b && b.enabled) comp.Message("OnDisable");
        if (comp.awoken) comp.Message("OnDestroy");
        comp.destroyed = true;
        comp.gameObject.components.Remove(comp);
        if (comp is MonoBehaviour mb) { behaviours.Remove(mb); coroutines.RemoveAll(c => c.owner == mb); }
        if (comp is Collider col) colliders.Remove(col);
    }

    /// <summary>Destroys every scene object, as leaving the scene would; time runs on, as in one process.</summary>
    public static void Reset()
    {
        foreach (var go in scene.Where(g => g && !g.transform.parent).ToList()) DestroyNow(go);
        scene.Clear(); colliders.Clear(); coroutines.Clear(); pendingDestroy.Clear(); behaviours.Clear();
    }
}

/// <summary>Instantiate's copy: public and [SerializeField] fields, references inside remapped.</summary>
internal static class Cloner
{
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    internal static GameObject Clone(GameObject original, Transform parent)
    {
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var root = Copy(original, parent, map, true);
        foreach (var pair in map)
            if (pair.Key is Component from && from is not Transform)
                CopyFields(from, pair.Value, map);
        foreach (var c in root.GetComponentsInChildren<Component>(false)) if (c is not Transform) EngineLoop.Wake(c);
        return root;
    }

    private static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map, bool isRoot)
    {
        var go = new GameObject(isRoot ? source.name + "(Clone)" : source.name) { layer = source.layer };
        map[source] = go; map[source.transform] = go.transform;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = source.transform.localPosition;
        go.transform.localRotation = source.transform.localRotation;
        go.transform.localScale = source.transform.localScale;
        foreach (var c in source.components)
        {
            if (c is Transform || c.destroyed) continue;
            var copy = (Component)Activator.CreateInstance(c.GetType(), true);
            go.Attach(copy);
            map[c] = copy;
        }
        foreach (var child in source.transform.children) Copy(child.gameObject, go.transform, map, false);
        return go;
    }

    internal static bool Serialized(FieldInfo f) =>
        !f.IsInitOnly && !f.IsNotSerialized &&
        (f.IsPublic || f.IsDefined(typeof(SerializeField))) && SerializableType(f.FieldType);

    // The field types here: values, strings, engine objects, [Serializable] classes and arrays of them.
    private static bool SerializableType(Type t)
    {
        if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        // IsSerializable also admits .NET types such as Dictionary, which Unity's serializer
        // skips; such a field gets an empty copy here instead of keeping its initializer value.
        return t.IsArray ? SerializableType(t.GetElementType()) : t.IsSerializable;
    }

    internal static IEnumerable<FieldInfo> SerializedFields(Type type)
    {
        for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            foreach (var f in t.GetFields(Fields)) if (Serialized(f)) yield return f;
    }

    private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
    {
        foreach (var f in SerializedFields(from.GetType())) f.SetValue(to, Value(f.GetValue(from), map));
    }

    private static object Value(object v, Dictionary<Object, Object> map)
    {
        switch (v)
        {
            // A null stays null here; Unity's serializer gives the copy an empty array or a new
            // instance for a null array or [Serializable] class field.
            case null: return null;
            case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
            case string: return v;
            case Array a:
                var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (var i = 0; i < a.Length; i++) array.SetValue(Value(a.GetValue(i), map), i);
                return array;
        }
        var type = v.GetType();
        if (type.IsValueType) return v;
        // A List<T> field comes out empty: its items sit in private fields that SerializedFields
        // skips, so a public List<int> holding 1 and 2 is copied as an empty list, where Unity
        // copies the elements.
        var clone = Activator.CreateInstance(type, true);
        foreach (var f in SerializedFields(type)) f.SetValue(clone, Value(f.GetValue(v), map));
        return clone;
    }
}
