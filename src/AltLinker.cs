/*
 * Gives Unity's linker an extra link.xml for each build. Instrumented targets get the SDK
 * assemblies and NLog preserved whole, plus a few System.Core and TextMeshPro members; other
 * targets get an empty linker element. The file is rewritten on every call at a fixed path under
 * the project's Temp folder, and that path is returned for the linker to read.
 */
using System.IO;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;
using UnityEditor.UnityLinker;

namespace ZalviBex.ZalviBexUnitySDK.Editor
{
    /// <summary>
    /// Generates at build time the ZalviBex link.xml. Regular builds get an empty one, instrumented builds keep the ZalviBex assemblies.
    /// </summary>
    internal class AltLinker : IUnityLinkerProcessor
    {
        /// <summary>
        /// ignoreIfMissing lets the linker skip a listed assembly that is absent from the build
        /// instead of failing; the TextMeshPro entry keeps only the listed properties, not whole
        /// types.
        /// </summary>
        private const string instrumentedBuildLinkXml = @"<linker>
    <assembly fullname=""ZalviBexCommandsModule"" preserve=""all"" ignoreIfMissing=""1"" />
    <assembly fullname=""ZalviBexCommonModule"" preserve=""all"" ignoreIfMissing=""1"" />
    <assembly fullname=""ZalviBexCommunicationModule"" preserve=""all"" ignoreIfMissing=""1"" />
    <assembly fullname=""ZalviBexDriverModule"" preserve=""all"" ignoreIfMissing=""1"" />
    <assembly fullname=""ZalviBexInputModule"" preserve=""all"" ignoreIfMissing=""1"" />
    <assembly fullname=""ZalviBexLoggingModule"" preserve=""all"" ignoreIfMissing=""1"" />
    <assembly fullname=""ZalviBexNintendoModule"" preserve=""all"" ignoreIfMissing=""1"" />
    <assembly fullname=""ZalviBexProxyModule"" preserve=""all"" ignoreIfMissing=""1"" />
    <assembly fullname=""ZalviBexUIModule"" preserve=""all"" ignoreIfMissing=""1"" />
    <assembly fullname=""ZalviBex.ZalviBexUnitySDK"" preserve=""all"" ignoreIfMissing=""1"" />
    <assembly fullname=""ZalviBex.ZalviBexUnitySDK.Driver"" preserve=""all"" ignoreIfMissing=""1"" />
    <assembly fullname=""NLog"" preserve=""all"" ignoreIfMissing=""1"" />
    <assembly fullname=""System.Core"">
        <type fullname=""System.Linq.Expressions.Interpreter.LightLambda"" preserve=""all"" />
    </assembly>
    <assembly fullname=""Unity.TextMeshPro"" ignoreIfMissing=""1"">
        <type fullname=""TMPro.TMP_Text"">
            <property name=""text"" />
        </type>
        <type fullname=""TMPro.TMP_InputField"">
            <property name=""text"" />
            <property name=""onValueChanged"" />
            <property name=""onSubmit"" />
            <property name=""onEndEdit"" />
        </type>
    </assembly>
</linker>
";

        public int callbackOrder => 0;

        public string GenerateAdditionalLinkXmlFile(BuildReport report, UnityLinkerBuildPipelineData data)
        {
            // Application.dataPath is the Assets folder, so its parent is the project root; for
            // example, /Proj/Assets gives /Proj/Temp/ZalviBexLink.xml.
            string path = Path.Combine(Path.GetDirectoryName(UnityEngine.Application.dataPath), "Temp", "ZalviBexLink.xml");
            // Creates Temp when it is absent so WriteAllText does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // An empty element is still written for regular builds, which overwrites a file from
            // an earlier instrumented build so that nothing extra is preserved.
            File.WriteAllText(path, AltBuildInstrumentation.IsInstrumentedBuild(data.target) ? instrumentedBuildLinkXml : "<linker />\n");
            return path;
        }
    }
}
