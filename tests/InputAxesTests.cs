/*
 * Checks where the Input Manager axes go, as AxesJson. Instrumented builds are expected to write
 * them to a Resources file and into each AltInput of the built scene, then remove what the build
 * added to Assets. Regular builds, editor updates after a load, and quitting delete a leftover
 * axes file. Entering play mode sets AltInput.InputAxesData, or logs an error when the asset can't
 * be read.
 */
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using ZalviBex.ZalviBexUnitySDK.InputModule;

namespace ZalviBex.ZalviBexUnitySDK.Editor.Tests
{
    public class InputAxesTests : EditorTest
    {
        private const string axesFile = "Assets/Resources/ZalviBex/ZalviBexInputAxisData.json";

        [Fact]
        public void InstrumentedBuildHoldsTheAxesInResourcesAndInEveryAltInput()
        {
            // Two AltInput objects, the nested one inactive; the build is still expected to write
            // the axes into both, which gives two inputAxesData lines.
            var input = new GameObject("Input");
            input.AddComponent<AltInput>();
            var nested = new GameObject("Nested");
            nested.AddComponent<AltInput>();
            nested.transform.SetParent(input.transform);
            nested.SetActive(false);
            EditorSceneManager.SaveScene(SceneManager.GetActiveScene(), ScenePath);
            SetInstrumented(true);

            Build("Build", ScenePath);

            Assert.Equal(AxesJson, File.ReadAllText("Build/Resources/ZalviBex/ZalviBexInputAxisData.json"));
            Assert.Equal(new[] { "inputAxesData = " + AxesJson, "inputAxesData = " + AxesJson },
                File.ReadAllLines("Build/Main.unity").Select(line => line.Trim()).Where(line => line.StartsWith("inputAxesData")));
            // The build created Assets/Resources, so it removed it again.
            Assert.False(Directory.Exists("Assets/Resources"));
        }

        [Fact]
        public void ResourcesFolderThatWasThereIsKeptAndRegularBuildsHoldNoAxes()
        {
            // Resources exists before the build, so the build keeps it and removes only its own
            // ZalviBex subfolder.
            Directory.CreateDirectory("Assets/Resources");
            SetInstrumented(true);
            Build("Instrumented");
            Assert.True(Directory.Exists("Assets/Resources"));
            Assert.False(Directory.Exists("Assets/Resources/ZalviBex"));

            // A file left by an interrupted build is deleted before a regular build.
            writeLeftoverAxesFile();
            // The regular build must delete the leftover file itself, since this build adds no
            // axes.
            SetInstrumented(false);
            Build("Regular");
            Assert.False(File.Exists("Regular/Resources/ZalviBex/ZalviBexInputAxisData.json"));
            Assert.False(File.Exists(axesFile));
            Assert.True(Directory.Exists("Assets/Resources"));
        }

        [Fact]
        public void EditorUpdateAfterALoadAndQuittingDeleteALeftoverFile()
        {
            writeLeftoverAxesFile();
            // Load alone leaves the file; the deletion waits for the next editor update.
            EditorHost.Load();
            Assert.True(File.Exists(axesFile));
            EditorHost.Update();
            Assert.False(File.Exists(axesFile));
            Assert.Contains("Info: Deleted " + axesFile + ": the Input Manager axes are added to instrumented builds only.", Log);

            writeLeftoverAxesFile();
            // Quitting deletes the file too, with no update in between.
            EditorHost.Quit();
            Assert.False(File.Exists(axesFile));
        }

        [Fact]
        public void EnteringPlayModeSetsTheAxesOrLogsWhyNot()
        {
            // Cleared first, so that the assertion shows that entering play mode set the value.
            AltInput.InputAxesData = null;
            EditorApplication.EnterPlaymode();
            Assert.Equal(AxesJson, AltInput.InputAxesData);
            EditorApplication.ExitPlaymode();

            // With the asset gone, the value stays null and the read error is logged.
            File.Delete("ProjectSettings/InputManager.asset");
            AltInput.InputAxesData = null;
            EditorApplication.EnterPlaymode();
            Assert.Null(AltInput.InputAxesData);
            Assert.Contains(Log, line => line.StartsWith("Error: Could not read the Input Manager axes: Could not find file"));
        }

        /// <summary>
        /// Writes an empty JSON array where an instrumented build puts the axes.
        /// </summary>
        private static void writeLeftoverAxesFile()
        {
            Directory.CreateDirectory("Assets/Resources/ZalviBex");
            File.WriteAllText(axesFile, "[]");
        }
    }
}
