/*
 * Checks the removal of tracked AltRunner roots from scene files. A build or QueueCleanup queues
 * the work, and EditorHost.Update runs it, but only while the editor is idle in edit mode. Each
 * tracked scene has a line in a tracking file, which is deleted once no line is left. The cleanup
 * removes every AltRunner root from a scene file, tracked or not, and from an open scene. It skips
 * an open scene with unsaved edits, drops the line of a missing file, leaves an unloaded scene
 * unloaded, and does nothing while KeepZalviBexPrefabInScene is set.
 */
using System.IO;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using ZalviBex.ZalviBexUnitySDK.Commands;

namespace ZalviBex.ZalviBexUnitySDK.Editor.Tests
{
    public class PrefabCleanupTests : EditorTest
    {
        /// <summary>
        /// Each line starts with a scene path and a tab.
        /// </summary>
        private const string trackingFile = "Library/ZalviBex/PrefabInsertedScenes.txt";

        [Fact]
        public void BuildRemovesTheTrackedPrefabFromItsClosedScene()
        {
            AltPrefabCleanup.Track(ScenePath, SaveSceneWithRunner(ScenePath));
            // Replaces the open scene, so Main.unity is closed when the cleanup runs.
            EditorSceneManager.NewScene(NewSceneSetup.EmptyScene);

            Build("Build");
            // The build only queues the cleanup; this update runs it.
            EditorHost.Update();

            Assert.DoesNotContain("AltRunner", File.ReadAllText(ScenePath));
            Assert.Contains("True Other", File.ReadAllText(ScenePath));
            Assert.False(File.Exists(trackingFile));
            Assert.Contains("Info: Removed the ZalviBex® prefab from " + ScenePath + ".", Log);
            // Cleaning a closed scene must not leave it listed as open.
            Assert.False(SceneManager.GetSceneByPath(ScenePath).IsValid());
        }

        [Fact]
        public void TrackUntrackAndRemoveFromSceneKeepTheTrackingFile()
        {
            GameObject runner = SaveSceneWithRunner(ScenePath);
            AltPrefabCleanup.Track(ScenePath, runner);
            // A repeated track, an empty path and a null runner all leave the single line from the
            // first call.
            AltPrefabCleanup.Track(ScenePath, runner);
            AltPrefabCleanup.Track(string.Empty, runner);
            AltPrefabCleanup.Track(ScenePath, null);
            Assert.Single(File.ReadAllLines(trackingFile));
            AltPrefabCleanup.Untrack(runner);
            Assert.False(File.Exists(trackingFile));

            // Every AltRunner root goes, tracked or not, unless the open scene has unsaved edits.
            AltPrefabCleanup.Track(ScenePath, runner);
            new GameObject("Untracked").AddComponent<AltRunner>();
            Scene scene = SceneManager.GetActiveScene();
            EditorSceneManager.MarkSceneDirty(scene);
            // The open scene has unsaved edits, so nothing is removed and the line stays.
            Assert.False(AltPrefabCleanup.RemoveFromScene(ScenePath));
            Assert.True(File.Exists(trackingFile));
            EditorSceneManager.SaveScene(scene);
            // Once the scene is saved, both runners go and only Other is left.
            Assert.True(AltPrefabCleanup.RemoveFromScene(ScenePath));
            Assert.DoesNotContain("AltRunner", File.ReadAllText(ScenePath));
            Assert.Single(scene.GetRootGameObjects());
            Assert.False(File.Exists(trackingFile));
        }

