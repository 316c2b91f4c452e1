/*
 * Before each build, computes a single include flag for the SDK's native plugins and applies it to
 * each matching plugin importer through an include delegate. The plugins are included when the
 * target is instrumented or when no loaded assembly is named ZalviBexDriverModule, the sign of a
 * precompiled runtime.
 */
using ZalviBex.ZalviBexUnitySDK.Editor.Logging;
using System;
using System.Linq;
using UnityEditor;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;

namespace ZalviBex.ZalviBexUnitySDK.Editor
{
    /// <summary>
    /// Excludes the ZalviBex native plugins from builds that are not instrumented when the ZalviBex runtime is precompiled.
    /// </summary>
    internal class AltNativePluginFilter : IPreprocessBuildWithReport
    {
        private static readonly NLog.Logger logger = EditorLogManager.Instance.GetCurrentClassLogger();

        private static readonly string[] zalviBexRuntimeFolders = new[]
        {
            "/ZalviBex/Runtime/",
            "/com.zalvibex.sdk/Runtime/"
        };

        public int callbackOrder => 0;

        public void OnPreprocessBuild(BuildReport report)
        {
            // For example, a regular build with a precompiled runtime gives false || !true =
            // false, so the plugins are left out; without the precompiled assembly they are always
            // kept.
            bool include = AltBuildInstrumentation.IsInstrumentedBuild(report.summary.platform) || !isRuntimePrecompiled();
            foreach (PluginImporter importer in PluginImporter.GetAllImporters().Where(isZalviBexNativePlugin))
            {
                // Each lambda captures this build's flag, and the next preprocess replaces the
                // delegate.
                importer.SetIncludeInBuildDelegate(_ => include);
            }

            if (!include)
            {
                logger.Info("ZALVIBEX is not defined for this build, ZalviBex native plugins are left out.");
            }
        }

        private static bool isZalviBexNativePlugin(PluginImporter importer)
        {
            string path = importer.assetPath;
            // Managed .dll files never match; the rest match by a case-insensitive substring test
            // on the asset path, so both folder layouts are covered.
            return !path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                && zalviBexRuntimeFolders.Any(folder => path.IndexOf(folder, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool isRuntimePrecompiled() =>
            AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == "ZalviBexDriverModule");
    }
}
