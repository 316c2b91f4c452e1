// Stand-in for the Unity Editor (its UnityEditor part), not Unity's own code: the members that the
// editor scripts, their tests and the example call, played on the project folder and plain .NET objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEditor.Build;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute
    {
    }

    public enum PlayModeStateChange
    {
        EnteredEditMode,
        ExitingEditMode,
        EnteredPlayMode,
        ExitingPlayMode
    }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        /// <summary>Run once by the next editor update (EditorHost.Update).</summary>
        public static CallbackFunction delayCall;

        public static event Action<PlayModeStateChange> playModeStateChanged;

        public static event Action quitting;

        public static bool isPlayingOrWillChangePlaymode { get; internal set; }

        /// <summary>Set by whoever plays the host while scripts compile.</summary>
        public static bool isCompiling { get; set; }

        /// <summary>
        /// Both events fire at once with no domain reload between them, unlike Unity, which by
        /// default reloads the domain after ExitingEditMode.
        /// </summary>
        public static void EnterPlaymode()
        {
            isPlayingOrWillChangePlaymode = true;
            playModeStateChanged?.Invoke(PlayModeStateChange.ExitingEditMode);
            playModeStateChanged?.Invoke(PlayModeStateChange.EnteredPlayMode);
        }

        public static void ExitPlaymode()
        {
            isPlayingOrWillChangePlaymode = false;
            playModeStateChanged?.Invoke(PlayModeStateChange.ExitingPlayMode);
            playModeStateChanged?.Invoke(PlayModeStateChange.EnteredEditMode);
        }

        /// <summary>A domain reload drops every handler.</summary>
        internal static void reload()
        {
            // Only these three fields are cleared and every other static field keeps its value,
            // unlike a Unity domain reload, which resets all static state of the reloaded
            // assemblies.
            delayCall = null;
            playModeStateChanged = null;
            quitting = null;
        }

        internal static void quit() => quitting?.Invoke();
    }

    /// <summary>Kept for the editor session, across domain reloads.</summary>
    public static class SessionState
    {
        internal static readonly Dictionary<string, bool> values = new Dictionary<string, bool>();

        public static bool GetBool(string key, bool defaultValue) => values.TryGetValue(key, out bool value) ? value : defaultValue;

        public static void SetBool(string key, bool value) => values[key] = value;
    }

    public enum ImportAssetOptions
    {
        Default,
        ForceSynchronousImport
    }

    /// <summary>
    /// Assets are the files under the project folder; those made by CreateAsset are also kept as
    /// objects for the editor session, and only those are found by a "t:TypeName" filter.
    /// </summary>
    public static class AssetDatabase
    {
        internal const string projectSettingsPath = "ProjectSettings/ProjectSettings.asset";
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        private static readonly Dictionary<string, string> guidPaths = new Dictionary<string, string>();

        public static bool IsValidFolder(string path) => Directory.Exists(path);

        /// <summary>The stand-in reads assets from their files, so an import has nothing to do.</summary>
        public static void ImportAsset(string path, ImportAssetOptions options)
        {
        }

        public static bool DeleteAsset(string path)
        {
            assets.Remove(path);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                return true;
            }

            if (!File.Exists(path))
            {
                return false;
            }

            File.Delete(path);
            return true;
        }

        public static string[] FindAssets(string filter) => FindAssets(filter, new[] { "Assets" });

        public static string[] FindAssets(string filter, string[] searchInFolders)
        {
            IEnumerable<string> paths = filter.StartsWith("t:")
                ? assets.Where(asset => isOfType(asset.Value.GetType(), filter.Substring(2))).Select(asset => asset.Key)
                : searchInFolders.Where(Directory.Exists)
                    .SelectMany(folder => Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories))
                    .Where(path => Path.GetFileNameWithoutExtension(path).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            return paths.Where(path => searchInFolders.Any(folder => path.StartsWith(folder + "/")))
                .Select(AssetPathToGUID).ToArray();
        }

        private static bool isOfType(Type type, string name) => type != null && (type.Name == name || isOfType(type.BaseType, name));

        /// <summary>The stand-in's GUIDs are made from the paths, so a path keeps its GUID.</summary>
        public static string AssetPathToGUID(string path)
        {
            using (MD5 md5 = MD5.Create())
            {
                string guid = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(path)).Select(b => b.ToString("x2")));
                guidPaths[guid] = path;
                return guid;
            }
        }

        public static string GUIDToAssetPath(string guid) => guidPaths.TryGetValue(guid, out string path) ? path : string.Empty;

        public static T LoadAssetAtPath<T>(string assetPath) where T : Object => (T)LoadAssetAtPath(assetPath, typeof(T));

        /// <summary>
        /// Only objects kept by CreateAsset, plus the PlayerSettings that EditorHost.Open stores,
        /// are found; any other path gives null, unlike Unity, which loads whatever asset is
        /// imported there.
        /// </summary>
        public static Object LoadAssetAtPath(string assetPath, Type type) =>
            assets.TryGetValue(assetPath, out Object asset) && type.IsInstanceOfType(asset) ? asset : null;

        public static void CreateAsset(Object asset, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file holds only the type's full name, where Unity writes the object's serialized
            // fields.
            File.WriteAllText(path, asset.GetType().FullName + "\n");
            asset.name = Path.GetFileNameWithoutExtension(path);
            assets[path] = asset;
        }

        /// <summary>The objects stay in memory, so saving clears the dirty flag.</summary>
        public static void SaveAssetIfDirty(Object obj)
        {
            obj.dirty = false;
        }
    }

    public static class EditorUtility
    {
        public static void SetDirty(Object target)
        {
            target.dirty = true;
        }
    }

    public class EditorWindow : ScriptableObject
    {
    }

    public class SerializedObject
    {
        private readonly Object target;
        private readonly List<SerializedProperty> properties = new List<SerializedProperty>();

        public SerializedObject(Object obj)
        {
            target = obj;
        }

        /// <summary>Null when the object has no serialized field of that name.</summary>
        public SerializedProperty FindProperty(string propertyPath)
        {
            FieldInfo field = Object.serializedFields(target.GetType()).FirstOrDefault(f => f.Name == propertyPath);
            if (field == null)
            {
                return null;
            }

            var property = new SerializedProperty { field = field, stringValue = field.GetValue(target) as string };
            properties.Add(property);
            return property;
        }

        public bool ApplyModifiedPropertiesWithoutUndo()
        {
            foreach (SerializedProperty property in properties)
            {
                property.field.SetValue(target, property.stringValue);
            }

            // True once any property was found, whether or not its value changed, where Unity
            // returns true only when a property was modified.
            return properties.Count > 0;
        }
    }

    public class SerializedProperty
    {
        internal FieldInfo field;

        public string stringValue { get; set; }
    }

    public struct GlobalObjectId
    {
        private readonly string text;

        private GlobalObjectId(string text)
        {
            this.text = text;
        }

        /// <summary>
        /// A scene object is named by its scene's GUID and its identifier in that scene, so the
        /// name holds when the scene is saved and opened again; an unsaved scene has a zero GUID.
        /// </summary>
        public static GlobalObjectId GetGlobalObjectIdSlow(Object targetObject)
        {
            string scenePath = (targetObject as GameObject)?.scene?.path;
            string guid = string.IsNullOrEmpty(scenePath) ? new string('0', 32) : AssetDatabase.AssetPathToGUID(scenePath);
            return new GlobalObjectId($"GlobalObjectId_V1-2-{guid}-{targetObject.fileId}-0");
        }

        public override string ToString() => text;
    }

    public sealed class PlayerSettings : Object
    {
        private readonly Dictionary<string, string> scriptingDefineSymbols = new Dictionary<string, string>();

        private static PlayerSettings project => AssetDatabase.LoadAssetAtPath<PlayerSettings>(AssetDatabase.projectSettingsPath);

        public static string GetScriptingDefineSymbols(NamedBuildTarget buildTarget) =>
            GetScriptingDefineSymbols_Internal(project, buildTarget.TargetName);

        public static void SetScriptingDefineSymbols(NamedBuildTarget buildTarget, string defines) =>
            SetScriptingDefineSymbols_Internal(project, buildTarget.TargetName, defines);

        internal static string GetScriptingDefineSymbols_Internal(PlayerSettings playerSettings, string targetName) =>
            playerSettings.scriptingDefineSymbols.TryGetValue(targetName, out string defines) ? defines : string.Empty;

        internal static void SetScriptingDefineSymbols_Internal(PlayerSettings playerSettings, string targetName, string defines) =>
            playerSettings.scriptingDefineSymbols[targetName] = defines;
    }

    /// <summary>An importer for each plugin file under Assets/ and Packages/, kept for the session.</summary>
    public class PluginImporter
    {
        public delegate bool IncludeInBuildDelegate(string path);

        private static readonly string[] pluginExtensions = { ".dll", ".so", ".dylib", ".a", ".bundle", ".jar", ".aar" };
        internal static readonly Dictionary<string, PluginImporter> importers = new Dictionary<string, PluginImporter>();

        private IncludeInBuildDelegate includeInBuild;

        public string assetPath { get; private set; }

        /// <summary>True where no delegate is set.</summary>
        internal bool isIncludedInBuild => includeInBuild == null || includeInBuild(assetPath);

        /// <summary>
        /// Each plugin counts for every build target here, as no platform compatibility is kept;
        /// Unity includes a plugin only in builds for platforms it is marked compatible with.
        /// </summary>
        public static PluginImporter[] GetAllImporters() =>
            new[] { "Assets", "Packages" }.Where(Directory.Exists)
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                .Where(path => pluginExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
                .Select(path => importers.TryGetValue(path, out PluginImporter importer) ? importer : importers[path] = new PluginImporter { assetPath = path })
                .ToArray();

        public void SetIncludeInBuildDelegate(IncludeInBuildDelegate includeInBuildDelegate)
        {
            includeInBuild = includeInBuildDelegate;
        }
    }
}
