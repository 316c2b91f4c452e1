/*
 * Checks that a define symbol added everywhere reaches the per-target player settings, a
 * player-settings override and the build profiles, and that removing it undoes each change. The
 * two builds show the symbol's effect through the contents of ZalviBexLink.xml. The other tests
 * check when a compilation is requested: only for a change to the active profile, whether to its
 * defines or to its override, and not again when a second add changes nothing.
 */
using System.IO;
using UnityEditor;
using UnityEditor.Build;
using UnityEditor.Build.Profile;
using UnityEngine;
using Xunit;

namespace ZalviBex.ZalviBexUnitySDK.Editor.Tests
{
    public class DefineSymbolsTests : EditorTest
    {
        [Fact]
        public void AddEverywhereInstrumentsBuildsAndRemoveEverywhereUndoesIt()
        {
            // Android already holds the symbol twice, so the add leaves it untouched and leaves
            // Android out of the log line. The remove drops both copies, giving "A;B".
            PlayerSettings.SetScriptingDefineSymbols(NamedBuildTarget.Android, "A;ZALVIBEX;B;ZALVIBEX");
            var overrideSettings = new PlayerSettings();
            // The spaces and the empty entry are expected to go: after the add, " C ; ;D" reads
            // "C;D;ZALVIBEX", and after the remove it reads "C;D".
            PlayerSettings.SetScriptingDefineSymbols_Internal(overrideSettings, "iOS", " C ; ;D");
            BuildProfile profile = createProfile("Assets/Settings/iOS.asset", overrideSettings, "E");

            AltScriptingDefineSymbols.AddEverywhere("ZALVIBEX");
            // Standalone starts empty, so it ends up holding only the symbol.
            Assert.Equal("ZALVIBEX", PlayerSettings.GetScriptingDefineSymbols(NamedBuildTarget.Standalone));
            Assert.Equal("A;ZALVIBEX;B;ZALVIBEX", PlayerSettings.GetScriptingDefineSymbols(NamedBuildTarget.Android));
            Assert.Equal(new[] { "E", "ZALVIBEX" }, profile.scriptingDefines);
            Assert.Equal("C;D;ZALVIBEX", PlayerSettings.GetScriptingDefineSymbols_Internal(overrideSettings, "iOS"));
            // WebGL in the override had no value and gains the symbol, while Lumin is expected to
            // stay empty and is absent from the log line.
            Assert.Equal("ZALVIBEX", PlayerSettings.GetScriptingDefineSymbols_Internal(overrideSettings, "WebGL"));
            Assert.Equal(string.Empty, PlayerSettings.GetScriptingDefineSymbols_Internal(overrideSettings, "Lumin"));
            // The log names only the targets and profiles that changed, in this order, with each
            // profile named by its asset path.
            Assert.Contains("Info: Added ZALVIBEX to the scripting define symbols of Standalone, Server, iOS, WebGL, "
                + "build profile Assets/Settings/iOS.asset.", Log);
            Build("Instrumented");
            Assert.NotEqual("<linker />\n", File.ReadAllText("Instrumented/ZalviBexLink.xml"));

            AltScriptingDefineSymbols.RemoveEverywhere("ZALVIBEX");
            Assert.Equal("A;B", PlayerSettings.GetScriptingDefineSymbols(NamedBuildTarget.Android));
            Assert.Equal(new[] { "E" }, profile.scriptingDefines);
            Assert.Equal("C;D", PlayerSettings.GetScriptingDefineSymbols_Internal(overrideSettings, "iOS"));
            Build("Regular");
            Assert.Equal("<linker />\n", File.ReadAllText("Regular/ZalviBexLink.xml"));
        }

        [Fact]
        public void OnlyAChangeToTheActiveProfileRequestsACompilationAndASecondAddChangesNothing()
        {
            // Both profiles gain the symbol, but only the active one is expected in
            // compilationRequests.
            BuildProfile active = createProfile("Assets/Settings/Active.asset", null);
            createProfile("Assets/Settings/Other.asset", null);
            BuildProfile.SetActiveBuildProfile(active);

            AltScriptingDefineSymbols.AddEverywhere("ZALVIBEX");
            Assert.Equal(new[] { "ZALVIBEX" }, active.scriptingDefines);
            Assert.Equal(new[] { active }, BuildProfileModuleUtil.compilationRequests);

            // The second add finds the symbol everywhere, so it writes no log line and adds no
            // request; the list still holds the single one from the first add.
            int logged = Log.Count;
            AltScriptingDefineSymbols.AddEverywhere("ZALVIBEX");
            Assert.Equal(logged, Log.Count);
            Assert.Single(BuildProfileModuleUtil.compilationRequests);
        }

        [Fact]
        public void AChangeToTheActiveProfilesPlayerSettingsOverrideAloneRequestsACompilation()
        {
            // The profile's own defines already hold the symbol, so only the override's iOS entry
            // changes, and that change alone still requests a compilation.
            BuildProfile active = createProfile("Assets/Settings/Active.asset", new PlayerSettings(), "ZALVIBEX");
            BuildProfile.SetActiveBuildProfile(active);

            AltScriptingDefineSymbols.AddEverywhere("ZALVIBEX");
            Assert.Equal("ZALVIBEX", PlayerSettings.GetScriptingDefineSymbols_Internal(active.playerSettings, "iOS"));
            Assert.Equal(new[] { active }, BuildProfileModuleUtil.compilationRequests);
        }

        /// <summary>
        /// Saves the profile as an asset at path, which is the name the log uses for it.
        /// </summary>
        private static BuildProfile createProfile(string path, PlayerSettings playerSettings, params string[] defines)
        {
            var profile = ScriptableObject.CreateInstance<BuildProfile>();
            profile.scriptingDefines = defines;
            profile.playerSettings = playerSettings;
            AssetDatabase.CreateAsset(profile, path);
            return profile;
        }
    }
}
