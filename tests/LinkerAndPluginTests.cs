/*
 * Checks two build outputs. One is ZalviBexLink.xml: instrumented builds keep the ZalviBex
 * assemblies and types, and regular builds get an empty linker element. The other is the plugin
 * set: native plugins under ZalviBex folders are left out of regular builds only once an assembly
 * named ZalviBexDriverModule is loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace ZalviBex.ZalviBexUnitySDK.Editor.Tests
{
    public class LinkerAndPluginTests : EditorTest
    {
        [Fact]
        public void LinkXmlKeepsTheZalviBexAssembliesOfInstrumentedBuildsOnly()
        {
            SetInstrumented(true);
            Build("Instrumented");
            string linkXml = File.ReadAllText("Instrumented/ZalviBexLink.xml");
            Assert.Contains("<assembly fullname=\"ZalviBexDriverModule\" preserve=\"all\" ignoreIfMissing=\"1\" />", linkXml);
            Assert.Contains("<type fullname=\"TMPro.TMP_InputField\">", linkXml);
            // The build is expected to write the same XML into Temp as well.
            Assert.Equal(linkXml, File.ReadAllText("Temp/ZalviBexLink.xml"));

            SetInstrumented(false);
            Build("Regular");
            Assert.Equal("<linker />\n", File.ReadAllText("Regular/ZalviBexLink.xml"));
        }

        [Fact]
        public void NativeRuntimePluginsAreLeftOutOfRegularBuildsOfAPrecompiledRuntime()
        {
            string[] all = { "ZalviBexManaged.dll", "libLowerCase.dylib", "libOther.so", "libZalviBex.so", "zalvibex.aar" };
            // Three native plugins sit under ZalviBex paths of differing case in Assets and
            // Packages; the managed dll also sits under one; libOther.so is outside them.
            foreach (string plugin in new[]
            {
                "Assets/ZalviBex/Runtime/Plugins/libZalviBex.so", "Assets/zalvibex/runtime/libLowerCase.dylib",
                "Packages/com.zalvibex.sdk/Runtime/zalvibex.aar", "Assets/ZalviBex/Runtime/Plugins/ZalviBexManaged.dll",
                "Assets/Plugins/libOther.so"
            })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(plugin));
                File.WriteAllText(plugin, string.Empty);
            }

            // No ZalviBexDriverModule assembly is loaded yet, so even this regular build keeps
            // every plugin.
            Build("Source");
            Assert.Equal(all, plugins("Source"));

            // A Run-access dynamic assembly can't be unloaded, so it stays loaded for the rest of
            // this test process.
            AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("ZalviBexDriverModule"), AssemblyBuilderAccess.Run);
            Build("Regular");
            // Only the managed dll and the plugin outside the ZalviBex folders remain.
            Assert.Equal(new[] { "ZalviBexManaged.dll", "libOther.so" }, plugins("Regular"));
            Assert.Contains("Info: ZALVIBEX is not defined for this build, ZalviBex native plugins are left out.", Log);

            SetInstrumented(true);
            Build("Instrumented");
            Assert.Equal(all, plugins("Instrumented"));
        }

        /// <summary>
        /// Ordinal order puts upper case before lower case, so "ZalviBexManaged.dll" comes before
        /// "libLowerCase.dylib", which comes before "zalvibex.aar".
        /// </summary>
        private static string[] plugins(string build) =>
            Directory.GetFiles(build + "/Plugins").Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
    }
}
