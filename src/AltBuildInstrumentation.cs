using System.Linq;
using UnityEditor;
using UnityEditor.Build;

namespace ZalviBex.ZalviBexUnitySDK.Editor
{
    /// <summary>
    /// Tells whether a build is instrumented: the ZALVIBEX scripting define symbol is set for its
    /// target.
    /// </summary>
    internal static class AltBuildInstrumentation
    {
        private const string instrumentationSymbol = "ZALVIBEX";

        /// <summary>
        /// Blanks around a symbol are trimmed and empty items dropped; order and duplicates are kept.
        /// </summary>
        internal static string[] SplitDefines(string defines) =>
            (defines ?? string.Empty).Split(';').Select(define => define.Trim()).Where(define => define.Length > 0).ToArray();

        internal static bool IsInstrumentedBuild(BuildTarget target) =>
            SplitDefines(PlayerSettings.GetScriptingDefineSymbols(
                NamedBuildTarget.FromBuildTargetGroup(BuildPipeline.GetBuildTargetGroup(target)))).Contains(instrumentationSymbol);
    }
}
