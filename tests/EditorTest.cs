using System;
using System.Collections.Generic;
using System.IO;
using NLog.Targets;
using UnityEditor;
using UnityEditor.Build;
using UnityEditor.SceneManagement;
using UnityEngine;
using Xunit;
using ZalviBex.ZalviBexUnitySDK.Editor.Logging;

// The stand-in is one editor with static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalviBex.ZalviBexUnitySDK.Editor.Tests
{
    /// <summary>
    /// Each test runs in a new editor session on a new project folder with two Input Manager axes.
    /// </summary>
    public abstract class EditorTest : IDisposable
    {
        protected const string ScenePath = "Assets/Scenes/Main.unity";

        /// <summary>
        /// The JSON that the axes in the InputManager.asset below are expected to turn into: m_Name
        /// becomes name, "snap: 1" becomes true, "invert: 0" becomes false and "gravity: 3" becomes
        /// 3.0. Fire1 lists only the three fields that its entry in the file has.
        /// </summary>
        protected const string AxesJson = "[{\"name\":\"Horizontal\",\"descriptiveName\":\"Move\",\"descriptiveNegativeName\":\"\","
            + "\"negativeButton\":\"left\",\"positiveButton\":\"right\",\"altNegativeButton\":\"a\",\"altPositiveButton\":\"d\","
            + "\"gravity\":3.0,\"dead\":0.001,\"sensitivity\":3.0,\"snap\":true,\"invert\":false,\"type\":0,\"axis\":0,\"joyNum\":0},"
            + "{\"name\":\"Fire1\",\"positiveButton\":\"left ctrl\",\"type\":0}]";

        /// <summary>
        /// Static, so the target is attached once for the whole run and its lines are cleared at
        /// the start of each test.
        /// </summary>
        private static readonly MemoryTarget log = attachLog();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string project = Directory.CreateTempSubdirectory("ZalviBexTest").FullName;

        protected EditorTest()
        {
            log.Logs.Clear();
            Directory.CreateDirectory(Path.Combine(project, "ProjectSettings"));
            File.WriteAllText(Path.Combine(project, "ProjectSettings/InputManager.asset"), @"InputManager:
  serializedVersion: 2
  m_Axes:
  - serializedVersion: 3
    m_Name: Horizontal
    descriptiveName: Move
    descriptiveNegativeName: 
    negativeButton: left
    positiveButton: right
    altNegativeButton: a
    altPositiveButton: d
    gravity: 3
    dead: 0.001
    sensitivity: 3
    snap: 1
    invert: 0
    type: 0
    axis: 0
    joyNum: 0
  - serializedVersion: 3
    m_Name: Fire1
    positiveButton: left ctrl
    type: 0
  m_UsePhysicalKeys: 1
");
            EditorHost.Open(project);
        }

        protected static IList<string> Log => log.Logs;

        public void Dispose()
        {
            // These are static and would otherwise carry over into the next test.
            ZalviBexEditorWindow.EditorConfiguration = null;
            ZalviBexEditorWindow.IsPlayInEditorPending = false;
            // Moves the current directory out of the project before deleting it, since the tests
            // reach project files through paths relative to that directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(project, true);
        }

        /// <summary>
        /// Only Standalone is set, and an empty value means a regular, uninstrumented build.
        /// </summary>
        protected static void SetInstrumented(bool instrumented) =>
            PlayerSettings.SetScriptingDefineSymbols(NamedBuildTarget.Standalone, instrumented ? "ZALVIBEX" : string.Empty);

        protected static void Build(string folder, params string[] scenes) =>
            BuildPipeline.BuildPlayer(scenes, folder, BuildTarget.StandaloneLinux64);

        /// <summary>Makes a new scene with an AltRunner root and another root, and saves it.</summary>
        protected static GameObject SaveSceneWithRunner(string path)
        {
            var scene = EditorSceneManager.NewScene(NewSceneSetup.EmptyScene);
            new GameObject("Other");
            var runner = new GameObject("ZalviBexPrefab");
            runner.AddComponent<Commands.AltRunner>();
            EditorSceneManager.SaveScene(scene, path);
            return runner;
        }

        /// <summary>
        /// ReconfigExistingLoggers makes loggers that were already created also write to the new
        /// target.
        /// </summary>
        private static MemoryTarget attachLog()
        {
            var target = new MemoryTarget { Layout = "${level}: ${message}" };
            EditorLogManager.Instance.Configuration.AddRuleForAllLevels(target);
            EditorLogManager.Instance.ReconfigExistingLoggers();
            return target;
        }
    }
}
