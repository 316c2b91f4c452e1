// Stand-in for the Unity Editor (its UnityEngine part), not Unity's own code: the members that the
// editor scripts, their tests and the example call, played on plain .NET objects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static long lastFileId;

        /// <summary>The object's local identifier in its scene file.</summary>
        internal long fileId = ++lastFileId;
        internal bool dirty;

        public string name { get; set; }

        /// <summary>Removes a GameObject from its parent, or from its scene's roots.</summary>
        public static void DestroyImmediate(Object obj)
        {
            (obj as GameObject)?.transform.detach();
        }

        /// <summary>Takes the identifier read from a file, and keeps new ones from reusing it.</summary>
        internal void setFileId(long id)
        {
            fileId = id;
            lastFileId = Math.Max(lastFileId, id);
        }

        /// <summary>The fields that Unity serializes: public ones and those marked [SerializeField].</summary>
        internal static IEnumerable<FieldInfo> serializedFields(Type type) =>
            type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(field => (field.IsPublic || field.IsDefined(typeof(SerializeField), false))
                    && (field.FieldType == typeof(string) || field.FieldType.IsPrimitive));
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        /// <summary>
        /// A null newParent throws here, since newParent.gameObject is read; Unity's
        /// SetParent(null) instead makes the object a root of its scene.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            detach();
            parent = newParent;
            gameObject.scene = newParent.gameObject.scene;
            newParent.children.Add(this);
        }

        internal void detach()
        {
            if (parent != null)
            {
                parent.children.Remove(this);
            }
            else
            {
                gameObject.scene?.roots.Remove(gameObject);
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData scene;

        /// <summary>A new object is a root of the active scene.</summary>
        public GameObject(string name) : this(name, SceneManager.active)
        {
        }

        internal GameObject(string name, SceneData scene)
        {
            this.name = name;
            this.scene = scene;
            transform = new Transform { gameObject = this };
            scene.roots.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only the flag changes; Unity's SetActive also runs OnEnable or OnDisable on the object's
        /// MonoBehaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            // Only constructs the component; Unity's AddComponent also calls Awake on a new
            // MonoBehaviour, and OnEnable when its object is active.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        /// <summary>Without includeInactive, an inactive object and all below it are skipped.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            includeInactive || activeSelf
                ? components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
                : new T[0];
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object; Unity's CreateInstance also calls Awake and OnEnable on it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Application
    {
        /// <summary>The Assets folder of the project, which is the current directory.</summary>
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets");
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal readonly SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        public string path => data?.path ?? string.Empty;

        public bool isLoaded => data != null && data.isLoaded;

        public bool isDirty => data != null && data.isDirty;

        /// <summary>A scene is valid while the editor lists it, loaded or not.</summary>
        public bool IsValid() => data != null && SceneManager.scenes.Contains(data);

        public GameObject[] GetRootGameObjects() => data.roots.ToArray();
    }

    public static class SceneManager
    {
        internal static readonly List<SceneData> scenes = new List<SceneData>();
        internal static SceneData active;

        public static Scene GetActiveScene() => new Scene(active);

        public static Scene GetSceneByPath(string scenePath) => new Scene(scenes.FirstOrDefault(scene => scene.path == scenePath));
    }

    /// <summary>
    /// A scene and its file, in a plain text form: a "GameObject id parentId active name" line for
    /// each object, then a "Component type" line for each of its components and a "field = value"
    /// line for each serialized field.
    /// </summary>
    internal class SceneData
    {
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal string path = string.Empty;
        internal bool isLoaded = true;
        internal bool isDirty;

        internal void Read()
        {
            roots.Clear();
            var objects = new Dictionary<long, GameObject>();
            GameObject gameObject = null;
            Component component = null;
            foreach (string line in File.ReadAllLines(path).Select(line => line.TrimStart()))
            {
                if (line.StartsWith("GameObject "))
                {
                    string[] parts = line.Split(new[] { ' ' }, 5);
                    gameObject = new GameObject(parts[4], this);
                    gameObject.setFileId(long.Parse(parts[1]));
                    gameObject.SetActive(bool.Parse(parts[3]));
                    if (objects.TryGetValue(long.Parse(parts[2]), out GameObject parent))
                    {
                        gameObject.transform.SetParent(parent.transform);
                    }

                    objects[gameObject.fileId] = gameObject;
                }
                else if (line.StartsWith("Component "))
                {
                    component = gameObject.AddComponent(Type.GetType(line.Substring("Component ".Length), true));
                }
                else if (line.Length > 0)
                {
                    int separator = line.IndexOf(" = ", StringComparison.Ordinal);
                    FieldInfo field = Object.serializedFields(component.GetType()).First(f => f.Name == line.Substring(0, separator));
                    field.SetValue(component, Convert.ChangeType(Regex.Unescape(line.Substring(separator + 3)), field.FieldType, CultureInfo.InvariantCulture));
                }
            }

            isLoaded = true;
        }

        internal void Write(string file)
        {
            var lines = new List<string>();
            foreach (GameObject root in roots)
            {
                writeObject(root, 0, lines);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.WriteAllLines(file, lines);
        }

        private static void writeObject(GameObject gameObject, long parentId, List<string> lines)
        {
            lines.Add($"GameObject {gameObject.fileId} {parentId} {gameObject.activeSelf} {gameObject.name}");
            foreach (Component component in gameObject.components)
            {
                Type type = component.GetType();
                lines.Add($"  Component {type.FullName}, {type.Assembly.GetName().Name}");
                foreach (FieldInfo field in Object.serializedFields(type))
                {
                    string value = Convert.ToString(field.GetValue(component), CultureInfo.InvariantCulture) ?? string.Empty;
                    lines.Add($"    {field.Name} = " + value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"));
                }
            }

            foreach (Transform child in gameObject.transform.children)
            {
                writeObject(child.gameObject, gameObject.fileId, lines);
            }
        }
    }
}
