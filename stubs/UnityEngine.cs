// Stand-in for the Unity engine: a plain object, component and material model with only the
// members that the four parts, the example host and the other stand-ins call. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        internal virtual bool Alive => !destroyed;

        // Unity's null test: a destroyed object counts as null.
        public static implicit operator bool(Object obj) => obj is object && obj.Alive;

        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!a && !b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        internal virtual Object Copy() => ShallowCopy();

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        /// <summary>
        /// Instantiate on a component copies only that component, which still shares its
        /// GameObject. Unity instead clones the whole GameObject and returns the matching component
        /// of the clone.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.Copy();
            copy.destroyed = false;
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// The object counts as destroyed at once in this stub, and a GameObject is also detached
        /// from its parent. Unity destroys the object only after the current frame's update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject) gameObject.transform.SetParent(null);
        }
    }

    public sealed class GameObject : Object
    {
        private List<Component> components = new List<Component>();
        internal SceneManagement.Scene ownScene;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }

        public SceneManagement.Scene scene => transform.root.gameObject.ownScene;

        // As in the engine, a component's Awake runs when it is added.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            for (var type = typeof(T); type != typeof(Component); type = type.BaseType)
            {
                var awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public |
                                                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (awake == null) continue;
                awake.Invoke(component, null);
                break;
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored here because objects have no active state. When it is false,
        /// Unity leaves out inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>(components.OfType<T>());
            foreach (var child in transform.children)
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        // Copies the hierarchy, then points every reference into the source hierarchy at its copy.
        internal override Object Copy()
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(map);
            foreach (var component in map.Values.OfType<Component>())
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                         BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(component) is Object value && map.TryGetValue(value, out var mapped))
                            field.SetValue(component, mapped);
            return copy;
        }

        private GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)MemberwiseClone();
            copy.components = new List<Component>();
            copy.ownScene = default;
            map[this] = copy;
            foreach (var component in components)
            {
                var part = (Component)component.ShallowCopy();
                part.gameObject = copy;
                copy.components.Add(part);
                map[component] = part;
            }
            copy.transform = (Transform)map[transform];
            copy.transform.children = new List<Transform>();
            copy.transform.parent = null;
            foreach (var child in transform.children)
                child.gameObject.CopyTree(map).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal override bool Alive => !destroyed && gameObject;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component { }

    public sealed class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();

        public Transform parent { get; internal set; }

        public Transform root => parent ? parent.root : this;

        public void SetParent(Transform newParent)
        {
            if (parent) parent.children.Remove(this);
            parent = newParent;
            if (newParent) newParent.children.Add(this);
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        // Hands back a fresh array, so edits take effect only once it is assigned back.
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal readonly string[] properties;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        /// <summary>
        /// IDs here are handed out in order from 1 as new names appear. Unity assigns its own
        /// values.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
            foreach (var property in shader.properties) values[Shader.PropertyToID(property)] = null;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<int, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; }

        public bool HasProperty(int id) => values.ContainsKey(id);

        public bool HasProperty(string property) => HasProperty(Shader.PropertyToID(property));

        public Texture GetTexture(int id) => values.TryGetValue(id, out var value) ? value as Texture : null;

        // As in the engine, a property that the shader lacks is ignored.
        public void SetTexture(int id, Texture texture) => Set(id, texture);

        public void SetTexture(string property, Texture texture) => Set(Shader.PropertyToID(property), texture);

        public void SetFloat(string property, float value) => Set(Shader.PropertyToID(property), value);

        public void SetColor(string property, Color value) => Set(Shader.PropertyToID(property), value);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        private void Set(int id, object value)
        {
            if (values.ContainsKey(id)) values[id] = value;
        }
    }

    public enum TextureFormat { RGBA32 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D black;

        /// <summary>
        /// The format and mipChain arguments are ignored here, unlike Unity, which uses them for
        /// the pixel storage.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
            this.linear = linear;
        }

        public bool linear { get; }

        public bool isReadable { get; internal set; } = true;

        public static Texture2D blackTexture =>
            black ?? (black = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "black" });
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(this Texture2D texture, byte[] data) => LoadImage(texture, data, false);

        // Reads the PNG header (signature and IHDR size) and resizes the texture to it; any other
        // data fails. Pixels are not decoded: nothing is drawn.
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature) ||
                data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
                return false;
            int width = BigEndian(data, 16), height = BigEndian(data, 20);
            if (width <= 0 || height <= 0) return false;
            texture.width = width;
            texture.height = height;
            texture.isReadable = !markNonReadable;
            return true;
        }

        private static int BigEndian(byte[] data, int at) =>
            data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }

    public sealed class Mesh : Object
    {
        private int[] triangles = new int[0];

        public Vector3[] vertices { get; set; } = new Vector3[0];

        /// <summary>
        /// isReadable is always true and subMeshCount is always 1 here. In Unity both depend on the
        /// mesh.
        /// </summary>
        public bool isReadable => true;

        public int vertexCount => vertices.Length;

        public int subMeshCount => 1;

        public uint GetIndexCount(int submesh) => (uint)GetTriangles(submesh).Length;

        public int[] GetTriangles(int submesh)
        {
            if (submesh != 0) throw new IndexOutOfRangeException("submesh");
            return (int[])triangles.Clone();
        }

        public void SetTriangles(List<int> indices, int submesh, bool calculateBounds = true)
        {
            if (submesh != 0) throw new IndexOutOfRangeException("submesh");
            if (indices.Count % 3 != 0 || indices.Any(i => i < 0 || i >= vertexCount))
                throw new ArgumentException("Triangle indices are out of bounds.");
            triangles = indices.ToArray();
        }

        internal override Object Copy()
        {
            var copy = (Mesh)MemberwiseClone();
            copy.vertices = (Vector3[])vertices.Clone();
            return copy;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }

        public string name { get; }
    }

    public static class SceneManager
    {
        public static Scene CreateScene(string sceneName) => new Scene(sceneName);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent) throw new ArgumentException("Only root objects can be moved.");
            go.ownScene = scene;
        }
    }
}
