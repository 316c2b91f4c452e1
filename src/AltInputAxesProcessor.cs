/*
 * Gets the Input Manager axes data from AltBuilder.GetInputAxesData and delivers it three ways. It
 * writes a JSON resource for instrumented player builds, copies it into every AltInput component
 * of each scene being built, and assigns it to AltInput.InputAxesData when the editor enters play
 * mode. OnPreprocessBuild creates the resource file, and DeleteAxesFile removes it after the
 * build, after each script load and when the editor quits. A SessionState flag records whether the
 * build had to create Assets/Resources, so cleanup removes that folder only if it was made here
 * and is empty again.
 */
using ZalviBex.ZalviBexUnitySDK.Editor.Logging;
using ZalviBex.ZalviBexUnitySDK.InputModule;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;
using UnityEngine.SceneManagement;

namespace ZalviBex.ZalviBexUnitySDK.Editor
{
    /// <summary>
    /// InitializeOnLoad runs the static constructor on every script load, which hooks the play-mode
    /// and quit events and schedules removal of any leftover axes file.
    /// </summary>
    [InitializeOnLoad]
    internal class AltInputAxesProcessor : IProcessSceneWithReport, IPreprocessBuildWithReport, IPostprocessBuildWithReport
    {
        private const string resourcesFolder = "Assets/Resources";
        private const string axesFolder = resourcesFolder + "/ZalviBex";
        private const string axesFile = axesFolder + "/ZalviBexInputAxisData.json";

        /// <summary>
        /// SessionState values survive domain reloads but not an editor restart, so this flag links
        /// a preprocess step to the cleanup that follows it in the same session.
        /// </summary>
        private const string resourcesFolderCreatedKey = "ZalviBex.InputAxes.ResourcesFolderCreated";

        private static readonly NLog.Logger logger = EditorLogManager.Instance.GetCurrentClassLogger();

        static AltInputAxesProcessor()
        {
            EditorApplication.playModeStateChanged += onPlayModeStateChanged;
            // When the script load happens while play mode is being entered, the ExitingEditMode
            // event has already passed, so the data is set directly here.
            if (EditorApplication.isPlayingOrWillChangePlaymode)
            {
                setPlayModeAxesData();
            }

            // Deferred with delayCall so the AssetDatabase can be used; a file still present here
            // was not removed by an earlier postprocess or quit.
            EditorApplication.delayCall += () =>
            {
                if (DeleteAxesFile())
                {
                    logger.Info($"Deleted {axesFile}: the Input Manager axes are added to instrumented builds only.");
                }
            };
            EditorApplication.quitting += () => DeleteAxesFile();
        }

        public int callbackOrder => 0;

        /// <summary>
        /// True only when the latest preprocess step found no Assets/Resources folder;
        /// DeleteAxesFile reads it and then clears it.
        /// </summary>
        private static bool resourcesFolderCreated
        {
            get => SessionState.GetBool(resourcesFolderCreatedKey, false);
            set => SessionState.SetBool(resourcesFolderCreatedKey, value);
        }

        public void OnPreprocessBuild(BuildReport report)
        {
            // Removes any stale file first, which also resets the folder flag, so a regular build
            // never ships axes data left from a previous run.
            DeleteAxesFile();

            if (!AltBuildInstrumentation.IsInstrumentedBuild(report.summary.platform))
            {
                return;
            }

            // Must be read before CreateDirectory, which creates a missing Assets/Resources
            // together with the subfolder.
            resourcesFolderCreated = !AssetDatabase.IsValidFolder(resourcesFolder);

            Directory.CreateDirectory(axesFolder);
            File.WriteAllText(axesFile, AltBuilder.GetInputAxesData());
            // A synchronous import registers the new JSON with the AssetDatabase immediately,
            // instead of waiting for a later refresh.
            AssetDatabase.ImportAsset(axesFile, ImportAssetOptions.ForceSynchronousImport);
        }

        // Clean up after the build is done.
        public void OnPostprocessBuild(BuildReport report)
        {
            DeleteAxesFile();
        }

        /// <summary>
        /// Injects the axes string into the serialized field of every AltInput under the scene
        /// roots, inactive objects included because of the true argument; a scene without AltInput
        /// skips reading the axes data.
        /// </summary>
        public void OnProcessScene(Scene scene, BuildReport report)
        {
            var altInputs = scene.GetRootGameObjects()
                .SelectMany(gameObject => gameObject.GetComponentsInChildren<AltInput>(true))
                .ToList();

            if (altInputs.Count == 0)
            {
                return;
            }

            string axesData = AltBuilder.GetInputAxesData();
            foreach (AltInput altInput in altInputs)
            {
                var altInputObject = new SerializedObject(altInput);
                // The property name must match AltInput's serialized field.
                altInputObject.FindProperty("inputAxesData").stringValue = axesData;
                altInputObject.ApplyModifiedPropertiesWithoutUndo();
            }
        }

        private static void onPlayModeStateChanged(PlayModeStateChange state)
        {
            if (state == PlayModeStateChange.ExitingEditMode)
            {
                setPlayModeAxesData();
            }
        }

        /// <summary>
        /// Failures are logged rather than thrown, so entering play mode goes on and
        /// AltInput.InputAxesData keeps its previous value.
        /// </summary>
        private static void setPlayModeAxesData()
        {
            try
            {
                AltInput.InputAxesData = AltBuilder.GetInputAxesData();
            }
            catch (System.Exception e)
            {
                logger.Error("Could not read the Input Manager axes: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when the file existed and was deleted; the load-time caller uses this
        /// to decide whether to log. The asset goes first, then its folder, then Assets/Resources
        /// only if this build created it, each folder only when empty.
        /// </summary>
        internal static bool DeleteAxesFile()
        {
            if (!File.Exists(axesFile))
            {
                return false;
            }

            AssetDatabase.DeleteAsset(axesFile);
            deleteFolderIfEmpty(axesFolder);
            if (resourcesFolderCreated)
            {
                deleteFolderIfEmpty(resourcesFolder);
            }

            // Reset after every cleanup so a later cleanup without a new build never deletes a
            // Resources folder that belongs to the project.
            resourcesFolderCreated = false;
            return true;
        }

        private static void deleteFolderIfEmpty(string folder)
        {
            // FindAssets with an empty filter over the folder lists every asset inside it, so any
            // result keeps the folder.
            if (AssetDatabase.IsValidFolder(folder) && AssetDatabase.FindAssets(string.Empty, new[] { folder }).Length == 0)
            {
                AssetDatabase.DeleteAsset(folder);
            }
        }
    }
}