        [Fact]
        public void CleanupSkipsOpenScenesWithUnsavedEditsAndDropsMissingScenes()
        {
            // Each SaveSceneWithRunner starts a new scene, so Open.unity ends up as the open
            // scene. Dirty is reopened with unsaved edits, Missing is deleted, and Unloaded stays
            // listed but unloaded.
            AltPrefabCleanup.Track("Assets/Dirty.unity", SaveSceneWithRunner("Assets/Dirty.unity"));
            AltPrefabCleanup.Track("Assets/Missing.unity", SaveSceneWithRunner("Assets/Missing.unity"));
            File.Delete("Assets/Missing.unity");
            AltPrefabCleanup.Track("Assets/Unloaded.unity", SaveSceneWithRunner("Assets/Unloaded.unity"));
            AltPrefabCleanup.Track("Assets/Open.unity", SaveSceneWithRunner("Assets/Open.unity"));
            EditorSceneManager.MarkSceneDirty(EditorSceneManager.OpenScene("Assets/Dirty.unity", OpenSceneMode.Additive));
            EditorSceneManager.CloseScene(EditorSceneManager.OpenScene("Assets/Unloaded.unity", OpenSceneMode.Additive), false);

            Build("Build");
            EditorHost.Update();

            Assert.Contains("AltRunner", File.ReadAllText("Assets/Dirty.unity"));
            // Only Dirty keeps its line; the line of the missing scene is dropped along with the
            // cleaned ones.
            Assert.StartsWith("Assets/Dirty.unity\t", Assert.Single(File.ReadAllLines(trackingFile)));
            Assert.DoesNotContain("AltRunner", File.ReadAllText("Assets/Open.unity"));
            Assert.Single(SceneManager.GetSceneByPath("Assets/Open.unity").GetRootGameObjects());
            Assert.DoesNotContain("AltRunner", File.ReadAllText("Assets/Unloaded.unity"));
            Scene unloaded = SceneManager.GetSceneByPath("Assets/Unloaded.unity");
            Assert.True(unloaded.IsValid() && !unloaded.isLoaded);
        }

        [Fact]
        public void KeepPrefabInSceneLeavesThePrefabAndItsLine()
        {
            var configuration = ScriptableObject.CreateInstance<AltEditorConfiguration>();
            // With the flag set in the saved asset, both the prefab and its line are expected to
            // stay.
            configuration.KeepZalviBexPrefabInScene = true;
            AssetDatabase.CreateAsset(configuration, "Assets/ZalviBex/AltEditorConfiguration.asset");
            AltPrefabCleanup.Track(ScenePath, SaveSceneWithRunner(ScenePath));

            Build("Build");
            EditorHost.Update();
            Assert.Contains("AltRunner", File.ReadAllText(ScenePath));
            Assert.True(File.Exists(trackingFile));

            // The open window's configuration comes before the asset.
            ZalviBexEditorWindow.EditorConfiguration = ScriptableObject.CreateInstance<AltEditorConfiguration>();
            Build("Build");
            EditorHost.Update();
            Assert.DoesNotContain("AltRunner", File.ReadAllText(ScenePath));
        }

        [Fact]
        public void CleanupWaitsUntilTheEditorIsIdleInEditMode()
        {
            AltPrefabCleanup.Track(ScenePath, SaveSceneWithRunner(ScenePath));
            // Compiling, a pending play-in-editor and play mode each hold back the queued cleanup,
            // so the file still has its runner.
            EditorApplication.isCompiling = true;
            AltPrefabCleanup.QueueCleanup();
            EditorHost.Update();
            EditorApplication.isCompiling = false;
            ZalviBexEditorWindow.IsPlayInEditorPending = true;
            AltPrefabCleanup.QueueCleanup();
            EditorHost.Update();
            ZalviBexEditorWindow.IsPlayInEditorPending = false;
            EditorApplication.EnterPlaymode();
            AltPrefabCleanup.QueueCleanup();
            EditorHost.Update();
            Assert.Contains("AltRunner", File.ReadAllText(ScenePath));

            EditorApplication.ExitPlaymode();
            // Back in edit mode, the next update runs the cleanup that was held back.
            EditorHost.Update();
            Assert.DoesNotContain("AltRunner", File.ReadAllText(ScenePath));
        }

        [Fact]
        public void OnlyTheFirstLoadOfASessionCleansUpTheLinesOfAnEarlierOne()
        {
            // The first update of the session runs the cleanup of earlier sessions' lines while
            // nothing is tracked yet. The Load below then doesn't repeat it; only opening the
            // project again as a new session does.
            EditorHost.Update();
            AltPrefabCleanup.Track(ScenePath, SaveSceneWithRunner(ScenePath));
            EditorHost.Load();
            EditorHost.Update();
            Assert.Contains("AltRunner", File.ReadAllText(ScenePath));

            EditorHost.Open(Directory.GetCurrentDirectory());
            EditorHost.Update();
            Assert.DoesNotContain("AltRunner", File.ReadAllText(ScenePath));
        }
    }
}
