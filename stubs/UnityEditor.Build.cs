// Stand-in for the Unity Editor (its build pipeline), not Unity's own code: the members that the
// editor scripts, their tests and the example call. A build is a folder of plain files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;
using UnityEditor.UnityLinker;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityEditor
{
    public enum BuildTarget
    {
        StandaloneWindows64,
        StandaloneOSX,
        StandaloneLinux64,
        iOS,
        Android,
        WebGL
    }

    public enum BuildTargetGroup
    {
        Unknown,
        Standalone,
        iOS,
        Android,
        WebGL
    }

    public static class BuildPipeline
    {
        public static bool isBuildingPlayer { get; private set; }

        /// <summary>The group named as the target, else Standalone.</summary>
        public static BuildTargetGroup GetBuildTargetGroup(BuildTarget platform) =>
            Enum.TryParse(platform.ToString(), out BuildTargetGroup group) ? group : BuildTargetGroup.Standalone;

        /// <summary>
        /// Runs the build callbacks of the loaded assemblies, and writes into the output folder the
        /// Resources folders, each scene as it was processed, the link.xml files and the Plugins.
        /// </summary>
        public static BuildReport BuildPlayer(string[] levels, string locationPathName, BuildTarget target)
        {
            var report = new BuildReport { summary = new BuildSummary { platform = target } };
            isBuildingPlayer = true;
            try
            {
                foreach (IPreprocessBuildWithReport callback in callbacks<IPreprocessBuildWithReport>())
                {
                    callback.OnPreprocessBuild(report);
                }

                // Resources files are copied one by one as they are, and each scene below is
                // written under its own file name; Unity instead packs both into the player's data
                // files.
                foreach (string resources in Directory.GetDirectories("Assets", "Resources", SearchOption.AllDirectories))
                {
                    foreach (string file in Directory.GetFiles(resources, "*", SearchOption.AllDirectories))
                    {
                        copy(file, Path.Combine(locationPathName, "Resources", file.Substring(resources.Length + 1)));
                    }
                }

                foreach (string level in levels)
                {
                    var scene = new SceneData { path = level };
                    scene.Read();
                    foreach (IProcessSceneWithReport callback in callbacks<IProcessSceneWithReport>())
                    {
                        callback.OnProcessScene(new Scene(scene), report);
                    }

                    scene.Write(Path.Combine(locationPathName, Path.GetFileName(level)));
                }

                foreach (IUnityLinkerProcessor callback in callbacks<IUnityLinkerProcessor>())
                {
                    // The returned link.xml is copied into the build folder, where Unity hands it
                    // to its linker and does not put it in the player.
                    string linkXml = callback.GenerateAdditionalLinkXmlFile(report, new UnityLinkerBuildPipelineData(target));
                    copy(linkXml, Path.Combine(locationPathName, Path.GetFileName(linkXml)));
                }

                foreach (PluginImporter plugin in PluginImporter.GetAllImporters().Where(plugin => plugin.isIncludedInBuild))
                {
                    copy(plugin.assetPath, Path.Combine(locationPathName, "Plugins", Path.GetFileName(plugin.assetPath)));
                }

                foreach (IPostprocessBuildWithReport callback in callbacks<IPostprocessBuildWithReport>())
                {
                    callback.OnPostprocessBuild(report);
                }
            }
            finally
            {
                isBuildingPlayer = false;
            }

            return report;
        }

        private static IEnumerable<T> callbacks<T>() where T : IOrderedCallback =>
            EditorHost.loadedTypes()
                .Where(type => typeof(T).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface)
                .Select(type => (T)Activator.CreateInstance(type, true))
                .OrderBy(callback => callback.callbackOrder);

        private static void copy(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(source, destination, true);
        }
    }
}

namespace UnityEditor.Build
{
    public interface IOrderedCallback
    {
        int callbackOrder { get; }
    }

    public interface IPreprocessBuildWithReport : IOrderedCallback
    {
        void OnPreprocessBuild(BuildReport report);
    }

    public interface IPostprocessBuildWithReport : IOrderedCallback
    {
        void OnPostprocessBuild(BuildReport report);
    }

    public interface IProcessSceneWithReport : IOrderedCallback
    {
        void OnProcessScene(Scene scene, BuildReport report);
    }

    public interface IUnityLinkerProcessor : IOrderedCallback
    {
        string GenerateAdditionalLinkXmlFile(BuildReport report, UnityLinkerBuildPipelineData data);
    }

    public struct NamedBuildTarget
    {
        public static readonly NamedBuildTarget Unknown = new NamedBuildTarget(string.Empty);
        public static readonly NamedBuildTarget Standalone = new NamedBuildTarget("Standalone");
        public static readonly NamedBuildTarget Server = new NamedBuildTarget("Server");
        public static readonly NamedBuildTarget iOS = new NamedBuildTarget("iOS");
        public static readonly NamedBuildTarget Android = new NamedBuildTarget("Android");
        public static readonly NamedBuildTarget WebGL = new NamedBuildTarget("WebGL");
        [Obsolete("No longer supported.")]
        public static readonly NamedBuildTarget Lumin = new NamedBuildTarget("Lumin");

        private NamedBuildTarget(string targetName)
        {
            TargetName = targetName;
        }

        public string TargetName { get; }

        public static NamedBuildTarget FromBuildTargetGroup(BuildTargetGroup buildTargetGroup) =>
            new NamedBuildTarget(buildTargetGroup == BuildTargetGroup.Unknown ? string.Empty : buildTargetGroup.ToString());
    }
}

namespace UnityEditor.Build.Reporting
{
    public class BuildReport
    {
        public BuildSummary summary { get; internal set; }
    }

    public struct BuildSummary
    {
        public BuildTarget platform { get; internal set; }
    }
}

namespace UnityEditor.UnityLinker
{
    public class UnityLinkerBuildPipelineData
    {
        public BuildTarget target;

        public UnityLinkerBuildPipelineData(BuildTarget target)
        {
            this.target = target;
        }
    }
}

namespace UnityEditor.Build.Profile
{
    public sealed class BuildProfile : ScriptableObject
    {
        private static BuildProfile activeProfile;

        public string[] scriptingDefines { get; set; } = new string[0];

        /// <summary>The profile's Player Settings override, null when it has none.</summary>
        internal PlayerSettings playerSettings { get; set; }

        public static BuildProfile GetActiveBuildProfile() => activeProfile;

        public static void SetActiveBuildProfile(BuildProfile buildProfile)
        {
            activeProfile = buildProfile;
        }

        /// <summary>The override stays in memory, so there is nothing to write.</summary>
        internal void SerializePlayerSettings()
        {
        }
    }

    internal static class BuildProfileModuleUtil
    {
        /// <summary>The profiles whose scripts were asked to compile, in order.</summary>
        internal static readonly List<BuildProfile> compilationRequests = new List<BuildProfile>();

        public static void RequestScriptCompilation(BuildProfile profile)
        {
            compilationRequests.Add(profile);
        }
    }
}
