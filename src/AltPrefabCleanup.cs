/*
 * Keeps a list of scene path and GlobalObjectId pairs for inserted runner prefabs in a file under
 * Library, one tab-separated pair per line, maintained by Track and Untrack. A cleanup is
 * requested by setting the SessionState pending flag and scheduling removeInsertedPrefabs on
 * delayCall. That method waits out play mode, compilation and builds, then deletes the listed root
 * objects scene by scene and saves each scene. Only scenes whose removal succeeds leave the list;
 * the rest stay for a later attempt. RemoveFromScene deletes every runner root in one scene
 * whether it is listed or not.
 */
using ZalviBex.ZalviBexUnitySDK.Commands;
using ZalviBex.ZalviBexUnitySDK.Editor.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;
using UnityEditor.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZalviBex.ZalviBexUnitySDK.Editor
{
    /// <summary>
    /// Removes the tracked ZalviBex® prefabs from their scenes when "Keep ZalviBex® prefab in scene" is unchecked.
    /// The cleanup runs after a build, once per editor session and when edit mode is entered again while a cleanup is pending.
    /// </summary>
    [InitializeOnLoad]
    internal class AltPrefabCleanup : IPostprocessBuildWithReport
    {
        /// <summary>
        /// ObjectId holds the GlobalObjectId string that identifies the runner object within its
        /// scene.
        /// </summary>
        private struct TrackedPrefab
        {
            public string ScenePath;
            public string ObjectId;
        }

        /// <summary>
        /// Kept under Library, so the list survives editor restarts without being an asset.
        /// </summary>
        private const string trackedPrefabsFile = "Library/ZalviBex/PrefabInsertedScenes.txt";
        private const string startupCleanupDoneKey = "ZalviBex.PrefabCleanupStartupDone";
        private const string cleanupPendingKey = "ZalviBex.PrefabCleanupPending";

        private static readonly NLog.Logger logger = EditorLogManager.Instance.GetCurrentClassLogger();

        static AltPrefabCleanup()
        {
            EditorApplication.playModeStateChanged += onPlayModeStateChanged;

            // SessionState is cleared when the editor restarts, so this branch runs once per
            // session.
            if (!SessionState.GetBool(startupCleanupDoneKey, false))
            {
                SessionState.SetBool(startupCleanupDoneKey, true);
                SessionState.SetBool(cleanupPendingKey, true);
            }

            if (SessionState.GetBool(cleanupPendingKey, false))
            {
                queueCleanup();
            }
        }

        public int callbackOrder => 0;

        public void OnPostprocessBuild(BuildReport report)
        {
            QueueCleanup();
        }

        /// <summary>
        /// The flag is set before scheduling, so if the delayed call bails out, the cleanup is
        /// retried on entering edit mode or after a script reload.
        /// </summary>
        internal static void QueueCleanup()
        {
            SessionState.SetBool(cleanupPendingKey, true);
            queueCleanup();
        }

        /// <summary>
        /// Ignores an empty path or a null object; a duplicate entry is collapsed by Distinct when
        /// the list is written.
        /// </summary>
        internal static void Track(string scenePath, GameObject altRunner)
        {
            if (string.IsNullOrEmpty(scenePath) || altRunner == null)
            {
                return;
            }

            List<TrackedPrefab> trackedPrefabs = readTrackedPrefabs();
            trackedPrefabs.Add(new TrackedPrefab
            {
                ScenePath = scenePath,
                ObjectId = GlobalObjectId.GetGlobalObjectIdSlow(altRunner).ToString()
            });
            writeTrackedPrefabs(trackedPrefabs);
        }

        /// <summary>
        /// Drops every entry for this object, in whatever scene it was recorded.
        /// </summary>
        internal static void Untrack(GameObject altRunner)
        {
            string objectId = GlobalObjectId.GetGlobalObjectIdSlow(altRunner).ToString();
            List<TrackedPrefab> trackedPrefabs = readTrackedPrefabs();
            if (trackedPrefabs.RemoveAll(prefab => prefab.ObjectId == objectId) > 0)
            {
                writeTrackedPrefabs(trackedPrefabs);
            }
        }

        /// <summary>
        /// Passes null ids so every runner root is removed. Returns false when the open scene has
        /// unsaved changes or saving fails, and only a true result drops the scene's entries.
        /// </summary>
        internal static bool RemoveFromScene(string scenePath)
        {
            if (!removePrefabs(scenePath, null))
            {
                return false;
            }

            List<TrackedPrefab> trackedPrefabs = readTrackedPrefabs();
            if (trackedPrefabs.RemoveAll(prefab => prefab.ScenePath == scenePath) > 0)
            {
                writeTrackedPrefabs(trackedPrefabs);
            }

            return true;
        }

        private static void onPlayModeStateChanged(PlayModeStateChange state)
        {
            if (state == PlayModeStateChange.EnteredEditMode && SessionState.GetBool(cleanupPendingKey, false))
            {
                queueCleanup();
            }
        }

        private static void queueCleanup()
        {
            // Removing before adding keeps at most one queued callback even when cleanup is
            // requested several times.
            EditorApplication.delayCall -= removeInsertedPrefabs;
            EditorApplication.delayCall += removeInsertedPrefabs;
        }

        private static void removeInsertedPrefabs()
        {
            // Returning here leaves the pending flag set, so the edit-mode handler or the next
            // script load retries.
            if (EditorApplication.isPlayingOrWillChangePlaymode || EditorApplication.isCompiling
                || BuildPipeline.isBuildingPlayer || ZalviBexEditorWindow.IsPlayInEditorPending)
            {
                return;
            }

            // Cleared before the work, so a keep setting or failed scenes do not trigger repeated
            // runs; the list itself is kept for later.
            SessionState.SetBool(cleanupPendingKey, false);

            List<TrackedPrefab> trackedPrefabs = readTrackedPrefabs();
            if (trackedPrefabs.Count == 0 || keepPrefabInScene())
            {
                return;
            }

            // ToList takes a snapshot of the groups because trackedPrefabs is changed inside the
            // loop.
            foreach (IGrouping<string, TrackedPrefab> scene in trackedPrefabs.GroupBy(prefab => prefab.ScenePath).ToList())
            {
                try
                {
                    var objectIds = new HashSet<string>(scene.Select(prefab => prefab.ObjectId));
                    if (removePrefabs(scene.Key, objectIds))
                    {
                        trackedPrefabs.RemoveAll(prefab => prefab.ScenePath == scene.Key);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Could not remove the ZalviBex® prefab from " + scene.Key + ": " + e.Message);
                }
            }

            // Written once after all scenes; an empty list deletes the file.
            writeTrackedPrefabs(trackedPrefabs);
        }

        private static bool removePrefabs(string scenePath, HashSet<string> objectIds)
        {
            // A missing scene file counts as success, so its entries are dropped.
            if (!File.Exists(scenePath))
            {
                return true;
            }

            Scene scene = SceneManager.GetSceneByPath(scenePath);
            bool wasLoaded = scene.IsValid();
            // A scene that is not loaded is opened additively; an open scene with unsaved changes
            // is left alone, since saving it would also save those edits.
            bool openedTemporarily = !wasLoaded || !scene.isLoaded;
            if (!openedTemporarily && scene.isDirty)
            {
                return false;
            }

            if (openedTemporarily)
            {
                scene = EditorSceneManager.OpenScene(scenePath, OpenSceneMode.Additive);
            }

            // Null objectIds selects every runner root; otherwise only roots whose GlobalObjectId
            // is tracked.
            List<GameObject> prefabs = findZalviBexPrefabs(scene)
                .Where(prefab => objectIds == null || objectIds.Contains(GlobalObjectId.GetGlobalObjectIdSlow(prefab).ToString()))
                .ToList();

            // Finding no matching object counts as removed.
            bool removed = true;
            if (prefabs.Count > 0)
            {
                foreach (GameObject prefab in prefabs)
                {
                    UnityEngine.Object.DestroyImmediate(prefab);
                }

                EditorSceneManager.MarkSceneDirty(scene);
                removed = EditorSceneManager.SaveScene(scene);
                if (removed)
                {
                    logger.Info("Removed the ZalviBex® prefab from " + scenePath + ".");
                }
            }

            if (openedTemporarily)
            {
                // The scene is removed from the hierarchy only if it was not listed before; a
                // listed but unloaded scene is just unloaded again.
                EditorSceneManager.CloseScene(scene, !wasLoaded);
            }

            return removed;
        }

        /// <summary>
        /// Only root objects are checked, so a runner nested under another object is not found.
        /// </summary>
        private static List<GameObject> findZalviBexPrefabs(Scene scene)
        {
            return scene.GetRootGameObjects()
                .Where(gameObject => gameObject.GetComponent<AltRunner>() != null)
                .ToList();
        }

        private static bool keepPrefabInScene()
        {
            // Prefers the open window's configuration, else the first AltEditorConfiguration asset
            // found; with none, the result is false and the cleanup proceeds.
            AltEditorConfiguration configuration = ZalviBexEditorWindow.EditorConfiguration;
            if (configuration == null)
            {
                string[] guids = AssetDatabase.FindAssets("t:AltEditorConfiguration");
                if (guids.Length > 0)
                {
                    configuration = AssetDatabase.LoadAssetAtPath<AltEditorConfiguration>(AssetDatabase.GUIDToAssetPath(guids[0]));
                }
            }

            return configuration != null && configuration.KeepZalviBexPrefabInScene;
        }

        private static List<TrackedPrefab> readTrackedPrefabs()
        {
            if (!File.Exists(trackedPrefabsFile))
            {
                return new List<TrackedPrefab>();
            }

            // A line must split on tabs into exactly two parts, such as "Assets/Main.unity", a tab
            // and an id; other lines are skipped.
            return File.ReadAllLines(trackedPrefabsFile)
                .Select(line => line.Split('\t'))
                .Where(parts => parts.Length == 2)
                .Select(parts => new TrackedPrefab { ScenePath = parts[0], ObjectId = parts[1] })
                .ToList();
        }

        private static void writeTrackedPrefabs(List<TrackedPrefab> trackedPrefabs)
        {
            if (trackedPrefabs.Count == 0)
            {
                if (File.Exists(trackedPrefabsFile))
                {
                    File.Delete(trackedPrefabsFile);
                }

                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(trackedPrefabsFile));
            // Distinct compares the joined lines, so repeated pairs are written once.
            File.WriteAllLines(trackedPrefabsFile, trackedPrefabs.Select(prefab => prefab.ScenePath + "\t" + prefab.ObjectId).Distinct());
        }
    }
}
