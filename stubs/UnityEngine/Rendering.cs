// Stand-in for UnityEngine's rendering data, animator, physics queries, input and render-pipeline
// callbacks. Only data is kept: nothing is drawn, nothing is animated. A humanoid Animator maps each
// HumanBodyBones member to the transform of that name below it (the placeholder rig's convention).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        public Material(string name) { this.name = name; }
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Vector4> values = new Dictionary<int, Vector4>();
        public void Clear() => values.Clear();
        public void SetFloat(int id, float value) => values[id] = new Vector4(value, 0, 0, 0);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public float GetFloat(int id) => values.TryGetValue(id, out var v) ? v.x : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => values.TryGetValue(id, out var v) ? v : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
    }

    public sealed class Mesh : Object
    {
        internal readonly List<string> shapes = new List<string>();
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int blendShapeCount => shapes.Count;
        public int GetBlendShapeIndex(string shapeName) => shapes.IndexOf(shapeName);
        public string GetBlendShapeName(int index) => shapes[index];
        /// <summary>Only the shape's name is kept: the stand-in has no vertices.</summary>
        public void AddBlendShapeFrame(string shapeName, float weight, Vector3[] vertices, Vector3[] normals, Vector3[] tangents)
        { if (!shapes.Contains(shapeName)) shapes.Add(shapeName); }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool forceRenderingOff;
        /// <summary>Drawn by some camera: enabled, in the scene and not forced off.</summary>
        public bool isVisible => m_Enabled && !forceRenderingOff && gameObject.inScene;
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
        public void GetSharedMaterials(List<Material> materials) { materials.Clear(); materials.AddRange(m_Materials); }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out var stored))
                foreach (var pair in stored.values) properties.values[pair.Key] = pair.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var copy = new MaterialPropertyBlock();
            if (properties != null) foreach (var pair in properties.values) copy.values[pair.Key] = pair.Value;
            blocks[materialIndex] = copy;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private Transform[] m_Bones = new Transform[0];
        [SerializeField] private float[] m_Weights = new float[0];
        public bool updateWhenOffscreen;
        public Mesh sharedMesh
        {
            get => m_Mesh;
            // Assigning a mesh resets every blend shape weight to zero, sized to that mesh's shape
            // count.
            set { m_Mesh = value; m_Weights = new float[value ? value.blendShapeCount : 0]; }
        }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = (Transform[])(value ?? new Transform[0]).Clone(); }
        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_Weights.Length ? m_Weights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= 0 && index < m_Weights.Length) m_Weights[index] = value;
        }
    }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public class Camera : Behaviour
    {
        public CameraType cameraType = CameraType.Game;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone,
    }

    public struct AnimatorStateInfo
    {
        private readonly string state;
        internal AnimatorStateInfo(string state) { this.state = state; }
        public bool IsName(string name) => state == name;
    }

    public class Animator : Behaviour
    {
        [SerializeField] private bool m_Humanoid;
        [SerializeField] private string[] m_States = new string[0];
        private Transform[] human;
        public bool isHuman => m_Humanoid;
        public int layerCount => m_States.Length;

        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (!m_Humanoid) return null;
            // The name lookup is built on the first call and cached, so transforms renamed or
            // added later are never found; Unity takes the mapping from the avatar instead.
            if (human == null)
            {
                human = new Transform[(int)HumanBodyBones.LastBone];
                foreach (var t in GetComponentsInChildren<Transform>(true))
                    if (Enum.TryParse<HumanBodyBones>(t.name, out var b) && b != HumanBodyBones.LastBone && !human[(int)b]) human[(int)b] = t;
            }
            var found = human[(int)bone];
            return found ? found : null;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo(m_States[layerIndex]);

        /// <summary>Puts a layer in a state at once (the stand-in plays no clips).</summary>
        public void Play(string stateName, int layer)
        {
            // A layer past the end is added here; in Unity the layer count is fixed by the
            // controller.
            if (layer >= m_States.Length) Array.Resize(ref m_States, layer + 1);
            m_States[layer] = stateName;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public static class Physics
    {
        /// <summary>Hits against enabled box colliders on the mask's layers; a box holding the origin is not hit.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = -5)
        {
            var count = 0;
            var dir = direction.normalized;
            foreach (var c in EngineLoop.colliders)
            {
                if (count >= results.Length) break;
                if (c is not BoxCollider box || !box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                var toLocal = box.transform.worldToLocalMatrix;
                var o = toLocal.MultiplyPoint3x4(origin);
                var d = toLocal.MultiplyVector(dir);
                var min = box.center - box.size * .5f; var max = box.center + box.size * .5f;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                var hit = true;
                for (var axis = 0; axis < 3 && hit; axis++)
                {
                    float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z, da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z, hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                    if (Mathf.Abs(da) < 1e-9f) { hit = oa >= lo && oa <= hi; continue; }
                    float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                    near = Mathf.Max(near, Mathf.Min(t1, t2)); far = Mathf.Min(far, Mathf.Max(t1, t2));
                }
                if (!hit || near > far || near <= 0f) continue;
                var point = box.transform.localToWorldMatrix.MultiplyPoint3x4(o + d * near);
                if ((point - origin).magnitude > maxDistance) continue;
                // Only the collider is recorded; Unity also fills point, normal and distance.
                results[count++] = new RaycastHit { collider = box };
            }
            return count;
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        /// <summary>
        /// Listeners always get a default context here, not a live one as in Unity.
        /// </summary>
        internal static void Raise(List<Camera> cameras) => beginContextRendering?.Invoke(default, cameras);
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Empty: none of Unity's scene API exists here.
    /// </summary>
    public static class SceneManager { }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public sealed class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    /// <summary>A key the host presses counts as pressed during the next frame only.</summary>
    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> controls = new Dictionary<Key, KeyControl>();
        private readonly HashSet<Key> pending = new HashSet<Key>();
        /// <summary>
        /// Always an instance here, whereas the Input System gives null when no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => controls.TryGetValue(key, out var c) ? c : controls[key] = new KeyControl();

        /// <summary>Stand-in only: the host's key press.</summary>
        public void Press(Key key) => pending.Add(key);
        internal void BeginFrame() { foreach (var key in pending) this[key].wasPressedThisFrame = true; pending.Clear(); }
        internal void EndFrame() { foreach (var c in controls.Values) c.wasPressedThisFrame = false; }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
