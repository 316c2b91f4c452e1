// Stand-in for the Unity Editor (its scene management and the host's own part), not Unity's own
// code: EditorHost is what the editor itself does, for the tests and the example to play it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEditor.Build.Profile;
using UnityEditor.SceneManagement;
using UnityEngine.SceneManagement;

namespace UnityEditor
{
    public static class EditorHost
    {
        /// <summary>
        /// Starts a new editor session on a project folder, which becomes the current directory,
        /// with an untitled scene open, then loads the editor.
        /// </summary>
        public static void Open(string projectFolder)
        {
            foreach (string folder in new[] { "Assets", "ProjectSettings", "Library" })
            {
                Directory.CreateDirectory(Path.Combine(projectFolder, folder));
            }

            Directory.SetCurrentDirectory(projectFolder);
            SessionState.values.Clear();
            AssetDatabase.assets.Clear();
            AssetDatabase.assets[AssetDatabase.projectSettingsPath] = new PlayerSettings();
            PluginImporter.importers.Clear();
            BuildProfile.SetActiveBuildProfile(null);
            BuildProfileModuleUtil.compilationRequests.Clear();
            EditorApplication.isPlayingOrWillChangePlaymode = false;
            EditorApplication.isCompiling = false;
            EditorSceneManager.NewScene(NewSceneSetup.EmptyScene);
            // As the editor loads the project's assemblies, every managed one beside the program is loaded.
            foreach (string assembly in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                try
                {
                    Assembly.Load(AssemblyName.GetAssemblyName(assembly));
                }
                catch (BadImageFormatException)
                {
                }
            }

            Load();
        }

        /// <summary>
        /// A domain reload: the handlers are dropped, and the class constructor of every
        /// [InitializeOnLoad] class runs again.
        /// </summary>
        public static void Load()
        {
            List<Type> types = loadedTypes().Where(type => type.IsDefined(typeof(InitializeOnLoadAttribute), false)).ToList();
            // The runtime runs a class constructor once, so that first run comes before the drop.
            types.ForEach(type => RuntimeHelpers.RunClassConstructor(type.TypeHandle));
            EditorApplication.reload();
            foreach (Type type in types)
            {
                var load = new DynamicMethod("load", null, Type.EmptyTypes, type.Module, true);
                ILGenerator il = load.GetILGenerator();
                il.Emit(OpCodes.Call, type.TypeInitializer);
                il.Emit(OpCodes.Ret);
                load.Invoke(null, null);
            }
        }

        /// <summary>An editor update: runs what is queued on EditorApplication.delayCall.</summary>
        public static void Update()
        {
            EditorApplication.CallbackFunction calls = EditorApplication.delayCall;
            EditorApplication.delayCall = null;
            calls?.Invoke();
        }

        public static void Quit() => EditorApplication.quit();

        internal static IEnumerable<Type> loadedTypes() =>
            AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic).SelectMany(assembly =>
            {
                try
                {
                    return assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    return e.Types.Where(type => type != null).ToArray();
                }
            });
    }
}

namespace UnityEditor.SceneManagement
{
    public enum OpenSceneMode
    {
        Single,
        Additive
    }

    public enum NewSceneSetup
    {
        EmptyScene
    }

    public static class EditorSceneManager
    {
        public static Scene NewScene(NewSceneSetup setup) => open(new SceneData(), true);

        /// <summary>A scene that is listed but not loaded is loaded where it stands.</summary>
        public static Scene OpenScene(string scenePath, OpenSceneMode mode = OpenSceneMode.Single)
        {
            SceneData scene = SceneManager.GetSceneByPath(scenePath).data ?? new SceneData { path = scenePath, isLoaded = false };
            if (!scene.isLoaded)
            {
                scene.Read();
            }

            return open(scene, mode == OpenSceneMode.Single);
        }

        private static Scene open(SceneData scene, bool single)
        {
            if (single)
            {
                SceneManager.scenes.Clear();
            }

            if (!SceneManager.scenes.Contains(scene))
            {
                SceneManager.scenes.Add(scene);
            }

            if (single || SceneManager.active == null)
            {
                SceneManager.active = scene;
            }

            return new Scene(scene);
        }

        public static bool MarkSceneDirty(Scene scene)
        {
            scene.data.isDirty = true;
            return true;
        }

        /// <summary>Saves to dstScenePath when one is given, and says false for an untitled scene.</summary>
        public static bool SaveScene(Scene scene, string dstScenePath = "")
        {
            if (dstScenePath.Length > 0)
            {
                scene.data.path = dstScenePath;
            }

            if (scene.path.Length == 0)
            {
                return false;
            }

            scene.data.Write(scene.path);
            scene.data.isDirty = false;
            return true;
        }

        /// <summary>Unloads the scene, and takes it off the editor's list when removeScene is set.</summary>
        public static bool CloseScene(Scene scene, bool removeScene)
        {
            scene.data.roots.Clear();
            scene.data.isLoaded = false;
            scene.data.isDirty = false;
            if (removeScene)
            {
                SceneManager.scenes.Remove(scene.data);
                if (SceneManager.active == scene.data)
                {
                    SceneManager.active = SceneManager.scenes.FirstOrDefault();
                }
            }

            return true;
        }
    }
}
