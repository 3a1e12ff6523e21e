// Part of the UnityEngine stand-in (not Unity): game objects, components, transforms and the
// messages that MonoBehaviours receive by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string ownName = "";
        public virtual string name { get => ownName; set => ownName = value; }

        /// <summary>
        /// Only detaches: the destroyed MonoBehaviours get no OnDisable or OnDestroy message, which
        /// Unity does send.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject gameObject) gameObject.Destroy();
            else if (obj is Component component) component.gameObject.Remove(component);
        }

        /// <summary>
        /// Inactive GameObjects are searched too, where Unity's FindAnyObjectByType skips inactive
        /// objects unless asked to include them.
        /// </summary>
        public static T FindAnyObjectByType<T>() where T : Object =>
            GameObject.all.SelectMany(g => g.components).OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        int ownLayer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            all.Add(this);
        }

        public int layer
        {
            get => ownLayer;
            set { ownLayer = value; foreach (var collider in components.OfType<Collider2D>()) collider.Dirty(); }
        }

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable messages are sent, unlike Unity; the physics picks up the
        /// change at its next rebuild.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            Physics2D.Changed();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<Renderer>();
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }

        /// <summary>Calls the new component's Awake at once, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            // Unity follows Awake with OnEnable; this stub sends no OnEnable.
            var component = Attach(new T());
            if (component is MonoBehaviour) MonoBehaviour.Send(component, "Awake");
            return component;
        }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            component.Added();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal void Remove(Component component)
        {
            if (components.Remove(component)) component.Removed();
        }

        internal void Destroy()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Destroy();
            foreach (var component in components.ToArray()) Remove(component);
            transform.SetParent(null);
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        internal virtual void Added() { }
        internal virtual void Removed() { }
    }

    /// <summary>
    /// Has no enabled flag, unlike Unity's Behaviour, so a single MonoBehaviour cannot be switched
    /// off; only whether its GameObject is active decides whether it gets Update and OnGUI.
    /// </summary>
    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls the message method of that name, private ones too, where the component has one.</summary>
        internal static void Send(Component target, string message, object argument = null)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
                messages[key] = method = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) return;
            method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { argument });
        }

        /// <summary>Every MonoBehaviour on an active GameObject, for the player's frames.</summary>
        internal static MonoBehaviour[] Active() =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 ownPosition;
        Quaternion ownRotation = Quaternion.identity;
        Vector3 ownScale = Vector3.one;
        /// <summary>Counts the changes made to this transform, for the physics to notice.</summary>
        internal int version;

        public Transform parent { get; private set; }

        public Vector3 localPosition { get => ownPosition; set { ownPosition = value; version++; } }
        public Vector3 localScale { get => ownScale; set { ownScale = value; version++; } }
        internal Vector3 lossyScale => parent == null ? ownScale : Vector3.Scale(parent.lossyScale, ownScale);

        public Vector3 position
        {
            get => parent == null ? ownPosition : parent.TransformPoint(ownPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? ownRotation : parent.rotation * ownRotation;
            set { ownRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; version++; }
        }

        public Vector3 up => rotation * Vector3.up;

        /// <summary>The sum of the change counts of this transform and its parents.</summary>
        internal int Versions => version + (parent?.Versions ?? 0);

        internal Vector3 TransformPoint(Vector3 point)
        {
            var local = ownPosition + ownRotation * Vector3.Scale(ownScale, point);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(ownRotation) * ((parent == null ? point : parent.InverseTransformPoint(point)) - ownPosition);
            return new Vector3(local.x / ownScale.x, local.y / ownScale.y, local.z / ownScale.z);
        }

        public void SetParent(Transform value) => SetParent(value, true);

        /// <summary>Keeps the world pose, or with false the local values.</summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = value;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var scale = parent?.lossyScale ?? Vector3.one;
                localScale = new Vector3(worldScale.x / scale.x, worldScale.y / scale.y, worldScale.z / scale.z);
            }
            version++;
            Physics2D.Changed();
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// The load type is dropped, where Unity uses it to decide when the method runs.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad }
    public enum PrimitiveType { Cube }
    public enum CameraClearFlags { SolidColor }
    public enum LightType { Directional }
    public enum LightShadows { Soft }
    public enum FogMode { ExponentialSquared }
    public enum TextAnchor { MiddleCenter }
    public enum FontStyle { Normal, Bold }

    // Plain holders: they keep the values set on them; there is no renderer, light or audio.
    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public float nearClipPlane, farClipPlane, orthographicSize;
        public bool orthographic;
        public Rect rect;
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public float intensity;
        public Color color;
        public LightShadows shadows;
    }

    public sealed class TextMesh : Component
    {
        public string text;
        public int fontSize;
        public float characterSize;
        public Color color;
        public TextAnchor anchor;
    }

    public class Renderer : Component { public Material sharedMaterial; }
    public class Collider : Component { }
    public sealed class BoxCollider : Collider { }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always gives a new Shader carrying the name, where Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Color color;
        public Material(Shader shader) { name = shader?.name ?? ""; }
        public Material(Material source) { name = source.name; color = source.color; }
        /// <summary>
        /// Empty: the value is not stored, unlike Unity's material properties.
        /// </summary>
        public void SetFloat(string property, float value) { }
    }

    public static class Resources
    {
        /// <summary>There are no resources: nothing is found.</summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    public static class RenderSettings
    {
        public static Color ambientLight, fogColor;
        public static Rendering.AmbientMode ambientMode;
        public static bool fog;
        public static FogMode fogMode;
        public static float fogDensity;
    }

    public static class QualitySettings
    {
        public static float shadowDistance;
        public static int antiAliasing;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Flat }
}
