/*
 * Stand-in for the Unity engine (namespace UnityEngine), which can't be had here. A plain object
 * tree with the members that the Sniper mod calls and that the example needs, the frame loop that
 * runs Start and Update, and a reader for the placeholder bundle. It draws, plays and simulates
 * nothing: rigidbodies only add up velocities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        public virtual string name { get; set; }

        public static T Instantiate<T>(T original) where T : Object {
            return Instantiate(original, null, true);
        }

        /// <summary>
        /// Copies a material, or a whole hierarchy with its public component fields, references
        /// inside the copy pointing at the copies. The copy keeps the original's local pose.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object {
            if (original is Material material) {
                return new Material(material) as T;
            }
            var copies = new Dictionary<Object, Object>();
            GameObject copy = Copy(original as GameObject, copies);
            // Every public instance field is copied, and references that point inside the copy are
            // remapped. Unity copies serialized fields instead, so it also takes private fields
            // marked for serialization and skips field types it cannot serialize.
            foreach (var pair in copies.Where(p => p.Key is Component)) {
                foreach (FieldInfo field in pair.Key.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) {
                    field.SetValue(pair.Value, Remap(field.GetValue(pair.Key), copies));
                }
            }
            if (parent != null) {
                // instantiateInWorldSpace is ignored and the copy keeps its local pose under the
                // parent. Unity, given true, keeps the world pose instead.
                copy.transform.SetParent(parent, false);
            } else {
                Engine.Roots.Add(copy);
            }
            return copy as T;
        }

        private static GameObject Copy(GameObject original, Dictionary<Object, Object> copies) {
            // The copy keeps the original's name, whereas Unity appends "(Clone)" to it.
            var copy = new GameObject(original.name) { active = original.active };
            copies[original] = copy;
            foreach (Component c in original.components) {
                copies[c] = c is Transform ? copy.transform : copy.Add((Component)Activator.CreateInstance(c.GetType()));
            }
            foreach (Transform child in original.transform.children) {
                Copy(child.gameObject, copies).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static object Remap(object value, Dictionary<Object, Object> copies) {
            if (value is Object o) {
                return copies.TryGetValue(o, out Object copy) ? copy : o;
            }
            if (value is Array array) {
                var result = (Array)array.Clone();
                for (int i = 0; i < result.Length; ++i) {
                    result.SetValue(Remap(array.GetValue(i), copies), i);
                }
                return result;
            }
            if (value is IList list) {
                var result = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) {
                    result.Add(Remap(item, copies));
                }
                return result;
            }
            return value;
        }

        public static void Destroy(Object obj) {
            if (obj is Component c) {
                // Destroy acts at once and takes nothing else with it. Unity destroys at the end
                // of the frame, and a destroyed GameObject takes its components and children
                // along. Here a GameObject is only detached from its parent and from the world
                // root.
                c.gameObject.components.Remove(c);
            } else if (obj is GameObject g) {
                g.transform.SetParent(null, false);
            }
        }

        public static void Destroy(Object obj, float t) {
            Engine.Doomed.Add(Tuple.Create(obj, Time.time + t));
        }
    }

    public class GameObject : Object {
        internal List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name) {
            this.name = name;
            // A new GameObject is not added to Engine.Roots, so Frame never reaches it until it is
            // put under an object in the scene. In Unity it joins the active scene at once.
            Add(new Transform());
        }

        internal Component Add(Component c) {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) {
            // Only the flag changes; Unity also runs OnEnable or OnDisable.
            active = value;
        }

        public T AddComponent<T>() where T : Component, new() {
            // No Awake or OnEnable runs here, unlike Unity, which runs them as the component is
            // added to an active object.
            return (T)Add(new T());
        }

        public T GetComponent<T>() {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>() {
            return components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>() {
            return InChildren<T>().FirstOrDefault();
        }

        /// <summary>
        /// The components of this object and then of its descendants, depth first, skipping
        /// inactive objects.
        /// </summary>
        internal IEnumerable<T> InChildren<T>() {
            if (!active) {
                return Enumerable.Empty<T>();
            }
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.InChildren<T>()));
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>() {
            return gameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>() {
            return gameObject.InChildren<T>().ToArray();
        }
    }

    public class Behaviour : Component {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour {
        internal bool started;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DisallowMultipleComponent : Attribute { }

    public class Transform : Component, IEnumerable {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public IEnumerator GetEnumerator() {
            return children.GetEnumerator();
        }

        public Transform GetChild(int index) {
            return children[index];
        }

        /// <summary>Follows the path through children by name, inactive ones too.</summary>
        public Transform Find(string path) {
            Transform t = this;
            foreach (string name in path.Split('/')) {
                t = t?.children.Find(c => c.gameObject.name == name);
            }
            return t;
        }

        /// <summary>
        /// The local pose is kept; the mod only ever passes false. A root that gets a parent
        /// leaves the world root.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) {
            Engine.Roots.Remove(gameObject);
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public Vector3 localEulerAngles {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        // Scale is left out of the world pose.
        public Vector3 position {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) {
            localPosition = p;
            localRotation = r;
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) {
            position = p;
            rotation = r;
        }
    }

    public struct Vector3 {
        public float x, y, z;

        public Vector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) {
            return a + (b - a) * Mathf.Clamp(t, 0, 1);
        }

        public override string ToString() {
            // Three decimals are printed, more than Unity's own format gives.
            return string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3})", x, y, z);
        }
    }

    public struct Quaternion {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>Degrees, turned about z, then x, then y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z) {
            Func<float, float> half = d => d * (float)Math.PI / 360f;
            return new Quaternion(0, (float)Math.Sin(half(y)), 0, (float)Math.Cos(half(y)))
                * new Quaternion((float)Math.Sin(half(x)), 0, 0, (float)Math.Cos(half(x)))
                * new Quaternion(0, 0, (float)Math.Sin(half(z)), (float)Math.Cos(half(z)));
        }

        /// <summary>The angles that Euler takes, each in 0 to 360.</summary>
        public Vector3 eulerAngles {
            get {
                Func<double, float> degrees = r => (float)((r * 180 / Math.PI + 360) % 360);
                return new Vector3(
                    degrees(Math.Asin(Math.Max(-1, Math.Min(1, 2 * (w * x - y * z))))),
                    degrees(Math.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y))),
                    degrees(Math.Atan2(2 * (w * z + x * y), 1 - 2 * (x * x + z * z))));
            }
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v) {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1, 1);

        public static Color operator +(Color p, Color q) => new Color(p.r + q.r, p.g + q.g, p.b + q.b, p.a + q.a);
        public static Color operator *(Color p, float d) => new Color(p.r * d, p.g * d, p.b * d, p.a * d);
    }

    public static class Mathf {
        public static bool Approximately(float a, float b) {
            return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
        }

        public static float Clamp(float value, float min, float max) {
            return Math.Max(min, Math.Min(max, value));
        }
    }

    public static class Time {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>The stand-in's own frame loop, in place of the engine's player loop.</summary>
    public static class Engine {
        /// <summary>The objects at the world root of the scene.</summary>
        public static List<GameObject> Roots { get; } = new List<GameObject>();
        internal static List<Tuple<Object, float>> Doomed = new List<Tuple<Object, float>>();

        /// <summary>Empties the scene and sets the clock back to 0.</summary>
        internal static void Clear() {
            Roots.Clear();
            Doomed.Clear();
            Time.time = 0;
        }

        /// <summary>
        /// Advances Time, destroys what timed out, then runs Start once and Update on every
        /// MonoBehaviour of the active objects in the scene.
        /// </summary>
        public static void Frame(float deltaTime) {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var doomed in Doomed.Where(d => d.Item2 <= Time.time).ToList()) {
                Doomed.Remove(doomed);
                Object.Destroy(doomed.Item1);
            }
            List<MonoBehaviour> live = Roots.SelectMany(g => g.InChildren<MonoBehaviour>()).ToList();
            // The enabled flag is never checked, so Start and Update run on disabled behaviours
            // too; Unity skips them.
            foreach (MonoBehaviour b in live.Where(b => !b.started)) {
                b.started = true;
                Call(b, "Start");
            }
            foreach (MonoBehaviour b in live) {
                Call(b, "Update");
            }
        }

        private static void Call(MonoBehaviour b, string method) {
            b.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(b, null);
        }
    }

    public class Material : Object {
        public Texture mainTexture;
        public Color color = Color.white;
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(string name) {
            this.name = name;
        }

        public Material(Material source) {
            name = source.name;
            mainTexture = source.mainTexture;
            color = source.color;
            textures = new Dictionary<string, Texture>(source.textures);
            floats = new Dictionary<string, float>(source.floats);
        }

        public Texture GetTexture(string property) {
            return textures.TryGetValue(property, out Texture t) ? t : null;
        }

        public void SetTexture(string property, Texture t) {
            textures[property] = t;
        }

        public void SetFloat(string property, float value) {
            floats[property] = value;
        }
    }

    public class Texture : Object {
        public int width, height;
    }

    public class RenderTexture : Texture {
        public int depth;

        public RenderTexture(int width, int height, int depth) {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        // Nothing is drawn here, so there is no texture memory to make or free.
        public bool Create() {
            return true;
        }

        public void Release() { }
    }

    public class Camera : Behaviour {
        public float fieldOfView = 60;
        public RenderTexture targetTexture;
    }

    public class Mesh : Object { }

    public class MeshFilter : Component {
        public Mesh mesh;
    }

    public class Renderer : Component {
        public bool enabled = true;
        /// <summary>
        /// A plain field: reading it gives the same material that was set. Unity's material getter
        /// hands each renderer its own copy.
        /// </summary>
        public Material material;
    }

    public class MeshRenderer : Renderer { }

    public class AudioClip : Object { }

    public class Collider : Component { }

    public class BoxCollider : Collider { }

    public class CapsuleCollider : Collider { }

    public static class Physics {
        private static List<Tuple<Collider, Collider>> ignored = new List<Tuple<Collider, Collider>>();

        public static void IgnoreCollision(Collider a, Collider b) {
            ignored.Add(Tuple.Create(a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) {
            return ignored.Contains(Tuple.Create(a, b)) || ignored.Contains(Tuple.Create(b, a));
        }
    }

    public enum ForceMode { Force, VelocityChange }

    public enum RigidbodyInterpolation { None }

    public enum CollisionDetectionMode { ContinuousDynamic }

    public class Rigidbody : Component {
        public float mass = 1, angularDrag = 0.05f;
        public bool useGravity = true, isKinematic, detectCollisions = true;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 velocity, angularVelocity;

        /// <summary>Both add the vector, turned into the world, as a change of velocity.</summary>
        public void AddRelativeForce(Vector3 force, ForceMode mode) {
            // The mode and the mass are ignored. Unity divides a Force by the mass and spreads it
            // over the physics step; only VelocityChange behaves as this does.
            velocity += transform.rotation * force;
        }

        public void AddRelativeTorque(Vector3 torque) {
            // The torque goes straight into the angular velocity, with none of the inertia tensor
            // that Unity applies.
            angularVelocity += transform.rotation * torque;
        }
    }

    public class AssetBundle : Object {
        private GameObject[] assets;

        /// <summary>
        /// Reads the placeholder format: one node path a line, the first name being the prefab.
        /// Null for a missing file.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) {
            if (!File.Exists(path)) {
                return null;
            }
            var roots = new Dictionary<string, Transform>();
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l != "")) {
                string[] names = line.Split(new[] { '/' }, 2);
                if (!roots.ContainsKey(names[0])) {
                    roots[names[0]] = Node(null, names[0]);
                }
                if (names.Length > 1) {
                    Node(roots[names[0]], names[1]);
                }
            }
            return new AssetBundle { assets = roots.Values.Select(t => t.gameObject).ToArray() };
        }

        /// <summary>
        /// Finds or makes the node at the path under at (a new root when at is null), each new
        /// node with a blank mesh and material. The stand-in game builds its items with it too.
        /// </summary>
        internal static Transform Node(Transform at, string path) {
            foreach (string name in path.Split('/')) {
                Transform next = at?.Find(name);
                if (next == null) {
                    var g = new GameObject(name);
                    g.AddComponent<MeshFilter>().mesh = new Mesh();
                    g.AddComponent<MeshRenderer>().material = new Material(name);
                    next = g.transform;
                    next.SetParent(at, false);
                }
                at = next;
            }
            return at;
        }

        public T[] LoadAllAssets<T>() {
            return assets.OfType<T>().ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects) {
            // The argument is ignored and the objects already taken from the bundle stay. Unity,
            // given true, destroys them.
            assets = new GameObject[0];
        }
    }
}

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public class UnityEvent {
        private List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) {
            listeners.Add(call);
        }

        public void Invoke() {
            listeners.ForEach(l => l());
        }
    }
}
